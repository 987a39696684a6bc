/*
 * Keeps a process-wide registry of published runtime textures by path, ignoring case, and a cache
 * of UEObjects by package and name. Every member locks the same dictionary, so publishing, lookup
 * and object creation do not interleave. Each Publish replaces the path's texture with a new
 * snapshot whose version is one higher than any before it.
 */
namespace ZALMERA.UEScript;

public static class UERuntimeTextures
{
    private static int _version;
    private static readonly Dictionary<string, UERuntimeTexture> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, UEObject> _objects = new(StringComparer.OrdinalIgnoreCase);

    public static bool TryGet(string path, out UERuntimeTexture? tex)
    {
        lock (_byPath)
        {
            return _byPath.TryGetValue(path ?? "", out tex);
        }
    }

    public static string? PathOf(UEObject o)
    {
        if (o == null || o.OuterPath == null)
            return null;

        string path = o.OuterPath + "." + o.GetProp(PK.Name)?.ToString();
        lock (_byPath)
        {
            return _byPath.ContainsKey(path) ? path : null;
        }
    }

    internal static UEObject ObjectFor(string package, string name, Func<UEObject> create)
    {
        string key = package + "." + name;
        lock (_byPath)
        {
            if (!_objects.TryGetValue(key, out UEObject? obj))
                _objects[key] = obj = create();

            return obj;
        }
    }

    internal static UERuntimeTexture Publish(string path, int u, int v, byte[] idx, byte[] pal, bool masked)
    {
        lock (_byPath)
        {
            UERuntimeTexture texture = new(path, u, v, idx, pal, masked, ++_version);
            _byPath[path] = texture;
            return texture;
        }
    }
}
