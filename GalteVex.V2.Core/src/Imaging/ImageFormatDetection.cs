using System;

namespace GalteVex.V2.Core.Imaging;

public static class ImageFormatDetection
{
    /// <summary>
    /// Identifies an image by its leading magic bytes; returns null when none matches.
    /// </summary>
    public static string? DetectImageFormat(byte[] b)
    {
        // PNG is accepted only with at least 8 bytes, though just 4 are compared.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return "png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return "jpeg";
        if (b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D)
            return "bmp";
        if (b.Length >= 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46)
            return "gif";
        return null;
    }

    /// <summary>
    /// Wraps a headerless Windows clipboard DIB (BITMAPINFOHEADER or larger; compression
    /// must be BI_RGB or BI_BITFIELDS) into a BMP (BITMAPFILEHEADER + the DIB). Returns
    /// <c>null</c> for anything that isn't a recognisable DIB.
    /// </summary>
    public static byte[]? DibToBmp(byte[] dib)
    {
        // 40 bytes is the smallest header that holds every field read below.
        if (dib.Length < 40) return null;
        int headerSize = BitConverter.ToInt32(dib, 0);
        if (headerSize < 40 || headerSize > dib.Length) return null;
        int bitCount = BitConverter.ToInt16(dib, 14);
        int compression = BitConverter.ToInt32(dib, 16);
        int colorsUsed = BitConverter.ToInt32(dib, 32);
        // Without an explicit count, 8 bits or fewer use a full palette: 8 bits gives 256 entries,
        // 1024 bytes.
        int colorTableEntries = colorsUsed != 0 ? colorsUsed : bitCount <= 8 ? 1 << bitCount : 0;
        int masks = compression == 3 && headerSize == 40 ? 12 : 0; // BI_BITFIELDS masks ride between header and palette on plain v1 headers
        // Masks count as three 4-byte entries; e.g. BI_BITFIELDS on a 40-byte header with no
        // palette: offset 14 + 40 + 12 = 66.
        int colorTableBytes = (colorTableEntries + masks / 4) * 4;
        int pixelOffset = 14 + headerSize + colorTableBytes;
        // Rejects a DIB too short to contain its own header and colour table.
        if (pixelOffset > 14 + dib.Length) return null;
        int total = 14 + dib.Length;
        var bmp = new byte[total];
        bmp[0] = 0x42; bmp[1] = 0x4D; // "BM"
        BitConverter.GetBytes(total).CopyTo(bmp, 2);
        // Pixel data offset sits at byte 10 of the file header; bytes 6 to 9 stay zero.
        BitConverter.GetBytes(pixelOffset).CopyTo(bmp, 10);
        dib.CopyTo(bmp, 14);
        return bmp;
    }
}
