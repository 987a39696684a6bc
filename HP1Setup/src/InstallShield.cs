/*
 * Extract reads the header volume into the byte array h and builds one Fd record per file entry
 * with F. It then follows 71 linked lists of group records, each naming an inclusive range of file
 * indexes. For each file it builds a sanitized relative path with SafeRelative and writes the data
 * through Read into a temporary file, which is moved into place only after Read returns. Read
 * drives a Reader, which opens numbered .cab volumes through VolumeFile and FileCI, seeks to the
 * file's bytes and carries on into the next volume when one runs out. The local functions all use
 * h, major and table as captured from Extract, so they work only once those are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// Unpacks an InstallShield cabinet (data1.hdr + data1.cab volumes) into a
// directory tree, decompressing and checking each file on the way.
internal static class InstallShield
{
    /// <summary>
    /// first may name any volume. The return value counts only the files moved into place; repeated
    /// paths are not counted.
    /// </summary>
    public static int Extract(string first, string outDir)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(first))!;
        var fn = Path.GetFileName(first);
        // For "data1.hdr" the cut falls at index 4, so prefix is "data". A name with no digit or
        // dot is used whole.
        int cut = fn.IndexOfAny("0123456789.".ToCharArray());
        string prefix = cut < 0 ? fn : fn[..cut];

        // The .hdr volume is preferred; a lone first .cab volume is read as the header instead.
        string hdr = VolumeFile(1, "hdr") ?? VolumeFile(1, "cab")
            ?? throw new InvalidDataException($"no {prefix}1.hdr or {prefix}1.cab");
        byte[] h = System.IO.File.ReadAllBytes(hdr);
        if (h.Length < 20 || U32(h, 0) != 0x28635349u)
            throw new InvalidDataException(Path.GetFileName(hdr) + " is not an InstallShield cabinet");

        uint ver = U32(h, 4);
        uint head = U32(h, 12);
        uint descOff = U32(h, 16);
        // With ver 0x01009000 the top byte is 1 and bits 12–15 give major 9. With top byte 2 or 4,
        // the low 16 bits divided by 100 give the major, so 600 gives 6. Any other top byte gives
        // 0, which F and Reader handle with the major-5 layout.
        int major = (int)(ver >> 24) == 1 ? (int)(ver >> 12 & 0xF)
            : (ver >> 24) is 2 or 4 ? (int)(ver & 0xFFFF) / 100 : 0;
        if (descOff == 0) throw new InvalidDataException("no cabinet descriptor");

        // Offsets in the header are relative to descriptor, not to the start of h.
        int descriptor = (int)head;
        uint fileTableOffset = U32(h, descriptor + 12);
        uint dirCount = U32(h, descriptor + 28);
        uint fileCount = U32(h, descriptor + 40);
        uint fileEntriesOffset = U32(h, descriptor + 44);
        int table = descriptor + (int)fileTableOffset;
        // every file entry takes at least four bytes of the header
        if (fileCount > (uint)h.Length / 4)
            throw new InvalidDataException($"{fileCount} files do not fit in {Path.GetFileName(hdr)}");

        var f = new Fd[(int)fileCount];
        for (int i = 0; i < f.Length; i++) f[i] = F(i);

        var done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int c = 0;
        // The 71 list heads are 32-bit offsets stored from descriptor+62 onward; a zero head is an
        // empty list.
        for (int t = 0; t < 71; t++)
        {
            uint n = U32(h, descriptor + 62 + t * 4);
            while (n != 0)
            {
                // In each node, +4 holds the offset of its group record and +8 the next node. n
                // becomes 0 at the end of the chain.
                int tt = descriptor + (int)n;
                int d0 = descriptor + (int)U32(h, tt + 4);
                n = U32(h, tt + 8);
                string group = Text(descriptor + (int)U32(h, d0));
                // The group's first and last file indexes follow its name offset, 72 bytes further
                // on for major 5 and below and 18 bytes for later majors.
                int l0 = d0 + 4 + (major <= 5 ? 72 : 18);
                uint start = U32(h, l0), end = U32(h, l0 + 4);
                // The range is inclusive. The second test stops indexes past the file table.
                for (uint i = start; i <= end && i < fileCount; i++)
                {
                    var file = f[i];
                    // Entries with flag 8, no name or no data are skipped, so they neither count
                    // nor produce files.
                    if ((file.Flags & 0x08) != 0 || file.NameOffset == 0 || file.DataOffset == 0) continue;
                    string rel = SafeRelative(group, Text(table + Dw(file.DirIndex)), Text(table + (int)file.NameOffset));
                    // A linked entry takes its bytes from the entry at LinkPrevious and its name
                    // from entry i.
                    int first1 = (file.LinkFlags & 1) != 0 ? (int)file.LinkPrevious : (int)i;
                    string target = Path.Combine(outDir, rel);
                    string temp = target + ".hp1part";
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    Read(first1, f[first1], temp);
                    // Keys compare case-insensitively, so paths that differ only in case are
                    // treated as one path.
                    if (!done.TryAdd(rel, target))
                    {
                        // a repeated path must hold the same bytes as the first copy
                        bool same = new FileInfo(temp).Length == new FileInfo(done[rel]).Length
                            && File.ReadAllBytes(temp).AsSpan().SequenceEqual(File.ReadAllBytes(done[rel]));
                        File.Delete(temp);
                        if (!same) throw new InvalidDataException("two different files for " + rel);
                        continue;
                    }
                    File.Move(temp, target);
                    c++;
                }
            }
        }
        return c;

        // For major 17 and up, names are UTF-16 ending at an aligned pair of zero bytes. Older
        // names are Latin-1 up to the first zero byte. A missing terminator makes the read run
        // past h and throw.
        string Text(long at)
        {
            int p = checked((int)at);
            if (major >= 17)
            {
                int e = p;
                while (h[e] != 0 || h[e + 1] != 0) e += 2;
                return Encoding.Unicode.GetString(h, p, e - p);
            }
            int z = Array.IndexOf(h, (byte)0, p);
            return Encoding.Latin1.GetString(h, p, z - p);
        }
        // Returns slot i of the table. In the old layout the first dirCount slots precede the file
        // entry offsets that F reads.
        int Dw(long i) => (int)U32(h, table + (int)(i * 4));

        Fd F(int i)
        {
            var o = new Fd();
            // Only majors 0 and 5 use the offset-table layout, always from volume 1. Every other
            // major reads the fixed records below.
            if (major is 0 or 5)
            {
                int e = table + Dw(dirCount + i);
                o.Volume = 1;
                o.NameOffset = U32(h, e);
                o.DirIndex = U32(h, e + 4);
                o.Flags = U16(h, e + 8);
                o.Expanded = U32(h, e + 10);
                o.CompressedSize = U32(h, e + 14);
                o.DataOffset = U32(h, e + 38);
                if (major == 5) Array.Copy(h, e + 42, o.Md5, 0, 16);
            }
            else
            {
                // Newer entries are fixed 87-byte records starting fileEntriesOffset bytes into the table.
                int e = table + (int)fileEntriesOffset + i * 87;
                o.Flags = U16(h, e);
                o.Expanded = U64(h, e + 2);
                o.CompressedSize = U64(h, e + 10);
                o.DataOffset = U64(h, e + 18);
                Array.Copy(h, e + 26, o.Md5, 0, 16);
                o.NameOffset = U32(h, e + 58);
                o.DirIndex = U16(h, e + 62);
                o.LinkPrevious = U32(h, e + 76);
                o.LinkFlags = h[e + 84];
                o.Volume = U16(h, e + 85);
            }
            return o;
        }

        string? VolumeFile(int i, string suffix) => FileCI(dir, $"{prefix}{i}.{suffix}");

        void Read(int index, Fd fd, string path)
        {
            using var r = new Reader(VolumeFile, major, (int)fileCount, index, fd);
            using var output = File.Create(path);
            using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            // left counts stored bytes: compressed size when flag 4 is set, else the expanded
            // size.
            ulong left = (fd.Flags & 4) != 0 ? fd.CompressedSize : fd.Expanded;
            ulong written = 0;
            var chunk = new byte[65536];
            var buf = new byte[65536];
            while (left > 0)
            {
                int got;
                if ((fd.Flags & 4) != 0)
                {
                    // Compressed data is a run of chunks, each a 2-byte length and then that many
                    // deflate bytes. A 1000-byte chunk lowers left by 1002. Each chunk inflates
                    // into at most 64 KiB of buf.
                    r.Read(chunk, 2);
                    int size = U16(chunk, 0);
                    if (size == 0) throw new InvalidDataException($"file {index}: empty chunk");
                    r.Read(chunk, size);
                    using var inflate = new DeflateStream(new MemoryStream(chunk, 0, size), CompressionMode.Decompress);
                    got = 0;
                    int part;
                    while (got < buf.Length && (part = inflate.Read(buf, got, buf.Length - got)) > 0) got += part;
                    left -= (ulong)(2 + size);
                }
                else
                {
                    got = (int)Math.Min(left, (ulong)buf.Length);
                    r.Read(buf, got);
                    left -= (ulong)got;
                }
                md5.AppendData(buf, 0, got);
                output.Write(buf, 0, got);
                written += (ulong)got;
            }
            // The byte count is checked for every file. MD5 is checked only for major 6 and up.
            if (written != fd.Expanded)
                throw new InvalidDataException($"file {index}: {written} bytes, expected {fd.Expanded}");
            if (major >= 6 && !md5.GetHashAndReset().AsSpan().SequenceEqual(fd.Md5))
                throw new InvalidDataException($"file {index}: MD5 differs");
        }
    }

    /// <summary>
    /// Group and dir are split on both separators, and empty segments are dropped. The name is
    /// appended unsplit, so a name holding '/', '\\' or ':' fails the check below. For example,
    /// group "My App" and dir "sub\\x" with name "a.txt" give My_App, sub, x, a.txt.
    /// </summary>
    private static string SafeRelative(string group, string dir, string name)
    {
        string[] parts = (Sanitize(group, true) + "/" + Sanitize(dir, true))
            .Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Append(Sanitize(name, false)).ToArray();
        if (parts.Any(p => p is "" or "." or ".." || p.IndexOfAny([':', '\\', '/', '"', '|', '?', '*']) >= 0))
            throw new InvalidDataException($"unsafe path in the cabinet: {group}/{dir}/{name}");
        return Path.Combine(parts);
    }

    // control and non-ASCII characters become '_'; in directory names so do
    // spaces, angle brackets and square brackets
    internal static string Sanitize(string t, bool isDir) =>
        new(t.Select(c => c < ' ' || c > '~' || (isDir && c is ' ' or '<' or '>' or '[' or ']')
            ? '_' : c).ToArray());

    /// <summary>
    /// An exact match is tried first, then a case-insensitive scan of dir. Returns null when
    /// neither finds the file.
    /// </summary>
    private static string? FileCI(string dir, string name)
    {
        if (File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
        return Directory.EnumerateFiles(dir).FirstOrDefault(
            f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
    }

    private static ushort U16(byte[] b, int at) => BitConverter.ToUInt16(b, at);
    private static uint U32(byte[] b, int at) => BitConverter.ToUInt32(b, at);
    private static ulong U64(byte[] b, int at) => BitConverter.ToUInt64(b, at);

    /// <summary>
    /// Flag bits used here: 1 makes Reader take the file's position from the volume header, 2 turns
    /// on the unscramble, 4 marks chunked deflate data, and 8 makes Extract skip the entry.
    /// </summary>
    private sealed class Fd
    {
        public uint NameOffset, DirIndex, LinkPrevious;
        public ushort Flags;
        public ulong Expanded, CompressedSize, DataOffset;
        public int Volume;
        public byte[] Md5 = new byte[16];
        public byte LinkFlags;
    }

    // one file, spanning volumes; volume returns the path of a numbered volume
    private sealed class Reader : IDisposable
    {
        private readonly Func<int, string, string?> _volume;
        private readonly int _major;
        private readonly int _fileCount;
        private readonly int _index;
        private readonly Fd _f;
        /// <summary>
        /// _s is the open volume and _vol its number. _left is the file's bytes remaining in that
        /// volume. _seed keeps counting across calls and volumes, so each file needs its own
        /// Reader.
        /// </summary>
        private FileStream? _s;
        private int _vol;
        private ulong _left;
        private uint _seed;

        public Reader(Func<int, string, string?> volume, int major, int fileCount, int index, Fd f)
        {
            _volume = volume;
            _major = major;
            _fileCount = fileCount;
            _index = index;
            _f = f;
            int v = f.Volume;
            while (index > Open(v) && major <= 5) v++;
            // A data offset equal to the volume's length leaves no bytes of the file in it.
            if (_s!.Length == (long)f.DataOffset) throw new InvalidDataException($"file {index} is not inside the cabinet");
        }

        // opens volume v and seeks to this file's part in it; returns the
        // index of the last file the volume holds
        private uint Open(int v)
        {
            _s?.Dispose();
            string path = _volume(v, "cab") ?? throw new InvalidDataException($"cabinet volume {v} is missing");
            _s = System.IO.File.OpenRead(path);
            var d = new byte[84];
            // The volume header is 60 bytes in the old layout and 84 in the new one.
            int n = 20 + (_major is 0 or 5 ? 40 : 64);
            if (_s.ReadAtLeast(d, n, false) < n || BitConverter.ToUInt32(d) != 0x28635349)
                throw new InvalidDataException(Path.GetFileName(path) + " is not an InstallShield cabinet");
            ulong curOff, expOff, compOff, sizeOff;
            ulong len, coff, csize, esize;
            if (_major is 0 or 5)
            {
                curOff = BitConverter.ToUInt32(d, 28); len = BitConverter.ToUInt32(d, 32);
                coff = BitConverter.ToUInt32(d, 36); expOff = BitConverter.ToUInt32(d, 40);
                compOff = BitConverter.ToUInt32(d, 44); sizeOff = BitConverter.ToUInt32(d, 48);
                csize = BitConverter.ToUInt32(d, 52); esize = BitConverter.ToUInt32(d, 56);
                // A zero offset is replaced by the sentinel, so the last-file case below falls
                // through.
                if (sizeOff == 0) sizeOff = 0x7fffffff;
            }
            else
            {
                curOff = BitConverter.ToUInt32(d, 28); len = BitConverter.ToUInt32(d, 32);
                coff = BitConverter.ToUInt64(d, 36); expOff = BitConverter.ToUInt64(d, 44);
                compOff = BitConverter.ToUInt64(d, 52); sizeOff = BitConverter.ToUInt64(d, 60);
                csize = BitConverter.ToUInt64(d, 68); esize = BitConverter.ToUInt64(d, 76);
            }

            // In major 5 this sets flag 1 on the shared Fd when the file is the volume's last or
            // first and its size differs from the size the volume records. The change lasts for
            // later reads of the same Fd.
            if (_major == 5)
            {
                if (_index < _fileCount - 1 && _index == (long)len && esize != _f.CompressedSize) _f.Flags |= 1;
                else if (_index > 0 && _index == (long)curOff && compOff != _f.CompressedSize) _f.Flags |= 1;
            }
            ulong at, left, total;
            if ((_f.Flags & 1) != 0)
            {
                // When the file is the volume's last, its part starts at sizeOff; when it is the
                // first, at coff. Otherwise the volume holds none of it: nothing is sought and
                // _left stays as it was.
                if (_index == (long)len && sizeOff != 0x7fffffff) { at = sizeOff; left = csize; total = esize; }
                else if (_index == (long)curOff) { at = coff; left = expOff; total = compOff; }
                else { _vol = v; return (uint)len; }
            }
            else { at = _f.DataOffset; left = _f.Expanded; total = _f.CompressedSize; }
            // _left tracks compressed bytes when flag 4 is set, which matches what Extract's Read
            // counts down.
            _left = (_f.Flags & 4) != 0 ? total : left;
            _s.Seek((long)at, SeekOrigin.Begin);
            _vol = v;
            return (uint)len;
        }

        /// <summary>
        /// Fills exactly size bytes, moving to the next volume when _left runs out. With size 100
        /// and _left 30 it reads 30, opens _vol+1 and reads the other 70. If a new volume holds no
        /// bytes of the file, the next pass throws.
        /// </summary>
        public void Read(byte[] buf, int size)
        {
            for (int b = 0; ;)
            {
                int n = (int)Math.Min((ulong)(size - b), _left);
                if (n == 0) throw new InvalidDataException($"file {_index}: no data left in volume {_vol}");
                if (_s!.ReadAtLeast(buf.AsSpan(b, n), n, false) != n)
                    throw new InvalidDataException($"file {_index}: volume {_vol} ends early");
                b += n; _left -= (ulong)n;
                if (b == size) break;
                Open(_vol + 1);
            }
            if ((_f.Flags & 2) != 0)                  // InstallShield's own scramble
            {
                for (int i = 0; i < size; i++)
                {
                    // Each byte is XORed with 0xD5, rotated right by 2, then reduced by _seed mod
                    // 71. Byte 0xD9 gives c 0x0C, which rotates to 0x03. With seed 5 that becomes
                    // 3-5, which wraps to 0xFE.
                    int c = buf[i] ^ 0xD5;
                    buf[i] = (byte)(((c >> 2 | c << 6) & 0xFF) - _seed % 71);
                    _seed++;
                }
            }
        }

        public void Dispose() => _s?.Dispose();
    }
}
