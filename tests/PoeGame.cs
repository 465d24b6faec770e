// Builds a small bundle game in code: one data bundle and an index packed by PoeMod's own
// PackBundle and PathHash (through the zlib stand-in), plus the payload folder and map.bin.
using System; using System.IO; using System.Linq; using System.Text; using System.Reflection; using System.Collections.Generic;

static class PoeGame {
    /// <summary>
    /// Lets Call reach PoeMod's private and public, static and instance members alike.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// The test output folder, where the compressor DLL sits next to the test assembly.
    /// </summary>
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Looks a method up by name alone, so each name called this way must have a single overload.
    /// </summary>
    static object Call(Type t, object self, string name, params object[] a) { return t.GetMethod(name, Any).Invoke(self, a); }
    static void Load() { PoeMod.LoadOodle(Path.Combine(Here, "oo2core_9_win64.dll")); }
    /// <summary>
    /// Loads the compressor before every pack, so any helper can be called first without a separate
    /// setup step.
    /// </summary>
    static byte[] Pack(byte[] data) { Load(); return (byte[])Call(typeof(PoeMod), null, "PackBundle", data, 9); }

    public static byte[] Utf16(string s) { return Encoding.Unicode.GetBytes(s); }
    /// <summary>
    /// Prefixes the FF FE byte order mark; read back as UTF-16 it becomes a leading U+FEFF, which
    /// tests skip with Substring(1).
    /// </summary>
    public static byte[] Bom(string s) { return new byte[] { 0xFF, 0xFE }.Concat(Utf16(s)).ToArray(); }

    // A table with one text column: row count, 8-byte offsets, the marker, then the strings.
    public static byte[] Dat(params string[] texts) {
        // The string area starts with eight 0xBB marker bytes, and offsets are counted from its
        // start. For Dat("Fire", "Cold") the offsets are 8 and 20: 8 UTF-16 bytes of "Fire" plus a
        // 4-byte zero terminator from Write(0).
        var var = new MemoryStream(); var w = new BinaryWriter(var);
        w.Write(Enumerable.Repeat((byte)0xBB, 8).ToArray());
        var offs = new List<ulong>();
        foreach (string s in texts) { offs.Add((ulong)var.Length); w.Write(Utf16(s)); w.Write(0); }
        var o = new MemoryStream(); var b = new BinaryWriter(o);
        // Writes an int32 row count, one 64-bit offset per row, then the string area; Dat("Fire",
        // "Cold") is 4 + 16 + 32 = 52 bytes.
        b.Write(texts.Length); foreach (ulong off in offs) b.Write(off); b.Write(var.ToArray());
        return o.ToArray();
    }

    public static byte[] Map(Dictionary<string, string> tr) {
        // Entries are written in ascending order of PoeMod's own Map.Key, the same order the keys
        // are written below.
        var keys = tr.Keys.OrderBy(k => (ulong)Call(typeof(PoeMod).GetNestedType("Map", Any), null, "Key", k)).ToList();
        var o = new MemoryStream(); var w = new BinaryWriter(o); var blob = new MemoryStream();
        // After the tag and entry count, each entry is an 8-byte key, an int offset into the blob
        // and a length in UTF-16 code units, not bytes. The blob follows with no terminators, so
        // "نار" has length 3 and takes 6 bytes.
        w.Write(Encoding.ASCII.GetBytes("TARIBPX1")); w.Write(keys.Count);
        foreach (string k in keys) {
            w.Write((ulong)Call(typeof(PoeMod).GetNestedType("Map", Any), null, "Key", k));
            w.Write((int)blob.Length); w.Write(tr[k].Length);
            blob.Write(Utf16(tr[k]), 0, 2 * tr[k].Length);
        }
        w.Write(blob.ToArray());
        return o.ToArray();
    }

    // Writes <root>/Bundles2/data.bundle.bin and _.index.bin holding the files, and returns the index.
    public static byte[] Make(string root, Dictionary<string, byte[]> files) {
        var body = new MemoryStream(); var dir = new MemoryStream();
        var ix = new MemoryStream(); var w = new BinaryWriter(ix);
        // Starts with one bundle record: the length-prefixed name "data" (matching
        // data.bundle.bin) and a zero int, then the file count.
        w.Write(1); w.Write(4); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(0);
        w.Write(files.Count);
        foreach (var kv in files) {
            // Per file: PoeMod's path hash, bundle 0, the offset of the file's bytes in the
            // unpacked bundle body, and their length.
            w.Write((ulong)Call(typeof(PoeMod), null, "PathHash", kv.Key)); w.Write(0); w.Write((int)body.Length); w.Write(kv.Value.Length);
            body.Write(kv.Value, 0, kv.Value.Length);
            byte[] p = Encoding.UTF8.GetBytes(kv.Key);
            // The path list holds, per file, the int 1, the UTF-8 path and a NUL byte.
            dir.Write(BitConverter.GetBytes(1), 0, 4); dir.Write(p, 0, p.Length); dir.WriteByte(0);
        }
        // Writes the values 1, a 64-bit zero, a 32-bit zero, the unpacked path-list length and the
        // file count, then the packed path list.
        w.Write(1); w.Write(0UL); w.Write(0); w.Write((int)dir.Length); w.Write(files.Count);
        w.Write(Pack(dir.ToArray()));
        Directory.CreateDirectory(Path.Combine(root, "Bundles2"));
        File.WriteAllBytes(Path.Combine(root, "Bundles2", "data.bundle.bin"), Pack(body.ToArray()));
        byte[] index = Pack(ix.ToArray());
        // Make overwrites an existing index and data bundle, which lets PoeRules replace an
        // installed game's files in place.
        File.WriteAllBytes(Path.Combine(root, PoeMod.IndexRel), index);
        return index;
    }

    // One file of each kind Build rewrites, and the payload folder with map.bin and the compressor.
    public static byte[] Standard(string game, string payload) {
        // The Thai table has as many rows as the English one, so row positions line up between the
        // two.
        var index = Make(game, new Dictionary<string, byte[]> {
            { "data/balance/skills.datc64", Dat("Fire", "Cold") },
            { "data/balance/thai/skills.datc64", Dat("ไฟ", "เย็น") },
            { "metadata/stats.csd", Bom("description\r\n\t1 fire\r\n\t1\r\n\t\t# \"Adds fire\"\r\n") },
            { "metadata/ui/uisettings.xml", Bom("<Fonts>\r\n\t<FallbackFont id=\"Any\" ranges=\"Any\"/>\r\n</Fonts>\r\n") },
        });
        Directory.CreateDirectory(payload);
        // The map covers "Fire" and "Adds fire" but not "Cold".
        File.WriteAllBytes(Path.Combine(payload, "map.bin"), Map(new Dictionary<string, string> { { "Fire", "نار" }, { "Adds fire", "يضيف نارا" } }));
        // Overwrite is on, so calling Standard again on the same folder does not fail.
        File.Copy(Path.Combine(Here, "oo2core_9_win64.dll"), Path.Combine(payload, "oo2core_9_win64.dll"), true);
        return index;
    }

    // Reads a file back through PoeMod's own Index, as the game would.
    public static string Read(string game, string path) {
        Load(); Type t = typeof(PoeMod).GetNestedType("Index", Any);
        // Index is built from the game folder and the index bytes on disk, so reads see whatever
        // install or uninstall left there.
        object ix = Activator.CreateInstance(t, game, File.ReadAllBytes(Path.Combine(game, PoeMod.IndexRel)));
        // Decodes the whole file as UTF-16LE. A BOM survives as U+FEFF, and the numeric parts of a
        // datc64 turn into arbitrary characters, so callers use Contains or strip the first
        // character.
        return Encoding.Unicode.GetString((byte[])Call(t, ix, "Read", path));
    }
}
