/*
 * Rewrites a FRES container that has a single archive. It unpacks the payload (stored, zlib or
 * Oodle), parses its pool, buffer and pointer tables, applies replacements read from a translation
 * blob, and repacks the result. Build drives the flow: it parses the blob, loads the Oodle library
 * from the game folder, calls Load, runs the text, XML, font-face and movie patches, and finally
 * calls Save. Patches never move existing pool bytes. New records are appended to per-pool tails
 * and the root or fragment that pointed at the old record is redirected, while whole buffers are
 * replaced through NewBufs. Save lays out tails and replacement buffers, writes every size and
 * offset table back from the Ovl fields, and updates the header sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

// oodle CompressOptions layout: size:u32, minMatchLen:i32, seekChunkReset:i32,
// seekChunkLen:i32, profile:i32, then a pointer at 0x28. We copy the default
// struct and only change what we need.
internal static class CobraOvl
{
    /// <summary>
    /// UTF-8 without a byte-order mark; used to decode NUL-terminated names and the strings in the
    /// blob.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// These delegates mirror the native Oodle entry points so the exports found by GetProcAddress
    /// can be called. Argument order and widths must match the native signatures exactly, because
    /// nothing checks them at runtime.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long CompressFn(int codec, byte[] raw, long rawLen, byte[] dst, int level,
        IntPtr opts, IntPtr dict, IntPtr lrm, IntPtr scratch, long scratchSize);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long DecompressFn(byte[] src, long srcLen, byte[] dst, long dstLen,
        int fuzz, int crc, int verbosity, IntPtr decBase, long decSize,
        IntPtr cb, IntPtr cbData, IntPtr mem, long memSize, int phase);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr OptionsFn(int codec, int level);

    /// <summary>
    /// These Windows loader calls let LoadOodle bind the compressor from whatever DLL the game
    /// folder holds, rather than from a fixed import.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr h, string name);

    /// <summary>
    /// Lookup table for CRC-32, built on first use by Crc.
    /// </summary>
    private static uint[] crcTable;
    /// <summary>
    /// LoadOodle binds these once. Decompress and Compress call them without a null check, so
    /// LoadOodle has to run before any Oodle-compressed container is loaded or saved.
    /// </summary>
    private static DecompressFn oodleDec;
    private static CompressFn oodleComp;
    private static OptionsFn oodleOpts;

    /// <summary>
    /// Computes the standard reflected CRC-32 (polynomial 0xEDB88320, all-ones start value and
    /// final XOR) over len bytes from off. The well-known check value for the ASCII bytes
    /// "123456789" is 0xCBF43926. Build compares the result with the CRCs the blob accepts for each
    /// original text.
    /// </summary>
    private static uint Crc(byte[] b, int off, int len)
    {
        if (crcTable == null) {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint c = i;
                // Each table entry is the byte value run through eight rounds of the polynomial,
                // least significant bit first.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            crcTable = t;
        }
        uint r = 0xFFFFFFFF;
        // One table lookup per byte: the low byte of the running value XOR the input byte selects
        // the entry.
        for (int i = off; i < off + len; i++) r = crcTable[(r ^ b[i]) & 0xFF] ^ (r >> 8);
        return ~r;
    }

    /// <summary>
    /// Finds an oo2core_*_win64.dll in the game folder, loads it and binds the three exports. A
    /// second call returns at once because oodleDec is already set.
    /// </summary>
    private static void LoadOodle(string gameDir)
    {
        if (oodleDec != null) return;
        // The library is 64-bit, so a 32-bit process could not load it.
        if (!Environment.Is64BitProcess) throw new Exception("أداة التثبيت تحتاج Windows 64-bit");
        // Sorting ordinal, ignoring case, and taking the last entry picks the highest-sorting
        // name, e.g. oo2core_9 over oo2core_8.
        string[] cand = Directory.GetFiles(gameDir, "oo2core_*_win64.dll")
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        if (cand.Length == 0) throw Bad("oo2core_9_win64.dll");
        string dll = cand[cand.Length - 1];
        IntPtr h = LoadLibrary(dll);
        if (h == IntPtr.Zero) throw new Exception("تعذر تحميل oo2core_9_win64.dll من مجلد اللعبة");
        IntPtr pd = GetProcAddress(h, "OodleLZ_Decompress");
        IntPtr pc = GetProcAddress(h, "OodleLZ_Compress");
        IntPtr po = GetProcAddress(h, "OodleLZ_CompressOptions_GetDefault");
        // All three exports are required; a DLL missing any one of them is rejected before any
        // delegate is created.
        if (pd == IntPtr.Zero || pc == IntPtr.Zero || po == IntPtr.Zero)
            throw new Exception("تعذر تحميل oo2core_9_win64.dll من مجلد اللعبة");
        oodleOpts = (OptionsFn)Marshal.GetDelegateForFunctionPointer(po, typeof(OptionsFn));
        oodleDec = (DecompressFn)Marshal.GetDelegateForFunctionPointer(pd, typeof(DecompressFn));
        oodleComp = (CompressFn)Marshal.GetDelegateForFunctionPointer(pc, typeof(CompressFn));
    }

    /// <summary>
    /// Builds the error thrown whenever the layout fails a check; the message carries the file
    /// name.
    /// </summary>
    private static Exception Bad(string name) { return new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: " + name); }

    // ---- container ----------------------------------------------------------
    private class Ovl
    {
        /// <summary>
        /// The original file bytes. Save copies the header region from here verbatim and patches
        /// only its size fields.
        /// </summary>
        public byte[] Raw;
        /// <summary>
        /// The decompressed payload. Patches edit it in place, and Save replaces it with the
        /// re-laid-out payload.
        /// </summary>
        public byte[] Dec;
        public int Compression;               // bit 7..9 of flags; 0 stored, 1 zlib, 4 oodle
        public int Eof;                       // where the payload starts
        public int ArchivesAt, MetaAt;        // sizes that must track the payload
        public int NumFiles;
        public string[] Files;
        public Dictionary<int, string> Ext = new Dictionary<int, string>();  // file -> extension|mime version
        /// <summary>
        /// Offset in Dec where the header tables end and the pool region begins.
        /// </summary>
        public int HeadSize;
        /// <summary>
        /// Offset in Dec of each table, kept so Save can write updated entries back at the same
        /// places.
        /// </summary>
        public int PoolsAt, RootsAt, FragsAt, DatasAt, BufsAt, GroupsAt;
        public long USize;
        /// <summary>
        /// Pool offsets run contiguously from PoolsStart to PoolsEnd; PoolPos subtracts PoolsStart
        /// to map a pool into Dec.
        /// </summary>
        public uint PoolsStart, PoolsEnd;
        public uint[] PoolSize, PoolOff;
        /// <summary>
        /// Root records: the owning file, plus the pool index and in-pool offset of that file's
        /// main record.
        /// </summary>
        public int[] RootFile, RootPool; public uint[] RootOff;
        /// <summary>
        /// Fragment records: a pointer stored at (FragLP, FragLO) and the pool and offset it refers
        /// to (FragSP, FragSO). Target resolves pointers through these.
        /// </summary>
        public int[] FragLP, FragSP; public uint[] FragLO, FragSO;
        public Dictionary<long, int> FragAt = new Dictionary<long, int>();   // (pool<<32|off) -> fragment
        public HashSet<int> EndRoots = new HashSet<int>();                   // records that end their pool
        public HashSet<int> EndFrags = new HashSet<int>();
        public Dictionary<int, MemoryStream> Tails = new Dictionary<int, MemoryStream>();  // pool -> appended
        /// <summary>
        /// Buffer table: the byte size and owning file of each buffer, laid out in this order after
        /// the pool region.
        /// </summary>
        public int[] BufSize, BufFile;
        /// <summary>
        /// Per-data-entry size; Save adds to it when a buffer of the same file in the same group
        /// grows.
        /// </summary>
        public long[] DataSize1;
        /// <summary>
        /// Group table: each group covers buffers GBufOff..GBufOff+GBufCnt-1 and data entries
        /// GDataOff..GDataOff+GDataCnt-1, and GSize is the group's byte total.
        /// </summary>
        public int[] DataFile, GBufOff, GBufCnt, GDataOff, GDataCnt;
        public long[] GSize;
        /// <summary>
        /// Replacement bytes per buffer index. Save writes these in place of the original buffer
        /// and propagates the length change.
        /// </summary>
        public Dictionary<int, byte[]> NewBufs = new Dictionary<int, byte[]>();
    }

    /// <summary>
    /// Little-endian cursor over the translation blob. Every read advances P.
    /// </summary>
    private class Rd
    {
        public byte[] B;
        public int P;
        public int I32() { int v = BitConverter.ToInt32(B, P); P += 4; return v; }
        public byte[] Raw(int n) { byte[] r = new byte[n]; Buffer.BlockCopy(B, P, r, 0, n); P += n; return r; }
        /// <summary>
        /// Reads length-prefixed bytes: a 32-bit count followed by that many bytes.
        /// </summary>
        public byte[] S() { return Raw(I32()); }
    }

    /// <summary>
    /// Reads the UTF-8 string from off up to, but not including, the next zero byte; the terminator
    /// must be present.
    /// </summary>
    private static string ZAt(byte[] b, int off)
    {
        int e = off; while (b[e] != 0) e++;
        return Utf8.GetString(b, off, e - off);
    }

    /// <summary>
    /// Parses the outer header to find the single archive entry and the compressed payload, then
    /// decompresses the payload and reads its tables into an Ovl. Every failed check throws
    /// Bad(name). LoadOodle must already have run when the payload is Oodle-compressed.
    /// </summary>
    private static Ovl Load(byte[] data, string name)
    {
        Ovl o = new Ovl { Raw = data };
        // Requires the 144-byte fixed header, the FRES tag and the byte 0x14 at offset 5.
        if (data.Length < 144 || Encoding.ASCII.GetString(data, 0, 4) != "FRES" || data[5] != 0x14) throw Bad(name);
        uint flags = BitConverter.ToUInt32(data, 8);
        // Takes three bits starting at bit 7; e.g. flags 0x200 give (0x200>>7)&7 = 4.
        o.Compression = (int)(flags >> 7 & 7);
        // Only the three handled compression modes pass, and any file with flag bit 0x4000 set is
        // rejected.
        if ((o.Compression != 0 && o.Compression != 1 && o.Compression != 4) || (flags & 0x4000) != 0) throw Bad(name);
        uint stringBufSize = BitConverter.ToUInt32(data, 16);
        int numAuxEntries = BitConverter.ToInt32(data, 24);
        int numIncludedOvls = BitConverter.ToUInt16(data, 28);
        int numMimes = BitConverter.ToUInt16(data, 30);
        o.NumFiles = BitConverter.ToInt32(data, 32);
        int numDependencies = BitConverter.ToInt32(data, 40);
        int numArchives = BitConverter.ToInt32(data, 44);
        int numStreamFiles = BitConverter.ToInt32(data, 64);
        int archiveNamesSize = BitConverter.ToInt32(data, 80);
        int numTriplets = BitConverter.ToInt32(data, 92);
        // Only containers with exactly one archive and no stream files pass, since the parser
        // below reads a single archive entry.
        if (numArchives != 1 || numStreamFiles != 0) throw Bad(name);
        // Variable-length sections follow the fixed header in this order: string buffer, mime
        // entries, triplets, file entries, archive names, archive entry, then the remaining lists.
        int p = 144;
        int stringBufPos = p;
        p += (int)stringBufSize;
        var mimes = new List<int[]>();
        var mimeNames = new List<string>();
        for (int i = 0; i < numMimes; i++)
        {
            // Each 32-byte mime entry holds a string-buffer offset for its name at 0, a version at
            // +12, and its first file index and file count at +16 and +20.
            mimeNames.Add(ZAt(data, stringBufPos + BitConverter.ToInt32(data, p)));
            mimes.Add(new[] { BitConverter.ToInt32(data, p + 12), BitConverter.ToInt32(data, p + 16), BitConverter.ToInt32(data, p + 20) });
            p += 32;
        }
        p += 3 * numTriplets;
        // Triplets are 3 bytes each, and the section is padded to a multiple of 4; e.g. 5 triplets
        // take 15 bytes plus 1 pad byte.
        p += (4 - (3 * numTriplets) % 4) % 4;
        o.Files = new string[o.NumFiles];
        for (int fi = 0; fi < o.NumFiles; fi++)
        {
            // Each file entry is 12 bytes; only the name offset at its start is read.
            o.Files[fi] = ZAt(data, stringBufPos + BitConverter.ToInt32(data, p));
            p += 12;
        }
        p += archiveNamesSize;
        // The archive entry is 68 bytes. ArchivesAt is kept because Save rewrites the compressed
        // size, uncompressed size and pools-end fields at +44, +48 and +60.
        o.ArchivesAt = p;
        int ar = p;
        int nPools = BitConverter.ToInt32(data, ar + 12);
        int nDatas = BitConverter.ToUInt16(data, ar + 16);
        int nPoolGroups = BitConverter.ToUInt16(data, ar + 18);
        int nGroups = BitConverter.ToInt32(data, ar + 20);
        int nBufs = BitConverter.ToInt32(data, ar + 24);
        int nFrags = BitConverter.ToInt32(data, ar + 28);
        int nRoots = BitConverter.ToInt32(data, ar + 32);
        uint setDataSize = BitConverter.ToUInt32(data, ar + 40);
        uint comprSize = BitConverter.ToUInt32(data, ar + 44);
        o.USize = BitConverter.ToInt64(data, ar + 48);
        o.PoolsStart = BitConverter.ToUInt32(data, ar + 56);
        o.PoolsEnd = BitConverter.ToUInt32(data, ar + 60);
        p += 68;
        // Skips the included-file, aux and dependency lists, whose entries are 4, 12 and 20 bytes.
        p += 4 * numIncludedOvls + 12 * numAuxEntries + 20 * numDependencies;
        // Save shifts the 8-byte field at MetaAt by the change in payload size; the compressed
        // payload starts right after it.
        o.MetaAt = p; p += 8;
        o.Eof = p;
        // The payload must run exactly to the end of the file, and its decompressed size must fit
        // an int, because every offset into Dec is an int.
        if (o.Eof + comprSize != data.Length || o.USize <= 0 || o.USize > int.MaxValue) throw Bad(name);

        for (int i = 0; i < mimes.Count; i++)
        {
            string fe = mimeNames[i];
            // The extension is the text after the last colon, or the whole name when there is no
            // colon, since LastIndexOf then returns -1. Each file the mime covers is tagged
            // "ext|version", e.g. "txt|4".
            fe = fe.Substring(fe.LastIndexOf(':') + 1);
            for (int x = mimes[i][1]; x < mimes[i][1] + mimes[i][2]; x++) o.Ext[x] = fe + "|" + mimes[i][0];
        }

        // Everything below reads the decompressed payload, and table offsets are positions in Dec.
        o.Dec = Decompress(o, data, o.Eof, (int)comprSize, (int)o.USize, name);
        byte[] d = o.Dec;
        // Skips the pool-group entries, 4 bytes each. Pools, datas, buffers, groups, roots,
        // fragments and set data follow, each a packed array of fixed-size entries.
        int q = 4 * nPoolGroups;
        o.PoolsAt = q;
        o.PoolSize = new uint[nPools];
        o.PoolOff = new uint[nPools];
        for (int i = 0; i < nPools; i++)
        {
            // In a 32-byte pool entry, the size sits at +8 and the offset at +12.
            o.PoolSize[i] = BitConverter.ToUInt32(d, q + 8);
            o.PoolOff[i] = BitConverter.ToUInt32(d, q + 12);
            q += 32;
        }
        o.DatasAt = q;
        o.DataFile = new int[nDatas]; o.DataSize1 = new long[nDatas];
        for (int i = 0; i < nDatas; i++)
        {
            o.DataFile[i] = BitConverter.ToInt32(d, q);
            // In a 32-byte data entry, the file index sits at 0 and the size at +16.
            o.DataSize1[i] = BitConverter.ToInt64(d, q + 16);
            q += 32;
        }
        o.BufsAt = q;
        o.BufSize = new int[nBufs]; o.BufFile = new int[nBufs];
        for (int i = 0; i < nBufs; i++)
        {
            // An 8-byte buffer entry holds the size, then the owning file.
            o.BufSize[i] = BitConverter.ToInt32(d, q);
            o.BufFile[i] = BitConverter.ToInt32(d, q + 4);
            q += 8;
        }
        o.GroupsAt = q;
        o.GBufOff = new int[nGroups]; o.GBufCnt = new int[nGroups]; o.GDataOff = new int[nGroups];
        o.GDataCnt = new int[nGroups]; o.GSize = new long[nGroups];
        for (int i = 0; i < nGroups; i++)
        {
            // A 32-byte group entry holds the buffer range at 0 and +4, the size at +16, and the
            // data range at +24 and +28.
            o.GBufOff[i] = BitConverter.ToInt32(d, q); o.GBufCnt[i] = BitConverter.ToInt32(d, q + 4);
            o.GSize[i] = BitConverter.ToInt64(d, q + 16);
            o.GDataOff[i] = BitConverter.ToInt32(d, q + 24); o.GDataCnt[i] = BitConverter.ToInt32(d, q + 28);
            q += 32;
        }
        o.RootsAt = q;
        o.RootFile = new int[nRoots]; o.RootPool = new int[nRoots]; o.RootOff = new uint[nRoots];
        for (int i = 0; i < nRoots; i++)
        {
            // A 16-byte root entry holds the file at 0, the pool at +8 and the in-pool offset at
            // +12.
            o.RootFile[i] = BitConverter.ToInt32(d, q); o.RootPool[i] = BitConverter.ToInt32(d, q + 8);
            o.RootOff[i] = BitConverter.ToUInt32(d, q + 12);
            q += 16;
        }
        o.FragsAt = q;
        o.FragLP = new int[nFrags]; o.FragLO = new uint[nFrags]; o.FragSP = new int[nFrags]; o.FragSO = new uint[nFrags];
        for (int i = 0; i < nFrags; i++)
        {
            // A 16-byte fragment entry holds the pointer location (pool, offset), then the target
            // (pool, offset).
            o.FragLP[i] = BitConverter.ToInt32(d, q); o.FragLO[i] = BitConverter.ToUInt32(d, q + 4);
            o.FragSP[i] = BitConverter.ToInt32(d, q + 8); o.FragSO[i] = BitConverter.ToUInt32(d, q + 12);
            q += 16;
        }
        // The set-data block starts with its set and asset counts and two fixed marker words. Its
        // total size must equal 16 + 12 per set + 24 per asset, e.g. 2 sets and 3 assets give 112.
        uint numSets = BitConverter.ToUInt32(d, q), numAssets = BitConverter.ToUInt32(d, q + 4);
        if (BitConverter.ToUInt32(d, q + 8) != 0x3F7FBFFF || BitConverter.ToUInt32(d, q + 12) != 0x01020408 ||
            16UL + 12UL * numSets + 24UL * numAssets != setDataSize) throw Bad(name);
        q += (int)setDataSize;
        o.HeadSize = q;
        // Pools must sit back to back: each offset equals PoolsStart plus the sizes before it.
        // E.g. start 0 with sizes 100 and 60 gives offsets 0 and 100 and requires PoolsEnd to be
        // 160.
        long expect = o.PoolsStart;
        for (int i = 0; i < nPools; i++)
        {
            if (o.PoolOff[i] != expect) throw Bad(name);
            expect += o.PoolSize[i];
        }
        if (expect != o.PoolsEnd || o.HeadSize + (o.PoolsEnd - o.PoolsStart) > o.USize) throw Bad(name);
        // The bytes after the pool region must be exactly the buffers, with no slack, because
        // ReadBuf and Save locate buffers by summing sizes.
        if (o.USize - o.HeadSize - (o.PoolsEnd - o.PoolsStart) != o.BufSize.Sum(x => (long)x)) throw Bad(name);
        for (int i = 0; i < nFrags; i++)
        {
            // Indexes fragments by where their pointer sits, so Target resolves a pointer location
            // in one lookup; a duplicate location keeps the last fragment.
            o.FragAt[Key(o.FragLP[i], o.FragLO[i])] = i;
            // Records pointers whose target offset equals their pool's size, that is, one past the
            // pool's last byte, after checking that the pool index is in range.
            if (o.FragSP[i] >= 0 && o.FragSP[i] < nPools && o.FragSO[i] == o.PoolSize[o.FragSP[i]]) o.EndFrags.Add(i);
        }
        for (int i = 0; i < nRoots; i++)
            if (o.RootPool[i] >= 0 && o.RootPool[i] < nPools && o.RootOff[i] == o.PoolSize[o.RootPool[i]]) o.EndRoots.Add(i);
        return o;
    }

    /// <summary>
    /// Packs a pool index into the high 32 bits and the offset into the low 32 bits; e.g. pool 2,
    /// offset 0x10 gives 0x200000010.
    /// </summary>
    private static long Key(int pool, uint off) { return ((long)pool << 32) | off; }

    /// <summary>
    /// Produces exactly usize bytes according to the container's mode and throws Bad when the
    /// result has any other length.
    /// </summary>
    private static byte[] Decompress(Ovl o, byte[] src, int at, int csize, int usize, string name)
    {
        if (o.Compression == 0)
        {
            // A stored payload must already be the declared size.
            if (csize != usize) throw Bad(name);
            byte[] b = new byte[usize]; Buffer.BlockCopy(src, at, b, 0, usize); return b;
        }
        if (o.Compression == 1)
        {
            byte[] b = new byte[usize];
            // Skips the 2-byte zlib header, because DeflateStream reads raw deflate; the trailing
            // Adler-32 is not checked.
            using (MemoryStream m = new MemoryStream(src, at + 2, csize - 2))
            using (DeflateStream ds = new DeflateStream(m, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < usize && (n = ds.Read(b, got, usize - got)) > 0) got += n;
                if (got != usize) throw Bad(name);
            }
            return b;
        }
        byte[] comp = new byte[csize]; Buffer.BlockCopy(src, at, comp, 0, csize);
        byte[] outb = new byte[usize];
        // Any result other than usize means the native decoder failed or produced a different
        // length.
        long r = oodleDec(comp, csize, outb, usize, 1, 0, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, 3);
        if (r != usize) throw Bad(name);
        return outb;
    }

    // ---- write-back ---------------------------------------------------------
    private static byte[] Compress(Ovl o, byte[] raw)
    {
        if (o.Compression == 0) return raw;             // unchanged size, so no size field moves
        if (o.Compression == 1)
        {
            using (MemoryStream m = new MemoryStream())
            {
                // DeflateStream writes raw deflate, so the zlib header (0x78 0x9C) and a
                // big-endian Adler-32 of the raw bytes are added by hand. leaveOpen keeps m usable
                // after disposing the deflate stream flushes it.
                m.WriteByte(0x78); m.WriteByte(0x9c);
                using (DeflateStream ds = new DeflateStream(m, CompressionMode.Compress, true)) ds.Write(raw, 0, raw.Length);
                uint a = 1, s2 = 0;
                // Adler-32: a is 1 plus the byte sum, and s2 is the sum of the running a values,
                // both modulo 65521.
                foreach (byte x in raw) { a = (a + x) % 65521; s2 = (s2 + a) % 65521; }
                uint adler = (s2 << 16) | a;
                m.WriteByte((byte)(adler >> 24)); m.WriteByte((byte)(adler >> 16));
                m.WriteByte((byte)(adler >> 8)); m.WriteByte((byte)adler);
                return m.ToArray();
            }
        }
        // The output capacity is the input length plus 274 bytes per started 256 KiB block plus
        // 1024. E.g. 1,000,000 bytes count as 4 blocks, giving a capacity of 1,002,120.
        long cap = raw.Length + 274 * ((raw.Length + 262143) / 262144) + 1024;
        byte[] outb = new byte[cap];
        byte[] opt = new byte[128];
        // Copies the library's default options for the same codec and level passed below, so every
        // field not set here keeps the native default.
        Marshal.Copy(oodleOpts(8, 5), opt, 0, 128);
        // Per the layout above, offsets 8 and 12 are seekChunkReset and seekChunkLen; inputs of
        // 256 KiB or more get a seek reset every 256 KiB.
        if (raw.Length >= 256 * 1024) { Put32(opt, 8, 1); Put32(opt, 12, 256 * 1024); }
        Put32(opt, 40, 0);
        // Pins the options so the native call receives a stable address; the finally block frees
        // the handle even if the call throws.
        GCHandle pin = GCHandle.Alloc(opt, GCHandleType.Pinned);
        long clen;
        try { clen = oodleComp(8, raw, raw.Length, outb, 5, pin.AddrOfPinnedObject(), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0); }
        finally { pin.Free(); }
        if (clen <= 0) throw new Exception("تعذر ضغط ملف اللعبة (Oodle)");
        // Trims the oversized output buffer to the length the compressor reports.
        byte[] exact = new byte[clen]; Buffer.BlockCopy(outb, 0, exact, 0, (int)clen);
        return exact;
    }

    /// <summary>
    /// Maps a pool to its byte position in Dec; e.g. HeadSize 400, PoolsStart 0 and PoolOff 100
    /// give 500.
    /// </summary>
    private static int PoolPos(Ovl o, int pool) { return o.HeadSize + (int)(o.PoolOff[pool] - o.PoolsStart); }
    /// <summary>
    /// Buffers follow the pool region in table order, so buffer bi starts after the sizes of all
    /// earlier buffers; the result is a copy.
    /// </summary>
    private static byte[] ReadBuf(Ovl o, int bi)
    {
        int at = o.HeadSize + (int)(o.PoolsEnd - o.PoolsStart);
        for (int i = 0; i < bi; i++) at += o.BufSize[i];
        return Sub(o.Dec, at, o.BufSize[bi]);
    }
    /// <summary>
    /// Returns the one buffer owned by file fi; a file with no buffer or with several makes the
    /// layout unsupported.
    /// </summary>
    private static int OnlyBuf(Ovl o, int fi, string name)
    {
        int found = -1, n = 0;
        for (int i = 0; i < o.BufFile.Length; i++) if (o.BufFile[i] == fi) { found = i; n++; }
        if (n != 1) throw Bad(name);
        return found;
    }
    /// <summary>
    /// Returns the first root record for the file, or -1 when it has none.
    /// </summary>
    private static int RootOf(Ovl o, int fi)
    {
        for (int i = 0; i < o.RootFile.Length; i++) if (o.RootFile[i] == fi) return i;
        return -1;
    }
    /// <summary>
    /// Writes a little-endian 64-bit value at an offset inside a pool in Dec.
    /// </summary>
    private static void PutU64(Ovl o, int pool, uint off, long v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, o.Dec, PoolPos(o, pool) + (int)off, 8); }

    /// <summary>
    /// Rebuilds the single buffer of each font-face file whose family has keys in faces. The
    /// leading block is kept, then each of eight sub-blobs (four ids by two lods, lengths read from
    /// the root record) is either copied or swapped, and its length field in the record is
    /// rewritten. Returns how many sub-blobs were swapped.
    /// </summary>
    private static int ReplaceFaces(Ovl o, Dictionary<string, byte[]> faces, string name)
    {
        int n = 0;
        for (int fi = 0; fi < o.NumFiles; fi++)
        {
            string rk;
            if (!o.Ext.TryGetValue(fi, out rk) || !rk.StartsWith("fct|")) continue;
            string family = o.Files[fi];
            // Keys have the form family|id|lod, so a family with no key is left untouched.
            if (!faces.Keys.Any(k => k.StartsWith(family + "|"))) continue;
            int ri = RootOf(o, fi);
            if (ri < 0 || o.RootPool[ri] < 0) throw Bad(name);
            int pool = o.RootPool[ri];
            uint off = o.RootOff[ri];
            int boff = PoolPos(o, pool) + (int)off;
            // The record holds the leading block's size at +32 and the eight sub-blob lengths as
            // 64-bit values from +40, id-major; e.g. id 2, lod 1 sits at +40+32+8 = +80.
            long csize = BitConverter.ToInt64(o.Dec, boff + 32);
            int block = OnlyBuf(o, fi, name);
            byte[] src = ReadBuf(o, block);
            using (MemoryStream ns = new MemoryStream())
            {
                ns.Write(src, 0, (int)csize);
                long p = csize;
                for (int id = 0; id < 4; id++)
                    for (int lod = 0; lod < 2; lod++)
                    {
                        long len = BitConverter.ToInt64(o.Dec, boff + 40 + (16 * id) + (8 * lod));
                        // A zero-length slot holds no data and is never replaced, even when faces
                        // has a key for it.
                        if (len == 0) continue;
                        byte[] sub; byte[] face;
                        if (faces.TryGetValue(family + "|" + id + "|" + lod, out face)) { sub = face; n++; }
                        else sub = Sub(src, (int)p, (int)len);
                        // p advances by the original length, whatever was written, so it keeps
                        // tracking the source layout while the output differs.
                        p += len;
                        ns.Write(sub, 0, sub.Length);
                        // Sets the record's length to what was actually written.
                        PutU64(o, pool, off + (uint)(40 + 16 * id + 8 * lod), sub.Length);
                    }
                // The original sub-blobs must account for every byte of the buffer.
                if (p != src.Length) throw Bad(name);
                o.NewBufs[block] = ns.ToArray();
            }
        }
        return n;
    }

    /// <summary>
    /// Byte pattern searched for inside edit-text tags; the value begins right after the opening
    /// quote.
    /// </summary>
    private static readonly byte[] LsKey = Encoding.ASCII.GetBytes("letterSpacing=\"");

    // Walks the tags of an uncompressed movie body and patches every edit-text tag.
    private static int PatchMovieBody(byte[] body, out int zeroed)
    {
        zeroed = 0;
        int aligned = 0;
        // Tags start after a bit-packed rectangle of 5 + 4*nbits bits, rounded up to bytes, plus 4
        // more bytes. E.g. nbits 15 gives (5+60+7)/8 = 9 bytes, so tags start at 13.
        int nbits = body[0] >> 3;
        int p = (5 + 4 * nbits + 7) / 8 + 4;
        while (p + 2 <= body.Length)
        {
            // A tag header holds the code in its upper 10 bits and the length in its lower 6; e.g.
            // 0x0954 gives code 37 and length 20. A length of 63 means a 32-bit length follows.
            int head = BitConverter.ToUInt16(body, p);
            int tag = head >> 6;
            int len = head & 63;
            int at = p + 2;
            if (len == 63) { len = BitConverter.ToInt32(body, at); at += 4; }
            // Patching edits bytes in place without changing any length, so the tag walk stays
            // valid.
            if (tag == 37) aligned += PatchEditText(body, at, at + len, ref zeroed);
            p = at + len;
            // Tag code 0 ends the body.
            if (tag == 0) break;
        }
        return aligned;
    }

    /// <summary>
    /// Reads n bits, most significant first, starting at bit position bit and advancing it. When
    /// signed, the top bit is sign-extended; e.g. the 4 bits 1110 give 14 - 16 = -2.
    /// </summary>
    private static int Bits(byte[] b, ref long bit, int n, bool signed)
    {
        int v = 0;
        for (int i = 0; i < n; i++)
        {
            v = (v << 1) | ((b[bit >> 3] >> (7 - (int)(bit & 7))) & 1);
            bit++;
        }
        if (signed && n > 0 && (v & (1 << (n - 1))) != 0) v -= 1 << n;
        return v;
    }

    // Left-aligned wrapped multiline fields that are wide enough become right-aligned;
    // any non-zero letterSpacing value in the tag is overwritten with zeros.
    private static int PatchEditText(byte[] b, int q, int end, ref int zeroed)
    {
        // The tag body begins with a 2-byte character id, so the bounding rectangle starts at q+2;
        // its first 5 bits give the width of each of its four fields.
        long bit = (q + 2) * 8L;
        int nb = Bits(b, ref bit, 5, false);
        int xMin = Bits(b, ref bit, nb, true);
        int xMax = Bits(b, ref bit, nb, true);
        // The two remaining rectangle fields are read only to move past them.
        Bits(b, ref bit, nb, true);
        Bits(b, ref bit, nb, true);
        // Computes the byte position just past the rectangle, with the same rounding as the movie
        // header.
        int p = q + 2 + (5 + 4 * nb + 7) / 8;
        // Two flag bytes decide which optional fields follow, in this order: font id, font class
        // name, font height, color, max length, then layout.
        int f1 = b[p], f2 = b[p + 1];
        p += 2;
        bool wordWrap = (f1 & 0x40) != 0;
        bool multiline = (f1 & 0x20) != 0;
        bool hasFont = (f1 & 0x01) != 0;
        bool hasColor = (f1 & 0x04) != 0;
        bool hasMaxLength = (f1 & 0x02) != 0;
        bool hasFontClass = (f2 & 0x80) != 0;
        bool hasLayout = (f2 & 0x20) != 0;
        int fontHeight = 0;
        if (hasFont) p += 2;
        // The font class is a NUL-terminated string, skipped up to and past its terminator.
        if (hasFontClass) { while (b[p] != 0) p++; p++; }
        if (hasFont || hasFontClass) { fontHeight = BitConverter.ToUInt16(b, p); p += 2; }
        if (hasColor) p += 4;
        if (hasMaxLength) p += 2;
        int aligned = 0;
        if (hasLayout)
        {
            // The layout starts with the align byte, followed by the left and right margins; width
            // is the text area inside the margins.
            int leftMargin = BitConverter.ToUInt16(b, p + 1);
            int rightMargin = BitConverter.ToUInt16(b, p + 3);
            int width = xMax - xMin - leftMargin - rightMargin;
            // Only left-aligned (align byte 0), wrapped, multiline fields whose inner width is at
            // least eight font heights change. E.g. bounds 0..4000 with margins of 40 and 40 give
            // width 3920, which passes for font height 400 (needs 3200) but not for 500 (needs
            // 4000).
            if (b[p] == 0 && wordWrap && multiline && fontHeight > 0 && width >= 8 * fontHeight)
            {
                b[p] = 1;
                aligned = 1;
            }
        }
        // The search starts at the tag start; any match at or past end belongs to a later tag and
        // stops the loop.
        int at = Find(b, LsKey, q);
        while (at >= 0 && at < end)
        {
            int vs = at + LsKey.Length;
            int ve = vs;
            while (ve < end && b[ve] != '"') ve++;
            string val = Encoding.ASCII.GetString(b, vs, ve - vs);
            double v;
            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v != 0)
            {
                // Overwrites the value in place with the same number of characters, so tag lengths
                // stay valid. Every character becomes '0' except the second, which becomes '.';
                // e.g. "1.5" becomes "0.0" and "12" becomes "0.".
                for (int k = vs; k < ve; k++) b[k] = (byte)(k == vs + 1 && val.Length >= 2 ? '.' : '0');
                zeroed++;
            }
            // The next search starts one byte on, so each occurrence is visited once.
            at = Find(b, LsKey, at + 1);
        }
        return aligned;
    }

    /// <summary>
    /// Wraps optimal-level raw deflate in a zlib stream with header 0x78 0xDA and a big-endian
    /// Adler-32 trailer; PatchMovies uses it to recompress movie bodies.
    /// </summary>
    private static byte[] Zlib(byte[] raw)
    {
        using (MemoryStream m = new MemoryStream())
        {
            m.WriteByte(0x78); m.WriteByte(0xda);
            using (DeflateStream ds = new DeflateStream(m, CompressionLevel.Optimal, true)) ds.Write(raw, 0, raw.Length);
            uint a = 1, s2 = 0;
            foreach (byte x in raw) { a = (a + x) % 65521; s2 = (s2 + a) % 65521; }
            uint adler = (s2 << 16) | a;
            m.WriteByte((byte)(adler >> 24)); m.WriteByte((byte)(adler >> 16));
            m.WriteByte((byte)(adler >> 8)); m.WriteByte((byte)adler);
            return m.ToArray();
        }
    }

    /// <summary>
    /// Inflates the zlib stream starting at at, skipping its 2-byte header and reading until the
    /// deflate data ends.
    /// </summary>
    private static byte[] Unzlib(byte[] src, int at)
    {
        using (MemoryStream m = new MemoryStream(src, at + 2, src.Length - at - 2))
        using (DeflateStream ds = new DeflateStream(m, CompressionMode.Decompress))
        using (MemoryStream outm = new MemoryStream())
        {
            ds.CopyTo(outm);
            return outm.ToArray();
        }
    }

    /// <summary>
    /// Handles each movie file's single buffer. It unpacks the body after the 8-byte header
    /// (inflated for CFX/CWS, copied for GFX/FWS), patches its edit-text tags and stages the
    /// rebuilt buffer. aligned and zeroed total the changes, and the return value counts patched
    /// movies.
    /// </summary>
    private static int PatchMovies(Ovl o, string name, out int aligned, out int zeroed)
    {
        aligned = zeroed = 0;
        int n = 0;
        for (int fi = 0; fi < o.NumFiles; fi++)
        {
            string rk;
            if (!o.Ext.TryGetValue(fi, out rk) || !rk.StartsWith("gfx|")) continue;
            int ri = RootOf(o, fi);
            if (ri < 0 || o.RootPool[ri] < 0) throw Bad(name);
            int block = OnlyBuf(o, fi, name);
            byte[] src = ReadBuf(o, block);
            string sig = Encoding.ASCII.GetString(src, 0, 3);
            bool zl = sig == "CFX" || sig == "CWS";
            byte[] body;
            if (zl) body = Unzlib(src, 8);
            else if (sig == "GFX" || sig == "FWS") body = Sub(src, 8, src.Length - 8);
            else continue;
            int zeros; int al = PatchMovieBody(body, out zeros);
            // A movie with nothing changed keeps its original buffer bytes.
            if (al == 0 && zeros == 0) continue;
            // Keeps the first 8 bytes and recompresses the body only when it was compressed
            // before.
            byte[] nb = zl ? Cat(Sub(src, 0, 8), Zlib(body)) : Cat(Sub(src, 0, 8), body);
            o.NewBufs[block] = nb;
            // The root record holds the buffer's length at +8, which must match the new buffer.
            PutU64(o, o.RootPool[ri], o.RootOff[ri] + 8, nb.Length);
            aligned += al; zeroed += zeros;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Resolves a pointer location through the fragment index. Returns false, with tp -1 and to 0,
    /// when no fragment sits at that location.
    /// </summary>
    private static bool Target(Ovl o, int pool, uint off, out int tp, out uint to)
    {
        tp = -1;
        to = 0;
        int fi;
        if (!o.FragAt.TryGetValue(Key(pool, off), out fi)) return false;
        tp = o.FragSP[fi];
        to = o.FragSO[fi];
        return true;
    }

    /// <summary>
    /// Reserves space for blob in the pool's tail and returns its pool-relative offset; Save places
    /// the tail right after the original pool bytes. E.g. with pool size 100, an empty tail and
    /// align 8, 4 pad bytes give offset 104. A 16-byte blob there makes the tail 20 bytes, so the
    /// next 8-aligned blob lands at 120.
    /// </summary>
    private static uint Append(Ovl o, int pool, byte[] blob, int align)
    {
        MemoryStream tail;
        if (!o.Tails.TryGetValue(pool, out tail)) { tail = new MemoryStream(); o.Tails[pool] = tail; }
        long at = o.PoolSize[pool] + tail.Length;
        int pad = (int)((align - at % align) % align);
        for (int i = 0; i < pad; i++) tail.WriteByte(0);
        tail.Write(blob, 0, blob.Length);
        return (uint)(at + pad);
    }

    /// <summary>
    /// Rebuilds the payload: the header tables, then each pool with its tail, then the buffers with
    /// replacements. It then writes every size and offset table back, recompresses, and updates the
    /// outer header. It changes o's tables and Dec, and Build calls it once, after all patches.
    /// </summary>
    private static byte[] Save(Ovl o)
    {
        int nPools = o.PoolSize.Length;
        // Keeps the original sizes, because the loop below overwrites PoolSize with the grown
        // size.
        uint[] baseSize = (uint[])o.PoolSize.Clone();
        using (MemoryStream m = new MemoryStream())
        {
            m.Write(o.Dec, 0, o.HeadSize);
            // Lays pools out back to back again from PoolsStart, so each pool's offset shifts by
            // the growth of every earlier pool.
            uint off = o.PoolsStart;
            for (int i = 0; i < nPools; i++)
            {
                // PoolPos reads PoolOff[i] before it is overwritten below, so it still locates the
                // pool in the old Dec.
                m.Write(o.Dec, PoolPos(o, i), (int)baseSize[i]);   // original bytes only; tail is written once below
                uint extra = 0;
                MemoryStream tail;
                if (o.Tails.TryGetValue(i, out tail)) { tail.Position = 0; tail.CopyTo(m); extra = (uint)tail.Length; }
                o.PoolSize[i] = baseSize[i] + extra;
                o.PoolOff[i] = off; off += o.PoolSize[i];
            }
            int bufPos = o.HeadSize + (int)(o.PoolsEnd - o.PoolsStart);
            // With no replacements, the whole buffer region is copied as one block.
            if (o.NewBufs.Count == 0) { m.Write(o.Dec, bufPos, o.Dec.Length - bufPos); }
            else
            {
                // A patched block can be longer than the one it replaces; every
                // size that addresses the payload has to grow by the same amount.
                int pos = bufPos;
                for (int i = 0; i < o.BufSize.Length; i++)
                {
                    byte[] nb;
                    int oldLen = o.BufSize[i];
                    if (o.NewBufs.TryGetValue(i, out nb))
                    {
                        // Adds the delta to every group that contains buffer i and, within each,
                        // to the first data entry of the same file; e.g. a 1000-byte buffer
                        // replaced by 1200 bytes adds 200 to both.
                        long delta = nb.Length - oldLen;
                        m.Write(nb, 0, nb.Length);
                        o.BufSize[i] = nb.Length;
                        for (int g = 0; g < o.GSize.Length; g++)
                            if (o.GBufOff[g] <= i && i < o.GBufOff[g] + o.GBufCnt[g])
                            {
                                o.GSize[g] += delta;
                                for (int de = o.GDataOff[g]; de < o.GDataOff[g] + o.GDataCnt[g]; de++)
                                    if (o.DataFile[de] == o.BufFile[i]) { o.DataSize1[de] += delta; break; }
                            }
                    }
                    else m.Write(o.Dec, pos, oldLen);
                    // pos follows the original layout, so it advances by the old length whatever
                    // was written.
                    pos += oldLen;
                }
                // Copies any bytes after the last buffer unchanged.
                m.Write(o.Dec, pos, o.Dec.Length - pos);
                o.NewBufs.Clear();
            }
            // The new end of the pool region, including all tails.
            o.PoolsEnd = off;
            o.Dec = m.ToArray();
        }
        // A record whose bytes end their pool is an open end: the game only
        // learns where it stops from the pool total, so growing that total
        // would silently take ownership of a resource that came after it.
        foreach (int r in o.EndRoots) o.RootOff[r] = o.PoolSize[o.RootPool[r]];
        foreach (int fg in o.EndFrags) o.FragSO[fg] = o.PoolSize[o.FragSP[fg]];
        byte[] dn = o.Dec;
        // Writes table entries back at the offsets Load recorded; the tables keep their size and
        // position, so HeadSize still holds.
        for (int i = 0; i < o.DataFile.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(o.DataSize1[i]), 0, dn, o.DatasAt + 32 * i + 16, 8);
        for (int i = 0; i < o.BufSize.Length; i++) Put32(dn, o.BufsAt + 8 * i, (uint)o.BufSize[i]);
        for (int i = 0; i < o.GSize.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(o.GSize[i]), 0, dn, o.GroupsAt + 32 * i + 16, 8);
        for (int i = 0; i < nPools; i++)
        {
            Put32(dn, o.PoolsAt + 32 * i + 8, o.PoolSize[i]);
            Put32(dn, o.PoolsAt + 32 * i + 12, o.PoolOff[i]);
        }
        for (int i = 0; i < o.RootPool.Length; i++)
        {
            Put32(dn, o.RootsAt + 16 * i + 8, (uint)o.RootPool[i]);
            Put32(dn, o.RootsAt + 16 * i + 12, o.RootOff[i]);
        }
        for (int i = 0; i < o.FragLP.Length; i++)
        {
            Put32(dn, o.FragsAt + 16 * i, (uint)o.FragLP[i]);
            Put32(dn, o.FragsAt + 16 * i + 4, o.FragLO[i]);
            Put32(dn, o.FragsAt + 16 * i + 8, (uint)o.FragSP[i]);
            Put32(dn, o.FragsAt + 16 * i + 12, o.FragSO[i]);
        }
        byte[] comp = Compress(o, dn);
        byte[] head = new byte[o.Eof];
        Buffer.BlockCopy(o.Raw, 0, head, 0, o.Eof);
        int ar = o.ArchivesAt;
        // Updates the compressed size, uncompressed size and pools end in the archive entry.
        Put32(head, ar + 44, (uint)comp.Length);
        Buffer.BlockCopy(BitConverter.GetBytes((long)dn.Length), 0, head, ar + 48, 8);
        Put32(head, ar + 60, o.PoolsEnd);
        // Shifts the field at MetaAt by the payload growth; e.g. a payload growing from 5000 to
        // 5300 bytes adds 300.
        uint um = BitConverter.ToUInt32(head, o.MetaAt);
        Put32(head, o.MetaAt, (uint)(um + (dn.Length - o.USize)));
        // The new file is the original header region followed by the recompressed payload.
        byte[] outb = new byte[head.Length + comp.Length];
        Buffer.BlockCopy(head, 0, outb, 0, head.Length);
        Buffer.BlockCopy(comp, 0, outb, head.Length, comp.Length);
        return outb;
    }

    /// <summary>
    /// Stores a 32-bit value, little-endian.
    /// </summary>
    private static void Put32(byte[] b, int at, uint v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); }

    /// <summary>
    /// Scans forward for the first occurrence of n at or after from and returns -1 if there is
    /// none; an empty needle matches at from.
    /// </summary>
    private static int Find(byte[] h, byte[] n, int from)
    {
        if (n.Length == 0) { return from > h.Length ? -1 : from; }
        for (int i = from; i <= h.Length - n.Length; i++)
        {
            if (h[i] != n[0]) continue;
            int j = 1; while (j < n.Length && h[i + j] == n[j]) j++;
            if (j == n.Length) return i;
        }
        return -1;
    }
    /// <summary>
    /// Concatenates the parts into one new array.
    /// </summary>
    private static byte[] Cat(params byte[][] parts)
    {
        byte[] b = new byte[parts.Sum(x => x.Length)];
        int at = 0;
        foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, b, at, p.Length); at += p.Length; }
        return b;
    }
    /// <summary>
    /// Returns a copy of len bytes starting at at.
    /// </summary>
    private static byte[] Sub(byte[] b, int at, int len) { byte[] r = new byte[len]; Buffer.BlockCopy(b, at, r, 0, len); return r; }

    // Ops: kind 1 replace unique old, 2 insert new before first old, 3 append.
    private static byte[] Patch(byte[] c, List<Tuple<int, byte[], byte[]>> ops)
    {
        // Ops apply in order, each to the result of the previous one. A kind 1 op whose old bytes
        // are empty, missing or found more than once makes the whole patch return null, which
        // Build counts as stale.
        foreach (var op in ops)
        {
            if (op.Item1 == 1)
            {
                int i = Find(c, op.Item2, 0);
                if (i < 0 || op.Item2.Length == 0 || Find(c, op.Item2, i + 1) >= 0) return null;
                c = Cat(Sub(c, 0, i), op.Item3, Sub(c, i + op.Item2.Length, c.Length - i - op.Item2.Length));
            }
            else if (op.Item1 == 2)
            {
                int i = Find(c, op.Item2, 0);
                // When old is not found, kind 2 appends instead.
                if (i >= 0) c = Cat(Sub(c, 0, i), op.Item3, Sub(c, i, c.Length - i));
                else c = Cat(c, op.Item3);
            }
            else if (op.Item1 == 3) c = Cat(c, op.Item3);
            else throw new Exception("ملف تعريب غير صالح");
        }
        return c;
    }

    // Returns a note about anything that no longer lines up, for the installer tally.
    public static string Build(string gameDir, string srcPath, byte[] blob, string outPath, out int stale)
    {
        // Parses the translation blob, then loads, patches and writes the container and returns a
        // note. stale counts UI items that could not be applied plus texts that drifted.
        stale = 0;
        string name = Path.GetFileName(srcPath);
        // The magic needs a blob of at least 16 bytes. Both versions share the text and XML
        // sections; only the second adds faces and the glyph flag.
        string magic = blob.Length >= 16 ? Encoding.ASCII.GetString(blob, 0, 8) : "";
        if (magic != "TARIBCO1" && magic != "TARIBCO2") throw new Exception("ملف تعريب غير صالح");
        Rd r = new Rd { B = blob, P = 8 };
        // Text entries are keyed by file name and hold accepted CRC-32 values of the original text
        // plus the replacement bytes.
        Dictionary<string, Tuple<HashSet<uint>, byte[]>> texts = new Dictionary<string, Tuple<HashSet<uint>, byte[]>>(StringComparer.Ordinal);
        int nt = r.I32();
        for (int i = 0; i < nt; i++)
        {
            string rk = Utf8.GetString(r.S());
            int n = r.I32();
            HashSet<uint> crcs = new HashSet<uint>();
            for (int k = 0; k < n; k++) crcs.Add((uint)r.I32());
            texts[rk] = Tuple.Create(crcs, r.S());
        }
        Dictionary<string, Tuple<byte[], List<Tuple<int, byte[], byte[]>>>> xmls = new Dictionary<string, Tuple<byte[], List<Tuple<int, byte[], byte[]>>>>(StringComparer.Ordinal);
        int nx = r.I32();
        for (int i = 0; i < nx; i++)
        {
            string rk = Utf8.GetString(r.S());
            // Mode 1 carries a whole replacement document; mode 2 carries a list of (kind, old,
            // new) edits that Patch applies.
            int mode = r.Raw(1)[0];
            if (mode == 1) { xmls[rk] = Tuple.Create<byte[], List<Tuple<int, byte[], byte[]>>>(r.S(), null); continue; }
            if (mode != 2) throw new Exception("ملف تعريب غير صالح");
            var ops = new List<Tuple<int, byte[], byte[]>>();
            int n = r.I32();
            for (int k = 0; k < n; k++)
            {
                int kind = r.Raw(1)[0];
                byte[] old = r.S();
                ops.Add(Tuple.Create(kind, old, r.S()));
            }
            xmls[rk] = Tuple.Create<byte[], List<Tuple<int, byte[], byte[]>>>(null, ops);
        }
        Dictionary<string, byte[]> faces = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        bool patchGlyphs = false;
        if (magic == "TARIBCO2")
        {
            int nf = r.I32();
            for (int i = 0; i < nf; i++)
            {
                string rk = Utf8.GetString(r.S());
                int id = r.I32();
                int lod = r.I32();
                // Face blobs are keyed family|id|lod, the form ReplaceFaces looks up.
                faces[rk + "|" + id + "|" + lod] = r.Raw(r.I32());
            }
            // A trailing value of 1 turns on the movie edit-text patch.
            patchGlyphs = r.I32() == 1;
        }

        // Oodle is loaded before Load, because Load decompresses right away.
        LoadOodle(gameDir);
        Ovl o = Load(File.ReadAllBytes(srcPath), name);
        int applied = 0, drift = 0, faceN = 0;
        if (texts.Count > 0)
            for (int ri = 0; ri < o.RootFile.Length; ri++)
            {
                int fi = o.RootFile[ri]; int pool = o.RootPool[ri];
                // Skips roots with no pool or with a file index out of range.
                if (pool < 0 || fi < 0 || fi >= o.NumFiles) continue;
                string rk;
                if (!o.Ext.TryGetValue(fi, out rk) || !rk.StartsWith("txt|")) continue;
                // Only text record versions 3 and 4 are handled; any other version makes the file
                // unsupported.
                if (rk != "txt|4" && rk != "txt|3") throw Bad(name);
                Tuple<HashSet<uint>, byte[]> tr;
                if (!texts.TryGetValue(o.Files[fi], out tr)) continue;
                int boff = PoolPos(o, pool) + (int)o.RootOff[ri];
                // A version 3 record is a 32-bit length, the text bytes, then a NUL.
                if (rk == "txt|3")
                {
                    int n = BitConverter.ToInt32(o.Dec, boff);
                    // Text whose CRC is not in the accepted set differs from what the translation
                    // was made against, so it stays original and counts as drift.
                    if (!tr.Item1.Contains(Crc(o.Dec, boff + 4, n))) { drift++; continue; }
                    // Pads the new record to a multiple of 8, and the zero padding supplies the
                    // NUL; e.g. 10 text bytes give 4 + 10 + 1 = 15, padded to 16.
                    byte[] sn = tr.Item2; int rec = 4 + sn.Length + 1;
                    byte[] nb = new byte[rec + ((8 - rec % 8) % 8)];
                    Put32(nb, 0, (uint)sn.Length);
                    Buffer.BlockCopy(sn, 0, nb, 4, sn.Length);
                    // The root now points at the appended copy, and the old record stays in the
                    // pool unreferenced. Removing the root from EndRoots stops Save from moving it
                    // to the pool end.
                    o.RootOff[ri] = Append(o, pool, nb, 8);
                    o.EndRoots.Remove(ri);
                    applied++; continue;
                }
                // A version 4 record holds the text length, a second length nn, the text and a
                // NUL, then nn bytes and a NUL when nn is positive.
                int tn = BitConverter.ToInt32(o.Dec, boff);
                int nn = BitConverter.ToInt32(o.Dec, boff + 4);
                if (!tr.Item1.Contains(Crc(o.Dec, boff + 8, tn))) { drift++; continue; }
                // E.g. 10 text bytes and nn 5 give 8 + 10 + 1 + 6 = 25, padded to 32. The trailing
                // part is copied from just past the original text's NUL.
                byte[] tb = tr.Item2; int rec2 = 8 + tb.Length + 1 + (nn > 0 ? nn + 1 : 0);
                byte[] nb2 = new byte[rec2 + ((8 - rec2 % 8) % 8)];
                Put32(nb2, 0, (uint)tb.Length);
                Put32(nb2, 4, (uint)nn);
                Buffer.BlockCopy(tb, 0, nb2, 8, tb.Length);
                if (nn > 0) Buffer.BlockCopy(o.Dec, boff + 9 + tn, nb2, 9 + tb.Length, nn);
                o.RootOff[ri] = Append(o, pool, nb2, 8);
                o.EndRoots.Remove(ri);
                applied++;
            }
        if (xmls.Count > 0)
        {
            // One fragment list per OVL.
            int listPool = -1; uint listOff = 0; int nLists = 0;
            // Exactly one root tagged ppuipkg must exist.
            for (int ri = 0; ri < o.RootFile.Length; ri++)
            {
                string rkey;
                if (o.RootPool[ri] < 0 || !o.Ext.TryGetValue(o.RootFile[ri], out rkey) || !rkey.StartsWith("ppuipkg|")) continue;
                listPool = o.RootPool[ri]; listOff = o.RootOff[ri]; nLists++;
            }
            if (nLists != 1) throw Bad(name);
            // The list record holds an entry count at +8 and, at +16, a pointer to an array of
            // 24-byte entries. Each entry has a name pointer at 0, a size at +8 and a data pointer
            // at +16.
            long nf = BitConverter.ToInt64(o.Dec, PoolPos(o, listPool) + (int)listOff + 8);
            int dp; uint doff;
            if (!Target(o, listPool, listOff + 16, out dp, out doff)) throw Bad(name);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (long f = 0; f < nf; f++)
            {
                uint fo = doff + (uint)(24 * f);
                int fp; uint foff;
                // Skips entries whose name pointer has no fragment.
                if (!Target(o, dp, fo, out fp, out foff)) continue;
                string fname = ZAt(o.Dec, PoolPos(o, fp) + (int)foff);
                Tuple<byte[], List<Tuple<int, byte[], byte[]>>> xm;
                if (!xmls.TryGetValue(fname, out xm)) continue;
                seen.Add(fname);
                long size = BitConverter.ToInt64(o.Dec, PoolPos(o, dp) + (int)fo + 8);
                int sp; uint soff;
                if (!Target(o, dp, fo + 16, out sp, out soff)) throw Bad(name);
                // A full replacement is used as is. Otherwise the edits run on a copy of the
                // current content, and a null result leaves the entry untouched and counts as
                // stale.
                byte[] nex = xm.Item1 ?? Patch(Sub(o.Dec, PoolPos(o, sp) + (int)soff, (int)size), xm.Item2);
                if (nex == null) { stale++; continue; }
                // Writes the new size into the entry and retargets the data fragment to content
                // appended to the same pool with 16-byte alignment; the old bytes stay where they
                // were.
                Buffer.BlockCopy(BitConverter.GetBytes((long)nex.Length), 0, o.Dec, PoolPos(o, dp) + (int)fo + 8, 8);
                int fix = o.FragAt[Key(dp, fo + 16)];
                o.FragSP[fix] = sp;
                o.FragSO[fix] = Append(o, sp, nex, 16);
                o.EndFrags.Remove(fix);
                applied++;
            }
            // Blob entries whose name never appeared in the list also count as stale.
            stale += xmls.Keys.Count(k => !seen.Contains(k));
        }
        if (faces.Count > 0)
        {
            faceN = ReplaceFaces(o, faces, name);
            // If no sub-blob was replaced at all, every face entry counts as stale.
            if (faceN == 0) stale += faces.Count;
        }
        int aligned = 0, zeroed = 0;
        if (patchGlyphs) PatchMovies(o, name, out aligned, out zeroed);
        File.WriteAllBytes(outPath, Save(o));
        // uiStale holds only XML and face misses, so the messages report them apart from drifted
        // text; the out value then adds drift.
        int uiStale = stale;
        stale += drift;
        List<string> msgs = new List<string>();
        if (drift > 0) msgs.Add(drift + " نصاً تغيّر في نسختك من اللعبة فبقي بالإنجليزية");
        if (uiStale > 0) msgs.Add(uiStale + " ملف واجهة تغيّر في نسختك من اللعبة فبقي كما هو");
        // Returns an empty string when nothing was missed.
        return msgs.Count > 0 ? name + ": " + string.Join("، ", msgs) : "";
    }

    // args: <gameDir> <blob> <file.ovl> <out>
    public static int TestMain(string[] a)
    {
        // Arguments are game folder, blob path, source file and output path; the blob path comes
        // second but is passed to Build as its third argument.
        int stale; string note = Build(a[0], a[2], File.ReadAllBytes(a[1]), a[3], out stale);
        Console.WriteLine("stale " + stale + " " + note);
        return 0;
    }
}
