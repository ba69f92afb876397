/*
 * Serves the launcher page from resources embedded in this assembly. Attach filters requests on
 * the origin, maps each path to a "ui/" resource and answers with it and a content type. A request
 * from another authority, or for a resource that is absent, gets no response and goes on normally.
 */
using Microsoft.Web.WebView2.Core;

namespace GarleNo.Launcher.Shell;

/// <summary>
/// Answers the launcher page's requests from the files the shell embeds (<c>ui/...</c>), for the
/// frontend origin only; a file it does not hold goes on to the network.
/// </summary>
internal static class EmbeddedUi
{
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".js"] = "text/javascript", [".css"] = "text/css", [".json"] = "application/json",
        [".svg"] = "image/svg+xml", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".webp"] = "image/webp",
        [".woff2"] = "font/woff2", [".mp3"] = "audio/mpeg", [".ogg"] = "audio/ogg",
    };

    public static void Attach(CoreWebView2 core, string origin)
    {
        core.AddWebResourceRequestedFilter(origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            // Unparseable URIs are skipped; scheme and authority must equal the origin, ignoring
            // case.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)
                || !string.Equals(uri.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase))
                return;
            var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            // A folder path serves its index, so "/" reads "ui/index.html" and "/docs/" reads
            // "ui/docs/index.html".
            if (path.Length == 0 || path.EndsWith('/')) path += "index.html";
            var resource = typeof(EmbeddedUi).Assembly.GetManifestResourceStream("ui/" + path);
            if (resource is null) return;
            // The lookup ignores case, so ".PNG" maps to image/png; unlisted extensions fall back
            // to application/octet-stream.
            var type = Types.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream");
            e.Response = core.Environment.CreateWebResourceResponse(resource, 200, "OK", "Content-Type: " + type);
        };
    }
}
