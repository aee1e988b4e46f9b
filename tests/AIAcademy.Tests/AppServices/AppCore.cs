namespace AIAcademy.Tests.AppServices;

/// <summary>Small helpers the tests share: a temp storage root and polling for what happens in the background.</summary>
internal static class AppCore
{
    public static string TempRoot() => Directory.CreateTempSubdirectory("appsvc-").FullName;

    /// <summary>Polls until <paramref name="check"/> holds or ten seconds pass.</summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> check)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await check()) return true;
            await Task.Delay(100);
        }
        return false;
    }
}
