using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

// The tests swap Console's writers and start Program.Main in this process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Util
{
    public static readonly Encoding Utf8 = new UTF8Encoding(false);

    public static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "tarib-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Runs the program as its start does and returns exit code, stdout and stderr.
    public static Tuple<int, string, string> Run(params string[] a)
    {
        TextWriter o = Console.Out, e = Console.Error;
        var so = new StringWriter(); var se = new StringWriter();
        Console.SetOut(so); Console.SetError(se);
        try { int rc = Program.Main(a); return Tuple.Create(rc, so.ToString(), se.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }

    public static byte[] Cat(params byte[][] parts)
    {
        var m = new MemoryStream();
        foreach (byte[] p in parts) m.Write(p, 0, p.Length);
        return m.ToArray();
    }

    public static byte[] I32(int v) { return BitConverter.GetBytes(v); }
    public static byte[] Str(string s) { byte[] b = Utf8.GetBytes(s); return Cat(I32(b.Length), b); }
    public static byte[] BE(ulong v, int n) { var b = new byte[n]; for (int i = n - 1; i >= 0; i--) { b[i] = (byte)v; v >>= 8; } return b; }
}
