/*
 * Joins a base URL and path with one slash, e.g. "a/" + "/b" gives "a/b".
 */
namespace GarleNo.Launcher.Core;

public static class UrlHelper
{
    public static string Join(string baseUrl, string path)
    {
        return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }
}
