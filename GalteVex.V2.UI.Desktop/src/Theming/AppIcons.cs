/*
 * Renders a Material.Icons glyph into a 64×64 PNG in the fixed blue and wraps it as a WindowIcon
 * for window chrome or as a Bitmap for an Image source. Each of the five public getters caches its
 * result in its own static field behind a double-checked lock on the shared gate, so the first
 * call builds the image and later calls return the cached object. Building goes through
 * RenderToPngStream, and BuildIcon or BuildBitmap disposes that stream once the image has been
 * constructed from it.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using Material.Icons.Avalonia;

namespace GalteVex.V2.UI.Desktop.Theming
{
    /// <summary>
    /// Builds app window icons and header bitmaps from a Material.Icons glyph
    /// in the theme's primary blue. Each icon is built once and cached.
    /// </summary>
    public static class AppIcons
    {
        // Theme primary blue.
        private static readonly Color PrimaryBlue = Color.FromRgb(0x0A, 0x59, 0xF7);

        /// <summary>
        /// One gate guards all five cache fields, so the first build of one image briefly holds up
        /// the first build of any other.
        /// </summary>
        private static readonly object s_gate = new();
        private static WindowIcon s_translate;
        private static WindowIcon s_server;
        private static Bitmap s_serverBitmap;
        private static WindowIcon s_adminConsole;
        private static Bitmap s_adminConsoleBitmap;

        public static WindowIcon GetTranslateIcon()
        {
            // Once the field is set, the lock is skipped entirely.
            if (s_translate != null) return s_translate;

            lock (s_gate)
            {
                // Checked again under the lock because another thread may have built the icon
                // after the unlocked check; without this the same icon would be rendered twice.
                if (s_translate != null) return s_translate;
                s_translate = BuildIcon(MaterialIconKind.Translate);
                return s_translate;
            }
        }

        /// <summary>Server app window icon.</summary>
        public static WindowIcon GetServerIcon()
        {
            if (s_server != null) return s_server;

            lock (s_gate)
            {
                if (s_server != null) return s_server;
                s_server = BuildIcon(MaterialIconKind.ServerNetwork);
                return s_server;
            }
        }

        /// <summary>Server glyph as a <see cref="Bitmap"/> for use as a header
        /// logo (a <see cref="WindowIcon"/> can not be set as an
        /// <c>Image.Source</c>).</summary>
        public static Bitmap GetServerLogoBitmap()
        {
            if (s_serverBitmap != null) return s_serverBitmap;

            lock (s_gate)
            {
                if (s_serverBitmap != null) return s_serverBitmap;
                s_serverBitmap = BuildBitmap(MaterialIconKind.ServerNetwork);
                return s_serverBitmap;
            }
        }

        /// <summary>Admin Console window icon.</summary>
        public static WindowIcon GetAdminConsoleIcon()
        {
            if (s_adminConsole != null) return s_adminConsole;

            lock (s_gate)
            {
                if (s_adminConsole != null) return s_adminConsole;
                s_adminConsole = BuildIcon(MaterialIconKind.ShieldAccount);
                return s_adminConsole;
            }
        }

        /// <summary>Admin Console logo as a <see cref="Bitmap"/> for the
        /// header.</summary>
        public static Bitmap GetAdminConsoleLogoBitmap()
        {
            if (s_adminConsoleBitmap != null) return s_adminConsoleBitmap;

            lock (s_gate)
            {
                if (s_adminConsoleBitmap != null) return s_adminConsoleBitmap;
                s_adminConsoleBitmap = BuildBitmap(MaterialIconKind.ShieldAccount);
                return s_adminConsoleBitmap;
            }
        }

        private static WindowIcon BuildIcon(MaterialIconKind kind)
        {
            // The stream is disposed when the method returns, after the icon has been constructed
            // from it.
            using var stream = RenderToPngStream(kind);
            return new WindowIcon(stream);
        }

        private static Bitmap BuildBitmap(MaterialIconKind kind)
        {
            using var stream = RenderToPngStream(kind);
            return new Bitmap(stream);
        }

        private static MemoryStream RenderToPngStream(MaterialIconKind kind)
        {
            var brush = new SolidColorBrush(PrimaryBlue);
            var icon = new MaterialIcon
            {
                Kind = kind,
                Width = 64,
                Height = 64,
                Foreground = brush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The control sits in no visual tree, so it is given a 64×64 measure and arrange pass
            // by hand; Render draws it at these arranged bounds.
            icon.Measure(new global::Avalonia.Size(64, 64));
            icon.Arrange(new global::Avalonia.Rect(0, 0, 64, 64));

            // At the default 96 DPI one layout unit is one pixel, so this 64×64 pixel target
            // matches the arranged size.
            var target = new RenderTargetBitmap(new global::Avalonia.PixelSize(64, 64));
            target.Render(icon);

            var stream = new MemoryStream();
            target.Save(stream);
            // Save leaves the position at the end of the data; rewinding lets the caller read the
            // PNG from its first byte.
            stream.Position = 0;
            return stream;
        }
    }
}
