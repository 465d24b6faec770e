/*
 * Builds and removes a text mod for a game whose files sit in Oodle-compressed bundles listed by a
 * compressed index. Build parses the original index and finds the language tables and .csd
 * description files through its directory table. It reads each file by decompressing only the
 * blocks it spans, rewrites it from the Map lookups, packs the changed files into new bundles,
 * appends those bundle names to the index, repoints the file records and repacks the index. Every
 * bundle read and write goes through the static Oodle delegates, so LoadOodle or LoadOodleFrom
 * must run first. Uninstall uses IsOurs to decide whether to restore the backed-up index, then
 * deletes the added bundles.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;

// the backend, nothing from the host app or from .NET needs NuGet for this

static internal class PoeMod {
    public const string Prefix = "obdalix_poe/";
    /// <summary>
    /// Relative to the game folder; Uninstall joins it with both the target and the backup folder,
    /// and its rel filter matches this exact string.
    /// </summary>
    public const string IndexRel = @"Bundles2\_.index.bin";
    /// <summary>
    /// Build puts the new bundles in this folder under its output directory, while Uninstall looks
    /// for it under Bundles2; the index names those bundles with the matching "Obdalix/" prefix,
    /// which is what sets Index.Ours.
    /// </summary>
    public const string OurDir = "Obdalix";

    /// <summary>
    /// DoTable compares each Langs entry with this value to choose the base table whose offsets are
    /// kept.
    /// </summary>
    const string Slot = "thai";          // the folder GGG looks up for this language
    /// <summary>
    /// Compared case-sensitively and ordinally with the name captured by LangRx, so a lang "thai"
    /// block would not count as the slot.
    /// </summary>
    const string SlotCsd = "Thai";
    /// <summary>
    /// A cap of 50331648 uncompressed bytes per new bundle; because the split needs at least one
    /// file already planned, a single file larger than this still gets a bundle of its own.
    /// </summary>
    const int BundleMax = 48 * 1024 * 1024;

    static readonly String[] Langs = { "thai","french","german","russian","japanese","korean","spanish","portuguese",
                       "traditional chinese","turkish" };

    /// <summary>
    /// BuildUiSettings inserts this line as it stands, including its leading tab; its
    /// ranges="Arabic" text is also the marker that stops a second insertion.
    /// </summary>
    const string FallbackLine = @"	<FallbackFont id=""Arabic""   ranges=""Arabic""   fonts=""Kanit,Tahoma,Segoe UI,Arial""/>";

    /// <summary>
    /// Groups: 1 is the leading whitespace, 2 the text before the first quote, 3 the quoted text
    /// with backslash escapes left in place, 4 whatever follows the closing quote. For a line such
    /// as tab, 2, space, "A \"b\"", space, x, group 2 is "2 " and group 3 is A \"b\" with its
    /// backslashes, and that raw group 3 is the string passed to Map.Get.
    /// </summary>
    static readonly Regex LineRx = new Regex(@"^(\s*)(.*?)""((?:[^""\\]|\\.)*)""(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches only a line that holds nothing but lang and one quoted name, such as lang "French"
    /// after any indentation.
    /// </summary>
    static readonly Regex LangRx = new Regex(@"^\s*lang\s+""([^""]+)""\s*$", RegexOptions.Compiled);

    // oodle
    // never linked, the dll is loaded at run time and its compressor reused

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate long DecFn(IntPtr src, long srcLen, IntPtr dst, long dstLen, int fuzz, int crc, int verbose,
                        IntPtr dstBase, long dstBaseSize, IntPtr cb, IntPtr cbData, IntPtr scratch, long scratchSize,
                        int threadPhase);
    /// <summary>
    /// Both delegates are bound at run time from function pointers looked up by name, so their
    /// parameter lists must match the dll's exports exactly or the native calls corrupt the stack
    /// or arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate long CompFn(int compressor, IntPtr src, long srcLen, IntPtr dst, int level, IntPtr opts, IntPtr dict, IntPtr lrm, IntPtr scratch, long scratchSize);

    /// <summary>
    /// Null until LoadOodle succeeds; LoadOodle uses dec as its loaded flag, and Decomp and Comp
    /// call these without taking the lock.
    /// </summary>
    static DecFn dec;
    static CompFn comp;
    /// <summary>
    /// Serializes LoadOodle so two threads cannot both load the dll and bind the delegates.
    /// </summary>
    static readonly object oodleLock = new object();

    /// <summary>
    /// SetLastError lets a failed load be inspected through Marshal.GetLastWin32Error, though the
    /// code here only tests for a zero handle.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryW(string path);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr h, string name);

    // dlopen oodle, several threads may want it at once
    public static void LoadOodle(string dll) {
        // Once dec is set, later calls return at once, even when given a different dll path.
        lock (oodleLock) {
            if (dec != null) return;
            if (dll == null || !File.Exists(dll)) throw new Exception("oodle: dll missing");
            IntPtr h = LoadLibraryW(dll);
            if (h == IntPtr.Zero) throw new Exception("oodle: cannot load dll");
            IntPtr decAddr = GetProcAddress(h, "OodleLZ_Decompress"), compAddr = GetProcAddress(h, "OodleLZ_Compress");
            if (decAddr == IntPtr.Zero || compAddr == IntPtr.Zero) throw new Exception("oodle: functions missing");
            // comp is bound before dec, so the flag checked on entry is set only after both
            // delegates exist.
            comp = (CompFn)Marshal.GetDelegateForFunctionPointer(compAddr, typeof(CompFn));
            dec  = (DecFn)Marshal.GetDelegateForFunctionPointer(decAddr, typeof(DecFn));
        }
    }

    static void Decomp(byte[] src, int srcPos, int srcLen, byte[] dst, int dstPos, int rawLen) {
        // The native call writes into a separate buffer with 64 spare bytes, and only the rawLen
        // bytes it must produce are copied into dst, so bytes in dst past that range are left
        // untouched.
        byte[] tmp = new byte[rawLen + 64];
        // Pinning stops the garbage collector from moving the arrays while native code holds their
        // addresses; the finally block frees both handles even when the call throws.
        GCHandle a = GCHandle.Alloc(src, GCHandleType.Pinned), b = GCHandle.Alloc(tmp, GCHandleType.Pinned);
        try {
            // decompress into a buffer with its own guard, then trim it
            long n = dec(a.AddrOfPinnedObject() + srcPos, srcLen, b.AddrOfPinnedObject(), rawLen,
                         1, 1, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, 3);
            // A block must decompress to exactly the expected size; anything else, including the
            // last short block of a file, is treated as corruption.
            if (n != rawLen) throw new Exception("oodle: decompress failed");
        } finally {
            a.Free(); b.Free();
        }
        Buffer.BlockCopy(tmp, 0, dst, dstPos, rawLen);
    }

    static byte[] Comp(byte[] src, int pos, int len, int compressor) {
        // The output buffer allows len plus 274 bytes for each started 262144-byte chunk plus 64;
        // for len 300000 that is 2 chunks, 300000 + 548 + 64 = 300612 bytes.
        byte[] tmp = new byte[len + 274 * ((len + 262143) / 262144) + 64];
        GCHandle a = GCHandle.Alloc(src, GCHandleType.Pinned), b = GCHandle.Alloc(tmp, GCHandleType.Pinned);
        long n;
        try {
            n = comp(compressor, a.AddrOfPinnedObject() + pos, len, b.AddrOfPinnedObject(), 4, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0);
        } finally {
            a.Free(); b.Free();
        }
        // A non-positive return means failure; otherwise the first n bytes are the compressed
        // block, copied into an exact-size array.
        if (n <= 0) throw new Exception("oodle: compress failed");
        byte[] o = new byte[n];
        Buffer.BlockCopy(tmp, 0, o, 0, (int)n);
        return o;
    }

    // bundle io

    // GGG marker on every bundle, the rest is a compressed copy of the file
    //
    // uint32 uncompressed size
    // uint32 compressed size
    // uint32 head size
    // uint32 compressor
    // uint32 unknown 1
    // uint64 uncompressed size again
    // uint64 compressed size again
    // uint32 entry count
    // uint32 chunk size, 262144
    // uint32 x4 unknown
    // uint32 x entries, compressed chunk sizes

    const int HeadSize = 60;

    // a bundle, paired with a 20 byte record in the index
    //    head                           60 bytes
    //    header data block,             4 * count bytes
    //    the data block                 sum of the compressed block sizes

    static byte[] UnpackBundle(byte[] buf, int pos, long wantOff, int wantSize) {
        // wantSize < 0 unpacks the whole thing
        if (buf.Length < pos + HeadSize) throw new Exception("bundle: short");
        // Works on a bundle that starts at pos inside buf, reading total size, block count and
        // block size from head offsets 0, 36 and 40. It decompresses only the blocks that cover
        // the wanted byte range and returns just those bytes, so both whole-file unpacks and
        // single-file reads go through this method.
        uint total    = BitConverter.ToUInt32(buf, pos);
        int blocks    = BitConverter.ToInt32(buf, pos + 36);
        int blockSize = BitConverter.ToInt32(buf, pos + 40);
        // The 4L keeps the size-table bound from overflowing for huge counts; a zero block size
        // would otherwise divide by zero below.
        if (blockSize <= 0 || blocks < 0 || buf.Length < pos + HeadSize + 4L * blocks) throw new Exception("bundle: head");
        // The compressed data starts right after the head and the table of compressed block sizes.
        int data = pos + HeadSize + 4 * blocks;

        // checked makes a total above int.MaxValue throw OverflowException instead of wrapping to
        // a negative size.
        if (wantSize < 0) { wantOff = 0; wantSize = checked((int)total); }
        if (wantOff + wantSize > (long)total) throw new Exception("bundle: range");
        if (wantSize == 0) return new byte[0];

        // With blockSize 262144, wantOff 300000 and wantSize 500000, first is 1 and last is 799999
        // / 262144 = 3, so blocks 1 to 3 are decompressed.
        int first = (int)(wantOff / blockSize);
        int last  = (int)((wantOff + wantSize - 1) / blockSize);
        if (last >= blocks) throw new Exception("bundle: blocks");

        // Skips the compressed bytes of every block before first by adding their sizes from the
        // table.
        for (int i = 0; i < first; i++) data += BitConverter.ToInt32(buf, pos + HeadSize + 4 * i);

        // Holds the whole decompressed blocks first to last, which cover the range plus slack at
        // both ends.
        byte[] tmp = new byte[(long)(last - first + 1) * blockSize];
        for (int i = first; i <= last; i++) {
            int isz = BitConverter.ToInt32(buf, pos + HeadSize + 4 * i);
            // Only the last block can be short: with total 600000, block 2 holds 600000 - 524288 =
            // 75712 bytes.
            int raw = (int)Math.Min((long)blockSize, total - (long)i * blockSize);
            if (isz < 0 || data + isz > buf.Length) throw new Exception("bundle: block");
            Decomp(buf, data, isz, tmp, (i - first) * blockSize, raw);
            data += isz;
        }
        byte[] o = new byte[wantSize];
        // Cuts the range out of the decompressed blocks; in the example above it starts at 300000
        // - 262144 = 37856 inside tmp.
        Buffer.BlockCopy(tmp, (int)(wantOff - (long)first * blockSize), o, 0, wantSize);
        return o;
    }

    static byte[] PackBundle(byte[] data, int compressor) {
        // Rounds up, so 262145 bytes make 2 blocks and empty data makes none, giving a bundle with
        // an empty size table.
        int blocks = (data.Length + 262144 - 1) / 262144;
        byte[][] parts = new byte[blocks][];
        // the blocks share nothing, so they are compressed in parallel
        Parallel.For(0, blocks, i => {
            // Each iteration writes only its own slot of parts, so the lambdas share no mutable
            // state.
            parts[i] = Comp(data, i * 262144, Math.Min(262144, data.Length - i * 262144), compressor);
        });

        long co = 0;
        foreach (byte[] p in parts) co += p.Length;
        using (var ms = new MemoryStream()) {
            using (var bw = new BinaryWriter(ms)) {
                bw.Write((uint)data.Length);
                bw.Write((uint)co);
                // The head-size field counts the 48 head bytes after the first three fields (60 -
                // 12) plus 4 bytes per block, so 3 blocks give 60.
                bw.Write((uint)(48 + 4 * blocks));
                bw.Write((uint)compressor);
                // The field at offset 16 is written as 1 and the four trailing fields as zero;
                // UnpackBundle reads none of them.
                bw.Write((uint)1);
                bw.Write((ulong)data.Length);
                bw.Write((ulong)co);
                bw.Write((uint)blocks);
                bw.Write((uint)262144);
                bw.Write((uint)0);
                bw.Write((uint)0);
                bw.Write((uint)0);
                bw.Write((uint)0);
                // The size table comes before all compressed data, in block order, which is the
                // layout UnpackBundle walks.
                foreach (byte[] p in parts) bw.Write((uint)p.Length);
                foreach (byte[] p in parts) bw.Write(p);
                bw.Flush();
                return ms.ToArray();
            }
        }
    }

    // index
    // a copy of the client's own one, same hash function, same order

    static ulong PathHash(string path) {
        // Hashing is case-insensitive through ToLowerInvariant, and runs over the path's UTF-8
        // bytes, so Rec finds a path whatever its letter case.
        byte[] s = Encoding.UTF8.GetBytes(path.ToLowerInvariant());
        ulong h = 0x13371337ul ^ (ulong)s.Length * 14313749767032793493ul;
        int n = s.Length / 8;
        for (int i = 0; i < n; i++) {
            // Full 8-byte words are read little-endian, each mixed by multiply, shift-xor,
            // multiply before being folded into h.
            ulong k = BitConverter.ToUInt64(s, i * 8);
            k *= 14313749767032793493ul; k ^= k >> 47; k *= 14313749767032793493ul;
            h ^= k; h *= 14313749767032793493ul;
        }
        int tail = s.Length - n * 8;
        if (tail > 0) {
            ulong t = 0;
            // The 1 to 7 leftover bytes are assembled little-endian, so tail bytes 0x01 0x02 give
            // t = 0x0201.
            for (int i = tail - 1; i >= 0; i--) t = (t << 8) | s[n * 8 + i];
            h ^= t; h *= 14313749767032793493ul;
        }
        // A final shift-xor, multiply, shift-xor mix spreads the high bits into the low ones.
        h ^= h >> 47; h *= 14313749767032793493ul;
        h ^= h >> 47;
        return h;
    }

    /// <summary>
    /// Parses the decompressed index in order: the bundle name table, then file records of 20
    /// bytes, then directory records of 20 bytes, then an embedded bundle with path strings at
    /// DirBundlePos. The file hashes are sorted together with their record numbers, so a lookup is
    /// a binary search that yields the record's position in the unsorted table.
    /// </summary>
    sealed class Index {
        public string Game;
        public byte[] Data;
        public List<string> Bundles = new List<string>();
        /// <summary>
        /// Points at the file count; Build copies everything from here on and rewrites only the
        /// name table in front of it.
        /// </summary>
        public int BtabEnd;                 // where the file table begins
        public int FilesPos, NFiles;
        public int DirBundlePos;
        public bool Ours;                   // the header already points into Bundles2\Obdalix
        /// <summary>
        /// Sorted ascending; recs[i] is the file-table position of hashes[i].
        /// </summary>
        ulong[] hashes;
        int[] recs;
        int dirsPos, nDirs;

        public Index(string game, byte[] raw) {
            Game = game;
            // The index itself is a bundle, unpacked whole.
            Data = UnpackBundle(raw, 0, 0, -1);
            byte[] d = Data;
            int p = 0;
            int i, n;
            int nb = BitConverter.ToInt32(d, p); p += 4;
            if (nb <= 0 || nb > 10000000) throw new Exception("index: bundle count");
            for (i = 0; i < nb; i++) {
                n = BitConverter.ToInt32(d, p); p += 4;
                if (n < 0 || n > 4096) throw new Exception("index: name");
                // Each name is followed by 4 more bytes, the bundle's uncompressed size in the
                // form Build writes it, which are skipped here.
                string name = Encoding.UTF8.GetString(d, p, n); p += n + 4;
                Bundles.Add(name);
                // One name with this prefix is enough to mark the index as modded.
                if (name.StartsWith("Obdalix/", StringComparison.OrdinalIgnoreCase)) Ours = true;
            }
            BtabEnd = p;
            NFiles = BitConverter.ToInt32(d, p); p += 4;
            FilesPos = p;
            // A 20-byte record is an 8-byte path hash followed by bundle number, offset and size.
            if (NFiles <= 0 || p + 20L * NFiles > d.Length) throw new Exception("index: file count");
            hashes = new ulong[NFiles]; recs = new int[NFiles];
            for (i = 0; i < NFiles; i++) { hashes[i] = BitConverter.ToUInt64(d, p + 20 * i); recs[i] = i; }
            // Array.Sort with two arrays reorders recs along with hashes, keeping each hash paired
            // with its record number.
            Array.Sort(hashes, recs);
            p += 20 * NFiles;
            int nd = BitConverter.ToInt32(d, p); p += 4;
            if (nd < 0 || p + 20L * nd > d.Length) throw new Exception("index: dir count");
            dirsPos = p;                        // the directory table, kept behind the file table
            nDirs = nd;
            p += 20 * nd;
            // Everything after the directory records is a bundle holding the path strings that
            // Paths decodes.
            DirBundlePos = p;
        }

        public int Rec(string path) {
            // A path missing from the table gives -1.
            int i = Array.BinarySearch(hashes, PathHash(path));
            return i < 0 ? -1 : recs[i];
        }

        // every file is its own span in the decompressed bundle
        // we read it the way the client does, head and tables first, then only the blocks that path needs
        public byte[] Read(string path) {
            // Returns null when the path's hash is not in the table; otherwise it opens the owning
            // bundle and reads only its head, its size table and the compressed blocks covering
            // the file. Each call opens its own stream and only reads the shared arrays, which is
            // why Build can call it from parallel loops.
            int rec = Rec(path);
            if (rec < 0) return null;
            int e = FilesPos + 20 * rec;          // 8 path hash, 4 bundle, 4 offset, 4 size
            int bn = BitConverter.ToInt32(Data, e + 8);
            uint off = BitConverter.ToUInt32(Data, e + 12);
            int sz = BitConverter.ToInt32(Data, e + 16);
            if (bn < 0 || bn >= Bundles.Count) throw new Exception("index: bundle number");

            // Bundle names use forward slashes; the file on disk is that name with backslashes and
            // .bundle.bin under Bundles2.
            string file = Path.Combine(Game, @"Bundles2", Bundles[bn].Replace('/', '\\') + ".bundle.bin");
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                byte[] head = new byte[HeadSize];
                if (fs.Read(head, 0, HeadSize) != HeadSize) throw new Exception("bundle: short " + file);
                int blocks = BitConverter.ToInt32(head, 36), blockSize = BitConverter.ToInt32(head, 40);
                // The bundle file must at least hold the head and the size table.
                if (blocks < 0 || blockSize <= 0 || HeadSize + 4L * blocks > fs.Length) throw new Exception("bundle: head " + file);

                byte[] headData = new byte[4 * blocks];
                ReadFull(fs, headData, 0, headData.Length);

                int first = (int)(off / (uint)blockSize);
                // A zero-size file still maps to one block, so the arithmetic below never sees
                // last before first.
                int last = sz == 0 ? first : (int)(((long)(ulong)off + sz - 1) / blockSize);
                if (last >= blocks) throw new Exception("bundle: range " + file);

                long lo = 0, packed = 0;
                // lo is the compressed byte count before block first, which gives the seek offset;
                // packed is the compressed size of the needed blocks.
                for (int i = 0; i < first; i++) lo += BitConverter.ToUInt32(headData, 4 * i);
                for (int i = first; i <= last; i++) packed += BitConverter.ToUInt32(headData, 4 * i);
                int hc = last - first + 1;
                // A self-contained bundle is built in memory from the needed blocks only, so the
                // normal unpacker can decode it.
                byte[] sub = new byte[HeadSize + 4 * hc + packed];

                long total = BitConverter.ToUInt32(head, 0);
                // The head is rewritten so the small bundle claims only the bytes its blocks hold:
                // with total 600000, blockSize 262144, first 2 and hc 1, raw is min(262144, 75712)
                // = 75712.
                long raw = Math.Min((long)hc * blockSize, total - (long)first * blockSize);
                Buffer.BlockCopy(head, 0, sub, 0, HeadSize);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)raw), 0, sub, 0, 4);
                // The block count moves to hc, and only the sizes of blocks first to last go into
                // the new table.
                Buffer.BlockCopy(BitConverter.GetBytes(hc), 0, sub, 36, 4);
                Buffer.BlockCopy(headData, 4 * first, sub, HeadSize, 4 * hc);

                // Compressed data begins after the head and the full size table of the real
                // bundle.
                fs.Position = HeadSize + 4L * blocks + lo;
                ReadFull(fs, sub, HeadSize + 4 * hc, (int)packed);

                // The offset is made relative to the first copied block, since the small bundle
                // starts there.
                return UnpackBundle(sub, 0, off - (long)first * blockSize, sz);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until n bytes arrive and
        /// throws if the stream ends first.
        /// </summary>
        static void ReadFull(Stream s, byte[] b, int pos, int n) {
            while (n > 0) {
                int k = s.Read(b, pos, n);
                if (k <= 0) throw new Exception("bundle: unexpected end");
                pos += k; n -= k;
            }
        }

        // all file paths in the directory table that keep wants,
        // the index knows where the bundle lives, so a file found here is as good as a file that exists
        public List<string> Paths(Func<string, bool> keep) {
            // Each directory record (hash, offset, size, count) names a slice of this unpacked
            // path data.
            byte[] dir = UnpackBundle(Data, DirBundlePos, 0, -1);
            var res = new List<string>();
            var dirs = new List<string>();
            for (int dn = 0; dn < nDirs; dn++) {
                int e = dirsPos + 20 * dn;                  // 8 hash, 4 offset, 4 size, 4 count
                int p = BitConverter.ToInt32(Data, e + 8);
                int end = p + BitConverter.ToInt32(Data, e + 12);
                if (p < 0 || end > dir.Length) throw new Exception("index: dir range");
                bool baseMode = false;
                dirs.Clear();
                // A slice is a run of an int n followed by a zero-terminated UTF-8 string. n == 0
                // switches between collecting base strings and emitting paths, and entering base
                // mode clears the bases. A non-zero n prefixes the string with base n - 1, so with
                // bases data/ and data/balance/, n 2 and x.datc64 give data/balance/x.datc64.
                while (p < end - 4) {
                    int n = BitConverter.ToInt32(dir, p); p += 4;
                    if (n == 0) {
                        baseMode = !baseMode;
                        if (baseMode) dirs.Clear();
                        continue;
                    }
                    // The string runs to the next zero byte; a missing terminator means the slice
                    // is malformed.
                    int z = Array.IndexOf(dir, (byte)0, p);
                    if (z < 0) throw new Exception("index: dir string");
                    string s = Encoding.UTF8.GetString(dir, p, z - p);
                    p = z + 1;
                    // An n past the known bases leaves the string without a prefix.
                    if (n - 1 < dirs.Count && n - 1 >= 0) s = dirs[n - 1] + s;
                    if (baseMode) dirs.Add(s);
                    else if (keep(s)) res.Add(s);
                }
            }
            return res;
        }
    }

    // map.bin, sorted keys with offsets and lengths into a UTF-16 blob of translations

    sealed class Map {
        /// <summary>
        /// The file is the 8-byte magic, an entry count, then one 16-byte entry per key (u64 key,
        /// blob offset, length in UTF-16 units), then the blob; keys must be ascending for the
        /// binary search in Get.
        /// </summary>
        ulong[] keys;
        int[] offs, lens;
        byte[] d;
        int blob;

        public Map(byte[] data) {
            d = data;
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 8) != "TARIBPX1") throw new Exception("map.bin: bad magic");
            int n = BitConverter.ToInt32(d, 8);
            keys = new ulong[n]; offs = new int[n]; lens = new int[n];
            for (int i = 0; i < n; i++) {
                keys[i] = BitConverter.ToUInt64(d, 12 + 16 * i);
                offs[i] = BitConverter.ToInt32(d, 12 + 16 * i + 8);
                lens[i] = BitConverter.ToInt32(d, 12 + 16 * i + 12);
            }
            // Offsets are relative to the blob, which starts right after the entry array.
            blob = 12 + 16 * n;
        }

        static readonly uint[] crcT = MakeCrc();
        /// <summary>
        /// The reflected CRC-32 table for polynomial 0xEDB88320, built once per type.
        /// </summary>
        static uint[] MakeCrc() {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }
        public int Count { get { return keys.Length; } }
        // CRC-32 and FNV-1a, both at once
        public static ulong Key(string s) {
            byte[] b = Encoding.Unicode.GetBytes(s);
            uint crc = 0xFFFFFFFFu, fnv = 2166136261u;
            foreach (byte x in b) {
                crc = crcT[(crc ^ x) & 0xFF] ^ (crc >> 8);
                fnv = (fnv ^ x) * 16777619u;
            }
            return (crc ^ 0xFFFFFFFFu) | ((ulong)fnv << 32);
        }
        public string Get(string s) {
            int i = Array.BinarySearch(keys, Key(s));
            // Returns null on a miss; a hit decodes lens[i] UTF-16 units, that is 2 * lens[i]
            // bytes.
            return i < 0 ? null : Encoding.Unicode.GetString(d, blob + offs[i], 2 * lens[i]);
        }
    }

    // dat64, the object pool must be untouched, so the new strings are appended behind the variable data

    //          4 + Rows * RowSize          fixed length part
    //           Mark                      variable length part, begins with eight 0xBB
    sealed class Dat {
        /// <summary>
        /// D is the whole file: a row count, Rows fixed-size rows, then the variable part whose
        /// string offsets count from Mark. VarLen includes the 8 marker bytes, so a valid offset is
        /// at least 8.
        /// </summary>
        public byte[] D;
        public bool Wide;          // datcl64, utf-32
        public int Cw;             // char width, 2 for datc64
        public int Rows, Mark, RowSize, VarLen;

        public Dat(byte[] data, bool wide) {
            D = data;
            Wide = wide;
            Cw = wide ? 4 : 2;
            if (data == null || data.Length < 12) throw new Exception("dat: short");
            Rows = BitConverter.ToInt32(data, 0);
            if (Rows < 0) throw new Exception("dat: rows");
            // scan for the first marker run that fits a whole number of rows
            Mark = -1;
            // A marker run is accepted only where the bytes between the count and the run divide
            // evenly into rows: with Rows 10 a run at 124 gives 120 / 10, so RowSize is 12. With
            // no rows the first run is taken.
            for (int i = 4; i + 8 <= data.Length; i++) {
                if (data[i] != 0xBB) continue;
                bool run = true;
                for (int j = 1; j < 8; j++) if (data[i + j] != 0xBB) { run = false; break; }
                if (!run) continue;
                if (Rows == 0 || (i - 4) % Rows == 0) { Mark = i; break; }
            }
            if (Mark < 0) throw new Exception("dat: no marker");
            RowSize = Rows > 0 ? (Mark - 4) / Rows : 0;
            VarLen = data.Length - Mark;
        }

        /// <summary>
        /// Reads the 8-byte cell at byte pos of a row, which may be an offset, a key or a number.
        /// </summary>
        public ulong U64(int row, int pos) { return BitConverter.ToUInt64(D, 4 + row * RowSize + pos); }

        // null unless the offset points at a clean, terminated string
        public string TextAt(ulong off64) {
            // Offsets below 8 would point into the marker, and at least 4 bytes must remain for a
            // character and terminator.
            if (off64 < 8 || off64 + 4 > (ulong)VarLen) return null;
            int o = (int)off64, vl = VarLen, m = Mark;

            // Narrow text is UTF-16: surrogates must pair correctly, and the string must end in
            // two zero units, a zero followed by a non-zero unit giving null.
            if (!Wide) {
                int e = o;
                while (true) {
                    if (e + 4 > vl) return null;
                    ushort c = BitConverter.ToUInt16(D, m + e);
                    if (c == 0) {
                        return BitConverter.ToUInt16(D, m + e + 2) == 0 ? Encoding.Unicode.GetString(D, m + o, e - o) : null;
                    }
                    // Control characters other than CR, LF and tab, and the noncharacters FFFE and
                    // FFFF, mark the cell as something other than text.
                    if (c < 0x20 && c != 0x0D && c != 0x0A && c != 0x09) return null;
                    if (c == 0xFFFE || c == 0xFFFF) return null;
                    if (c >= 0xD800 && c <= 0xDBFF) {
                        if (e + 4 > vl) return null;
                        ushort l = BitConverter.ToUInt16(D, m + e + 2);
                        if (l < 0xDC00 || l > 0xDFFF) return null;
                        e += 4;
                    } else if (c >= 0xDC00 && c <= 0xDFFF) return null;
                    else e += 2;
                }
            }

            // Wide text is UTF-32: each code point is checked for range, surrogates and control
            // characters, and a single 4-byte zero ends it.
            int pos = o;
            StringBuilder sb = new StringBuilder();
            while (true) {
                if (pos + 4 > vl) return null;
                uint cp = BitConverter.ToUInt32(D, m + pos);
                if (cp == 0) return sb.ToString();
                if (cp > 0x10FFFF || (cp >= 0xD800 && cp <= 0xDFFF)) return null;
                if (cp < 0x20 && cp != 0x0D && cp != 0x0A && cp != 0x09) return null;
                if (cp == 0xFFFE || cp == 0xFFFF) return null;
                sb.Append(char.ConvertFromUtf32((int)cp));
                pos += 4;
            }
        }
    }

    // every column of a row is an offset, a key, a number or this
    static bool IsTextCol(Dat en, int pos) {
        // A column counts as text only if every row's value there decodes through TextAt, and at
        // most one offset in 50 lacks two zero bytes in front of it: with 100 rows, 2 such offsets
        // pass and 3 fail. A table with no rows is never text.
        if (pos < 0 || pos + 8 > en.RowSize) return false;
        int ok = 0, bad = 0;
        for (int r = 0; r < en.Rows; r++) {
            ulong off = en.U64(r, pos);
            if (en.TextAt(off) == null) return false;
            // a string not preceded by a terminator points into the middle of another
            if (off > 8 && (en.D[en.Mark + (int)off - 2] != 0 || en.D[en.Mark + (int)off - 1] != 0)) bad++;
            ok++;
        }
        return ok > 0 && bad * 50 <= ok;
    }

    static List<int> Classify(Dat en, List<Dat> others) {
        int rs = en.RowSize;
        // diff[i] becomes true when byte i of any row differs between English and some other
        // language; indexing g with English row sizes relies on DoTable keeping only tables of the
        // same shape.
        bool[] diff = new bool[rs];
        foreach (Dat g in others)
            for (int r = 0; r < en.Rows; r++) {
                int a = 4 + r * rs, b = 4 + r * g.RowSize;
                for (int i = 0; i < rs; i++) if (!diff[i] && en.D[a + i] != g.D[b + i]) diff[i] = true;
            }
        List<int> res = new List<int>();
        int last = 0;
        // Only the first byte of each run of differing bytes starts a search, and last stops a new
        // column overlapping the 8 bytes of the one before.
        for (int pos = 0; pos < rs; pos++) {
            if (!diff[pos]) continue;
            if (pos > 0 && diff[pos - 1]) continue;
            if (pos < last) continue;
            int col = -1;
            // A differing byte may lie inside an 8-byte offset, so up to 7 earlier starts are
            // tried: a run starting at byte 21 tries 21 down to 14, but never below last.
            for (int p = pos; p >= Math.Max(last, pos - 7); p--)
                if (IsTextCol(en, p)) { col = p; break; }
            if (col < 0) continue;
            last = col + 8;
            // A column is kept only if the decoded strings differ in at least one row of at least
            // one language, so offsets that differ while their text matches do not count.
            bool differ = false;
            foreach (Dat g in others) {
                for (int r = 0; r < en.Rows && !differ; r++)
                    if (en.TextAt(en.U64(r, col)) != g.TextAt(g.U64(r, col))) differ = true;
                if (differ) break;
            }
            if (differ) res.Add(col);
        }
        return res;
    }

    // base is copied whole, the offsets are kept, translated cells point to fresh strings behind it
    static byte[] BuildTable(Dat en, Dat bas, List<int> cols, Map map, ref int nArabic) {
        // The fixed part of the base is copied whole and its variable part follows unchanged, so
        // every existing offset stays valid. New strings go after it, and because the appended
        // stream starts at the marker, its positions are offsets counted from Mark.
        byte[] o = new byte[bas.Mark];
        Buffer.BlockCopy(bas.D, 0, o, 0, bas.Mark);
        using (MemoryStream appended = new MemoryStream()) {
        appended.Write(bas.D, bas.Mark, bas.VarLen);
        Dictionary<string, long> added = new Dictionary<string, long>(StringComparer.Ordinal);
        Encoding enc = bas.Wide ? Encoding.UTF32 : Encoding.Unicode;
        byte[] zero = new byte[4];
        int done = 0;
        foreach (int c in cols)
            for (int r = 0; r < en.Rows; r++) {
                // The text comes from the English table, translated when the map has it and
                // otherwise kept as English.
                string s = en.TextAt(en.U64(r, c));
                if (s == null) continue;
                string tr = s.Length > 0 ? map.Get(s) : null;
                string val = tr ?? s;
                // Counts every translated cell, including those where the base already holds the
                // same text and nothing is written.
                if (tr != null) done++;
                // A cell whose base text already equals the wanted value keeps its offset, so
                // nothing new is appended.
                if (bas.TextAt(bas.U64(r, c)) == val) continue;
                long off;
                if (!added.TryGetValue(val, out off)) {
                    while (appended.Length % bas.Cw != 0) appended.WriteByte(0);
                    off = appended.Length;
                    byte[] b = enc.GetBytes(val);
                    appended.Write(b, 0, b.Length);
                    // Four zero bytes end each string: two zero units for UTF-16, one zero code
                    // point for UTF-32, as TextAt requires.
                    appended.Write(zero, 0, 4);
                    // Equal strings share one copy; later cells with the same text reuse its
                    // offset.
                    added[val] = off;
                }
                // Writing at en.RowSize relies on bas having the same shape as en, which DoTable
                // ensures or gets by passing en itself.
                Buffer.BlockCopy(BitConverter.GetBytes((ulong)off), 0, o, 4 + r * en.RowSize + c, 8);
            }
        nArabic += done;
        byte[] res = new byte[o.Length + appended.Length];
        Buffer.BlockCopy(o, 0, res, 0, o.Length);
        appended.Position = 0; appended.Read(res, o.Length, (int)appended.Length);
        return res;
        }
    }

    static Dat TryDat(Index ix, string path, bool wide) {
        byte[] raw = ix.Read(path);
        if (raw == null) return null;
        // A missing path or a file that Dat rejects both give null, so callers treat them alike
        // and skip it.
        try { return new Dat(raw, wide); } catch (Exception) { return null; }
    }

    static void DoTable(Index ix, Map map, string name,
                        Dictionary<string, byte[]> outFiles, ref int nArabic, ref int nWide) {
        // Reads the table from its data/balance path; a table missing there or unparsable produces
        // no output.
        Dat en = TryDat(ix, "data/balance/" + name + ".datc64", false);
        if (en == null) return;
        List<Dat> others = new List<Dat>();
        Dat bas = null;
        foreach (String l in Langs) {
            Dat o = TryDat(ix, "data/balance/" + l + "/" + name + ".datc64", false);
            // Only languages whose tables have the same rows and row size are compared, and
            // because Langs includes the slot itself, the existing Thai table is both compared and
            // used as the base.
            if (o == null || o.Rows != en.Rows || o.RowSize != en.RowSize) continue;
            others.Add(o);
            if (l == Slot) bas = o;
        }
        // A table with no rows gets no columns, so BuildTable only copies the base.
        List<int> cols = en.Rows > 0 ? Classify(en, others) : new List<int>();
        int na = 0, nw = 0;
        byte[] wData = BuildTable(en, bas ?? en, cols, map, ref na);
        byte[] lData = null;
        Dat enL = TryDat(ix, "data/balance/" + name + ".datcl64", true);
        if (enL != null && enL.Rows == en.Rows && enL.RowSize == en.RowSize) {
            Dat basL = TryDat(ix, "data/balance/thai/" + name + ".datcl64", true);
            if (basL != null && (basL.Rows != enL.Rows || basL.RowSize != enL.RowSize)) basL = null;
            // The wide table reuses the columns found on the narrow one, which holds only because
            // rows and row size were checked to match.
            lData = BuildTable(enL, basL ?? enL, cols, map, ref nw);
        }
        // Tables run in parallel, so the shared output dictionary and the counters are written
        // under its lock.
        lock (outFiles) {
            outFiles["data/balance/thai/" + name + ".datc64"] = wData;
            if (lData != null) outFiles["data/balance/thai/" + name + ".datcl64"] = lData;
            nArabic += na;
            nWide += nw;
        }
    }

    // csd descriptions, the translated lines go into a lang Thai block behind each description

    static byte[] BuildCsd(byte[] raw, Map map, ref int nArabic) {
        // A leading FF FE is taken as a UTF-16LE BOM; the text is decoded as UTF-16LE either way,
        // and the BOM is put back only if it was there.
        bool wide = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE;
        string txt = Encoding.Unicode.GetString(raw, wide ? 2 : 0, raw.Length - (wide ? 2 : 0));
        string nl = txt.Contains("\r\n") ? "\r\n" : "\n";
        string[] lines = txt.Split(new string[]{nl}, StringSplitOptions.None);
        List<string> o = new List<string>(lines.Length);
        int i = 0, n = lines.Length, done = 0;
        // Lines outside description blocks are copied as they are. A block is a description line,
        // one more line, a count line, then that many text lines, followed by any number of lang
        // blocks built the same way.
        while (i < n) {
            string t = lines[i].Trim();
            if (t != "description" && !t.StartsWith("description ", StringComparison.Ordinal)) { o.Add(lines[i++]); continue; }
            // The header line, the next line and the count line must all exist.
            if (i + 2 >= n) throw new Exception("csd: cut description");
            o.Add(lines[i]);
            o.Add(lines[i + 1]);
            i += 2;
            int cnt;
            if (!int.TryParse(lines[i].Trim(), out cnt) || cnt < 0) throw new Exception("csd: count");
            if (i + 1 + cnt > n) throw new Exception("csd: count");
            var d = new List<string>();
            // d holds the count line plus the cnt English lines, so d[0] is the count line.
            for (int j = 0; j <= cnt; j++) d.Add(lines[i + j]);
            i += 1 + cnt;
            o.AddRange(d);

            var tt = new List<string>();
            // The translated block reuses the English count line, so it has the same number of
            // lines.
            tt.Add(d[0]);
            int nd = 0;
            for (int j = 1; j < d.Count; j++) {
                Match lm = LineRx.Match(d[j]);
                // The quoted text of each line is the lookup key; a hit rebuilds the line with the
                // original prefix and suffix around the translation in quotes.
                string tr = lm.Success ? map.Get(lm.Groups[3].Value) : null;
                if (tr != null) { nd++; tt.Add(lm.Groups[1].Value + lm.Groups[2].Value + "\"" + tr + "\"" + lm.Groups[4].Value); }
                else tt.Add(d[j]);
            }
            bool hadThai = false;
            // Lang blocks are consumed until the first line that is not a lang header; each needs
            // a count line and that many lines after it.
            while (i < n) {
                Match lg = LangRx.Match(lines[i]);
                if (!lg.Success) break;
                int cn;
                if (i + 1 >= n || !int.TryParse(lines[i + 1].Trim(), out cn) || cn < 0 || i + 2 + cn > n) throw new Exception("csd: lang count");
                if (lg.Groups[1].Value == SlotCsd) {
                    hadThai = true;
                    // with nothing translated the old Thai block is dropped
                    if (nd > 0) {
                        o.Add(lines[i]);
                        o.AddRange(tt);
                    }
                } else {
                    // Other languages are copied through: the header, the count line and all cn
                    // lines.
                    for (int j = 0; j <= 1 + cn; j++) o.Add(lines[i + j]);
                }
                i += 2 + cn;
            }
            // A new block goes after all existing lang blocks of this description.
            if (!hadThai && nd > 0) {               // no lang Thai block to fill in, so one is added
                o.Add("\tlang \"Thai\"");
                o.AddRange(tt);
            }
            done += nd;
        }
        nArabic += done;
        // Lines are joined with the separator found on input, so the file keeps its line-ending
        // style.
        byte[] res = Encoding.Unicode.GetBytes(string.Join(nl, o));
        if (!wide) return res;
        byte[] w = new byte[res.Length + 2];
        w[0] = 0xFF; w[1] = 0xFE;
        Buffer.BlockCopy(res, 0, w, 2, res.Length);
        return w;
    }

    // uisettings.xml, one line goes in front of the Any line of the fallback stack
    static byte[] BuildUiSettings(byte[] raw) {
        // Only BOM-marked UTF-16 files are edited; any other input is returned unchanged.
        bool wide = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE;
        if (!wide) return raw;
        string txt = Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
        // If a fallback entry with these ranges is already there, no change is made, so running
        // twice adds only one line.
        if (txt.Contains("ranges=\"Arabic\"")) return raw;
        // The leftmost match starts at the beginning of the line holding the Any entry, so the new
        // line goes directly above it.
        Match m = Regex.Match(txt, @"[^\n]*<FallbackFont id=""Any""[^\n]*\n");
        if (!m.Success) return raw;
        string nl = txt.Contains("\r\n") ? "\r\n" : "\n";
        txt = txt.Substring(0, m.Index) + FallbackLine + nl + txt.Substring(m.Index);
        byte[] res = Encoding.Unicode.GetBytes(txt);
        byte[] w = new byte[res.Length + 2];
        w[0] = 0xFF; w[1] = 0xFE;
        Buffer.BlockCopy(res, 0, w, 2, res.Length);
        return w;
    }

    // the install
    //
    // our bundles go to the end in file order, each one filled up to the limit
    // payload: map.bin, the kanit fonts

    public static byte[] Build(string game, byte[] origIndexRaw, Dictionary<string, byte[]> payload,
                               string outDir, List<string> names, Action<int,int> report, out string stats) {
        // Parses the unmodded index; an index that already names Obdalix bundles is refused, since
        // its records would point at the mod's own bundles.
        var ix = new Index(game, origIndexRaw);
        if (ix.Ours) throw new Exception("index: not the original");
        var map = new Map(payload["map.bin"]);

        const string pre = "data/balance/thai/";
        // One pass over the directory data picks up every .csd file and the Thai table paths,
        // which serve only to list table names.
        List<string> paths = ix.Paths(p =>
            p.EndsWith(".csd", StringComparison.OrdinalIgnoreCase) ||
            (p.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && p.EndsWith(".datc64", StringComparison.OrdinalIgnoreCase)));
        var tables = paths.Where(p => !p.EndsWith(".csd", StringComparison.OrdinalIgnoreCase))
                          .Select(p => p.Substring(pre.Length, p.Length - pre.Length - 7)).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var csd = paths.Where(p => p.EndsWith(".csd", StringComparison.OrdinalIgnoreCase))
                          .OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (tables.Count == 0 || csd.Count == 0) throw new Exception("index: no language tables");

        // Progress total; done is capped at total - 1 while bundles are written, so only the final
        // report reaches total.
        int total = tables.Count + csd.Count + 4;
        int done = 0;
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        int nAr = 0, nWide = 0, nCsd = 0;
        // At most 12 worker threads, and never fewer than one.
        var popts = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(12, Environment.ProcessorCount)) };
        object gate = new object();

        // each table is its own dat in the index, read from the bundles in its own thread, its outputs
        // only have to land in files at the end, under the lock
        Parallel.ForEach(tables, popts, delegate(string name) {
            int a = 0, b = 0;
            DoTable(ix, map, name, files, ref a, ref b);
            // The counters and progress report are updated under gate, so the report receives
            // distinct done values.
            lock (gate) { nAr += a; nWide += b; done++; if (report != null) report(done, total); }
        });
        Parallel.ForEach(csd, popts, delegate(string path) {
            int a = 0;
            byte[] outb = BuildCsd(ix.Read(path), map, ref a);
            lock (gate) { files[path] = outb; nCsd += a; done++; if (report != null) report(done, total); }
        });

        // A font replaces only a path that already has a file record, because only existing
        // records can be repointed.
        foreach (string f in new[] { "kanit-regular.ttf", "kanit-bold.ttf", "kanit-italic.ttf" })
            if (payload.ContainsKey(f) && ix.Rec("art/2dart/fonts/" + f) >= 0)
                files["art/2dart/fonts/" + f] = payload[f];

        byte[] ui = ix.Read("metadata/ui/uisettings.xml");
        if (ui != null) files["metadata/ui/uisettings.xml"] = BuildUiSettings(ui);

        // If neither the tables nor the csd files matched any translation, the install stops
        // before writing anything.
        if (nAr + nCsd == 0) throw new Exception("no text of this game version matches the translation");

        string outBundles = Path.Combine(outDir, OurDir);   // Bundles2\Obdalix
        Directory.CreateDirectory(outBundles);

        // plan the new bundles first
        List<List<string>> plan = new List<List<string>>();
        List<string> cur = new List<string>();
        long curSize = 0;
        foreach (string path in files.Keys.OrderBy(x => x, StringComparer.Ordinal)) {
            // Paths without a record are skipped because the index has no entry to point at them.
            if (ix.Rec(path) < 0) continue;                     // the game has no such file, it was never going to find it
            if (cur.Count > 0 && curSize + files[path].Length > BundleMax) {
                plan.Add(cur); cur = new List<string>(); curSize = 0;
            }
            cur.Add(path);
            curSize += files[path].Length;
        }
        if (cur.Count > 0) plan.Add(cur);

        // the file table is copied and its records pointed at our bundles
        byte[] bt = ix.Data;
        // m is everything from the file count onward, holding the file table, directory table and
        // path bundle; since m starts at the count, a record lies at 4 + 20 * rec.
        byte[] m = new byte[bt.Length - ix.BtabEnd];
        Buffer.BlockCopy(bt, ix.BtabEnd, m, 0, m.Length);
        var newNames = new MemoryStream();
        for (int k = 0; k < plan.Count; k++) {
            string name = "Obdalix/arabic." + k;
            var body = new MemoryStream();
            foreach (string path in plan[k]) {
                int e = 4 + 20 * ix.Rec(path);
                // New bundles are numbered after the original ones, because their names are
                // appended behind the original name table.
                Buffer.BlockCopy(BitConverter.GetBytes((uint)(ix.Bundles.Count + k)), 0, m, e + 8, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)body.Length), 0, m, e + 12, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)files[path].Length), 0, m, e + 16, 4);
                body.Write(files[path], 0, files[path].Length);
                files[path] = null;                               // no need to hold the pack up twice
            }
            byte[] nb = Encoding.UTF8.GetBytes(name);
            // Each name entry is a length, the UTF-8 name and the uncompressed body size, the same
            // form Index reads and skips.
            newNames.Write(BitConverter.GetBytes(nb.Length), 0, 4);
            newNames.Write(nb, 0, nb.Length);
            newNames.Write(BitConverter.GetBytes((uint)body.Length), 0, 4);
            string outName = OurDir + @"\arabic." + k + ".bundle.bin";
            // The second argument goes into the head's compressor field and is passed to Oodle as
            // the compressor; bundles use 9 and the index 12.
            File.WriteAllBytes(Path.Combine(outDir, outName), PackBundle(body.ToArray(), 9));
            names.Add(outName);
            done = Math.Min(total - 1, done + 1);
            if (report != null) report(done, total);
        }
        MemoryStream idx = new MemoryStream();
        // The new index is the raised bundle count, the original names, the new names, then the
        // modified tail.
        idx.Write(BitConverter.GetBytes(ix.Bundles.Count + plan.Count), 0, 4);
        idx.Write(bt, 4, ix.BtabEnd - 4);
        newNames.Position = 0; newNames.CopyTo(idx);
        idx.Write(m, 0, m.Length);
        byte[] idxBytes = PackBundle(idx.ToArray(), 12);

        var check = new Index(game, idxBytes);                    // read it back, a bad bundle is a game that never boots
        // The read-back must see Obdalix names, an unchanged file count and exactly the added
        // bundles, or nothing is returned to be installed.
        if (!check.Ours || check.NFiles != ix.NFiles || check.Bundles.Count != ix.Bundles.Count + plan.Count)
            throw new Exception("index: read back failed");
        stats = "tables " + tables.Count + ", csd " + csd.Count + ", cells " + nAr +
                ", wide " + nWide + ", csd lines " + nCsd + ", bundles " + plan.Count;
        if (report != null) report(total, total);
        return idxBytes;
    }

    // one dlopen, both jobs, unpacking the game and packing our own bundles back up
    public static void LoadOodleFrom(Dictionary<string, byte[]> payload) {
        // The dll is taken from the payload and nowhere else; LoadOodleBytes writes it to a file
        // because LoadLibraryW needs a path.
        byte[] p;
        if (!payload.TryGetValue("oo2core_9_win64.dll", out p)) throw new Exception("oodle: not in the payload");
        LoadOodleBytes(p);
    }

    static void LoadOodleBytes(byte[] data) {
        // A fixed temp name means repeated runs reuse one file; it is rewritten only when missing
        // or when its length differs from the payload.
        string path = Path.Combine(Path.GetTempPath(), "obdalix_oo2core_9_win64.dll");
        // the old one may still be mapped, that is fine, the names are the same
        if (!File.Exists(path) || new FileInfo(path).Length != data.Length) File.WriteAllBytes(path, data);
        LoadOodle(path);
    }

    // puts the backed up index back and removes our bundles, rels and installed lose every path of ours
    public static void Uninstall(string target, string backup, byte[] oodleDll, HashSet<string> rels, HashSet<string> installed) {
        // Decides whether the current index is a modded one, drops all index and Obdalix bundle
        // paths from both sets, then restores the backup and deletes the bundles.
        string idx = Path.Combine(target, IndexRel);
        string bak = Path.Combine(backup, IndexRel);
        string ourBundles = Path.Combine(target, "Bundles2", OurDir);
        bool ours = false;
        if (File.Exists(idx)) {
            try {
                LoadOodleBytes(oodleDll);
                // Any failure, such as a missing dll or an unparsable index, stops the uninstall
                // before anything is removed, since the index may still need our bundles.
                ours = IsOurs(target, File.ReadAllBytes(idx));
            } catch (Exception e) {
                throw new Exception("uninstall: " + e.Message);
            }
        }
        // Once the index is read, these paths leave both sets, even when the early return below
        // keeps the files on disk.
        Predicate<string> mine = r => r.Equals(IndexRel, StringComparison.OrdinalIgnoreCase) ||
                                      r.StartsWith(@"Bundles2\Obdalix\", StringComparison.OrdinalIgnoreCase);
        rels.RemoveWhere(mine);
        installed.RemoveWhere(mine);
        // our index without a backup, the bundles stay so the game can still find its files
        if (ours && !File.Exists(bak)) return;
        if (ours) {
            var fi = new FileInfo(idx);
            if (fi.IsReadOnly) fi.IsReadOnly = false;
            string tmp = idx + ".obdalix_tmp";
            // The backup is copied to a temp file first, so File.Replace consumes the copy and the
            // backup stays until it is deleted below.
            File.Copy(bak, tmp, true);
            if (File.Exists(idx)) File.Replace(tmp, idx, null, true);
            else File.Move(tmp, idx);
        }
        // The backup goes whether or not the index was restored, clearing read-only first so
        // File.Delete does not fail.
        if (File.Exists(bak)) {
            new FileInfo(bak).IsReadOnly = false;
            File.Delete(bak);
        }
        if (Directory.Exists(ourBundles)) {
            // Only files matching the mod's bundle name pattern are deleted; the folder is removed
            // only if nothing else remains in it.
            foreach (string f in Directory.GetFiles(ourBundles, "arabic.*.bundle.bin")) {
                new FileInfo(f).IsReadOnly = false;
                File.Delete(f);
            }
            if (Directory.GetFileSystemEntries(ourBundles).Length == 0) Directory.Delete(ourBundles);
        }
        string bakDir = Path.GetDirectoryName(bak);
        // This is the backup's Bundles2 folder, removed only when empty; the backup root stays.
        if (Directory.Exists(bakDir) && Directory.GetFileSystemEntries(bakDir).Length == 0) Directory.Delete(bakDir);
    }

    /// <summary>
    /// Parses the whole index, so Oodle must be loaded, and a malformed index throws instead of
    /// returning false.
    /// </summary>
    public static bool IsOurs(string game, byte[] indexRaw) {
        return new Index(game, indexRaw).Ours;
    }

}
