/*
 * Builds Unity serialized files with type trees for a MonoBehaviour row table and a Font, wraps
 * one in a two-block UnityFS bundle, writes translation blobs for them, runs the unity command and
 * rereads the output with TmpStatic to compare each object byte for byte. The builders follow the
 * layout TmpStatic reads: 4-byte aligned object entries, 8-byte aligned object data and a
 * big-endian header. The last test covers three refusals: nothing to change, no type trees, and a
 * table name found twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using K4os.Compression.LZ4;
using SharpCompress.Compressors.LZMA;
using Xunit;
using static Util;

public class UnityTests
{
    /// <summary>
    /// Character offsets of these names in TmpStatic's shared string text; the builder sets the
    /// high bit on them, and any other name goes into the type's own string buffer.
    /// </summary>
    static readonly Dictionary<string, uint> Common = new Dictionary<string, uint> {
        { "Array", 49 }, { "Base", 55 }, { "char", 81 }, { "data", 106 }, { "int", 222 }, { "m_Name", 427 }, { "size", 795 }, { "string", 840 }, { "vector", 981 } };
    class N { public int Lv, Size, Flags, Meta; public string Type, Name; }
    static N Nd(int lv, string type, string name, int size = -1, int flags = 0, int meta = 0) { return new N { Lv = lv, Type = type, Name = name, Size = size, Flags = flags, Meta = meta }; }
    /// <summary>
    /// A string field as a type tree; the aligned Array child makes length, bytes and padding one
    /// span.
    /// </summary>
    static N[] S(int lv, string name) { return new[] { Nd(lv, "string", name), Nd(lv + 1, "Array", "Array", -1, 1, 0x4000), Nd(lv + 2, "int", "size", 4), Nd(lv + 2, "char", "data", 1) }; }
    /// <summary>
    /// A 12-byte object reference: a 4-byte file id then an 8-byte path id.
    /// </summary>
    static N[] PP(int lv, string name) { return new[] { Nd(lv, "PPtr<Object>", name, 12), Nd(lv + 1, "int", "m_FileID", 4), Nd(lv + 1, "SInt64", "m_PathID", 8) }; }
    static N[] Cat(params object[] parts) { return parts.SelectMany(p => p as N[] ?? new[] { (N)p }).ToArray(); }
    static readonly N[] MbTree = Cat(Nd(0, "MonoBehaviour", "Base"), PP(1, "m_GameObject"), Nd(1, "UInt8", "m_Enabled", 1, 0, 0x4000), PP(1, "m_Script"), S(1, "m_Name"),
        Nd(1, "vector", "rows"), Nd(2, "Array", "Array", -1, 1), Nd(3, "int", "size", 4), Nd(3, "Row", "data"), S(4, "key"), S(4, "text"));
    static readonly N[] FontTree = Cat(Nd(0, "Font", "Base"), S(1, "m_Name"), Nd(1, "vector", "m_FontData"), Nd(2, "Array", "Array", -1, 1, 0x4000),
        Nd(3, "int", "size", 4), Nd(3, "char", "data", 1), Nd(1, "float", "m_Ascent", 4));

    /// <summary>
    /// Length-prefixed bytes padded to 4, so Hello takes 4 + 5 + 3 = 12 bytes, the span Walk gives
    /// a string field.
    /// </summary>
    static byte[] Al(byte[] b) { return Util.Cat(I32(b.Length), b, new byte[(4 - b.Length % 4) % 4]); }
    static byte[] Mb(string name, params string[] rows)
    {
        // Object bytes in MbTree order: zero game object reference, enabled byte padded to 4, zero
        // script reference, name, then the row count; rows alternate key and text, so the count is
        // half their number.
        var l = new List<byte[]> { new byte[12], new byte[] { 1, 0, 0, 0 }, new byte[12], Al(Utf8.GetBytes(name)), I32(rows.Length / 2) };
        l.AddRange(rows.Select(r => Al(Utf8.GetBytes(r))));
        return Util.Cat(l.ToArray());
    }
    static readonly byte[] FontObj = Util.Cat(Al(Utf8.GetBytes("Font1")), Al(new byte[] { 9, 9, 9, 9, 9 }), BitConverter.GetBytes(1.5f));

    // A serialized file: each object is (type index, path id, data); type 0 is class 114, type 1 class 128.
    static byte[] Sf(int v, bool big, bool trees, params Tuple<int, long, byte[]>[] objs)
    {
        var m = new MemoryStream();
        // Metadata values are built big-endian and reversed for a little-endian file.
        Action<ulong, int> w = (x, n) => { byte[] b = BE(x, n); if (!big) Array.Reverse(b); m.Write(b, 0, n); };
        byte[] uv = Encoding.ASCII.GetBytes("2020.3.1f1\0"); m.Write(uv, 0, uv.Length);
        // A 4-byte field that ReadSf skips, the tree flag, then two types.
        w(19, 4); m.WriteByte((byte)(trees ? 1 : 0)); w(2, 4);
        foreach (var t in new[] { Tuple.Create(114, MbTree), Tuple.Create(128, FontTree) })
        {
            // A zero byte and 0xFFFF fill the 3 bytes ReadSf skips; class 114 gets 32 zero bytes
            // and class 128 gets 16, matching the extra 16 that ReadSf skips for 114.
            w((ulong)t.Item1, 4); m.WriteByte(0); w(0xFFFF, 2); m.Write(new byte[t.Item1 == 114 ? 32 : 16], 0, t.Item1 == 114 ? 32 : 16);
            if (!trees) continue;
            var loc = new MemoryStream();
            Func<string, ulong> so = s => { uint c; if (Common.TryGetValue(s, out c)) return 0x80000000u | c; long at = loc.Length; byte[] b = Encoding.ASCII.GetBytes(s + "\0"); loc.Write(b, 0, b.Length); return (ulong)at; };
            w((ulong)t.Item2.Length, 4);
            // Every type and name is resolved before the buffer length is written, so loc is
            // complete by then.
            var nodes = t.Item2.Select(n => new ulong[] { so(n.Type), so(n.Name) }).ToList();
            w((ulong)loc.Length, 4);
            for (int i = 0; i < nodes.Count; i++)
            {
                N n = t.Item2[i];
                // Node record: 2-byte version 1, level, flags, type and name offsets, size (-1 for
                // containers), index and meta, plus 8 zero bytes from version 19.
                w(1, 2); m.WriteByte((byte)n.Lv); m.WriteByte((byte)n.Flags); w(nodes[i][0], 4); w(nodes[i][1], 4); w((ulong)(uint)n.Size, 4); w((ulong)i, 4); w((ulong)n.Meta, 4);
                if (v >= 19) w(0, 8);
            }
            loc.WriteTo(m);
            if (v >= 21) w(0, 4);
        }
        int head = v >= 22 ? 48 : 20;
        w((ulong)objs.Length, 4);
        long off = 0;
        foreach (var o in objs)
        {
            while ((m.Length + head) % 4 != 0) m.WriteByte(0);
            // Entries are aligned to 4 counting the header in front of the metadata, and each
            // offset advances by the data length rounded up to 8, the same layout Rebuild
            // produces.
            w((ulong)o.Item2, 8); w((ulong)off, v >= 22 ? 8 : 4); w((ulong)o.Item3.Length, 4); w((ulong)o.Item1, 4);
            off = (off + o.Item3.Length + 7) / 8 * 8;
        }
        // Zero fields after the object list, which ReadSf does not read.
        w(0, 4); w(0, 4); w(0, 4); m.WriteByte(0);
        // Object data starts at the first 16-byte boundary after header and metadata.
        long meta = m.Length, data = (head + meta + 15) / 16 * 16;
        var f = new MemoryStream();
        Action<ulong, int> h = (x, n) => f.Write(BE(x, n), 0, n);
        // The header is big-endian whatever the file's byte order; version 22 stores the metadata
        // size at 20 and an 8-byte data offset at 32, earlier versions the metadata size at 0 and
        // the data offset at 12.
        if (v >= 22) { h(0, 8); h((ulong)v, 4); h(0, 4); f.WriteByte(big ? (byte)1 : (byte)0); h(0, 3); h((ulong)meta, 4); h(0, 8); h((ulong)data, 8); h(0, 8); }
        else { h((ulong)meta, 4); h(0, 4); h((ulong)v, 4); h((ulong)data, 4); f.WriteByte(big ? (byte)1 : (byte)0); h(0, 3); }
        f.Write(m.ToArray(), 0, (int)meta);
        f.SetLength(data);
        // Each object starts on an 8-byte boundary counted from the data offset, with zero fill.
        foreach (var o in objs) { f.SetLength((f.Length - data + 7) / 8 * 8 + data); f.Position = f.Length; f.Write(o.Item3, 0, o.Item3.Length); }
        byte[] r = f.ToArray();
        // The file size is patched once the length is known, at the place Rebuild writes it.
        if (v >= 22) BE((ulong)r.Length, 8).CopyTo(r, 24); else BE((ulong)r.Length, 4).CopyTo(r, 4);
        return r;
    }

    static byte[] Blob(params string[] tables)
    {
        Func<string, uint> crc = s => ZipMod.Crc32(Utf8.GetBytes(s));
        // The count includes the font record after the tables.
        var l = new List<byte[]> { Encoding.ASCII.GetBytes("TARIBUT1"), I32(tables.Length + 1) };
        foreach (string t in tables)
            l.Add(Util.Cat(new byte[] { 1 }, Str(t), Str("rows"), Str("key"), Str("text"), I32(3),
                Str("k_one"), BitConverter.GetBytes(crc("Hello")), Str("مرحبا"), Str("k_two"), BitConverter.GetBytes(crc("World")), Str("عالم"),
                Str("k_six"), BitConverter.GetBytes(crc("Old")), Str("x")));
        // Kind 2 record: the font object's name and 7 bytes of new font data.
        l.Add(Util.Cat(new byte[] { 2 }, Str("Font1"), I32(7), new byte[] { 1, 2, 3, 4, 5, 6, 7 }));
        return Util.Cat(l.ToArray());
    }

    static readonly byte[] Table = Mb("Table1", "k_one", "Hello", "k_two", "World", "k_six", "Stay"), Other = Mb("Other", "k_one", "Hello");
    static readonly Tuple<int, long, byte[]>[] Objs = { Tuple.Create(0, 1L, Table), Tuple.Create(0, 2L, Other), Tuple.Create(1, 3L, FontObj) };
    const string Note = ": Missing (لا يوجد في هذه النسخة)؛ 1 سطراً جديداً أو متغيّراً في نسختك بقي بالإنجليزية";

    static void Check(byte[] file)
    {
        var sf = TmpStatic.ReadSf(file, "x");
        var d = sf.Objs.ToDictionary(o => o.PathId, o => TmpStatic.Data(sf, o));
        // Only Table1 changes; Other has the same k_one row under another name and must stay as it
        // was.
        Assert.Equal(Mb("Table1", "k_one", "مرحبا", "k_two", "عالم", "k_six", "Stay"), d[1]);
        Assert.Equal(Other, d[2]);
        // The font data becomes the seven new bytes while m_Ascent keeps 1.5.
        Assert.Equal(Util.Cat(Al(Utf8.GetBytes("Font1")), Al(new byte[] { 1, 2, 3, 4, 5, 6, 7 }), BitConverter.GetBytes(1.5f)), d[3]);
    }

    static string[] Files(string d, byte[] src, byte[] blob)
    {
        string[] p = { Path.Combine(d, "level0.assets"), Path.Combine(d, "b"), Path.Combine(d, "out") };
        File.WriteAllBytes(p[0], src); File.WriteAllBytes(p[1], blob);
        return p;
    }

    [Fact]
    public void UnityAssetFileGetsTextsAndFont()
    {
        var p = Files(Temp(), Sf(22, false, true, Objs), Blob("Table1", "Missing"));
        var r = Run("unity", p[0], p[1], p[2]);
        Assert.Equal(0, r.Item1);
        Assert.Equal("level0.assets" + Note, r.Item2.TrimEnd('\r', '\n'));
        Check(File.ReadAllBytes(p[2]));
    }

    // Blocks in LZ4 (kind 2 and 3) or LZMA (kind 1, five property bytes first); the block list is LZ4 in both.
    [Theory]
    [InlineData(2)]
    [InlineData(1)]
    public void UnityBundleNodeIsEditedAndWrittenBack(int kind)
    {
        // A big-endian version 19 file follows 300 resource bytes, so the resource node crosses
        // the 200-byte block boundary and CAB-1 starts at 300.
        byte[] sf = Sf(19, true, true, Objs), res = Enumerable.Range(0, 300).Select(i => (byte)(i % 7)).ToArray(), all = Util.Cat(res, sf);
        Func<byte[], byte[]> lz = b => { var o = new byte[LZ4Codec.MaximumOutputSize(b.Length)]; return o.Take(LZ4Codec.Encode(b, 0, b.Length, o, 0, o.Length)).ToArray(); };
        Func<byte[], byte[]> lzma = b =>
        {
            var m = new MemoryStream(); byte[] props;
            // LzmaStream hands out its 5 property bytes separately; they go in front of the
            // compressed data, where Unpack reads them.
            using (var z = new LzmaStream(new LzmaEncoderProperties(), false, m)) { z.Write(b, 0, b.Length); props = z.Properties; }
            return Util.Cat(props, m.ToArray());
        };
        byte[] b1 = (kind == 1 ? lzma : lz)(all.Take(200).ToArray()), b2 = (kind == 1 ? lzma : lz)(all.Skip(200).ToArray());
        Func<string, long, long, byte[]> node = (n, o, s) => Util.Cat(BE((ulong)o, 8), BE((ulong)s, 8), BE(4, 4), Encoding.ASCII.GetBytes(n + "\0"));
        // Block list: 16 zero bytes, two blocks with their sizes and kinds (the second LZ4 block
        // uses kind 3, so both LZ4 kinds are read), then two nodes with flags 4.
        byte[] info = Util.Cat(new byte[16], BE(2, 4), BE(200, 4), BE((ulong)b1.Length, 4), BE((ulong)kind, 2), BE((ulong)all.Length - 200, 4), BE((ulong)b2.Length, 4), BE((ulong)(kind == 1 ? 1 : 3), 2),
            BE(2, 4), node("CAB-1.resS", 0, res.Length), node("CAB-1", res.Length, sf.Length)), ci = lz(info);
        // Version 7 header with a zero total size, both block-list sizes and flags 0x43, meaning
        // an LZ4 block list (3) placed after the header (0x40); it is padded to 16 because of
        // version 7.
        byte[] head = Util.Cat(Encoding.ASCII.GetBytes("UnityFS\0"), BE(7, 4), Encoding.ASCII.GetBytes("5.x.x\0" + "2020.3.1f1\0"), new byte[8], BE((ulong)ci.Length, 4), BE((ulong)info.Length, 4), BE(0x43, 4));
        head = Util.Cat(head, new byte[(16 - head.Length % 16) % 16]);
        var p = Files(Temp(), Util.Cat(head, ci, b1, b2), Blob("Table1", "Missing"));
        var r = Run("unity", p[0], p[1], p[2]);
        Assert.Equal("level0.assets" + Note, r.Item2.TrimEnd('\r', '\n'));
        var bu = TmpStatic.ReadBundle(p[2]);
        Assert.Equal(new[] { "CAB-1.resS", "CAB-1" }, bu.Nodes.Select(n => n.Name).ToArray());
        // The untouched resource node must come back byte for byte after WriteBundle stores it
        // uncompressed.
        Assert.Equal(res, bu.Data.Take(res.Length));
        Check(bu.Data.Skip((int)bu.Nodes[1].Offset).Take((int)bu.Nodes[1].Size).ToArray());
    }

    [Fact]
    public void UnityRefusesNothingToChangeMissingTreesAndTwins()
    {
        string bad = "صيغة ملف غير مفهومة في نسختك من اللعبة: level0.assets";
        // With no font object and only a table absent from the file, there is nothing to change.
        var p = Files(Temp(), Sf(22, false, true, Objs.Take(2).ToArray()), Blob("Missing"));
        Assert.Equal(Tuple.Create(1, "", bad), Trim(Run("unity", p[0], p[1], p[2])));
        // Without type trees the table cannot be walked, and the error names it.
        p = Files(Temp(), Sf(22, false, false, Objs), Blob("Table1"));
        Assert.Equal(Tuple.Create(1, "", bad + " (Table1)"), Trim(Run("unity", p[0], p[1], p[2])));
        // A second object with Table1's bytes under path id 4 makes the name match twice, reported
        // as x2.
        p = Files(Temp(), Sf(21, false, true, Objs.Concat(new[] { Tuple.Create(0, 4L, Table) }).ToArray()), Blob("Table1"));
        Assert.Equal(Tuple.Create(1, "", bad + " (Table1 x2)"), Trim(Run("unity", p[0], p[1], p[2])));
        // A refused run writes no output file.
        Assert.False(File.Exists(p[2]));
    }
    /// <summary>
    /// Compares the three results without surrounding line breaks and spaces.
    /// </summary>
    static Tuple<int, string, string> Trim(Tuple<int, string, string> r) { return Tuple.Create(r.Item1, r.Item2.Trim(), r.Item3.Trim()); }
}
