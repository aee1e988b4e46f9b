// Stand-in for GitHub's codeload of the clippy.js project (https://codeload.github.com/clippyjs/clippy.js/zip/refs/heads/<branch>),
// here under <base>/codeload. The repository is kept in memory: its files are put with PUT .../files/<path> (for example
// agents/Blank/agent.js), and the archive of the one branch, master, is zipped from them at each request under the folder
// clippy.js-master/, as codeload names it. Any other branch is 404.
using System.Collections.Concurrent;
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers;

public static class ClippyJsRoutes
{
    public static void Map(WebApplication app)
    {
        var files = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
        var r = app.MapGroup("/codeload/clippyjs/clippy.js");

        r.MapPut("/files/{**path}", async (string path, HttpRequest q) =>
        {
            using var body = new MemoryStream();
            await q.Body.CopyToAsync(body);
            files[path.Trim('/')] = body.ToArray();
            return Results.NoContent();
        });

        r.MapGet("/zip/refs/heads/{branch}", (string branch) =>
        {
            if (branch != "master") return Results.NotFound();
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var (path, content) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
                {
                    using var entry = archive.CreateEntry($"clippy.js-{branch}/{path}").Open();
                    entry.Write(content);
                }
            return Results.File(zip.ToArray(), "application/zip", $"clippy.js-{branch}.zip");
        });
    }
}
