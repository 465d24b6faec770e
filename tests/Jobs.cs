// One test a job, each through Program.Main as the console runs it.
using System; using System.IO; using System.Text; using Xunit;

/// <summary>
/// TempDir gives each test a fresh folder and At resolves paths inside it, so the game, payload and
/// backup never clash between tests.
/// </summary>
public class Jobs : TempDir {
    [Fact]
    public void PoeInstallWritesArabicBundlesAndBacksUpTheIndex() {
        // Standard returns the index bytes exactly as written to disk, so they can be compared
        // byte for byte with the backup.
        byte[] orig = PoeGame.Standard(At("game"), At("payload"));
        Assert.Equal(0, Program.Main(new[] { "poe", "install", At("game"), At("payload"), At("backup") }));
        Assert.Equal(orig, File.ReadAllBytes(At("backup/Bundles2/_.index.bin")));
        // The Arabic text goes into a new bundle in its own folder under Bundles2, not into
        // data.bundle.bin.
        Assert.True(File.Exists(At("game/Bundles2/Obdalix/arabic.0.bundle.bin")));
        // The map turns "Fire" into "نار", and the Thai table, read back through the new index,
        // now carries it.
        Assert.Contains("نار", PoeGame.Read(At("game"), "data/balance/thai/skills.datc64"));
        // The English block of stats.csd gets a Thai lang block holding the mapped line, with the
        // file's CRLF line ends and tab indents.
        Assert.Contains("\tlang \"Thai\"\r\n\t1\r\n\t\t# \"يضيف نارا\"", PoeGame.Read(At("game"), "metadata/stats.csd"));
        Assert.Contains("ranges=\"Arabic\"", PoeGame.Read(At("game"), "metadata/ui/uisettings.xml"));
    }

    [Fact]
    public void PoeUninstallRestoresTheIndexAndDeletesTheBundles() {
        byte[] orig = PoeGame.Standard(At("game"), At("payload"));
        Program.Main(new[] { "poe", "install", At("game"), At("payload"), At("backup") });
        Assert.Equal(0, Program.Main(new[] { "poe", "uninstall", At("game"), At("payload"), At("backup") }));
        // Uninstall puts back the exact pre-install index, removes the bundle folder and deletes
        // the backup it used.
        Assert.Equal(orig, File.ReadAllBytes(At("game/Bundles2/_.index.bin")));
        Assert.False(Directory.Exists(At("game/Bundles2/Obdalix")));
        Assert.False(File.Exists(At("backup/Bundles2/_.index.bin")));
    }

    [Fact]
    public void PzInstallWritesArabicJsonAndSwitchesTheAgentOn() {
        Pz.Game(At("game"), "\"-Xmx3072m\"");
        // The row targets key UI_Yes in file UI and carries the CRC of the game's current English
        // text "Yes", so it matches.
        File.WriteAllBytes(At("table.bin"), Pz.Table(Tuple.Create("UI|UI_Yes", Pz.Crc("Yes"), "نعم")));
        Assert.Equal(0, Program.Main(new[] { "pz", "install", At("game"), At("table.bin") }));
        // Only keys with a matching row are written, four-space indented with LF line ends; UI_No
        // has no row and is absent.
        Assert.Equal("{\n    \"UI_Yes\": \"نعم\"\n}\n", File.ReadAllText(At("game/media/lua/shared/Translate/ARA/UI.json")));
        // The agent is inserted as the first vmArgs element, ahead of the existing "-Xmx3072m".
        Assert.Contains("[\n\t\t" + Pz.Agent + ",\"-Xmx3072m\"]", File.ReadAllText(At("game/ProjectZomboid64.json")));
        Assert.Contains("java.exe\" -javaagent:obdalix/obdalix_ar.jar -Xmx", File.ReadAllText(At("game/ProjectZomboid64.bat")));
    }

    [Fact]
    public void PzUninstallSwitchesTheAgentOffAndRemovesOnlyOurFiles() {
        Pz.Game(At("game"), "\"-Xmx3072m\"");
        // Snapshots taken before install, to prove uninstall restores both launch files byte for
        // byte.
        string json = File.ReadAllText(At("game/ProjectZomboid64.json")), bat = File.ReadAllText(At("game/ProjectZomboid64.bat"));
        File.WriteAllBytes(At("table.bin"), Pz.Table(Tuple.Create("UI|UI_Yes", Pz.Crc("Yes"), "نعم")));
        Program.Main(new[] { "pz", "install", At("game"), At("table.bin") });
        // A file the install did not write, in the same ARA folder, must survive uninstall.
        File.WriteAllText(At("game/media/lua/shared/Translate/ARA/Mine.json"), "{\"UI_Yes\": \"Yes\"}");
        Assert.Equal(0, Program.Main(new[] { "pz", "uninstall", At("game") }));
        Assert.Equal(json, File.ReadAllText(At("game/ProjectZomboid64.json")));
        Assert.Equal(bat, File.ReadAllText(At("game/ProjectZomboid64.bat")));
        Assert.False(File.Exists(At("game/media/lua/shared/Translate/ARA/UI.json")));
        Assert.True(File.Exists(At("game/media/lua/shared/Translate/ARA/Mine.json")));
        Assert.True(File.Exists(At("game/media/lua/shared/Translate/EN/UI.json")));
    }

    [Fact]
    public void StoryReplacesALineAndAddsACopy() {
        Story.Write(At("in"), "Hello", "Bye");
        File.WriteAllBytes(At("table.bin"), Pz.Table(Tuple.Create("story|" + Story.Code(1), Pz.Crc("Hello"), "مرحبا"),
                                                      Tuple.Create("copy|" + Story.Code(2) + "|" + Story.Code(3), Pz.Crc("Bye"), "")));
        Assert.Equal(0, Program.Main(new[] { "story", At("in/s.uasset"), At("in/s.uexp"), At("table.bin"), At("out") }));
        var p = Story.Read(At("out"));
        Assert.Equal(new[] { "مرحبا", "Bye", "Bye" }, p.Texts);
        Assert.Equal(Story.Code(3), p.Table[2].Key);
        // The new table entry points at a record whose text index is 2, the third text added for
        // the copy.
        Assert.Equal(2u, p.Records[(int)p.Table[2].Value]);
    }

    [Fact]
    public void WrongArgumentsPrintTheUsage() {
        // Stderr is redirected to capture the usage and put back in finally, so a failed assert
        // does not leave the console swapped for later tests.
        var err = new StringWriter(); var old = Console.Error; Console.SetError(err);
        // "pz install" needs four arguments and gets three.
        try { Assert.Equal(1, Program.Main(new[] { "pz", "install", At("game") })); } finally { Console.SetError(old); }
        Assert.StartsWith("usage:", err.ToString());
    }
}
