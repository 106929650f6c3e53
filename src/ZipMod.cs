/*
 * Reads a zip's central directory (classic or zip64), decodes and CRC-checks entries, and builds
 * new text for them from a payload of patch lines, whole replacement files and id links. The new
 * bytes go out as stored entries after the recorded end, followed by a rebuilt directory and zip64
 * end records. Apply first resolves everything through a read-only handle, then writes the
 * original length to lenFile before it touches the archive, and writes the patched length only
 * after the new end records. Restore compares both recorded lengths with the archive's current
 * length before cutting it back. SetJsonString and RestoreJsonString share a three-line record
 * file holding the path, the key and the first value found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Patches, without ever rewriting the archive.
//
// Instead: append the patched copies after the end of the file, build a new central directory
// that points at those copies, leave the old bytes where they are untouched, and cut the file back
// to its old length on restore. Nothing that was in the archive before is ever written over.
internal static class ZipMod
{
    /// <summary>
    /// Every payload entry for one mod sits under Prefix plus the mod's relative path and a slash.
    /// </summary>
    public const string Prefix = "tarib_zip/";

    // Resilient to another app holding the mod open at the moment we need it.
    public static FileStream OpenRW(string path)
    {
        // Up to 121 attempts with a 500 ms sleep between them, so about 60 seconds of waiting
        // before the last IOException is rethrown; FileShare.Read lets others keep reading but not
        // writing.
        for (var i = 0; ; i++)
        {
            try { return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); }
            catch (IOException) { if (i >= 120) throw; System.Threading.Thread.Sleep(500); }
        }
    }

    /// <summary>
    /// One central directory record. Raw keeps the whole record so unchanged entries can be written
    /// back byte for byte; sizes and the local header offset are the 32-bit fields.
    /// </summary>
    class Ent { public string Name; public byte[] Raw; public int Method; public uint Crc; public uint CSize, USize, LhOff; }

    static uint U32(byte[] b, int o) { return BitConverter.ToUInt32(b, o); }
    static ushort U16(byte[] b, int o) { return BitConverter.ToUInt16(b, o); }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full and
    /// throws at end of stream.
    /// </summary>
    static void ReadFull(Stream s, byte[] buf)
    {
        int n = 0;
        while (n < buf.Length)
        {
            int k = s.Read(buf, n, buf.Length - n);
            if (k <= 0) throw new EndOfStreamException();
            n += k;
        }
    }

    static List<Ent> ReadCd(FileStream f, long end)
    {
        // The tail is big enough for the 22-byte end record plus the largest comment a zip allows,
        // or the whole file if it is shorter.
        int tailLen = (int)Math.Min(end, 65558L);
        byte[] tail = new byte[tailLen];
        f.Seek(end - tailLen, SeekOrigin.Begin);
        ReadFull(f, tail);
        int eo = -1;
        // Scanning backward finds the end record nearest the end of the file, which is the one
        // this class writes after a patch.
        for (int i = tailLen - 22; i >= 0; i--)
            if (tail[i] == 0x50 && tail[i + 1] == 0x4B && tail[i + 2] == 0x05 && tail[i + 3] == 0x06)
            { eo = i; break; }
        if (eo < 0) throw new Exception("no EOCD");
        long cdSize = U32(tail, eo + 12), cdOff = U32(tail, eo + 16);
        // A zip64 locator is 20 bytes directly before the classic end record; its 8-byte field at
        // offset 8 gives where the zip64 end record starts, whose size and offset then override
        // the 32-bit values.
        if (eo >= 20 && tail[eo - 20] == 0x50 && tail[eo - 19] == 0x4B && tail[eo - 18] == 0x06 && tail[eo - 17] == 0x07)
        {
            long l64 = BitConverter.ToInt64(tail, eo - 20 + 8);
            byte[] z = new byte[56];
            f.Seek(l64, SeekOrigin.Begin); ReadFull(f, z);
            if (z[0] != 0x50 || z[1] != 0x4B || z[2] != 0x06 || z[3] != 0x06) throw new Exception("bad zip64 EOCD");
            cdSize = BitConverter.ToInt64(z, 40);
            cdOff = BitConverter.ToInt64(z, 48);
        }
        // A directory that would reach past end is rejected, so a truncated or foreign file fails
        // here rather than later.
        if (cdOff < 0 || cdSize <= 0 || cdOff + cdSize > end) throw new Exception("bad central directory");
        byte[] cd = new byte[cdSize];
        f.Seek(cdOff, SeekOrigin.Begin);
        ReadFull(f, cd);
        var list = new List<Ent>();
        int p = 0;
        while (p < cd.Length)
        {
            if (U32(cd, p) != 0x02014B50) throw new Exception("bad central directory record");
            // Fixed record part is 46 bytes; the name, extra and comment lengths at offsets 28, 30
            // and 32 give the full record length.
            ushort nl = U16(cd, p + 28), el = U16(cd, p + 30), cl = U16(cd, p + 32);
            int recLen = 46 + nl + el + cl;
            var e = new Ent();
            e.Raw = new byte[recLen];
            Buffer.BlockCopy(cd, p, e.Raw, 0, recLen);
            e.Name = Encoding.UTF8.GetString(cd, p + 46, nl);
            e.Method = U16(cd, p + 10);
            e.Crc = U32(cd, p + 16);
            e.CSize = U32(cd, p + 20); e.USize = U32(cd, p + 24); e.LhOff = U32(cd, p + 42);
            // Entries that need zip64 extra fields are refused, so every size and offset used
            // later fits in 32 bits.
            if (e.CSize == 0xFFFFFFFF || e.USize == 0xFFFFFFFF || e.LhOff == 0xFFFFFFFF) throw new Exception("zip64 record");
            list.Add(e);
            p += recLen;
        }
        return list;
    }

    static byte[] ReadEntry(FileStream f, Ent e)
    {
        byte[] lh = new byte[30];
        f.Seek(e.LhOff, SeekOrigin.Begin);
        ReadFull(f, lh);
        if (U32(lh, 0) != 0x04034B50) throw new Exception("bad local header: " + e.Name);
        // Data starts after the local header's own name and extra lengths, which can differ from
        // the central record's.
        f.Seek(e.LhOff + 30 + U16(lh, 26) + U16(lh, 28), SeekOrigin.Begin);
        byte[] comp = new byte[e.CSize];
        ReadFull(f, comp);
        byte[] data;
        // Method 0 is stored and method 8 is raw deflate, which DeflateStream reads directly; the
        // CRC from the central record is checked after decoding.
        if (e.Method == 0) data = comp;
        else if (e.Method == 8)
        {
            using (var ds = new DeflateStream(new MemoryStream(comp), CompressionMode.Decompress))
            using (var o = new MemoryStream()) { ds.CopyTo(o); data = o.ToArray(); }
        }
        else throw new Exception("compression " + e.Method + ": " + e.Name);
        if (Crc32(data) != e.Crc) throw new Exception("crc: " + e.Name);
        return data;
    }

    static uint[] table;
    public static uint Crc32(byte[] b)
    {
        // The table is filled on the first call and reused after that.
        if (table == null)
        {
            table = new uint[256];
            // Standard zip CRC-32 with reflected polynomial 0xEDB88320, starting at and finishing
            // with an xor of 0xFFFFFFFF; an empty array gives 0.
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
        }
        uint crc = 0xFFFFFFFFu;
        foreach (byte v in b) crc = table[(crc ^ v) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// Entry names the archive entry; A, B and C mean different things per Kind: replace uses A to
    /// B, append adds A, dellines drops lines starting with A, tomlset puts key B with value C in
    /// table A.
    /// </summary>
    class Patch { public string Kind, Entry, A, B, C; public bool Required; }

    static string B64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }

    static List<Patch> ParsePatches(string text)
    {
        // The first line must read TARIBZP1; each further non-blank line is
        // kind|required|entry|A|B|C, with the last four in base64 UTF-8.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "TARIBZP1") throw new Exception("patches.txt");
        var list = new List<Patch>();
        foreach (string line in lines.Skip(1))
        {
            if (line.Trim().Length == 0) continue;
            string[] p = line.Split('|');
            list.Add(new Patch { Kind = p[0], Required = p[1] == "1", Entry = B64(p[2]), A = B64(p[3]), B = B64(p[4]), C = B64(p[5]) });
        }
        return list;
    }

    static int Count(string s, string find)
    {
        int n = 0, at = 0;
        // Counts non-overlapping ordinal matches, so Count("aaaa", "aa") is 2.
        while ((at = s.IndexOf(find, at, StringComparison.Ordinal)) >= 0) { n++; at += find.Length; }
        return n;
    }

    // Returns whether the patch could be applied.
    static bool ApplyOne(ref string text, Patch p)
    {
        switch (p.Kind)
        {
            case "replace":
                // The anchor must occur exactly once, so a missing or repeated anchor fails
                // instead of editing the wrong place.
                if (Count(text, p.A) != 1) return false;
                text = text.Replace(p.A, p.B);
                return true;
            case "append":
                // Trailing newlines are trimmed before one is added, so "x\n\n" with A "y" becomes
                // "x\ny".
                text = text.TrimEnd('\n') + "\n" + p.A;
                return true;
            case "dellines":
            {
                string[] lines = text.Split('\n');
                string[] kept = lines.Where(l => !l.Trim().StartsWith(p.A, StringComparison.Ordinal)).ToArray();
                text = string.Join("\n", kept);
                // Succeeds only when at least one line was removed; a trailing \r is cut by Trim,
                // so CRLF lines still match.
                return kept.Length != lines.Length;
            }
            case "tomlset":
            {
                // Set a key inside a TOML table, adding it at the table's end when it is missing.
                var lines = text.Split('\n').ToList();
                // The table runs to the next line starting with "[" (which also catches [[array]]
                // headers) or to the end of the text.
                int at = lines.FindIndex(l => l.Trim() == "[" + p.A + "]");
                if (at < 0) return false;
                int end = lines.Count;
                for (int i = at + 1; i < lines.Count; i++)
                    if (lines[i].Trim().StartsWith("[")) { end = i; break; }
                // The indent of a new key follows the last non-blank, non-comment line in the
                // table, falling back to two tabs.
                string indent = "\t\t";
                for (int i = at + 1; i < end; i++)
                {
                    string t = lines[i].Trim();
                    int eq = t.IndexOf('=');
                    if (eq > 0)
                    {
                        // Key names are compared with spaces and quotes stripped; a match rewrites
                        // the whole line, keeping only its leading whitespace, with C written
                        // exactly as given.
                        if (t.Substring(0, eq).Trim().Trim('"') == p.B)
                        {
                            lines[i] = Lead(lines[i]) + p.B + " = " + p.C;
                            text = string.Join("\n", lines);
                            return true;
                        }
                    }
                    if (t.Length > 0 && !t.StartsWith("#")) indent = Lead(lines[i]);
                }
                // The new key goes above the table's trailing blank lines: with "[t]", "a = 1", ""
                // and "[n]", end is 3, ins becomes 2, and the blank line stays before "[n]".
                int ins = end;
                while (ins - 1 > at && lines[ins - 1].Trim().Length == 0) ins--;
                lines.Insert(ins, indent + p.B + " = " + p.C);
                text = string.Join("\n", lines);
                return true;
            }
            default:
                throw new Exception("patch kind " + p.Kind);
        }
    }

    static string Lead(string l) { return l.Substring(0, l.Length - l.TrimStart().Length); }

    // A key's value as it currently is in a TOML file, without disturbing the file.
    static string TomlValue(string text, string section, string key)
    {
        bool inside = false;
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("["))
            {
                inside = line == "[" + section + "]";
                continue;
            }
            int eq = line.IndexOf('=');
            // Any header line switches the in-table state; keys here are compared trimmed but not
            // unquoted, the first match wins, surrounding quotes are stripped from the value, and
            // null means not found.
            if (!inside || eq <= 0 || line.Substring(0, eq).Trim() != key) continue;
            return line.Substring(eq + 1).Trim().Trim('"');
        }
        return null;
    }

    static byte[] SetMetaId(byte[] file, string id)
    {
        string meta = Encoding.UTF8.GetString(file);
        // Only an id line that follows a newline is matched, so an id on the very first line is
        // not found; at + 7 is just past the opening quote.
        int at = meta.IndexOf("\nid = \"", StringComparison.Ordinal);
        if (at < 0) throw new Exception("meta id");
        int close = meta.IndexOf('"', at + 7);
        meta = meta.Substring(0, at + 7) + id + meta.Substring(close);
        // The value up to the next quote is replaced, and the result is encoded without a byte
        // order mark.
        return new UTF8Encoding(false).GetBytes(meta);
    }

    static byte[] LocalHeader(byte[] name, uint crc, int size)
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        bw.Write(0x04034B50u);
        // Method 0 with no flags means stored data, so compressed and uncompressed sizes are both
        // the data length; no extra field is written, which keeps the 30-byte header plus name
        // that ReadEntry expects.
        bw.Write((ushort)10); bw.Write((ushort)0); bw.Write((ushort)0);
        bw.Write((ushort)0); bw.Write((ushort)0x21);
        bw.Write(crc); bw.Write((uint)size); bw.Write((uint)size);
        bw.Write((ushort)name.Length); bw.Write((ushort)0);
        bw.Write(name);
        return ms.ToArray();
    }

    static byte[] CdRecord(byte[] name, uint crc, int size, long off, byte[] template)
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        bw.Write(0x02014B50u);
        // With a template, version-made-by and external attributes come from the record being
        // replaced, so the entry's attributes survive the patch.
        bw.Write(template != null ? U16(template, 4) : (ushort)10);   // version made by
        bw.Write((ushort)10); bw.Write((ushort)0); bw.Write((ushort)0);
        bw.Write((ushort)0);
        bw.Write((ushort)0x21);                                       // DOS date, valid
        bw.Write(crc); bw.Write((uint)size); bw.Write((uint)size);
        bw.Write((ushort)name.Length); bw.Write((ushort)0); bw.Write((ushort)0);
        bw.Write((ushort)0); bw.Write((ushort)0);
        bw.Write(template != null ? U32(template, 38) : 0x81A40000u); // external attributes
        // Written as 32 bits; Apply refuses any offset above 0xFFFFFFF0 before it gets here.
        bw.Write((uint)off);
        bw.Write(name);
        return ms.ToArray();
    }

    // Patches one mod. Returns empty on success, or a note when optional patches were skipped;
    // failures throw. Skipped patches are counted in skippedCount.
    public static string Apply(string zip, string rel, List<ZipArchiveEntry> payload, string lenFile, out int skippedCount)
    {
        // For rel "a\b" the prefix is "tarib_zip/a/b/"; read throws through First when the payload
        // lacks the requested name.
        string pre = Prefix + rel.Replace('\\', '/') + "/";
        Func<string, byte[]> read = name =>
        {
            ZipArchiveEntry e = payload.First(x => x.FullName == name);
            using (Stream s = e.Open()) using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        };

        List<Patch> patches = ParsePatches(Encoding.UTF8.GetString(read(pre + "patches.txt")));
        var replacements = new Dictionary<string, byte[]>();
        foreach (var e in payload.Where(x => x.FullName.StartsWith(pre + "files/", StringComparison.Ordinal)))
            replacements[e.FullName.Substring((pre + "files/").Length)] = read(e.FullName);

        // Each ids.txt line is target|source|section|key: a replaced file, a TOML entry in the
        // archive, and where its id sits.
        List<string> idLines = payload.Any(x => x.FullName == pre + "ids.txt")
            ? Encoding.UTF8.GetString(read(pre + "ids.txt")).Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList()
            : new List<string>();

        var updated = new Dictionary<string, byte[]>();
        skippedCount = 0;
        long end;
        List<Ent> cd;
        using (var f = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            end = f.Length;
            cd = ReadCd(f, end);

            var existing = new Dictionary<string, Ent>();
            foreach (var e in cd) existing[e.Name] = e;
            var current = new Dictionary<string, string>();
            var original = new Dictionary<string, string>();

            // Resolve every patch before writing a byte, into new contents. Any failure abandons the
            // whole mod and leaves the archive exactly as it was.
            foreach (Patch p in patches)
            {
                // Each entry is decoded once; later patches for the same entry chain on its
                // current text, while original keeps the decoded text for comparison and id
                // lookups.
                if (current.ContainsKey(p.Entry)) continue;
                Ent e;
                if (!existing.TryGetValue(p.Entry, out e))
                {
                    if (p.Required) throw new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: " + p.Entry);
                    continue;
                }
                current[p.Entry] = Encoding.UTF8.GetString(ReadEntry(f, e));
                original[p.Entry] = current[p.Entry];
            }
            foreach (Patch p in patches)
            {
                // Skips are counted per patch, so three optional patches on one missing entry add
                // three.
                if (!current.ContainsKey(p.Entry)) { skippedCount++; continue; }
                string text = current[p.Entry];
                if (ApplyOne(ref text, p)) current[p.Entry] = text;
                else if (p.Required) throw new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: " + p.Entry);
                else skippedCount++;
            }
            // Replacement files go in first, so an entry that is both replaced and patched ends up
            // with the patched text.
            foreach (var kv in replacements) updated[kv.Key] = kv.Value;
            // An id read from a TOML entry of the archive is written into a replaced file's meta id.
            foreach (string line in idLines)
            {
                string[] p = line.Split('|');
                if (!updated.ContainsKey(p[0])) continue;
                string cur;
                // The id comes from the source entry's text before any patch, read from the
                // archive when no patch loaded it.
                if (!original.TryGetValue(p[1], out cur))
                {
                    Ent e;
                    if (!existing.TryGetValue(p[1], out e)) throw new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: " + p[1]);
                    cur = Encoding.UTF8.GetString(ReadEntry(f, e));
                }
                string id = TomlValue(cur, p[2], p[3]);
                if (string.IsNullOrEmpty(id)) throw new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: " + p[1]);
                updated[p[0]] = SetMetaId(updated[p[0]], id);
            }
            foreach (var kv in current)
                if (kv.Value != original[kv.Key]) { updated[kv.Key] = new UTF8Encoding(false).GetBytes(kv.Value); }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(lenFile));
        // The original length is on disk before any byte of the archive changes, so Restore can
        // cut back even if writing fails partway.
        File.WriteAllText(lenFile, end.ToString());

        var beyond = new Dictionary<string, Tuple<uint, int, long>>();
        using (var ow = OpenRW(zip))
        {
            // Appending starts exactly at the length read earlier; anything the file gained since
            // then is cut off.
            ow.SetLength(end);
            ow.Seek(end, SeekOrigin.Begin);
            foreach (var kv in updated)
            {
                byte[] name = Encoding.UTF8.GetBytes(kv.Key), data = kv.Value;
                uint crc = Crc32(data);
                long at = ow.Position;
                // No zip64 extra fields are written, so every local header offset must fit in 32
                // bits.
                if (at > 0xFFFFFFF0L) throw new Exception("archive too large");
                byte[] lh = LocalHeader(name, crc, data.Length);
                ow.Write(lh, 0, lh.Length);
                ow.Write(data, 0, data.Length);
                beyond[kv.Key] = Tuple.Create(crc, data.Length, at);
            }
            // The new directory follows the appended data; the old directory and end record stay
            // in place but are no longer the last ones, so ReadCd and other readers skip them.
            long cdAt = ow.Position;
            long newCount = 0;
            var swapped = new HashSet<string>();
            // Original order is kept; untouched records still point into the original bytes, and
            // swapped ones point at the appended copies.
            foreach (var e in cd)
            {
                byte[] rec = e.Raw;
                Tuple<uint, int, long> u;
                if (beyond.TryGetValue(e.Name, out u))
                {
                    rec = CdRecord(Encoding.UTF8.GetBytes(e.Name), u.Item1, u.Item2, u.Item3, e.Raw);
                    swapped.Add(e.Name);
                }
                ow.Write(rec, 0, rec.Length);
                newCount++;
            }
            // Names not already in the archive get fresh records after all the original ones.
            foreach (var kv in beyond)
                if (!swapped.Contains(kv.Key))
                {
                    byte[] rec = CdRecord(Encoding.UTF8.GetBytes(kv.Key), kv.Value.Item1, kv.Value.Item2, kv.Value.Item3, null);
                    ow.Write(rec, 0, rec.Length);
                    newCount++;
                }
            long cdSize = ow.Position - cdAt;
            long eocdAt = ow.Position;
            var bw = new BinaryWriter(ow);
            // Zip64 end record and locator, then a classic end record that defers to them.
            bw.Write(0x06064B50u); bw.Write((long)44);
            bw.Write((ushort)20); bw.Write((ushort)20);
            bw.Write((uint)0); bw.Write((uint)0);
            // The 56-byte zip64 record carries the entry count twice (this disk and total), the
            // directory size and its offset.
            bw.Write(newCount); bw.Write(newCount); bw.Write(cdSize); bw.Write(cdAt);
            // The locator gives disk 0, the zip64 record's offset and a total of one disk.
            bw.Write(0x07064B50u); bw.Write((uint)0); bw.Write(eocdAt); bw.Write((uint)1);
            bw.Write(0x06054B50u); bw.Write((ushort)0); bw.Write((ushort)0);
            // The all-ones counts and size tell readers to take those values from the zip64
            // record.
            bw.Write((ushort)0xFFFF); bw.Write((ushort)0xFFFF); bw.Write(0xFFFFFFFFu);
            bw.Write((uint)Math.Min(cdAt, 0xFFFFFFFFL)); bw.Write((ushort)0);
            // Flushed before ow.Length is read, so the recorded patched length covers the end
            // records.
            bw.Flush();
            File.WriteAllText(ModdedLenFile(lenFile), ow.Length.ToString());
        }

        // Every written entry is read back and compared with what was meant to be written.
        using (var chk = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The archive is re-parsed from its new end, and each updated entry is decoded,
            // CRC-checked and compared byte for byte with what was meant to be written.
            List<Ent> after = ReadCd(chk, chk.Length);
            if (after.Count < cd.Count) throw new Exception("فشل التحقق بعد الكتابة: " + rel);
            var byName = new Dictionary<string, Ent>();
            foreach (var e in after) byName[e.Name] = e;
            foreach (var kv in updated)
            {
                Ent e;
                if (!byName.TryGetValue(kv.Key, out e) || !ReadEntry(chk, e).SequenceEqual(kv.Value))
                    throw new Exception("فشل التحقق بعد الكتابة: " + kv.Key);
            }
        }
        // A non-empty note is returned only when at least one optional patch was skipped.
        return skippedCount > 0 ? "تعديلات اختيارية لم تجد مكانها في نسختك من اللعبة" : "";
    }

    // Sets a string value in a JSON file in place. The value is recorded once, so restore puts
    // back what the mod found, not what it was later told to make.
    public static int SetJsonString(string path, string key, string value, string recordFile)
    {
        if (!File.Exists(path)) return 0;
        string text = File.ReadAllText(path, Encoding.UTF8);
        // Matches the first "key": "value" pair whose value has no double quote character; 0 is
        // returned when the file or the key is missing or the check after writing fails, and 1
        // otherwise.
        var pat = new Regex("(\"" + Regex.Escape(key) + "\"\\s*:\\s*\")([^\"]*)(\")");
        Match m = pat.Match(text);
        if (!m.Success) return 0;
        // The record file holds path, key and old value on three lines and is written only when
        // absent, so repeated calls keep the first value seen.
        if (!File.Exists(recordFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(recordFile));
            File.WriteAllText(recordFile, path + "\n" + key + "\n" + m.Groups[2].Value, new UTF8Encoding(false));
        }
        if (m.Groups[2].Value == value) return 1;
        text = text.Substring(0, m.Index) + m.Groups[1].Value + value + m.Groups[3].Value + text.Substring(m.Index + m.Length);
        File.WriteAllText(path, text, new UTF8Encoding(false));
        // The file is read again and the value matched once more, so a write that did not take
        // returns 0.
        Match check = pat.Match(File.ReadAllText(path, Encoding.UTF8));
        return check.Success && check.Groups[2].Value == value ? 1 : 0;
    }

    public static void RestoreJsonString(string recordFile)
    {
        if (!File.Exists(recordFile)) return;
        string[] r = File.ReadAllText(recordFile, Encoding.UTF8).Split('\n');
        // The old value is written back only when the file still exists and the key still matches;
        // the record is deleted in every case.
        if (r.Length >= 3 && File.Exists(r[0]))
        {
            string text = File.ReadAllText(r[0], Encoding.UTF8);
            var pat = new Regex("(\"" + Regex.Escape(r[1]) + "\"\\s*:\\s*\")([^\"]*)(\")");
            Match m = pat.Match(text);
            if (m.Success)
                File.WriteAllText(r[0], text.Substring(0, m.Index) + m.Groups[1].Value + r[2] + m.Groups[3].Value + text.Substring(m.Index + m.Length), new UTF8Encoding(false));
        }
        File.Delete(recordFile);
    }

    // Where the length of the patched archive is recorded, beside its original length.
    public static string ModdedLenFile(string lenFile)
    {
        // "x.tarib_len" becomes "x.tarib_zlen"; any other name just gets ".z" added.
        return lenFile.EndsWith(".tarib_len", StringComparison.Ordinal)
            ? lenFile.Substring(0, lenFile.Length - ".tarib_len".Length) + ".tarib_zlen"
            : lenFile + ".z";
    }

    // Cuts the archive back to its recorded original length, unless it has changed since it was patched.
    public static void Restore(string zip, string lenFile)
    {
        string modded = ModdedLenFile(lenFile);
        if (File.Exists(lenFile))
        {
            // With end 1000 and moddedEnd 1500, an archive now 1500 long is cut to 1000, while one
            // now 1600 long is left alone.
            long end = long.Parse(File.ReadAllText(lenFile).Trim());
            long moddedEnd = File.Exists(modded) ? long.Parse(File.ReadAllText(modded).Trim()) : -1;
            // Only cut back when the archive still has the length this tool left it with.
            if (File.Exists(zip))
                using (var f = OpenRW(zip))
                    if (f.Length >= end && (moddedEnd < 0 || f.Length == moddedEnd)) f.SetLength(end);
            // The length records are deleted whether or not the archive was cut, so a later
            // Restore does nothing.
            File.Delete(lenFile);
        }
        if (File.Exists(modded)) File.Delete(modded);
    }

    public static void CleanupBackup(string backup)
    {
        if (!Directory.Exists(backup)) return;
        // Only patched-length records are removed from the backup tree, in all subfolders;
        // original-length records stay.
        foreach (string f in Directory.GetFiles(backup, "*.tarib_zlen", SearchOption.AllDirectories)) File.Delete(f);
    }
}
