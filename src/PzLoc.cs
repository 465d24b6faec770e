/*
 * Installs translated text and a launcher switch into a game folder. ReadTable decodes a packed
 * table of rows keyed by file and English key, each carrying a CRC-32 of the English line it was
 * translated from. Build reads each matching English JSON file with ReadFlat, and Merge keeps a
 * row only while Crc32 of the current English still matches, writing the result under the Arabic
 * folder through Escape. EnableAgent adds the agent argument to the launch JSON's vmArgs and to
 * the launchers that Bats finds, and DisableAgent takes it out again. Both write through
 * WriteKeepAttr, so read-only files keep their attributes.
 */
using System; using System.IO; using System.Text; using System.Collections.Generic;

internal static class PzLoc {
    public const string Prefix = "obdalix_pz/";
    /// <summary>
    /// Matched as literal text, quoted in the JSON and bare in batch files, so enabling and
    /// disabling must use the same spelling.
    /// </summary>
    public const string AgentArg = "-javaagent:obdalix/obdalix_ar.jar";
    /// <summary>
    /// Serves both as the CRC-32 starting value and as a stored Crc meaning the row is written
    /// whatever the English text is.
    /// </summary>
    const uint Always = 0xFFFFFFFFu;
    const string EnDir = @"media\lua\shared\Translate\EN", ArDir = @"media\lua\shared\Translate\ARA";
    /// <summary>
    /// Set by Build only after a run writes at least one line, so a run that throws leaves the
    /// previous count.
    /// </summary>
    public static int LastStale;

    /// <summary>
    /// Reads an Int32 byte count (little-endian, as BinaryReader always reads), then that many
    /// bytes decoded as UTF-8.
    /// </summary>
    static string ReadStr(BinaryReader r) { int n = r.ReadInt32(); return Encoding.UTF8.GetString(r.ReadBytes(n)); }

    /// <summary>
    /// Expects the 8-byte ASCII tag, an Int32 row count, then per row a length-prefixed "file|key"
    /// string, a UInt32 CRC and a length-prefixed Arabic string; the result groups rows by file,
    /// then by English key.
    /// </summary>
    public static Dictionary<string, Dictionary<string, Row>> ReadTable(byte[] blob) {
        var t = new Dictionary<string, Dictionary<string, Row>>(StringComparer.Ordinal);
        using (var r = new BinaryReader(new MemoryStream(blob))) {
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TARIBPZ1") throw new Exception("obdalix_pz: bad table");
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++) {
                string key = ReadStr(r); uint crc = r.ReadUInt32(); string ar = ReadStr(r);
                // Splits at the first '|', so a file part cannot hold '|' while the English key
                // may.
                int q = key.IndexOf('|'); string file = key.Substring(0, q), ekey = key.Substring(q + 1);
                Dictionary<string, Row> rows;
                if (!t.TryGetValue(file, out rows)) t[file] = rows = new Dictionary<string, Row>(StringComparer.Ordinal);
                // A later row with the same file and key replaces the earlier one.
                rows[ekey] = new Row { Crc = crc, Ar = ar };
            }
        }
        return t;
    }

    public class Row { public uint Crc; public string Ar; }

    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320, the one zip uses; the ASCII bytes of
    /// "123456789" give 0xCBF43926.
    /// </summary>
    public static uint Crc32(byte[] data) {
        uint crc = Always;
        // -(int)(crc & 1) is all ones when the low bit is set and zero otherwise, so the
        // polynomial is XORed in only for odd values.
        foreach (byte b in data) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & unchecked((uint)-(int)(crc & 1))); }
        return ~crc;
    }

    // Minimal flat-string JSON object reader: all this game's translation files are {"key":"value",...}.
    // Keys keep their exact spelling (the game builds some translation keys with the whitespace that's there).
    static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    /// <summary>
    /// Expects i on an opening quote and leaves it just past the closing quote; an escape such as
    /// \" or \/ not listed below yields the escaped character itself.
    /// </summary>
    static string Str(string s, ref int i) {
        if (s[i] != '"') throw new Exception("json: string expected at " + i);
        i++; var sb = new StringBuilder();
        while (true) {
            char c = s[i++]; if (c == '"') break;
            if (c == '\\') { char e = s[i++]; switch (e) {
                case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break; case 'r': sb.Append('\r'); break;
                case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break;
                // Four hex digits become one UTF-16 unit, so a surrogate pair arrives as two
                // escapes.
                case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                default: sb.Append(e); break; } }
            else sb.Append(c);
        }
        return sb.ToString();
    }
    /// <summary>
    /// Returns the pairs in file order, keeping duplicate keys, for Merge to resolve.
    /// </summary>
    public static List<KeyValuePair<string, string>> ReadFlat(string s) {
        var list = new List<KeyValuePair<string, string>>();
        // A leading byte order mark is skipped before parsing.
        int i = 0; if (s.Length > 0 && s[0] == '\uFEFF') i = 1;
        Ws(s, ref i); if (i >= s.Length || s[i] != '{') throw new Exception("json: object expected");
        i++;
        while (true) {
            Ws(s, ref i); if (s[i] == '}') break;
            string k = Str(s, ref i); Ws(s, ref i);
            if (s[i] != ':') throw new Exception("json: ':' expected at " + i); i++;
            Ws(s, ref i);
            // A value that is not a string (number, true, null) is stepped over up to the next ','
            // or '}' and left out of the list.
            if (s[i] == '"') { list.Add(new KeyValuePair<string, string>(k, Str(s, ref i))); } else { while (i < s.Length && s[i] != ',' && s[i] != '}') i++; }
            Ws(s, ref i);
            if (s[i] == ',') { i++; continue; }
            if (s[i] != '}') throw new Exception("json: ',' expected at " + i);
            break;
        }
        return list;
    }

    public static string Escape(string v) {
        var sb = new StringBuilder(v.Length + 8).Append('"');
        foreach (char c in v) {
            switch (c) {
                case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break; case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break;
                default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }

    // English order/keys; emitted only when the stored crc still matches (else: left English); then wholly-owned keys.
    public static string Merge(List<KeyValuePair<string, string>> en, Dictionary<string, Row> rows, ref int done, ref int stale) {
        var sb = new StringBuilder(); sb.Append("{\n");
        bool first = true;
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kv in en) {
            Row row;
            if (!rows.TryGetValue(kv.Key, out row)) continue;
            // A row marked Always skips the check and is emitted here in English order.
            if (row.Crc != Always && Crc32(Encoding.UTF8.GetBytes(kv.Value)) != row.Crc) { stale++; continue; }
            if (!emitted.Add(kv.Key)) continue; // an original file carries a duplicate key - one assignment, first wins
            sb.Append(first ? "    " : ",\n    ").Append(Escape(kv.Key)).Append(": ").Append(Escape(row.Ar));
            first = false; done++;
        }
        // Always rows with no English line are appended after the English ones, in table order,
        // and are not counted in done.
        foreach (var kv in rows) if (kv.Value.Crc == Always && !emitted.Contains(kv.Key)) {
            sb.Append(first ? "    " : ",\n    ").Append(Escape(kv.Key)).Append(": ").Append(Escape(kv.Value.Ar));
            first = false;
        }
        return sb.Append("\n}\n").ToString();
    }

    // Writes the Arabic files, handing each relative path to prepare before it is written.
    public static List<string> Build(byte[] blob, string game, Action<string> prepare, out string note) {
        var tbl = ReadTable(blob);
        var files = new List<string>();
        int done = 0, stale = 0; var uncovered = 0;
        foreach (var kv in tbl) {
            string enPath = Path.Combine(game, EnDir, kv.Key + ".json"), en = "{}";
            if (File.Exists(enPath)) en = File.ReadAllText(enPath, Encoding.UTF8);
            else uncovered++;
            string merged = Merge(ReadFlat(en), kv.Value, ref done, ref stale);
            string rel = Path.Combine(ArDir, kv.Key + ".json");
            string full = Path.Combine(game, rel);
            if (prepare != null) prepare(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, merged, new UTF8Encoding(false));
            files.Add(rel);
        }
        // Thrown after the files are already written, when no row anywhere matched a current
        // English line.
        if (done == 0) throw new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: " + EnDir);
        LastStale = stale;
        // Example: stale 3 and uncovered 1 give "3 lines whose English changed ... (left English);
        // 1 text files this game version does not have"; with both zero the note is empty.
        note = (stale > 0 ? stale + " lines whose English changed in this game version (left English)" : "")
             + (uncovered > 0 ? (stale > 0 ? "; " : "") + uncovered + " text files this game version does not have" : "");
        return files;
    }

    public static bool OwnDir(string rel) {
        return rel.StartsWith(@"media\fonts\ARA\", StringComparison.OrdinalIgnoreCase) || rel.StartsWith(@"media\lua\shared\Translate\ARA\", StringComparison.OrdinalIgnoreCase);
    }
    public static bool IsOurs(string path) {
        // True when the text holds any letter in U+0621 to U+064A; a file that cannot be read
        // counts as false.
        try { string txt = File.ReadAllText(path); foreach (char ch in txt) if (ch >= 0x0621 && ch <= 0x064A) return true; } catch { }
        return false;
    }

    // A read-only file: clear that just for the write, then restore the original attributes.
    static void WriteKeepAttr(string path, string text, Encoding enc) {
        var a = File.GetAttributes(path);
        if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
        // The original attributes are put back even when the write throws.
        try { File.WriteAllText(path, text, enc); } finally { File.SetAttributes(path, a); }
    }

    static IEnumerable<string> Bats(string game) {
        // Scanned in the game folder only, not in subfolders.
        foreach (string p in Directory.GetFiles(game, "ProjectZomboid*.bat")) {
            string s = File.ReadAllText(p);
            // Only the game's own launchers: they start java.exe and run MainScreenState.
            if (s.IndexOf("java.exe\"", StringComparison.OrdinalIgnoreCase) >= 0 && s.Contains("MainScreenState")) yield return p;
        }
    }
    public static void EnableAgent(string game) {
        string json = Path.Combine(game, "ProjectZomboid64.json");
        if (File.Exists(json)) {
            string s = File.ReadAllText(json);
            if (!s.Contains("\"" + AgentArg + "\"")) {
                // The first "vmArgs" in the file is taken, and the first '[' after it opens the
                // array.
                int v = s.IndexOf("\"vmArgs\"", StringComparison.Ordinal), br = v < 0 ? -1 : s.IndexOf('[', v);
                if (br < 0) throw new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: ProjectZomboid64.json");
                int j = br + 1; while (j < s.Length && char.IsWhiteSpace(s[j])) j++; // an empty vmArgs array must not gain a trailing comma
                bool empty = j < s.Length && s[j] == ']';
                string nl = s.Contains("\r\n") ? "\r\n" : "\n";
                // The agent is inserted as the first element: [ "-Xmx..." becomes [, newline, tab,
                // tab, the quoted agent, a comma, then "-Xmx..."; an empty [] gets no comma.
                s = s.Substring(0, br + 1) + nl + "\t\t\"" + AgentArg + "\"" + (empty ? "" : ",") + s.Substring(br + 1);
                WriteKeepAttr(json, s, new UTF8Encoding(false));
            }
        } else throw new Exception("صيغة ملف غير مفهومة في نسختك من اللعبة: ProjectZomboid64.json");
        foreach (string p in Bats(game)) {
            string s = File.ReadAllText(p, Encoding.Default);
            if (s.Contains(AgentArg)) continue;
            // Inserted after every quoted java.exe followed by a space, so a launcher without that
            // exact spacing is left unchanged.
            s = s.Replace("java.exe\" ", "java.exe\" " + AgentArg + " ");
            WriteKeepAttr(p, s, Encoding.Default);
        }
    }
    public static void DisableAgent(string game) {
        string json = Path.Combine(game, "ProjectZomboid64.json");
        if (File.Exists(json)) {
            string s = File.ReadAllText(json);
            string arg = "\"" + AgentArg + "\"";
            int a = s.IndexOf(arg, StringComparison.Ordinal);
            // Example: with a following comma the element and that comma go; as the last element
            // the comma before it goes instead.
            if (a >= 0) { // take the whole element - interior or last, with its separating comma
                int e = a, b = a + arg.Length;
                int k = b; while (k < s.Length && (s[k] == ' ' || s[k] == '\t')) k++;
                if (k < s.Length && s[k] == ',') { b = k + 1; }
                else { int c = a - 1; while (c >= 0 && char.IsWhiteSpace(s[c])) c--; if (c >= 0 && s[c] == ',') e = c; }
                while (e > 0 && (s[e - 1] == ' ' || s[e - 1] == '\t')) e--; // drop the element's own indentation and line break too
                if (e > 0 && s[e - 1] == '\n') { e--; if (e > 0 && s[e - 1] == '\r') e--; }
                WriteKeepAttr(json, s.Substring(0, e) + s.Substring(b), new UTF8Encoding(false));
            }
        }
        // A missing game folder leaves nothing more to do, and GetFiles would throw on it.
        if (!Directory.Exists(game)) return;
        foreach (string p in Directory.GetFiles(game, "ProjectZomboid*.bat")) {
            string s = File.ReadAllText(p, Encoding.Default);
            // Unlike EnableAgent this runs over every matching batch file, and removes the
            // argument with its leading space.
            if (s.Contains(AgentArg)) WriteKeepAttr(p, s.Replace(" " + AgentArg, ""), Encoding.Default);
        }
    }
}
