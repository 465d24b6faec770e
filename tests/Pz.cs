// Builds the packed tables that PzLoc.ReadTable reads, and a small JSON game folder.
using System; using System.IO; using System.Text; using System.Collections.Generic;

static class Pz {
    public const string Agent = "\"-javaagent:obdalix/obdalix_ar.jar\"";
    /// <summary>
    /// CRC-32 over the UTF-8 bytes, the same input the table rows carry for the English text.
    /// </summary>
    public static uint Crc(string s) { return PzLoc.Crc32(Encoding.UTF8.GetBytes(s)); }

    // Rows of key ("file|key"), CRC and text.
    public static byte[] Table(params Tuple<string, uint, string>[] rows) { return Table("TARIBPZ1", rows); }
    /// <summary>
    /// Layout: the 8-byte ASCII tag, an int row count, then per row the key, a uint CRC and the
    /// text. Each string is an int byte length plus UTF-8 bytes with no terminator. The tag
    /// parameter lets a test write a wrong tag.
    /// </summary>
    public static byte[] Table(string tag, params Tuple<string, uint, string>[] rows) {
        var o = new MemoryStream(); var w = new BinaryWriter(o);
        w.Write(Encoding.ASCII.GetBytes(tag)); w.Write(rows.Length);
        foreach (var r in rows) { Str(w, r.Item1); w.Write(r.Item2); Str(w, r.Item3); }
        return o.ToArray();
    }
    static void Str(BinaryWriter w, string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }

    /// <summary>
    /// Lays out an English UI.json with two keys, a launch JSON whose vmArgs array content is
    /// inserted verbatim, and a CRLF launch batch file.
    /// </summary>
    public static string Game(string root, string vmArgs) {
        Directory.CreateDirectory(Path.Combine(root, "media/lua/shared/Translate/EN"));
        File.WriteAllText(Path.Combine(root, "media/lua/shared/Translate/EN/UI.json"), "{\n  \"UI_Yes\": \"Yes\",\n  \"UI_No\": \"No\"\n}\n");
        File.WriteAllText(Path.Combine(root, "ProjectZomboid64.json"), "{\n\t\"mainClass\": \"zombie/gameStates/MainScreenState\",\n\t\"vmArgs\": [" + vmArgs + "]\n}\n");
        File.WriteAllText(Path.Combine(root, "ProjectZomboid64.bat"), "\".\\jre64\\bin\\java.exe\" -Xmx3072m zombie.gameStates.MainScreenState %1\r\n");
        return root;
    }
}
