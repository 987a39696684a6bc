using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

// Runs the built HP1Setup as a process and makes its inputs: tiny game folders and an InstallShield cabinet.
public abstract class Setup : IDisposable
{
    protected readonly string Tmp = Directory.CreateTempSubdirectory("hp1test-").FullName;

    public void Dispose() => Directory.Delete(Tmp, true);

    protected string P(string relative) => Path.Combine(Tmp, relative);

    // The built HP1Setup beside the tests, or a copy of it placed in another folder.
    protected static string Exe(string? dir = null)
    {
        if (dir == null) return Path.Combine(AppContext.BaseDirectory, "HP1Setup");
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "HP1Setup*").Where(f => !Path.GetFileName(f).Contains(".Tests")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return Path.Combine(dir, "HP1Setup");
    }

    // stdin is redirected and closed, as the launcher runs it; with input it goes through a terminal (script).
    protected static (int Code, string Out) Start(string exe, string? input, params string[] args)
    {
        var info = input == null ? new ProcessStartInfo(exe, args) : new ProcessStartInfo("script", ["-qec", $"'{exe}'", "/dev/null"]);
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        using var p = Process.Start(info)!;
        if (input != null) p.StandardInput.Write(input);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000), "HP1Setup did not end");
        return (p.ExitCode, output.Replace("\r", "") + err.Result);
    }

    protected static (int Code, string Out) Run(params string[] args) => Start(Exe(), null, args);

    // The files of a fake game, by path under its folder.
    protected static readonly (string Path, byte[] Data)[] GameFiles =
    [
        ("System/Engine.dll", Bytes(300, 1)), ("System/Render.dll", Encoding.ASCII.GetBytes("render")),
        ("System/HPBase.u", Bytes(5000, 2)), ("System/DefUser.ini", Bytes(4500, 3)),
        ("System/Default.ini", Encoding.ASCII.GetBytes("[Engine.Engine]\n")), ("Maps/Entry.unr", Bytes(700, 4)),
    ];

    protected static byte[] Bytes(int n, int seed)
    {
        var b = new byte[n];
        new Random(seed).NextBytes(b);
        return b;
    }

    protected static string Game(string dir, params string[] without)
    {
        foreach (var (path, data) in GameFiles.Where(f => !without.Contains(f.Path)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllBytes(Path.Combine(dir, path), data);
        }
        return dir;
    }

    // An InstallShield cabinet of GameFiles under the group "Game" in the layout of major 12: data1.hdr holds
    // the catalogue (from h2), data1.cab files 0-3 and data2.cab files 3-5; file 3 is split between the two
    // volumes inside the length word of its second deflate chunk. Flags per file: 1 split, 2 scrambled, 4 chunked
    // raw deflate. With inCab, the catalogue sits in data1.cab and there is no data1.hdr. files replaces GameFiles.
    protected static string Cabinet(string dir, bool inCab = false, (string Path, byte[] Data)[]? files = null)
    {
        ushort[] flags = [0, 4, 2, 7, 6, 4];
        const int h2 = 128, table = h2 + 400, entries = table + 8, dataAt = 2048;
        var hdr = new byte[dataAt];
        var vol = new[] { new MemoryStream(), new MemoryStream() };
        foreach (var v in vol) v.Write(new byte[84]);
        vol[0].Write(new byte[dataAt - 84]);
        W(hdr, 0, 0x28635349); W(hdr, 4, 2 << 24 | 1200); W(hdr, 12, h2); W(hdr, 16, h2);
        W(hdr, h2 + 12, 400); W(hdr, h2 + 28, 2); W(hdr, h2 + 40, 6); W(hdr, h2 + 44, 8);
        W(hdr, h2 + 62 + 3 * 4, 346); W(hdr, h2 + 346 + 4, 360); W(hdr, h2 + 360, 390); W(hdr, h2 + 360 + 26, 5);
        Encoding.ASCII.GetBytes("Game").CopyTo(hdr, h2 + 390);
        var text = entries + 6 * 87;
        int Name(string s) { Encoding.ASCII.GetBytes(s).CopyTo(hdr, text); text += s.Length + 1; return text - s.Length - 1 - table; }
        W(hdr, table, Name("System")); W(hdr, table + 4, Name("Maps"));
        byte[] split1 = [], split2 = [];
        for (var i = 0; i < 6; i++)
        {
            var (path, data) = (files ?? GameFiles)[i];
            var stored = new MemoryStream();
            if ((flags[i] & 4) == 0) stored.Write(data);
            else
                foreach (var chunk in data.Chunk(2000))
                {
                    var z = new MemoryStream();
                    using (var deflate = new DeflateStream(z, CompressionLevel.Optimal, true)) deflate.Write(chunk);
                    stored.Write(BitConverter.GetBytes((ushort)z.Length));
                    stored.Write(z.ToArray());
                }
            var s = stored.ToArray();
            if ((flags[i] & 2) != 0)
                for (var k = 0; k < s.Length; k++)
                {
                    var x = (byte)(s[k] + k % 71);
                    s[k] = (byte)((x << 2 | x >> 6) ^ 0xD5);
                }
            var v = i <= 3 ? 0 : 1;
            var e = entries + i * 87;
            W(hdr, e, flags[i], 2); W(hdr, e + 2, data.Length, 8); W(hdr, e + 10, s.Length, 8); W(hdr, e + 18, vol[v].Length, 8);
            MD5.HashData(data).CopyTo(hdr, e + 26);
            W(hdr, e + 58, Name(Path.GetFileName(path))); W(hdr, e + 62, path.StartsWith("Maps") ? 1 : 0, 2); W(hdr, e + 85, v + 1, 2);
            if (i != 3) vol[v].Write(s);
            else
            {
                var cut = 2 + BitConverter.ToUInt16(stored.ToArray()) + 1;
                (split1, split2) = (s[..cut], s[cut..]);
                vol[0].Write(split1);
                vol[1].Write(split2);
            }
        }
        // volume headers: first and last file index, the first file's part (offset, expanded, compressed), the last's
        var v1 = vol[0].ToArray();
        W(v1, 0, 0x28635349); W(v1, 28, 0); W(v1, 32, 3);
        W(v1, 60, v1.Length - split1.Length, 8); W(v1, 68, split1.Length, 8); W(v1, 76, split1.Length, 8);
        var v2 = vol[1].ToArray();
        W(v2, 0, 0x28635349); W(v2, 28, 3); W(v2, 32, 5);
        W(v2, 36, 84, 8); W(v2, 44, split2.Length, 8); W(v2, 52, split2.Length, 8);
        Directory.CreateDirectory(dir);
        if (inCab) for (var k = 0; k < hdr.Length; k++) v1[k] |= hdr[k];
        else File.WriteAllBytes(Path.Combine(dir, "data1.hdr"), hdr);
        File.WriteAllBytes(Path.Combine(dir, "data1.cab"), v1);
        File.WriteAllBytes(Path.Combine(dir, "data2.cab"), v2);
        return Path.Combine(dir, inCab ? "data1.cab" : "data1.hdr");
    }

    private static void W(byte[] b, int at, long value, int size = 4) => BitConverter.GetBytes(value).AsSpan(0, size).CopyTo(b.AsSpan(at));
}
