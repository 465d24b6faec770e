/*
 * The console start: each command runs one job through PoeMod, PzLoc or StoryData. Wrong
 * arguments print the usage and an exception prints its message, both with exit code 1.
 */
using System; using System.IO; using System.Collections.Generic;

/// <summary>
/// Every job goes through Main, which returns the process exit code and never throws, so tests call
/// it directly and check the return value and the files.
/// </summary>
internal static class Program {
    const string Usage = "usage:\n  poe install <game> <payload> <backup>\n  poe uninstall <game> <payload> <backup>\n"
                       + "  pz install <game> <table>\n  pz uninstall <game>\n  story <ua> <ue> <table> <outDir>";

    public static int Main(string[] a) {
        // Joins at most the first two arguments, so ["pz", "uninstall", "g"] gives "pz uninstall",
        // a lone "poe" gives "poe", and no arguments give "", which falls through to the usage.
        // The story job tests a[0] alone because its second argument is already a path.
        string job = string.Join(" ", a, 0, Math.Min(2, a.Length));
        // Full paths, since mono maps the code's backslashes only in absolute ones.
        Func<int, string> P = i => Path.GetFullPath(a[i]);
        try {
            // Each branch also demands an exact argument count, so a known job with too few or
            // extra arguments prints the usage instead of running with a missing or ignored path.
            if (job == "poe install" && a.Length == 5) PoeInstall(P(2), P(3), P(4));
            else if (job == "poe uninstall" && a.Length == 5)
                PoeMod.Uninstall(P(2), P(4), File.ReadAllBytes(Path.Combine(P(3), "oo2core_9_win64.dll")), new HashSet<string>(), new HashSet<string>());
            else if (job == "pz install" && a.Length == 4) PzInstall(P(2), P(3));
            else if (job == "pz uninstall" && a.Length == 3) PzUninstall(P(2));
            else if (a.Length == 5 && a[0] == "story") Story(P(1), P(2), P(3), P(4));
            else { Console.Error.WriteLine(Usage); return 1; }
            // Zero only when the job returned normally; any exception from PoeMod, PzLoc,
            // StoryData or the file calls lands in the catch below.
            return 0;
        } catch (Exception e) {
            // Only the message is printed, with no type or stack, so tests can compare stderr with
            // the exact text, such as "index: not the original".
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Reads the payload, builds a new index from the current one, saves the current index to the
    /// backup and then overwrites it. Build runs first, so any failure it raises leaves both the
    /// game index and any earlier backup untouched.
    /// </summary>
    static void PoeInstall(string game, string payloadDir, string backup) {
        var payload = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Only top-level files are read, keyed by file name with case-sensitive ordinal
        // comparison; the compressor DLL and map.bin are expected among them.
        foreach (string f in Directory.GetFiles(payloadDir)) payload[Path.GetFileName(f)] = File.ReadAllBytes(f);
        // The compressor must be loaded from the payload before Build, which reads and writes
        // packed bundles.
        PoeMod.LoadOodleFrom(payload);
        string index = Path.Combine(game, PoeMod.IndexRel);
        // The untouched bytes are kept both for Build to check and for the backup copy.
        byte[] orig = File.ReadAllBytes(index);
        var names = new List<string>(); string stats;
        byte[] built = PoeMod.Build(game, orig, payload, Path.Combine(game, "Bundles2"), names, null, out stats);
        // Backed up only once Build has accepted the index as the original one.
        Directory.CreateDirectory(Path.Combine(backup, "Bundles2"));
        File.WriteAllBytes(Path.Combine(backup, PoeMod.IndexRel), orig);
        // The game index is replaced only after the backup is on disk, so a failure between the
        // two writes never loses the original index.
        File.WriteAllBytes(index, built);
        Console.WriteLine(stats);
        foreach (string n in names) Console.WriteLine(n);
    }

    static void PzInstall(string game, string table) {
        string note;
        // Prints every file name Build returns. If Build throws, the agent is never switched on
        // and no note is printed.
        foreach (string f in PzLoc.Build(File.ReadAllBytes(table), game, null, out note)) Console.WriteLine(f);
        PzLoc.EnableAgent(game);
        Console.WriteLine(note);
    }

    static void PzUninstall(string game) {
        // The agent is switched off before any file is removed, so a failure while deleting still
        // leaves the launch files restored.
        PzLoc.DisableAgent(game);
        string media = Path.Combine(game, "media");
        // A game without a media folder has no translation files to remove, so the job ends there
        // after switching the agent off.
        if (!Directory.Exists(media)) return;
        foreach (string f in Directory.GetFiles(media, "*", SearchOption.AllDirectories)) {
            // Builds the path relative to the game in backslash form whatever the platform
            // separator, e.g. <game>/media/lua/shared/Translate/ARA/UI.json becomes
            // media\lua\shared\Translate\ARA\UI.json; the +1 skips the separator after "media".
            string rel = @"media\" + f.Substring(media.Length + 1).Replace('/', '\\');
            // Both checks must pass: a file in an owned folder that IsOurs rejects, or a file
            // outside those folders, is kept.
            if (PzLoc.OwnDir(rel) && PzLoc.IsOurs(f)) File.Delete(f);
        }
    }

    // Table rows: story|<linecode> carries the CRC-32 of the current English line and the new
    // text; copy|<primary>|<copy> carries the CRC-32 the primary's text must still have.
    static void Story(string ua, string ue, string table, string outDir) {
        // The outer key is the row group ("story" or "copy") and the inner key is the rest of the
        // row key, so a copy row's inner key is still "<primary>|<copy>".
        var t = PzLoc.ReadTable(File.ReadAllBytes(table));
        Dictionary<string, PzLoc.Row> story, copy;
        // A missing group becomes empty, so a table holding only story rows or only copy rows
        // still runs.
        if (!t.TryGetValue("story", out story)) story = new Dictionary<string, PzLoc.Row>();
        if (!t.TryGetValue("copy", out copy)) copy = new Dictionary<string, PzLoc.Row>();
        var adds = new List<Tuple<string, string, uint>>();
        foreach (var kv in copy) {
            int q = kv.Key.IndexOf('|');
            // Splits at the first '|' into primary and copy linecode; a copy key without '|' makes
            // Substring throw, and the job exits 1 before writing anything.
            adds.Add(Tuple.Create(kv.Key.Substring(0, q), kv.Key.Substring(q + 1), kv.Value.Crc));
        }
        // Tells whether a linecode has a story row at all, whatever its CRC.
        Func<string, bool> known = story.ContainsKey;
        // Returns the new text only when the row's CRC equals the given one, otherwise null; a row
        // made for "Old" where the line reads "Bye" yields null.
        Func<string, uint, string> match = (code, crc) => { PzLoc.Row r; return story.TryGetValue(code, out r) && r.Crc == crc ? r.Ar : null; };
        var added = new HashSet<string>();
        byte[] ua2, ue2; int replaced = 0, stale = 0;
        // With no copies the overload without adds is used, so added stays empty and no "added"
        // lines are printed.
        if (adds.Count == 0) StoryData.Merge(File.ReadAllBytes(ua), File.ReadAllBytes(ue), known, match, out ua2, out ue2, ref replaced, ref stale);
        else StoryData.Merge(File.ReadAllBytes(ua), File.ReadAllBytes(ue), known, match, adds, added, out ua2, out ue2, ref replaced, ref stale);
        // Output files keep the input file names and are written only after Merge has returned
        // both arrays.
        Directory.CreateDirectory(outDir);
        File.WriteAllBytes(Path.Combine(outDir, Path.GetFileName(ua)), ua2);
        File.WriteAllBytes(Path.Combine(outDir, Path.GetFileName(ue)), ue2);
        Console.WriteLine("replaced " + replaced + ", stale " + stale);
        foreach (string c in added) Console.WriteLine("added " + c);
    }
}
