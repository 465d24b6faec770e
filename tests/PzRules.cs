/*
 * Tests PzLoc's pieces directly, without Program. They cover merging English lines with table rows
 * and CRC-32, the flat JSON reader and Escape, switching the launch agent on and off, Build's note
 * and refusal, and ReadTable's tag check. Each test works in its own TempDir folder, and Pz.Game
 * lays out the English file and launch files where a game is needed.
 */
using System; using System.IO; using System.Linq; using System.Collections.Generic; using Xunit;
using Kv = System.Collections.Generic.KeyValuePair<string, string>;

public class PzRules : TempDir {
    static PzLoc.Row Row(uint crc, string ar) { return new PzLoc.Row { Crc = crc, Ar = ar }; }

    [Fact]
    public void MergeLeavesStaleLinesEnglishAndWritesAlwaysRowsWhateverTheEnglish() {
        // Key A appears twice, and D has no English line at all.
        var en = PzLoc.ReadFlat("{\"A\": \"x\", \"A\": \"x\", \"B\": \"y\", \"C\": \"z\"}");
        var rows = new Dictionary<string, PzLoc.Row> {
            { "A", Row(Pz.Crc("x"), "أ") }, { "B", Row(Pz.Crc("old"), "ب") }, { "C", Row(0xFFFFFFFF, "ج") }, { "D", Row(0xFFFFFFFF, "د") } };
        int done = 0, stale = 0;
        // A is written once despite the duplicate, and B, whose English changed, is left out of
        // the Arabic file.
        Assert.Equal("{\n    \"A\": \"أ\",\n    \"C\": \"ج\",\n    \"D\": \"د\"\n}\n", PzLoc.Merge(en, rows, ref done, ref stale));
        Assert.Equal(2, done);
        Assert.Equal(1, stale);
        // Pins Crc32 to the known CRC-32 check value for the ASCII string "123456789".
        Assert.Equal(0xCBF43926u, PzLoc.Crc32(System.Text.Encoding.ASCII.GetBytes("123456789")));
    }

    [Fact]
    public void ReadFlatAndEscapeRoundTripWithEscapesAndDuplicateKeys() {
        string v = "q\"b\\s\n\t\r\u0001é";
        var list = PzLoc.ReadFlat("\uFEFF { \"k\" : " + PzLoc.Escape(v) + ", \"n\": 5, \"k\": \"2\", \"u\": \"\\u0628\\/\" }");
        Assert.Equal(new[] { new Kv("k", v), new Kv("k", "2"), new Kv("u", "ب/") }, list);
        // A top-level array is refused.
        Assert.Throws<Exception>(() => PzLoc.ReadFlat("[]"));
    }

    [Fact]
    public void EnableAgentOnAnEmptyVmArgsAndDisableRestoresIt() {
        Pz.Game(dir, "");
        string json = File.ReadAllText(At("ProjectZomboid64.json"));
        // A launch file the agent code does not target; its content must stay as written.
        File.WriteAllText(At("ProjectZomboid32.bat"), "start notepad.exe\r\n");
        // The second call adds nothing, so the agent appears once.
        PzLoc.EnableAgent(dir); PzLoc.EnableAgent(dir);
        Assert.Contains("[\n\t\t" + Pz.Agent + "]", File.ReadAllText(At("ProjectZomboid64.json")));
        Assert.Equal("start notepad.exe\r\n", File.ReadAllText(At("ProjectZomboid32.bat")));
        PzLoc.DisableAgent(dir);
        // Disabling after enabling brings the launch JSON back byte for byte.
        Assert.Equal(json, File.ReadAllText(At("ProjectZomboid64.json")));
    }

    [Theory]
    [InlineData("[\n\t\tAG,\n\t\t\"-Xmx\"\n\t]", "[\n\t\t\"-Xmx\"\n\t]")]
    [InlineData("[\n\t\t\"-Xms\",\n\t\tAG,\n\t\t\"-Xmx\"\n\t]", "[\n\t\t\"-Xms\",\n\t\t\"-Xmx\"\n\t]")]
    [InlineData("[\n\t\t\"-Xms\",\n\t\tAG\n\t]", "[\n\t\t\"-Xms\"\n\t]")]
    public void DisableAgentTakesTheElementWithItsCommaAndKeepsReadOnly(string before, string after) {
        File.WriteAllText(At("ProjectZomboid64.json"), "{\"vmArgs\": " + before.Replace("AG", Pz.Agent) + "}");
        // DisableAgent must still rewrite a read-only file and set the attribute again afterwards.
        File.SetAttributes(At("ProjectZomboid64.json"), FileAttributes.ReadOnly);
        PzLoc.DisableAgent(dir);
        Assert.Equal("{\"vmArgs\": " + after + "}", File.ReadAllText(At("ProjectZomboid64.json")));
        Assert.True(File.GetAttributes(At("ProjectZomboid64.json")).HasFlag(FileAttributes.ReadOnly));
    }

    [Fact]
    public void EnableAgentRefusesALaunchJsonWithoutVmArgs() {
        File.WriteAllText(At("ProjectZomboid64.json"), "{}");
        // The message names the launch file.
        Assert.Contains("ProjectZomboid64.json", Assert.Throws<Exception>(() => PzLoc.EnableAgent(dir)).Message);
    }

    [Fact]
    public void BuildNotesStaleLinesAndMissingFilesAndRefusesWhenNothingMatches() {
        Pz.Game(dir, "");
        string note;
        PzLoc.Build(Pz.Table(Tuple.Create("UI|UI_Yes", Pz.Crc("Yes"), "نعم"), Tuple.Create("UI|UI_No", Pz.Crc("Nope"), "لا"),
                             Tuple.Create("Gone|X", Pz.Crc("X"), "س")), dir, null, out note);
        // UI_No's CRC is for "Nope" while the game says "No", so it counts as stale; the Gone file
        // does not exist in the game.
        Assert.Equal("1 lines whose English changed in this game version (left English); 1 text files this game version does not have", note);
        Assert.Equal(1, PzLoc.LastStale);
        // A table whose only row is stale throws, and LastStale is 1 after that run as well.
        Assert.Throws<Exception>(() => PzLoc.Build(Pz.Table(Tuple.Create("UI|UI_No", Pz.Crc("Nope"), "لا")), dir, null, out note));
        Assert.Equal(1, PzLoc.LastStale);
    }

    [Fact]
    public void ReadTableRefusesAWrongTag() {
        // The message is checked exactly.
        Assert.Equal("obdalix_pz: bad table", Assert.Throws<Exception>(() => PzLoc.ReadTable(Pz.Table("TARIBPZ2"))).Message);
    }
}
