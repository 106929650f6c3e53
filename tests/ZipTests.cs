/*
 * Drives the program's zip, restore, cleanup, json and unjson commands against files in a fresh
 * temp directory. The test archive holds one stored entry written by hand and two deflated ones. A
 * package zip carries a TARIBZP1 patch list, an added file and an id-copy rule. The tests check
 * the patched text, that new entries are appended after the untouched original bytes with old and
 * new lengths recorded, that restore truncates only while the length still matches, and that json
 * keeps the first original value for unjson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using static Util;

public class ZipTests
{
    static string B64(string s) { return Convert.ToBase64String(Utf8.GetBytes(s)); }
    /// <summary>
    /// Every field except kind and the flag is Base64, whose alphabet has no '|', so entries and
    /// values can contain the separator.
    /// </summary>
    static string P(string kind, bool req, string entry, string a, string b = "", string c = "") { return string.Join("|", kind, req ? "1" : "0", B64(entry), B64(a), B64(b), B64(c)); }

    static void Write(string path, Dictionary<string, string> entries)
    {
        // Update mode adds to the archive that Archive already wrote by hand, while Create starts
        // a new package.
        using (var z = ZipFile.Open(path, File.Exists(path) ? ZipArchiveMode.Update : ZipArchiveMode.Create))
            foreach (var kv in entries)
                using (var w = new StreamWriter(z.CreateEntry(kv.Key).Open(), Utf8)) w.Write(kv.Value);
    }

    // Mono's ZipArchive deflates every entry, so the stored one is written by hand first and the
    // deflated ones are added by ZipArchive in update mode.
    static string Archive(string d)
    {
        string p = Path.Combine(d, "mod.zip");
        byte[] name = Utf8.GetBytes("a.txt"), data = Utf8.GetBytes("hello old world");
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        // Local file header with version 10 and zero flags, method, time and date, so the entry is
        // stored and both sizes equal the data length.
        w.Write(0x04034B50u); w.Write((ushort)10); w.Write(new byte[8]); w.Write(ZipMod.Crc32(data)); w.Write(data.Length); w.Write(data.Length);
        w.Write((short)name.Length); w.Write((short)0); w.Write(name); w.Write(data);
        w.Write(0x02014B50u); w.Write((ushort)10); w.Write((ushort)10); w.Write(new byte[8]); w.Write(ZipMod.Crc32(data)); w.Write(data.Length); w.Write(data.Length);
        // The 16 zero bytes cover the extra and comment lengths, disk, attributes and a local
        // header offset of 0.
        w.Write((short)name.Length); w.Write(new byte[16]); w.Write(name);
        // The end record lists one entry and a central directory of 46 + 5 = 51 bytes, starting at
        // 30 + 5 + 15 = 50, right after the local entry.
        w.Write(0x06054B50u); w.Write(0); w.Write((short)1); w.Write((short)1); w.Write(46 + name.Length); w.Write(30 + name.Length + data.Length); w.Write((short)0);
        File.WriteAllBytes(p, m.ToArray());
        // b.txt has a line to delete, and c.toml's [section] ends in a blank line before [other],
        // where a new key must fit.
        Write(p, new Dictionary<string, string> {
            { "b.txt", "keep\n#del me\nkeep2" },
            { "c.toml", "[section]\n\tid = \"X123\"\n\tfoo = 1\n\n[other]\nbar = 2" } });
        return p;
    }

    static string Package(string d, params string[] patches)
    {
        string p = Path.Combine(d, "pkg-" + Guid.NewGuid().ToString("N") + ".zip");
        // ids.txt asks for d/meta.toml's empty id to be filled from c.toml's [section] id, which
        // the first test sees as X123 in the added entry.
        Write(p, new Dictionary<string, string> {
            { "tarib_zip/mods/m1/patches.txt", "TARIBZP1\n" + string.Join("\n", patches) + "\n" },
            { "tarib_zip/mods/m1/files/d/meta.toml", "name = \"m\"\nid = \"\"\n" },
            { "tarib_zip/mods/m1/ids.txt", "d/meta.toml|c.toml|section|id\n" } });
        return p;
    }

    /// <summary>
    /// Five required patches find their place, and one optional replace targets absent text, so a
    /// run reports one unplaced optional patch.
    /// </summary>
    static readonly string[] Good = {
        P("replace", true, "a.txt", "old", "new"), P("append", true, "b.txt", "added"),
        P("dellines", true, "b.txt", "#del"), P("tomlset", true, "c.toml", "section", "lang", "\"ar\""),
        P("tomlset", true, "c.toml", "section", "foo", "2"), P("replace", false, "a.txt", "absent", "x") };

    static Dictionary<string, string> Read(string zip)
    {
        using (var z = ZipFile.OpenRead(zip))
            return z.Entries.ToDictionary(e => e.FullName, e => { using (var r = new StreamReader(e.Open(), Utf8)) return r.ReadToEnd(); });
    }

    [Fact]
    public void ZipAppendsPatchedEntriesAndRecordsLengths()
    {
        string d = Temp(), zip = Archive(d), len = Path.Combine(d, "backup", "m1.tarib_len");
        byte[] before = File.ReadAllBytes(zip);
        // The backslash form of the mod path and a backup directory that does not exist yet both
        // lead to exit code 0 and a written record.
        var r = Run("zip", zip, Package(d, Good), "mods\\m1", len);
        Assert.Equal(0, r.Item1);
        // The trailing 1 is the count of optional patches that found no place.
        Assert.Equal("تعديلات اختيارية لم تجد مكانها في نسختك من اللعبة 1", r.Item2.TrimEnd('\r', '\n'));
        var t = Read(zip);
        Assert.Equal("hello new world", t["a.txt"]);
        // The line with "#del" is dropped, and the appended text goes on a new line.
        Assert.Equal("keep\nkeep2\nadded", t["b.txt"]);
        // foo is changed in place; lang is new and goes after the section's last key with its tab
        // indent, ahead of the blank line.
        Assert.Equal("[section]\n\tid = \"X123\"\n\tfoo = 2\n\tlang = \"ar\"\n\n[other]\nbar = 2", t["c.toml"]);
        Assert.Equal("name = \"m\"\nid = \"X123\"\n", t["d/meta.toml"]);
        byte[] after = File.ReadAllBytes(zip);
        // The original bytes stay as a prefix, because patched entries are appended rather than
        // rewritten in place.
        Assert.Equal(before, after.Take(before.Length));
        // The .tarib_len record holds the length before patching, and the .tarib_zlen beside it
        // holds the length after.
        Assert.Equal(before.Length.ToString(), File.ReadAllText(len));
        Assert.Equal(after.Length.ToString(), File.ReadAllText(Path.Combine(d, "backup", "m1.tarib_zlen")));
    }

    [Fact]
    public void ZipRequiredPatchWithoutPlaceLeavesArchive()
    {
        string d = Temp(), zip = Archive(d), len = Path.Combine(d, "m1.tarib_len");
        byte[] before = File.ReadAllBytes(zip);
        // The append to a.txt could apply, but the required replace finds nothing in b.txt, so the
        // whole run fails.
        var r = Run("zip", zip, Package(d, P("append", true, "a.txt", "x"), P("replace", true, "b.txt", "nowhere", "x")), "mods/m1", len);
        Assert.Equal(1, r.Item1);
        Assert.Contains("صيغة ملف غير مفهومة في نسختك من اللعبة: b.txt", r.Item3);
        // When a required patch fails, the archive is left byte for byte and no length record is
        // written.
        Assert.Equal(before, File.ReadAllBytes(zip));
        Assert.False(File.Exists(len));
    }

    [Fact]
    public void RestoreCutsBackOnlyAnUnchangedArchive()
    {
        string d = Temp(), zip = Archive(d), len = Path.Combine(d, "m1.tarib_len"), zlen = Path.Combine(d, "m1.tarib_zlen");
        byte[] before = File.ReadAllBytes(zip);
        Run("zip", zip, Package(d, Good), "mods/m1", len);
        // Restore cuts the archive back to the recorded length and deletes both records.
        Assert.Equal(0, Run("restore", zip, len).Item1);
        Assert.Equal(before, File.ReadAllBytes(zip));
        Assert.False(File.Exists(len) || File.Exists(zlen));

        Run("zip", zip, Package(d, Good), "mods/m1", len);
        // One extra byte makes the length differ from the .tarib_zlen record, so restore must
        // leave the file as it is while still removing both records.
        using (var f = File.Open(zip, FileMode.Append)) f.WriteByte(1);
        long grown = new FileInfo(zip).Length;
        Run("restore", zip, len);
        Assert.Equal(grown, new FileInfo(zip).Length);
        Assert.False(File.Exists(len) || File.Exists(zlen));
    }

    [Fact]
    public void CleanupRemovesOnlyPatchedLengthRecords()
    {
        string d = Temp(), sub = Path.Combine(d, "a", "b");
        Directory.CreateDirectory(sub);
        File.WriteAllText(Path.Combine(sub, "x.tarib_zlen"), "1");
        File.WriteAllText(Path.Combine(sub, "x.tarib_len"), "1");
        // cleanup searches nested subdirectories, and the .tarib_len file survives.
        Assert.Equal(0, Run("cleanup", d).Item1);
        Assert.Equal(new[] { "x.tarib_len" }, Directory.GetFiles(sub).Select(Path.GetFileName).ToArray());
    }

    [Fact]
    public void JsonSetKeepsFirstValueAndUnjsonRestores()
    {
        // The JSON path is relative, so the test works inside the temp directory, and the record
        // stores the resolved full path.
        string d = Temp(), j = "settings.json", rec = "lang.txt", back = Directory.GetCurrentDirectory(); Directory.SetCurrentDirectory(d);
        string orig = "{\n  \"lang\": \"en\",\n  \"x\": \"y\"\n}";
        File.WriteAllText(j, orig);
        Assert.Equal("1", Run("json", j, "lang", "ar", rec).Item2.Trim());
        // The second set still reports 1 and keeps "en" in the record, while the file value
        // becomes fr.
        Assert.Equal("1", Run("json", j, "lang", "fr", rec).Item2.Trim());
        // Only the value text changes; indentation and the other key keep their exact form.
        Assert.Equal(orig.Replace("\"en\"", "\"fr\""), File.ReadAllText(j));
        Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), j) + "\nlang\nen", File.ReadAllText(rec));
        Run("unjson", rec);
        Assert.Equal(orig, File.ReadAllText(j));
        Assert.False(File.Exists(rec));
        // An absent key yields 0, leaves the file untouched and writes no record.
        Assert.Equal("0", Run("json", j, "missing", "v", rec).Item2.Trim());
        Assert.Equal(orig, File.ReadAllText(j));
        Assert.False(File.Exists(rec));
        Directory.SetCurrentDirectory(back);
    }
}
