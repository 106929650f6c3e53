/*
 * Builds a small OVL archive in memory holding two text strings, two XML files, a font face and a
 * movie, along with a translation blob aimed at them, runs the ovl command, and reads the result
 * back through CobraOvl's private Load to check each patched piece. Files writes the inputs to a
 * temp folder in the order the command takes: game folder, blob, source archive, output. The
 * second test checks that a blob with another magic and a game folder without oo2core_9_win64.dll
 * both end with exit code 1 and no output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;
using static Util;

public class OvlTests
{
    static byte[] L(long v) { return BitConverter.GetBytes(v); }
    static byte[] Z(int n) { return new byte[n]; }
    static byte[] A(string s) { return Utf8.GetBytes(s); }
    static byte[] Pad(byte[] b, int to) { return Util.Cat(b, Z(to - b.Length)); }

    // An edit-text tag (37) on a 16000-twip wide, word-wrapped multiline field with font height 200 and letterSpacing 1.5.
    static byte[] Movie()
    {
        var bits = new List<int>();
        // Appends v as n bits, most significant first.
        Action<int, int> put = (v, n) => { for (int i = n - 1; i >= 0; i--) bits.Add(v >> i & 1); };
        // A 5-bit field width of 15 is followed by four 15-bit values 0, 16000, 0, 0, giving 65
        // bits that round up to 9 bytes.
        put(15, 5); put(0, 15); put(16000, 15); put(0, 15); put(0, 15);
        byte[] rect = new byte[(bits.Count + 7) / 8];
        for (int i = 0; i < bits.Count; i++) rect[i / 8] |= (byte)(bits[i] << (7 - i % 8));
        // Tag body: 2-byte id, the packed rectangle, two flag bytes, 2-byte font id, font height
        // 200, 9 zero bytes, then a variable name and the initial HTML text.
        byte[] tag = Util.Cat(Z(2), rect, new byte[] { 0xE1, 0x20 }, Z(2), BitConverter.GetBytes((ushort)200), Z(9), A("t\0<p letterSpacing=\"1.5\">x</p>\0"));
        // The tag header holds code 37 in its upper ten bits and the body length in the low six,
        // so the body must stay under 63 bytes; here it is 57.
        return Util.Cat(A("GFX"), Z(5), Z(5), BitConverter.GetBytes((ushort)(37 << 6 | tag.Length)), tag, Z(2));
    }

    static byte[] Ovl(int compression)
    {
        byte[] strs = A("txt\0ppuipkg\0fct\0gfx\0strings_a\0strings_b\0ui\0FontFam\0movie\0");
        // Gives the byte offset of a name in strs, which the export records store.
        Func<string, int> at = s => Encoding.ASCII.GetString(strs).IndexOf(s + "\0", StringComparison.Ordinal);
        Func<string, int, int, int, byte[]> exp = (n, al, f, c) => Util.Cat(I32(at(n)), Z(8), I32(al), I32(f), I32(c), Z(8));
        // The pool opens with length-prefixed Hello at 8 and Changed at 24, the places the test
        // later reads.
        byte[] pool = Util.Cat(I32(5), I32(0), Pad(A("Hello"), 8), I32(7), I32(0), Pad(A("Changed"), 8),
            Z(8), L(2), Z(8), Z(32), L(4), L(4), L(0), L(3), Z(40), Z(8), L(Movie().Length),
            Z(8), L(10), Z(16), L(11), Z(8), Pad(A("a.xml\0b.xml\0"), 16), Pad(A("<a>old</a>"), 16), Pad(A("<b><c/></b>"), 16));
        byte[] face = A("HEADFACEXYZ"), movie = Movie();
        Func<int, int, int, int, byte[]> q = (a, b, c, d) => Util.Cat(I32(a), I32(b), I32(c), I32(d));
        byte[] dec = Util.Cat(Z(8), I32(pool.Length), I32(0), Z(16),
            I32(3), Z(12), L(face.Length), Z(8), I32(4), Z(12), L(movie.Length), Z(8),
            I32(face.Length), I32(3), I32(movie.Length), I32(4),
            I32(0), I32(2), Z(8), L(face.Length + movie.Length), I32(0), I32(2),
            q(0, 0, 0, 0), q(1, 0, 0, 16), q(2, 0, 0, 32), q(3, 0, 0, 56), q(4, 0, 0, 160),
            q(0, 48, 0, 176), q(0, 176, 0, 224), q(0, 192, 0, 240), q(0, 200, 0, 230), q(0, 216, 0, 256),
            I32(0), I32(0), BitConverter.GetBytes(0x3F7FBFFF), BitConverter.GetBytes(0x01020408), pool, face, movie);
        // Compression 1 is a zlib header followed by raw deflate data; any other value stores dec
        // behind a zero byte and a 2-byte length.
        byte[] comp;
        if (compression == 1)
            using (var m = new MemoryStream())
            {
                m.WriteByte(0x78); m.WriteByte(0x9C);
                using (var ds = new DeflateStream(m, CompressionMode.Compress, true)) ds.Write(dec, 0, dec.Length);
                comp = m.ToArray();
            }
        else comp = Util.Cat(new byte[] { 0 }, BitConverter.GetBytes((ushort)dec.Length), dec);   // the stand-in's literal token
        byte[] head = Z(144);
        A("FRES").CopyTo(head, 0); head[5] = 0x14;
        I32(compression << 7).CopyTo(head, 8); I32(strs.Length).CopyTo(head, 16); I32(4 << 16).CopyTo(head, 28);
        I32(5).CopyTo(head, 32); I32(1).CopyTo(head, 44);
        byte[] archive = Util.Cat(Z(12), I32(1), I32(2), I32(1), I32(2), I32(5), I32(5), Z(4), I32(16), I32(comp.Length), L(dec.Length), I32(0), I32(pool.Length), Z(4));
        return Util.Cat(head, strs, exp("txt", 4, 0, 2), exp("ppuipkg", 0, 2, 1), exp("fct", 0, 3, 1), exp("gfx", 0, 4, 1),
            Util.Cat(I32(at("strings_a")), Z(8), I32(at("strings_b")), Z(8), I32(at("ui")), Z(8), I32(at("FontFam")), Z(8), I32(at("movie")), Z(8)),
            archive, I32(dec.Length), Z(4), comp);
    }

    static byte[] Blob(string magic = "TARIBCO2")
    {
        Func<string, byte[]> s = x => Str(x);
        return Util.Cat(A(magic), I32(2), s("strings_a"), I32(1), BitConverter.GetBytes(ZipMod.Crc32(A("Hello"))), s("مرحبا"),
            s("strings_b"), I32(1), BitConverter.GetBytes(ZipMod.Crc32(A("Original"))), s("x"),
            I32(2), s("a.xml"), new byte[] { 1 }, s("<a>جديد</a>"), s("b.xml"), new byte[] { 2 }, I32(3),
            new byte[] { 1 }, s("<c/>"), s("<c>1</c>"), new byte[] { 2 }, s("</b>"), s("<d/>"), new byte[] { 3 }, s(""), s("<!--e-->"),
            I32(1), s("FontFam"), I32(0), I32(0), s("NEWONE"), I32(1));
    }

    static string[] Files(string magic = "TARIBCO2", int compression = 1, bool oodle = true)
    {
        string d = Temp(), game = Path.Combine(d, "game");
        Directory.CreateDirectory(game);
        // Walks up from the test binary folder until it finds a stubs folder holding the library.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "oo2core_9_win64.dll"))) dir = Path.GetDirectoryName(dir);
        if (oodle) File.Copy(Path.Combine(dir, "stubs", "oo2core_9_win64.dll"), Path.Combine(game, "oo2core_9_win64.dll"));
        string[] p = { game, Path.Combine(d, "blob"), Path.Combine(d, "test.ovl"), Path.Combine(d, "out.ovl") };
        File.WriteAllBytes(p[1], Blob(magic)); File.WriteAllBytes(p[2], Ovl(compression));
        return p;
    }

    static object F(object o, string name) { return o.GetType().GetField(name).GetValue(o); }

    [Theory]
    [InlineData(1)]
    [InlineData(4)]
    public void OvlGetsTextsXmlFaceAndMovie(int compression)
    {
        var p = Files("TARIBCO2", compression);
        var r = Run(new[] { "ovl" }.Concat(p).ToArray());
        // The blob hashes Original for strings_b while the pool holds Changed, so that string
        // stays English and one stale text is reported.
        Assert.Equal(Tuple.Create(0, "stale 1 test.ovl: 1 نصاً تغيّر في نسختك من اللعبة فبقي بالإنجليزية", ""), Tuple.Create(r.Item1, r.Item2.TrimEnd('\r', '\n'), r.Item3));
        object o = typeof(CobraOvl).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { File.ReadAllBytes(p[3]), "out.ovl" });
        Assert.Equal(compression, (int)F(o, "Compression"));
        byte[] d = (byte[])F(o, "Dec");
        int pool = (int)F(o, "HeadSize"), bufs = pool + (int)((uint)F(o, "PoolsEnd") - (uint)F(o, "PoolsStart"));
        uint[] roots = (uint[])F(o, "RootOff"), frags = (uint[])F(o, "FragSO");
        Func<int, int, string> txt = (at, n) => Utf8.GetString(d, pool + at, n);
        // The first root now points at a record whose length at +0 covers the translated text at
        // +8.
        Assert.Equal("مرحبا", txt((int)roots[0] + 8, BitConverter.ToInt32(d, pool + (int)roots[0])));
        Assert.Equal("Changed", txt(24, 7));
        Assert.Equal("<a>جديد</a>", txt((int)frags[2], (int)BitConverter.ToInt64(d, pool + 184)));
        // Applying b.xml's three edit records to <b><c/></b> must give exactly this text.
        Assert.Equal("<b><c>1</c><d/></b><!--e-->", txt((int)frags[4], (int)BitConverter.ToInt64(d, pool + 208)));
        // The font entry swaps FACE for NEWONE, growing the face from 11 to 13 bytes, and the
        // movie follows it directly.
        Assert.Equal("HEADNEWONEXYZ", Encoding.ASCII.GetString(d, bufs, 13));
        Assert.Equal(6, BitConverter.ToInt64(d, pool + 96));
        byte[] movie = Movie();
        // Byte 32 is the first byte after the font height (GFX plus 5 and 5 zero bytes, 2 tag
        // header, 2 id, 9 rect, 2 flags, 4 font id and height) and is expected to become 1.
        movie[8 + 5 + 2 + 2 + 9 + 2 + 4] = 1;
        // These two steps turn letterSpacing 1.5 into 0.0: the 1 becomes 0, then the 5 of the
        // resulting 0.5 becomes 0.
        movie[Encoding.ASCII.GetString(movie).IndexOf("1.5")] = (byte)'0';
        movie[Encoding.ASCII.GetString(movie).IndexOf("0.5") + 2] = (byte)'0';
        Assert.Equal(movie, d.Skip(bufs + 13).ToArray());
    }

    [Fact]
    public void OvlRefusesForeignBlobAndMissingOodle()
    {
        var p = Files("TARIBCO9");
        var r = Run(new[] { "ovl" }.Concat(p).ToArray());
        Assert.Equal(Tuple.Create(1, "ملف تعريب غير صالح"), Tuple.Create(r.Item1, r.Item3.Trim()));
        p = Files(oodle: false);
        // This case runs the built Tarib.exe under mono as its own process and reads its error
        // text as UTF-8.
        var ps = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tarib.exe") + "\" ovl " + string.Join(" ", p.Select(x => "\"" + x + "\"")))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, StandardErrorEncoding = Utf8 };
        using (var proc = Process.Start(ps))
        {
            string err = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            Assert.Equal(1, proc.ExitCode);
            Assert.Equal("صيغة ملف غير مفهومة في نسختك من اللعبة: oo2core_9_win64.dll", err.Trim());
        }
        // A refused run leaves no output archive behind.
        Assert.False(File.Exists(p[3]));
    }
}
