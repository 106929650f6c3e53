/*
 * Reads and writes the Unity files that UnityTable edits: UnityFS bundles (stored, LZ4 or LZMA
 * blocks; written back with stored blocks) and serialized files of versions 17 to 22 with their
 * type trees. Objects are walked field by field through their type tree, edited by splicing byte
 * spans, and the serialized file is rebuilt with every object's offset and size set to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using K4os.Compression.LZ4;
using SharpCompress.Compressors.LZMA;

internal static class TmpStatic
{
  /// <summary>
  /// Names and strings are decoded and encoded with this; no byte-order mark is written.
  /// </summary>
  static readonly Encoding Utf8 = new UTF8Encoding(false);
  // Unity's common type-tree strings; a name offset with the high bit set indexes into this text.
  const string Common = "AABB\0AnimationClip\0AnimationCurve\0AnimationState\0Array\0Base\0BitField\0bitset\0bool\0char\0ColorRGBA\0Component\0data\0deque\0double\0dynamic_array\0FastPropertyName\0first\0float\0Font\0GameObject\0Generic Mono\0GradientNEW\0GUID\0GUIStyle\0int\0list\0long long\0map\0Matrix4x4f\0MdFour\0MonoBehaviour\0MonoScript\0m_ByteSize\0m_Curve\0m_EditorClassIdentifier\0m_EditorHideFlags\0m_Enabled\0m_ExtensionPtr\0m_GameObject\0m_Index\0m_IsArray\0m_IsStatic\0m_MetaFlag\0m_Name\0m_ObjectHideFlags\0m_PrefabInternal\0m_PrefabParentObject\0m_Script\0m_StaticEditorFlags\0m_Type\0m_Version\0Object\0pair\0PPtr<Component>\0PPtr<GameObject>\0PPtr<Material>\0PPtr<MonoBehaviour>\0PPtr<MonoScript>\0PPtr<Object>\0PPtr<Prefab>\0PPtr<Sprite>\0PPtr<TextAsset>\0PPtr<Texture>\0PPtr<Texture2D>\0PPtr<Transform>\0Prefab\0Quaternionf\0Rectf\0RectInt\0RectOffset\0second\0set\0short\0size\0SInt16\0SInt32\0SInt64\0SInt8\0staticvector\0string\0TextAsset\0TextMesh\0Texture\0Texture2D\0Transform\0TypelessData\0UInt16\0UInt32\0UInt64\0UInt8\0unsigned int\0unsigned long long\0unsigned short\0vector\0Vector2f\0Vector3f\0Vector4f\0m_ScriptingClassIdentifier\0Gradient\0Type*\0int2_storage\0int3_storage\0BoundsInt\0m_CorrespondingSourceObject\0m_PrefabInstance\0m_PrefabAsset\0FileSize\0Hash128\0";
  /// <summary>
  /// Builds the message that parse failures are reported with; only the file name of src is kept,
  /// not its directory.
  /// </summary>
  public static string Bad(string src) { return "صيغة ملف غير مفهومة في نسختك من اللعبة: " + Path.GetFileName(src); }

  /// <summary>
  /// Reads numbers in the file's byte order, zero-terminated strings and 4- or 16-byte alignment.
  /// </summary>
  class R
  {
    public byte[] B; public int P; public bool Big;
    /// <summary>
    /// Byte i of the value comes from B[P+i] when little-endian and from B[P+n-1-i] when
    /// big-endian, so big-endian 00 00 00 13 gives 19. Reading past the end throws
    /// InvalidDataException, which Parse turns into Bad's message.
    /// </summary>
    public ulong N(int n) { if (P + n > B.Length) throw new InvalidDataException(); ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)B[P + (Big ? n - 1 - i : i)] << (8 * i); P += n; return v; }
    public int I32() { return (int)N(4); }
    public long I64() { return (long)N(8); }
    /// <summary>
    /// Without a zero byte after P the data is truncated and it throws; P ends just past the
    /// terminator.
    /// </summary>
    public string Z() { int e = Array.IndexOf(B, (byte)0, P); if (e < 0) throw new InvalidDataException(); string s = Utf8.GetString(B, P, e - P); P = e + 1; return s; }
    /// <summary>
    /// Rounds P up to a multiple of a, counted from the start of B: P 21 with a 4 becomes 24, and P
    /// 24 stays.
    /// </summary>
    public void Align(int a) { P = (P + a - 1) / a * a; }
  }
  /// <summary>
  /// Writes the low n bytes of v in the same order R.N reads them, so a value written here reads
  /// back unchanged.
  /// </summary>
  static void Put(byte[] b, int p, ulong v, int n, bool big) { for (int i = 0; i < n; i++) b[p + (big ? n - 1 - i : i)] = (byte)(v >> (8 * i)); }

  public class Node { public long Offset, Size; public uint Flags; public string Name; }
  public class Bundle { public int Version; public string UnityVersion, Revision; public List<Node> Nodes = new List<Node>(); public byte[] Data; }
  /// <summary>
  /// Only the 8-byte signature at the start is checked; a file shorter than 8 bytes is not a
  /// bundle.
  /// </summary>
  public static bool IsBundle(string src)
  {
    byte[] h = new byte[8];
    using (var f = File.OpenRead(src)) return f.Read(h, 0, 8) == 8 && Encoding.ASCII.GetString(h) == "UnityFS\0";
  }
  /// <summary>
  /// Compression kind 0 is stored, 1 is LZMA with 5 property bytes first, 2 and 3 are LZ4.
  /// </summary>
  static byte[] Unpack(byte[] b, int at, int csize, int usize, uint kind, string src)
  {
    byte[] o = new byte[usize];
    // Kind 0 is accepted only when both sizes match; otherwise it falls to the error branch. The
    // LZMA loop reads until usize bytes arrive and throws if the stream ends sooner, and LZ4 must
    // decode to exactly usize.
    if (kind == 0 && csize == usize) Buffer.BlockCopy(b, at, o, 0, usize);
    else if (kind == 1)
      using (var z = new LzmaStream(Sub(b, at, 5), new MemoryStream(b, at + 5, csize - 5), csize - 5, usize))
      { int got = 0, n; while (got < usize && (n = z.Read(o, got, usize - got)) > 0) got += n; if (got != usize) throw new Exception(Bad(src)); }
    else if ((kind == 2 || kind == 3) && LZ4Codec.Decode(b, at, csize, o, 0, usize) == usize) { }
    else throw new Exception(Bad(src));
    return o;
  }
  /// <summary>
  /// Runs a parse and turns the exceptions that bad data raises into the file's error message.
  /// </summary>
  static void Parse(string src, Action a)
  {
    // Only these three exception types are converted; others, such as the Exception that Unpack
    // throws, already carry Bad's message and pass through. ArgumentException also covers the
    // out-of-range offsets that BlockCopy and GetString reject.
    try { a(); }
    catch (InvalidDataException) { throw new Exception(Bad(src)); }
    catch (ArgumentException) { throw new Exception(Bad(src)); }
    catch (IndexOutOfRangeException) { throw new Exception(Bad(src)); }
  }
  static byte[] Sub(byte[] b, int at, int n) { byte[] r = new byte[n]; Buffer.BlockCopy(b, at, r, 0, n); return r; }
  public static Bundle ReadBundle(string src)
  {
    byte[] b = File.ReadAllBytes(src);
    var bu = new Bundle();
    Parse(src, () =>
    {
      // The bundle header is big-endian; P 8 starts just past the signature.
      var r = new R { B = b, P = 8, Big = true };
      // The 64-bit total file size is read only to move past it.
      bu.Version = r.I32(); bu.UnityVersion = r.Z(); bu.Revision = r.Z(); r.I64();
      // cs and us are the compressed and plain sizes of the block list, and the low six bits of
      // flags give its compression kind.
      int cs = r.I32(), us = r.I32(); uint flags = (uint)r.I32();
      if (bu.Version >= 7) r.Align(16);
      // Flag 0x80 puts the block list at the end of the file; 0x200 pads the data after it to 16.
      int infoAt = (flags & 0x80) != 0 ? b.Length - cs : r.P;
      // The first 16 bytes of the decoded block list are skipped unread; WriteBundle writes zeros
      // there.
      var ir = new R { B = Unpack(b, infoAt, cs, us, flags & 0x3F, src), P = 16, Big = true };
      // Without flag 0x80 the block data begins after the block list; with it, the data begins
      // right after the header.
      r.P = (flags & 0x80) != 0 ? r.P : r.P + cs;
      if ((flags & 0x200) != 0) r.Align(16);
      var data = new MemoryStream();
      int nb = ir.I32();
      for (int i = 0; i < nb; i++)
      {
        // Each block entry holds the plain size, the compressed size and 2-byte flags whose low
        // six bits give its kind. Blocks lie back to back and decode into one continuous stream,
        // so a node may cross a block boundary.
        int bus = ir.I32(), bcs = ir.I32(); uint bf = (uint)ir.N(2);
        byte[] blk = Unpack(b, r.P, bcs, bus, bf & 0x3F, src); r.P += bcs;
        data.Write(blk, 0, blk.Length);
      }
      bu.Data = data.ToArray();
      int nn = ir.I32();
      for (int i = 0; i < nn; i++)
      {
        var n = new Node { Offset = ir.I64(), Size = ir.I64(), Flags = (uint)ir.I32(), Name = ir.Z() };
        // Node spans index into the concatenated decoded data; a span reaching past its end is
        // rejected as bad data.
        if (n.Offset < 0 || n.Size < 0 || n.Offset + n.Size > bu.Data.Length) throw new InvalidDataException();
        bu.Nodes.Add(n);
      }
    });
    return bu;
  }
  /// <summary>
  /// Writes the nodes one after another into a single stored block, with the block list right
  /// after the header (flag 0x40, no compression).
  /// </summary>
  public static void WriteBundle(Bundle bu, List<byte[]> nodeDatas, string dst)
  {
    var info = new MemoryStream();
    byte[] t = new byte[8];
    Action<ulong, int> w = (v, n) => { Put(t, 0, v, n, true); info.Write(t, 0, n); };
    long total = nodeDatas.Sum(x => (long)x.Length);
    // These 16 zero bytes fill the block-list prefix that ReadBundle skips.
    info.Write(new byte[16], 0, 16);
    // One block whose compressed and plain sizes are both the total node length, with flags 0
    // (stored).
    w(1, 4); w((ulong)total, 4); w((ulong)total, 4); w(0, 2);
    w((ulong)nodeDatas.Count, 4);
    long off = 0;
    for (int i = 0; i < nodeDatas.Count; i++)
    {
      // Node offsets are cumulative: with node lengths 300 and 800 the second starts at 300. Flags
      // and names are taken from bu.Nodes by index, so both lists must line up.
      w((ulong)off, 8); w((ulong)nodeDatas[i].Length, 8); w(bu.Nodes[i].Flags, 4);
      byte[] nm = Utf8.GetBytes(bu.Nodes[i].Name); info.Write(nm, 0, nm.Length); info.WriteByte(0);
      off += nodeDatas[i].Length;
    }
    var head = new MemoryStream();
    byte[] sig = Encoding.ASCII.GetBytes("UnityFS\0"), uv = Utf8.GetBytes(bu.UnityVersion + "\0" + bu.Revision + "\0");
    head.Write(sig, 0, sig.Length); Put(t, 0, (ulong)bu.Version, 4, true); head.Write(t, 0, 4); head.Write(uv, 0, uv.Length);
    // The 20 bytes are the total size (8), the two block-list sizes (4 each) and the flags (4).
    // From version 7 the header is padded to 16, so 29 bytes of signature, version and strings
    // make 49, padded to 64.
    int hlen = (int)head.Length + 20; if (bu.Version >= 7) hlen = (hlen + 15) / 16 * 16;
    Put(t, 0, (ulong)(hlen + info.Length + total), 8, true); head.Write(t, 0, 8);
    // The block list is stored, so its compressed and plain sizes are the same value written
    // twice.
    Put(t, 0, (ulong)info.Length, 4, true); head.Write(t, 0, 4); head.Write(t, 0, 4);
    Put(t, 0, 0x40, 4, true); head.Write(t, 0, 4);
    // Extending the stream zero-fills the gap between the header fields and the block list.
    head.SetLength(hlen); head.Position = hlen;
    info.WriteTo(head);
    foreach (byte[] d in nodeDatas) head.Write(d, 0, d.Length);
    File.WriteAllBytes(dst, head.ToArray());
  }

  public class TNode { public int Level, Flags, Size, Meta; public string Type, Name; }
  /// <summary>
  /// StartAt and SizeAt are the absolute file positions of the object's offset and size fields,
  /// kept so Rebuild can patch them in place.
  /// </summary>
  public class Obj { public int Type; public long PathId, Start; public uint Size; public int StartAt, SizeAt; }
  /// <summary>
  /// Class and Trees are indexed by the type index each object's Type holds; Trees entries stay
  /// null when the file has no type trees.
  /// </summary>
  public class Sf { public byte[] File; public int Version; public bool Big; public long DataOffset; public List<Obj> Objs = new List<Obj>(); public int[] Class; public List<TNode>[] Trees; }
  static string Str(byte[] loc, uint off)
  {
    // With the high bit set, the low 31 bits are a character offset into Common, so 0x80000000
    // gives AABB; otherwise off is a byte offset into the type's own string buffer loc.
    if ((off & 0x80000000) != 0) { int s = (int)(off & 0x7FFFFFFF); return Common.Substring(s, Common.IndexOf('\0', s) - s); }
    int e = Array.IndexOf(loc, (byte)0, (int)off); return Utf8.GetString(loc, (int)off, e - (int)off);
  }
  public static Sf ReadSf(byte[] file, string src)
  {
    var sf = new Sf { File = file };
    Parse(src, () =>
    {
      // These header fields are big-endian whatever the file's byte order: version at 8, data
      // offset at 12, endianness byte at 16.
      var h = new R { B = file, P = 8, Big = true };
      sf.Version = h.I32(); sf.DataOffset = (uint)h.I32();
      if (sf.Version < 17 || sf.Version > 22) throw new InvalidDataException();
      sf.Big = file[16] != 0;
      // Version 22 repeats the sizes as 64-bit values after the endianness byte.
      if (sf.Version >= 22) { h.P = 32; sf.DataOffset = h.I64(); h.P = 48; } else h.P = 20;
      // The metadata is read in the file's own byte order, starting at 20, or at 48 for version
      // 22.
      var r = new R { B = file, P = h.P, Big = sf.Big };
      // Skips the version string and a 4-byte field, then reads whether type trees are present.
      r.Z(); r.I32();
      bool trees = r.N(1) != 0;
      int nt = r.I32();
      sf.Class = new int[nt]; sf.Trees = new List<TNode>[nt];
      for (int i = 0; i < nt; i++)
      {
        // Each type entry holds a class id, 3 skipped bytes, 16 extra bytes only for class id 114,
        // then 16 more bytes.
        sf.Class[i] = r.I32(); r.P += 3;
        if (sf.Class[i] == 114) r.P += 16;
        r.P += 16;
        if (!trees) continue;
        int nn = r.I32(), sl = r.I32();
        // Nodes are fixed-size records, 32 bytes from version 19 and 24 before, and the string
        // buffer follows them, so its start ss is known before any node is read.
        int ns = r.P, ss = ns + nn * (sf.Version >= 19 ? 32 : 24);
        byte[] loc = new byte[sl]; Buffer.BlockCopy(file, ss, loc, 0, sl);
        var tr = new List<TNode>();
        for (int k = 0; k < nn; k++)
        {
          r.P = ns + k * (sf.Version >= 19 ? 32 : 24);
          // Node record: 2 skipped bytes, level, flags, type and name string offsets, byte size, a
          // skipped 4-byte field, then meta flags; the last 8 bytes of a 32-byte record are passed
          // over because P is reset per node.
          r.N(2); int lv = (int)r.N(1), fl = (int)r.N(1);
          uint to = (uint)r.I32(), no = (uint)r.I32();
          int size = r.I32(); r.I32();
          tr.Add(new TNode { Level = lv, Flags = fl, Type = Str(loc, to), Name = Str(loc, no), Size = size, Meta = r.I32() });
        }
        sf.Trees[i] = tr;
        // Reading resumes after the string buffer; from version 21 a counted list of 4-byte
        // entries follows and is skipped.
        r.P = ss + sl;
        if (sf.Version >= 21) { int deps = r.I32(); r.P += 4 * deps; }
      }
      int nObjs = r.I32();
      for (int i = 0; i < nObjs; i++)
      {
        r.Align(4);
        var o = new Obj { PathId = r.I64(), StartAt = r.P };
        // The data start is 8 bytes wide from version 22 and 4 bytes before, read unsigned.
        o.Start = sf.Version >= 22 ? r.I64() : (uint)r.I32();
        o.SizeAt = r.P; o.Size = (uint)r.I32(); o.Type = r.I32();
        // One object with an unknown type index or data past the file end makes the whole file
        // unreadable.
        if (o.Type < 0 || o.Type >= nt || o.Start < 0 || sf.DataOffset + o.Start + o.Size > file.Length) throw new InvalidDataException();
        sf.Objs.Add(o);
      }
    });
    return sf;
  }
  public static byte[] Data(Sf sf, Obj o) { return Sub(sf.File, (int)(sf.DataOffset + o.Start), (int)o.Size); }
  public static string NameAt(byte[] d, int off)
  {
    // Returns null instead of throwing when the length or the string would run past d; the length
    // is read in machine byte order.
    if (off + 4 > d.Length) return null;
    int n = BitConverter.ToInt32(d, off);
    return n < 0 || off + 4 + n > d.Length ? null : Utf8.GetString(d, off + 4, n);
  }

  /// <summary>
  /// Reads node index at pos and returns where it ends; cb gets each field's path and span after
  /// its children. Arrays (flag 1) hold a count and count elements, strings a length and bytes,
  /// leaves their byte size; meta flag 0x4000 pads the end to 4.
  /// </summary>
  public static int Walk(List<TNode> tree, int index, byte[] d, int pos, string path, Action<string, int, int> cb)
  {
    TNode n = tree[index];
    int start = pos;
    var kids = new List<int>();
    // Direct children are the following nodes exactly one level deeper, up to the first node back
    // at this node's level or above.
    for (int i = index + 1; i < tree.Count && tree[i].Level > n.Level; i++) if (tree[i].Level == n.Level + 1) kids.Add(i);
    int meta = n.Meta;
    if (n.Type == "string")
    {
      int len = BitConverter.ToInt32(d, pos);
      if (len < 0 || len > d.Length - pos - 4) throw new InvalidDataException();
      pos += 4 + len;
      // The alignment flag sits on the string's Array child, so it is merged in; a 5-byte string
      // then takes 4 + 5 bytes, padded to 12.
      if (kids.Count > 0) meta |= tree[kids[0]].Meta;
    }
    else if ((n.Flags & 1) != 0)
    {
      // An array needs exactly a size child and a data child; the data child is walked once per
      // element with .data added to the path.
      if (kids.Count != 2) throw new InvalidDataException();
      int cnt = BitConverter.ToInt32(d, pos); pos += 4;
      // A count above the bytes left is rejected before the loop, since every element here takes
      // at least one byte.
      if (cnt < 0 || cnt > d.Length - pos) throw new InvalidDataException();
      for (int i = 0; i < cnt; i++) pos = Walk(tree, kids[1], d, pos, path + ".data", cb);
    }
    else if (kids.Count == 0)
    {
      if (n.Size < 0 || pos + n.Size > d.Length) throw new InvalidDataException();
      pos += n.Size;
    }
    else foreach (int k in kids) pos = Walk(tree, k, d, pos, path.Length == 0 ? tree[k].Name : path + "." + tree[k].Name, cb);
    // Alignment comes after the field's own bytes: a 1-byte m_Enabled at 12 with flag 0x4000 ends
    // at 16.
    if ((meta & 0x4000) != 0) pos = (pos + 3) / 4 * 4;
    if (pos > d.Length) throw new InvalidDataException();
    // The callback runs after the children, so a parent's span covers all of them.
    cb(path, start, pos);
    return pos;
  }
  public static Dictionary<string, int[]> Fields(List<TNode> tree, byte[] d, string src)
  {
    var f = new Dictionary<string, int[]>(StringComparer.Ordinal);
    // Keeps only top-level fields (a non-empty path without a dot) as start and end offsets, and
    // the walk must consume the object exactly.
    Parse(src, () => { if (Walk(tree, 0, d, 0, "", (p, s, e) => { if (p.Length > 0 && p.IndexOf('.') < 0) f[p] = new[] { s, e }; }) != d.Length) throw new InvalidDataException(); });
    return f;
  }
  public static byte[] Apply(byte[] d, List<Tuple<int, int, byte[]>> edits, string src)
  {
    var m = new MemoryStream();
    int at = 0;
    // Edits are (start, length, replacement), applied in start order; one starting before the
    // previous edit's end or running past d fails. With d of 20 bytes and edit (4, 9, r) the
    // result is d[0..4), r, d[13..20).
    foreach (var e in edits.OrderBy(x => x.Item1))
    {
      if (e.Item1 < at || e.Item1 + e.Item2 > d.Length) throw new Exception(Bad(src));
      m.Write(d, at, e.Item1 - at); m.Write(e.Item3, 0, e.Item3.Length);
      at = e.Item1 + e.Item2;
    }
    m.Write(d, at, d.Length - at);
    return m.ToArray();
  }
  /// <summary>
  /// Keeps the header and metadata, lays the objects out again in their old order at 8-byte
  /// boundaries, and sets their offsets and sizes and the file size to match.
  /// </summary>
  public static byte[] Rebuild(Sf sf, Dictionary<long, byte[]> newData)
  {
    var m = new MemoryStream();
    // Header and metadata up to DataOffset are copied as they are; later only values inside them
    // are patched, so their length stays the same.
    m.Write(sf.File, 0, (int)sf.DataOffset);
    var pos = new Dictionary<Obj, long>();
    // Objects keep their old data order; newData is keyed by path id, and objects without an entry
    // keep their own bytes.
    foreach (Obj o in sf.Objs.OrderBy(x => x.Start))
    {
      byte[] d; if (!newData.TryGetValue(o.PathId, out d)) d = Data(sf, o);
      // Pads with zeros to the next 8-byte boundary counted from DataOffset, so data ending at
      // relative 13 puts the next object at 16.
      m.SetLength((m.Length - sf.DataOffset + 7) / 8 * 8 + sf.DataOffset); m.Position = m.Length;
      pos[o] = m.Length - sf.DataOffset;
      m.Write(d, 0, d.Length);
    }
    byte[] b = m.ToArray();
    foreach (Obj o in sf.Objs)
    {
      Put(b, o.StartAt, (ulong)pos[o], sf.Version >= 22 ? 8 : 4, sf.Big);
      Put(b, o.SizeAt, (ulong)(newData.ContainsKey(o.PathId) ? (uint)newData[o.PathId].Length : o.Size), 4, sf.Big);
    }
    // The file size lives in the big-endian header: 8 bytes at 24 from version 22, 4 bytes at 4
    // before.
    if (sf.Version >= 22) Put(b, 24, (ulong)b.Length, 8, true); else Put(b, 4, (ulong)b.Length, 4, true);
    return b;
  }
  public static void Verify(byte[] outFile, Dictionary<long, byte[]> newData, Dictionary<int, List<TNode>> trees, string src)
  {
    // Reparsing the output from scratch makes a layout mistake surface as a read error.
    Sf sf = ReadSf(outFile, src);
    int found = 0;
    foreach (Obj o in sf.Objs)
    {
      byte[] want; if (!newData.TryGetValue(o.PathId, out want)) continue;
      byte[] d = Data(sf, o);
      if (!d.SequenceEqual(want)) throw new Exception(Bad(src));
      // Objects whose type has a tree must also walk to exactly their own length.
      if (trees.ContainsKey(o.Type)) Fields(trees[o.Type], d, src);
      found++;
    }
    // The number of edited objects found must equal the number of edits.
    if (found != newData.Count) throw new Exception(Bad(src));
  }
}
