using System.Runtime.CompilerServices;
using System.Threading;

namespace ZALMERA.UEScript;

public static partial class UEPropKeys
{
    /// <summary>Dense id of a property name, creating one on first sight. Names that differ only
    /// in ASCII case share an id.</summary>
    public static int Id(string key)
    {
        int id = FromMemo(key);
        if (id >= 0) return id;
        id = Probe(key, true);
        Remember(key, id);
        return id;
    }

    /// <summary>Id of a name already seen, or -1; never creates one.</summary>
    public static int Find(string key)
    {
        if (key == null) return -1;
        int id = FromMemo(key);
        if (id >= 0) return id;
        id = Probe(key, false);
        if (id >= 0) Remember(key, id);
        return id;
    }

    /// <summary>Linear probe from the hash's slot to the first empty entry; -1 when the key is absent.</summary>
    private static int Lookup(Entry[] t, string key, int hash)
    {
        int mask = t.Length - 1;
        for (int i = hash & mask; ; i = (i + 1) & mask)
        {
            Entry e = Volatile.Read(ref t[i]);
            if (e == null) return -1;
            if (e.Hash == hash && UEPropNameComparer.Instance.Equals(e.Key, key)) return e.Id;
        }
    }

    // The memo is keyed by string identity, like UEPropNameComparer's: only the same instance hits.
    private static int FromMemo(string key)
    {
        Memo m = _memo[RuntimeHelpers.GetHashCode(key) & (_memo.Length - 1)];
        return m != null && ReferenceEquals(m.S, key) ? m.Id : -1;
    }

    private static void Remember(string key, int id)
        => _memo[RuntimeHelpers.GetHashCode(key) & (_memo.Length - 1)] = new Memo(key, id);
}
