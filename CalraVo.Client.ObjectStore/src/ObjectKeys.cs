namespace CalraVo.Client.ObjectStore;

/// <summary>
/// A bucket is one flat list of key names, not directories. Everything the browser does in terms
/// of paths is turned into that here: a path is the key with a leading slash, and "a directory"
/// is only ever a prefix.
/// </summary>
internal static class ObjectKeys
{
    internal const string Root = "/";

    /// <summary>
    /// Any number of leading slashes is dropped, so "/" and "" both become the empty root key.
    /// </summary>
    internal static string ToKey(string path) => path.TrimStart('/');

    internal static string ToPath(string key) => "/" + key.TrimStart('/');

    /// <summary>
    /// The prefix a directory is listed and stored under. Written with its trailing slash if it
    /// has a key, and empty for the root, whose listing is the whole bucket.
    /// </summary>
    internal static string ToPrefix(string path)
    {
        var key = ToKey(path);
        // "/a/b" gives "a/b/", "/a/b/" stays "a/b/", and "/" gives "".
        return key.Length == 0 || key.EndsWith('/') ? key : key + "/";
    }

    /// <summary>
    /// The last component of a key - its name as the panel shows it. A directory's keeps its
    /// trailing slash only inside <c>ObjectKeys</c>; a name is never meant to have one.
    /// </summary>
    internal static string NameOf(string key)
    {
        // Trimming first means a folder key "a/b/" is named "b" and not an empty string; a key
        // with no slash is its own name.
        var trimmed = key.TrimEnd('/');
        var separator = trimmed.LastIndexOf('/');
        return separator < 0 ? trimmed : trimmed[(separator + 1)..];
    }
}
