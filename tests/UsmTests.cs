/*
 * Builds a small USM file in memory and runs the program's "usm" command on it. The file is a
 * chain of big-endian chunks: a stream header, a subtitle header, a seek table, three subtitle
 * lines and a 100-byte data chunk. The replacement blob is keyed by the CRC-32 of each English
 * line. The output is then walked chunk by chunk to check the replaced text, its padding and the
 * size and offset cells at byte 69 of the three header chunks, or an unchanged copy when no line
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Util;

public class UsmTests
{
    // A chunk: signature, big-endian size, payload at 32 (header size 0x18 at byte 9), payload type at 15.
    static byte[] Chunk(string sig, int type, byte[] payload)
    {
        var h = new byte[32];
        Encoding.ASCII.GetBytes(sig).CopyTo(h, 0);
        BE((ulong)(24 + payload.Length), 4).CopyTo(h, 4);
        h[9] = 0x18; h[15] = (byte)type;
        return Cat(h, payload);
    }

    // An @UTF table with one column and one row; its cell lies 37 bytes into the table.
    static byte[] Utf(string table, string col, int flag, ulong value)
    {
        // A flag whose low nibble is 6 gives an 8-byte cell and any other flag a 4-byte one, so
        // 0x56 gives 8 and 0x54 gives 4.
        int cl = (flag & 0xF) == 6 ? 8 : 4;
        byte[] strs = Encoding.ASCII.GetBytes("<NULL>\0" + table + "\0" + col + "\0");
        // The cell is placed at body offset 29 and the string block right after it at 29 + cl; the
        // third word marks where the strings end.
        int rb = 29, so = rb + cl;
        // 7 is the length of "<NULL>\0", so the table name starts there in the string block, and 8
        // + table.Length is where the column name starts; with the body 8 bytes into the table and
        // the payload 32 bytes into a chunk, the cell lands at 32 + 8 + 29 = 69.
        byte[] body = Cat(BE((ulong)rb, 4), BE((ulong)so, 4), BE((ulong)(so + strs.Length), 4), BE(7, 4), BE(1, 2), BE((ulong)cl, 2), BE(1, 4),
            new[] { (byte)flag }, BE((ulong)(8 + table.Length), 4), BE(value, cl), strs);
        return Cat(Encoding.ASCII.GetBytes("@UTF"), BE((ulong)body.Length, 4), body);
    }

    /// <summary>
    /// As a chunk payload starting at 32, the length lands at 48 and the text at 52, where Text
    /// reads them; the length counts the two trailing zero bytes.
    /// </summary>
    static byte[] Sub(string text) { byte[] t = Utf8.GetBytes(text); return Cat(new byte[16], I32(t.Length + 2), t, new byte[2]); }

    static byte[] Blob(params string[] kv)
    {
        var parts = new List<byte[]> { Encoding.ASCII.GetBytes("TARIBUM1"), I32(kv.Length / 2) };
        // Each pair stores the little-endian CRC-32 of the English line's UTF-8 bytes, then the
        // length-prefixed replacement.
        for (int i = 0; i < kv.Length; i += 2) parts.Add(Cat(BitConverter.GetBytes(ZipMod.Crc32(Utf8.GetBytes(kv[i]))), Str(kv[i + 1])));
        return Cat(parts.ToArray());
    }

    static string Usm(string dir)
    {
        var cs = new List<byte[]> {
            Chunk("@CRID", 1, Utf("CRIUSF_DIR_STREAM", "filesize", 0x54, 0)),
            Chunk("@SBT", 1, Utf("SUBTITLE_HDRINFO", "content_xsize", 0x54, 8)),
            Chunk("@SFV", 3, Utf("VIDEO_SEEKINFO", "ofs_byte", 0x56, 0)),
            Chunk("@SBT", 0, Sub("Hello")), Chunk("@SBT", 0, Sub("0|World")), Chunk("@SBT", 0, Sub("Stay")),
            Chunk("@SFV", 0, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray()) };
        byte[] f = Cat(cs.ToArray());
        // Byte 69 is the first chunk's filesize cell, set to the whole file length.
        BE((ulong)f.Length, 4).CopyTo(f, 69);
        // The seek cell gets the start of the last chunk, the 100-byte data chunk, which is the
        // file length minus that chunk's length.
        BE((ulong)(f.Length - cs[6].Length), 8).CopyTo(f, cs[0].Length + cs[1].Length + 69);
        f[cs[0].Length + cs[1].Length + 41] = 1;   // the seek table's byte 9: strings in UTF-8
        string p = Path.Combine(dir, "intro.usm");
        File.WriteAllBytes(p, f);
        return p;
    }

    static List<Tuple<string, byte[], long>> Chunks(byte[] f)
    {
        var l = new List<Tuple<string, byte[], long>>();
        // Steps by 8 plus the big-endian size at p + 4; each entry keeps the signature, the whole
        // chunk's bytes and its start offset.
        for (long p = 0; p < f.Length; p += 8 + (long)UsmBE(f, (int)p + 4, 4))
            l.Add(Tuple.Create(Encoding.ASCII.GetString(f, (int)p, 4), f.Skip((int)p).Take(8 + (int)UsmBE(f, (int)p + 4, 4)).ToArray(), p));
        return l;
    }
    static ulong UsmBE(byte[] b, int p, int n) { ulong v = 0; for (int i = 0; i < n; i++) v = v << 8 | b[p + i]; return v; }
    static string Text(byte[] c) { int n = BitConverter.ToInt32(c, 48); return Utf8.GetString(c, 52, n).TrimEnd('\0'); }

    [Fact]
    public void UsmReplacesMatchedLinesAndMovesOffsets()
    {
        string d = Temp(), src = Usm(d), blob = Path.Combine(d, "b"), outp = Path.Combine(d, "out.usm");
        File.WriteAllBytes(blob, Blob("Hello", "مرحبا", "World", "عالم"));
        var r = Run("usm", src, blob, outp);
        Assert.Equal(0, r.Item1);
        // Stdout holds the count of replaced lines, then a note that is empty here: two of the
        // three lines matched.
        Assert.Equal("2 ", r.Item2.TrimEnd('\r', '\n'));
        byte[] o = File.ReadAllBytes(outp);
        var cs = Chunks(o);
        // The "0|" prefix is kept while the text after it is swapped; "Stay" has no key and stays.
        Assert.Equal(new[] { "مرحبا", "0|عالم", "Stay" }, cs.Skip(3).Take(3).Select(c => Text(c.Item2)).ToArray());
        // Replaced subtitle chunks are padded to a multiple of 32 bytes.
        Assert.All(cs.Skip(3).Take(2), c => Assert.Equal(0, c.Item2.Length % 32));
        Assert.Equal((ulong)o.Length, UsmBE(cs[0].Item2, 69, 4));
        // "0|عالم" is two one-byte characters plus four two-byte letters, so 10 bytes; with the
        // two zero bytes the cell must read 12.
        Assert.Equal((ulong)Utf8.GetByteCount("0|عالم") + 2, UsmBE(cs[1].Item2, 69, 4));
        // The seek cell must now hold where the data chunk starts in the rewritten file.
        Assert.Equal((ulong)cs[6].Item3, UsmBE(cs[2].Item2, 69, 8));
        Assert.Equal(File.ReadAllBytes(src).Skip(File.ReadAllBytes(src).Length - 100), o.Skip(o.Length - 100));
    }

    [Fact]
    public void UsmWithoutMatchIsCopiedAndNoted()
    {
        string d = Temp(), src = Usm(d), blob = Path.Combine(d, "b"), outp = Path.Combine(d, "out.usm");
        File.WriteAllBytes(blob, Blob("Other", "x"));
        var r = Run("usm", src, blob, outp);
        // With no match, stdout gives a count of 0 and a note naming the file, and the output is
        // the source's exact bytes.
        Assert.Equal("0 intro.usm: no subtitle line matched (left English)", r.Item2.TrimEnd('\r', '\n'));
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(outp));
    }
}
