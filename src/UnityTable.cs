/*
 * Applies a translation package to a Unity-style asset file, either on its own or as one node
 * inside a bundle. The package starts with the TARIBUT1 magic and an entry count, and each entry
 * is either a named table of checksummed replacement rows or a named font blob. Objects of class
 * 114 whose name matches a table have their rows walked and swapped, and objects of class 128
 * whose name matches a font have their m_FontData replaced. Edited objects are rebuilt, verified
 * and written to dst, and a note lists package entries not found and rows left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

internal static class UnityTable
{
  static readonly Encoding Utf8 = new UTF8Encoding(false);
  /// <summary>
  /// Reads a 4-byte length, then that many bytes as UTF-8, and moves p past both; RBytes does the
  /// same but returns the raw bytes.
  /// </summary>
  static string RStr(byte[] d, ref int p) { int n = BitConverter.ToInt32(d, p); p += 4; string s = Utf8.GetString(d, p, n); p += n; return s; }
  static byte[] RBytes(byte[] d, ref int p) { int n = BitConverter.ToInt32(d, p); p += 4; byte[] b = new byte[n]; Buffer.BlockCopy(d, p, b, 0, n); p += n; return b; }
  /// <summary>
  /// Builds a length-prefixed field whose end, counted from offset s, lands on a 4-byte boundary;
  /// e.g. s=8 with 5 data bytes gives 17 % 4 = 1, so pad=3 and a 12-byte field ending at 20.
  /// </summary>
  static byte[] Field(int s, byte[] data) { int pad = (4 - (s + 4 + data.Length) % 4) % 4; byte[] nf = new byte[4 + data.Length + pad]; Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, nf, 0, 4); Buffer.BlockCopy(data, 0, nf, 4, data.Length); return nf; }
  /// <summary>
  /// True only when the span [s,e) ends on a 4-byte boundary and holds a non-negative length n, n
  /// bytes, and fewer than 4 bytes of padding.
  /// </summary>
  static bool Aligned(byte[] d, int s, int e) { if (e - s < 4 || e % 4 != 0) return false; int n = BitConverter.ToInt32(d, s); return n >= 0 && s + 4 + n <= e && e - (s + 4 + n) < 4; }
  public static void Build(string src, byte[] blob, string dst, out string note)
  {
    note = "";
    if (blob.Length < 12 || Encoding.ASCII.GetString(blob, 0, 8) != "TARIBUT1") throw new Exception("ملف تعديل غير صالح");
    string bad = TmpStatic.Bad(src);
    int pos = 8, cnt = BitConverter.ToInt32(blob, pos); pos += 4;
    var ts = new Dictionary<string, Table>(StringComparer.Ordinal);
    var fs = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    for (int i = 0; i < cnt; i++)
    {
      // Kind 1 is a table (array path, key column, text column, then rows), kind 2 is a font blob,
      // and any other kind rejects the whole package.
      int kind = blob[pos++]; string name = RStr(blob, ref pos);
      if (kind == 1)
      {
        Table t = new Table { Array = RStr(blob, ref pos), Key = RStr(blob, ref pos), Col = RStr(blob, ref pos) };
        int rc = BitConverter.ToInt32(blob, pos); pos += 4;
        // Each row holds a key, a 4-byte checksum of the expected current text and the replacement
        // bytes; a repeated key overwrites the earlier row.
        for (int r = 0; r < rc; r++) { string k = RStr(blob, ref pos); uint crc = BitConverter.ToUInt32(blob, pos); pos += 4; t.Rows[k] = Tuple.Create(crc, RBytes(blob, ref pos)); }
        ts[name] = t;
      }
      else if (kind == 2) fs[name] = RBytes(blob, ref pos);
      else throw new Exception("ملف تعديل غير صالح");
    }
    var newData = new Dictionary<long, byte[]>();
    TmpStatic.Bundle bu = null;
    List<byte[]> nodeDatas = null;
    int findex = -1;
    byte[] file;
    // For a bundle, every node is copied out and the first node with flag bit 4 that is not a
    // .resS file is edited; the other nodes are written back unchanged later.
    if (TmpStatic.IsBundle(src)) { bu = TmpStatic.ReadBundle(src); nodeDatas = bu.Nodes.Select(x => { byte[] d = new byte[x.Size]; Buffer.BlockCopy(bu.Data, (int)x.Offset, d, 0, d.Length); return d; }).ToList(); findex = bu.Nodes.FindIndex(x => (x.Flags & 4) != 0 && !x.Name.EndsWith(".resS", StringComparison.Ordinal)); if (findex < 0) throw new Exception(bad); file = nodeDatas[findex]; }
    else file = File.ReadAllBytes(src);
    TmpStatic.Sf sf = TmpStatic.ReadSf(file, src);
    var seen = new HashSet<string>(StringComparer.Ordinal); int ours = 0, english = 0;
    foreach (TmpStatic.Obj o in sf.Objs)
    {
      int ci = sf.Class[o.Type]; if (ci != 114 && ci != 128) continue;
      byte[] d = TmpStatic.Data(sf, o);
      // Table objects carry their name at offset 28 of the object data and fonts at offset 0;
      // objects with no matching package entry are skipped.
      string nm = TmpStatic.NameAt(d, ci == 114 ? 28 : 0);
      if (nm == null || (ci == 114 ? !ts.ContainsKey(nm) : !fs.ContainsKey(nm))) continue;
      // The same table or font name appearing in two objects is an error, because a single package
      // entry cannot tell which one to edit.
      if (!seen.Add(ci + ":" + nm)) throw new Exception(bad + " (" + nm + " x2)");
      List<TmpStatic.TNode> tr = sf.Trees[o.Type]; if (tr == null) throw new Exception(bad + " (" + nm + ")");
      List<Tuple<int, int, byte[]>> ed = new List<Tuple<int, int, byte[]>>();
      // The font data span must already be a well-formed aligned field before it is replaced whole
      // by the package bytes.
      if (ci == 128) { int[] fd; if (!TmpStatic.Fields(tr, d, src).TryGetValue("m_FontData", out fd) || !Aligned(d, fd[0], fd[1])) throw new Exception(bad + " (" + nm + ")"); ed.Add(Tuple.Create(fd[0], fd[1] - fd[0], Field(fd[0], fs[nm]))); }
      else
      {
        Table t = ts[nm];
        string row = t.Array + ".Array.data", keyPath = row + "." + t.Key, colPath = row + "." + t.Col;
        var reps = new Dictionary<string, int>(StringComparer.Ordinal);
        int[] key = null, col = null;
        bool ok = true;
        // The walk reports the key and text spans of each row element before the row path itself;
        // the row callback then pairs them, so both must be set, or the walk is marked failed.
        Action<string, int, int> cb = delegate (string pth, int s, int e)
        {
          if (pth == keyPath) key = new int[] { s, e };
          else if (pth == colPath) col = new int[] { s, e };
          else if (pth == row)
          {
            // A key exactly 8 bytes wide is read as a 64-bit integer and turned into an invariant
            // decimal string.
            bool numeric = key != null && key[1] - key[0] == 8;
            if (key == null || col == null || (!numeric && !Aligned(d, key[0], key[1]) || !Aligned(d, col[0], col[1]))) { ok = false; return; }
            string kid = numeric ? BitConverter.ToInt64(d, key[0]).ToString(CultureInfo.InvariantCulture) : Utf8.GetString(d, key[0] + 4, BitConverter.ToInt32(d, key[0]));
            // Repeated keys get an occurrence suffix: the first "abc" stays "abc", the second
            // becomes "abc#1", the third "abc#2".
            int rep; reps.TryGetValue(kid, out rep); reps[kid] = rep + 1;
            string k = rep == 0 ? kid : kid + "#" + rep;
            int len = BitConverter.ToInt32(d, col[0]);
            if (len > 0 && t.Rows.ContainsKey(k))
            {
              byte[] cur = new byte[len]; Buffer.BlockCopy(d, col[0] + 4, cur, 0, len);
              // Text is replaced only if its checksum matches the packed one, so changed or new
              // source lines stay English and are counted; empty text is neither replaced nor
              // counted.
              if (ZipMod.Crc32(cur) == t.Rows[k].Item1) { ed.Add(Tuple.Create(col[0], col[1] - col[0], Field(col[0], t.Rows[k].Item2))); ours++; }
              else english++;
            }
            else if (len > 0 && !t.Rows.ContainsKey(k)) english++;
            // Cleared so the next row cannot reuse this row's spans.
            key = col = null;
          }
        };
        // Parse errors from the walk are turned into the file's error message with the table name.
        int end; try { end = TmpStatic.Walk(tr, 0, d, 0, "", cb); } catch (InvalidDataException) { throw new Exception(bad + " (" + nm + ")"); } catch (ArgumentException) { throw new Exception(bad + " (" + nm + ")"); } catch (IndexOutOfRangeException) { throw new Exception(bad + " (" + nm + ")"); }
        // The walk must consume exactly all object bytes, or the layout is treated as not
        // understood.
        if (!ok || end != d.Length) throw new Exception(bad + " (" + nm + ")");
      }
      if (ed.Count > 0) newData[o.PathId] = TmpStatic.Apply(d, ed, src);
    }
    // A file with nothing to change is rejected rather than written unchanged.
    if (newData.Count == 0) throw new Exception(bad);
    byte[] outFile = TmpStatic.Rebuild(sf, newData);
    TmpStatic.Verify(outFile, newData, new Dictionary<int, List<TmpStatic.TNode>>(), src);
    if (bu != null) { nodeDatas[findex] = outFile; TmpStatic.WriteBundle(bu, nodeDatas, dst); }
    else File.WriteAllBytes(dst, outFile);
    // Lists package entries whose table or font name never matched an object in this file.
    var unused = ts.Keys.Where(k => !seen.Contains("114:" + k)).Concat(fs.Keys.Where(k => !seen.Contains("128:" + k))).ToList();
    if (unused.Count > 0) note = Path.GetFileName(src) + ": " + string.Join(", ", unused) + " (لا يوجد في هذه النسخة)";
    if (english > 0) note += (note.Length > 0 ? "؛ " : "") + english + " سطراً جديداً أو متغيّراً في نسختك بقي بالإنجليزية";
  }
  class Table
  {
    public string Array, Key, Col;
    public Dictionary<string, Tuple<uint, byte[]>> Rows = new Dictionary<string, Tuple<uint, byte[]>>();
  }
}
