/*
 * Replaces subtitle text inside a CRI USM video container using a table from a TARIBUM1 blob that
 * maps CRC-32 values of original lines to translated bytes. Build scans the file chunk by chunk,
 * rebuilds each matching @SBT chunk with new text and 32-byte padding, and keeps @UTF table chunks
 * in memory. When anything changed, it recomputes where every chunk now starts, patches the
 * ofs_byte, filesize and content_xsize cells in those tables, then streams unchanged byte runs
 * from the source interleaved with the rewritten chunks. It returns the number of lines replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal static class UsmMod
{
  public const string Prefix = "obdalix_usm/";
  public const string Magic = "TARIBUM1";
  static uint BE32(byte[] b, int p) { return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3]; }
  static int BE16(byte[] b, int p) { return (b[p] << 8) | b[p + 1]; }
  /// <summary>
  /// Writes the low n bytes of v big-endian at p; GetBE reads n big-endian bytes back.
  /// </summary>
  static void PutBE(byte[] b, int p, ulong v, int n) { for (int i = n - 1; i >= 0; --i) { b[p + i] = (byte)v; v >>= 8; } }
  static ulong GetBE(byte[] b, int p, int n) { ulong v = 0; for (int i = 0; i < n; ++i) v = (v << 8) | b[p + i]; return v; }
  /// <summary>
  /// Standard reflected CRC-32 (polynomial 0xEDB88320, initial and final inversion) over n bytes
  /// starting at o.
  /// </summary>
  static uint Crc32(byte[] b, int o, int n)
  {
    uint c = 0xFFFFFFFF;
    for (int i = o; i < o + n; i++)
    {
      c ^= b[i];
      for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
    }
    return ~c;
  }
  static void ReadFull(Stream f, byte[] b, int o, int n)
  {
    while (n > 0) { int r = f.Read(b, o, n); if (r <= 0) throw new EndOfStreamException(); o += r; n -= r; }
  }
  /// <summary>
  /// Layout after the magic: a 4-byte count, then per entry a 4-byte key, a 4-byte length and that
  /// many bytes; a repeated key keeps the last value.
  /// </summary>
  public static Dictionary<uint, byte[]> ReadTable(byte[] blob)
  {
    if (blob.Length < 12 || Encoding.ASCII.GetString(blob, 0, 8) != Magic) throw new InvalidDataException("not TARIBUM1");
    int n = BitConverter.ToInt32(blob, 8), p = 12;
    var d = new Dictionary<uint, byte[]>();
    for (int i = 0; i < n; i++)
    {
      uint k = BitConverter.ToUInt32(blob, p);
      int l = BitConverter.ToInt32(blob, p + 4);
      var v = new byte[l];
      Array.Copy(blob, p + 8, v, 0, l);
      d[k] = v;
      p += 8 + l;
    }
    return d;
  }
  class Chunk { public long Off, NewOff; public uint Size; public byte[] Bytes; }
  static int CellSize(int typ)
  {
    switch (typ) { case 0: case 1: return 1; case 2: case 3: return 2; case 4: case 5: case 8: case 10: return 4; case 6: case 7: case 9: case 11: return 8; default: throw new InvalidDataException("@UTF type " + typ); }
  }
  static void Cells(byte[] b, int t0, Action<string, string, int, int, int> cell)
  {
    int bas = t0 + 8;
    int rb = BE16(b, t0 + 10), soff = (int)BE32(b, t0 + 12);
    int tname = (int)BE32(b, t0 + 20);
    int nf = BE16(b, t0 + 24), rsize = BE16(b, t0 + 26);
    int rcount = (int)BE32(b, t0 + 28);
    Func<int, string> str = delegate (int o)
    {
      int s = bas + soff + o, e = s;
      while (e < b.Length && b[e] != 0) e++;
      return Encoding.ASCII.GetString(b, s, e - s);
    };
    string tn = str(tname);
    int p = t0 + 32;
    var types = new List<int[]>(); var names = new List<string>();
    for (int f = 0; f < nf; f++)
    {
      int fl = b[p]; string nm = str((int)BE32(b, p + 1)); p += 5;
      // The high nibble of a field's flag byte is its storage kind and the low nibble its type;
      // kind 3 keeps a value in the schema, which is skipped, and only kind 5 takes space in each
      // row.
      int ty = fl >> 4, tc = fl & 0xF;
      if (ty == 3) p += CellSize(tc);
      types.Add(new[] { ty, tc }); names.Add(nm);
    }
    for (int r = 0; r < rcount; r++)
    {
      int q = bas + rb + r * rsize;
      for (int f = 0; f < nf; f++)
      {
        if (types[f][0] == 5) { cell(tn, names[f], r, types[f][1], q); q += CellSize(types[f][1]); }
      }
    }
  }
  public static int Build(string from, byte[] blob, string tmp, out string note)
  {
    var table = ReadTable(blob);
    var chunks = new List<Chunk>();
    int edited = 0;
    uint xsize = 0;
    long len;
    using (var f = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
    {
      len = f.Length;
      var h = new byte[16];
      long pos = 0, np = 0;
      // Each chunk is an 8-byte header with a big-endian size at offset 4, then size bytes; the
      // loop stops when fewer than 8 bytes remain.
      while (pos + 8 <= len)
      {
        f.Position = pos; ReadFull(f, h, 0, (int)Math.Min(16, len - pos));
        uint sz = BE32(h, 4);
        if (pos + 8 + sz > len || sz < 8) throw new InvalidDataException("USM chunk past the end at " + pos);
        string sig = Encoding.ASCII.GetString(h, 0, 4);
        int pad = h[15] & 3;
        var ch = new Chunk { Off = pos, Size = sz, NewOff = np };
        // Only subtitle chunks with pad 0, or chunks whose pad bits are 1 or 3 and that are under
        // 1 MiB, are read into memory; everything else is later copied straight from the source.
        if ((sig == "@SBT" && pad == 0) || ((pad == 1 || pad == 3) && sz < 1 << 20))
        {
          var cb = new byte[8 + (long)sz];
          f.Position = pos; ReadFull(f, cb, 0, cb.Length);
          int hdr = BE16(cb, 8);
          int pl = 8 + hdr;
          if (sig == "@SBT" && pad == 0 && pl + 20 <= cb.Length)
          {
            // Subtitle payload after the chunk header: a value at +0 that must be 0 for
            // replacement, the text size at +16, and the text at +20.
            uint oof = BitConverter.ToUInt32(cb, pl);
            int ss = (int)BitConverter.ToUInt32(cb, pl + 16);
            if (pl + 20 + ss > cb.Length) throw new InvalidDataException("USM subtitle past its chunk at " + pos);
            int text = ss;
            while (text > 0 && cb[pl + 20 + text - 1] == 0) text--;
            // Only text after the first '|' is hashed and replaced; the part before it, if any, is
            // kept as it was.
            int p1 = Array.IndexOf(cb, (byte)'|', pl + 20, text);
            int ts = p1 >= 0 ? p1 + 1 : pl + 20;
            byte[] tl;
            if (oof == 0 && table.TryGetValue(Crc32(cb, ts, pl + 20 + text - ts), out tl))
            {
              // Example: pl=32, preLen 3 and 40 translated bytes give newLen 45 (including 2 zero
              // bytes at the end), total 97, npad 31, so a 128-byte chunk whose size field reads
              // 120.
              int preLen = ts - (pl + 20), newLen = preLen + tl.Length + 2, total = pl + 20 + newLen;
              int npad = (32 - (total % 32)) % 32;
              var ob = new byte[total + npad];
              Array.Copy(cb, 0, ob, 0, pl + 20 + preLen);
              Array.Copy(tl, 0, ob, pl + 20 + preLen, tl.Length);
              PutBE(ob, 4, (ulong)(ob.Length - 8), 4);
              PutBE(ob, 10, (ulong)npad, 2);
              Array.Copy(BitConverter.GetBytes((uint)newLen), 0, ob, pl + 16, 4);
              ch.Bytes = ob; edited++;
              // xsize tracks the largest subtitle size seen, replaced or not, so the header's
              // content_xsize can be raised to cover it.
              xsize = Math.Max(xsize, (uint)newLen);
            }
            else xsize = Math.Max(xsize, (uint)ss);
          }
          else if (pl + 32 <= cb.Length && Encoding.ASCII.GetString(cb, pl, 4) == "@UTF")
            ch.Bytes = cb;
        }
        chunks.Add(ch);
        // np is the running offset each chunk will start at in the output.
        np += ch.Bytes != null ? ch.Bytes.Length : 8 + (long)sz;
        pos += 8 + sz;
      }
      if (pos != len) throw new InvalidDataException("USM: bytes after the last chunk");
    }
    long outLen = len;
    if (chunks.Count > 0) { var lch = chunks[chunks.Count - 1]; outLen = lch.NewOff + (lch.Bytes != null ? lch.Bytes.Length : (8 + (long)lch.Size)); }
    var starts = new long[chunks.Count];
    for (int i = 0; i < chunks.Count; i++) starts[i] = chunks[i].Off;
    // Maps an old file offset to the new one through the chunk that contains it; e.g. a chunk
    // moved from 1000 to 1064 maps 1010 to 1074, and offsets before the first chunk stay as they
    // are.
    Func<long, long> moved = delegate (long o)
    {
      int i = Array.BinarySearch(starts, o);
      if (i < 0) i = ~i - 1;
      if (i < 0) return o;
      return chunks[i].NewOff + (o - chunks[i].Off);
    };
    if (edited > 0)
    {
      foreach (Chunk ch in chunks)
      {
        if (ch.Bytes == null) continue;
        var c = ch.Bytes;
        int t0 = 8 + BE16(c, 8);
        if (t0 + 32 > c.Length || Encoding.ASCII.GetString(c, t0, 4) != "@UTF") continue;
        // Patches cells in place in the held @UTF chunks, which are then written from memory;
        // their size never changes, so the offsets computed above stay valid.
        Cells(c, t0, delegate (string tname, string col, int row, int typ, int at)
        {
          int cl = CellSize(typ);
          if (tname == "CRIUSF_DIR_STREAM" && col == "filesize" && row == 0 && cl >= 4)
            PutBE(c, at, (ulong)outLen, cl);
          else if (tname == "SUBTITLE_HDRINFO" && col == "content_xsize" && cl >= 4)
            PutBE(c, at, Math.Max(GetBE(c, at, cl), xsize), cl);
          else if (col == "ofs_byte" && cl >= 4)
            PutBE(c, at, (ulong)moved((long)GetBE(c, at, cl)), cl);
        });
      }
    }
    using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
    using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
    {
      var buf = new byte[1 << 20];
      long runStart = 0, runEnd = 0;
      // Copies source bytes from runStart to runEnd in 1 MiB pieces, then moves runStart up to
      // runEnd.
      Action flushRun = delegate ()
      {
        src.Position = runStart;
        long left = runEnd - runStart;
        while (left > 0)
        {
          int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
          if (n <= 0) throw new EndOfStreamException();
          dst.Write(buf, 0, n); left -= n;
        }
        runStart = runEnd;
      };
      foreach (var ch in chunks)
      {
        // With no edits every chunk joins the run, so the output is a byte-for-byte copy of the
        // source.
        if (ch.Bytes == null || edited == 0) { runEnd = ch.Off + 8 + ch.Size; continue; }
        flushRun();
        dst.Write(ch.Bytes, 0, ch.Bytes.Length);
        runStart = runEnd = ch.Off + 8 + ch.Size;
      }
      flushRun();
      // The written length must match the length predicted from the new chunk offsets, or the
      // output is rejected.
      if (dst.Length != (edited > 0 ? outLen : len)) throw new InvalidDataException("USM: wrong size written");
    }
    note = edited == 0
      ? Path.GetFileName(from) + ": no subtitle line matched (left English)"
      : "";
    return edited;
  }
}
