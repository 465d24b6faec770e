// Builds a single-export story package (s.uasset header, s.uexp export data) with a linecode
// table, a Texts array and the native records, and reads one back through StoryData's parser.
using System; using System.IO; using System.Linq; using System.Text; using System.Reflection; using System.Collections;
using System.Collections.Generic;

static class Story {
    /// <summary>
    /// Tags refer to names by their index in this array: 1 LinecodeTable, 2 MapProperty, 3 Texts, 4
    /// ArrayProperty, 5 StrProperty, 6 UInt32Property.
    /// </summary>
    static readonly string[] Names = { "None", "LinecodeTable", "MapProperty", "Texts", "ArrayProperty", "StrProperty", "UInt32Property" };
    /// <summary>
    /// Code(1) gives "LINECODE00001", always 13 ASCII characters, which the map writes with no
    /// length prefix.
    /// </summary>
    public static string Code(int i) { return "LINECODE" + i.ToString("D5"); }

    /// <summary>
    /// An int length counting the NUL, the ASCII characters, then the NUL.
    /// </summary>
    static void FStr(BinaryWriter w, string s) { w.Write(s.Length + 1); w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0); }
    /// <summary>
    /// Name and type indexes are 64-bit, followed by the payload size, a zero int, any extra name
    /// indexes as 64-bit values, a zero byte, and then the payload.
    /// </summary>
    static void Tag(BinaryWriter w, int name, int type, byte[] payload, params int[] extra) {
        w.Write((long)name); w.Write((long)type); w.Write(payload.Length); w.Write(0);
        foreach (int e in extra) w.Write((long)e);
        w.Write((byte)0); w.Write(payload);
    }
    static byte[] Bytes(Action<BinaryWriter> f) { var o = new MemoryStream(); f(new BinaryWriter(o)); return o.ToArray(); }

    // Linecode i (from 1) points at record i - 1, which points at text i - 1.
    public static void Write(string dir, params string[] texts) {
        byte[] ue = Bytes(w => {
            // A map of StrProperty keys to UInt32Property values; its payload is a zero int, the
            // count, then each 13-byte code followed by its record index.
            Tag(w, 1, 2, Bytes(m => { m.Write(0); m.Write(texts.Length); for (int i = 0; i < texts.Length; i++) { m.Write(Encoding.ASCII.GetBytes(Code(i + 1))); m.Write(i); } }), 5, 6);
            // Each string has a negative length, the UTF-16 character count including the NUL, so
            // "Hello" is written as -6.
            Tag(w, 3, 4, Bytes(t => { t.Write(texts.Length); foreach (string s in texts) { t.Write(-(s.Length + 1)); t.Write(Encoding.Unicode.GetBytes(s + "\0")); } }), 5);
            w.Write(0L); w.Write(0); w.Write(texts.Length);
            // Each record is its text index followed by 13 zero bytes.
            for (int i = 0; i < texts.Length; i++) { w.Write(i); w.Write(new byte[13]); }
            // A 4-byte trailer, which every size below leaves out as ue.Length - 4.
            w.Write(0x9E2A83C1u);
        });
        const int nameOff = 69;
        // The header fields end at 69. Each name takes 4 + length + 1 + 4 bytes, 134 in all, so
        // exportOff is 203. The 44-byte export entry makes the header 247 bytes.
        int exportOff = nameOff + Names.Sum(n => 4 + n.Length + 1 + 4), size = exportOff + 44;
        byte[] ua = Bytes(w => {
            w.Write(0x9E2A83C1u); w.Write(-4); w.Write(0); w.Write(0); w.Write(0); w.Write(size); FStr(w, "None");
            w.Write(0x80000000u); w.Write(Names.Length); w.Write(nameOff); w.Write(0); w.Write(0); w.Write(1); w.Write(exportOff);
            // The total size sits at offset 61: header plus uexp minus the trailer.
            w.Write((long)(size + ue.Length - 4));
            foreach (string n in Names) { FStr(w, n); w.Write(0); }
            // The export entry: 28 zero bytes, the serial size (uexp without trailer), and the
            // serial offset, which equals the header size.
            w.Write(new byte[28]); w.Write((long)(ue.Length - 4)); w.Write((long)size);
        });
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "s.uasset"), ua);
        File.WriteAllBytes(Path.Combine(dir, "s.uexp"), ue);
    }

    public class Pkg { public byte[] Ua, Ue; public List<string> Texts; public List<KeyValuePair<string, uint>> Table; public List<uint> Records; }

    public static Pkg Read(string dir) {
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static;
        var p = new Pkg { Ua = File.ReadAllBytes(Path.Combine(dir, "s.uasset")), Ue = File.ReadAllBytes(Path.Combine(dir, "s.uexp")) };
        // Parses with StoryData's own Parse, so the checks read the package the way Merge does.
        object P = typeof(StoryData).GetMethod("Parse", Any).Invoke(null, new object[] { p.Ua, p.Ue });
        Func<string, object> f = m => typeof(StoryData).GetMethod(m, Any).Invoke(null, new[] { P });
        p.Texts = (List<string>)f("Texts"); p.Table = (List<KeyValuePair<string, uint>>)f("Table"); p.Records = (List<uint>)f("RecordTextIndex");
        return p;
    }
}
