/*
 * Checks how install and uninstall behave when the index, backup or map are not as install left
 * them. Each test builds the standard game with PoeGame and usually runs install once, then
 * tampers with the game, backup or payload before the next Program.Main call. Run always passes
 * the same game, payload and backup folders, so each run sees exactly what the previous one left.
 */
using System; using System.IO; using System.Collections.Generic; using Xunit;

public class PoeRules : TempDir {
    int Run(string job) { return Program.Main(new[] { "poe", job, At("game"), At("payload"), At("backup") }); }

    [Fact]
    public void BuildRefusesAModdedIndexAndTheBackupStaysTheOriginal() {
        byte[] orig = PoeGame.Standard(At("game"), At("payload"));
        Run("install");
        var err = new StringWriter(); var old = Console.Error; Console.SetError(err);
        // The second install meets the index written by the first, which Build rejects with the
        // exact message checked below.
        try { Assert.Equal(1, Run("install")); } finally { Console.SetError(old); }
        Assert.Equal("index: not the original", err.ToString().Trim());
        // The refused run leaves the first run's backup, the real original, unchanged.
        Assert.Equal(orig, File.ReadAllBytes(At("backup/Bundles2/_.index.bin")));
    }

    [Fact]
    public void UninstallKeepsTheBundlesWhenTheIndexIsOursButNoBackupExists() {
        PoeGame.Standard(At("game"), At("payload"));
        Run("install");
        byte[] ours = File.ReadAllBytes(At("game/Bundles2/_.index.bin"));
        // Without a backup, uninstall still exits 0 but keeps our index and the Arabic bundle.
        File.Delete(At("backup/Bundles2/_.index.bin"));
        Assert.Equal(0, Run("uninstall"));
        Assert.Equal(ours, File.ReadAllBytes(At("game/Bundles2/_.index.bin")));
        Assert.True(File.Exists(At("game/Bundles2/Obdalix/arabic.0.bundle.bin")));
    }

    [Fact]
    public void UninstallKeepsAnIndexThatIsNotOursAndDropsTheRest() {
        PoeGame.Standard(At("game"), At("payload"));
        Run("install");
        // Stands in for a game update: Make replaces the index and the data bundle with one
        // holding a single file. Uninstall must keep that index, yet still remove the bundle
        // folder and the backup.
        byte[] patched = PoeGame.Make(At("game"), new Dictionary<string, byte[]> { { "a.txt", new byte[] { 1 } } });
        Assert.Equal(0, Run("uninstall"));
        Assert.Equal(patched, File.ReadAllBytes(At("game/Bundles2/_.index.bin")));
        Assert.False(Directory.Exists(At("game/Bundles2/Obdalix")));
        Assert.False(File.Exists(At("backup/Bundles2/_.index.bin")));
    }

    [Fact]
    public void UninstallRemovesNothingWhenTheIndexCannotBeRead() {
        PoeGame.Standard(At("game"), At("payload"));
        Run("install");
        // An index of forty zero bytes cannot be read, so uninstall fails and neither the backup
        // nor the bundle is removed.
        File.WriteAllBytes(At("game/Bundles2/_.index.bin"), new byte[40]);
        Assert.Equal(1, Run("uninstall"));
        Assert.True(File.Exists(At("backup/Bundles2/_.index.bin")));
        Assert.True(File.Exists(At("game/Bundles2/Obdalix/arabic.0.bundle.bin")));
    }

    [Fact]
    public void CsdThaiBlocksAreFilledOrDroppedAndOtherLanguagesKept() {
        PoeGame.Standard(At("game"), At("payload"));
        // Replaces the standard game's index with an empty Thai table and a CSD with LF line ends;
        // the payload from Standard stays in place.
        PoeGame.Make(At("game"), new Dictionary<string, byte[]> {
            { "data/balance/thai/skills.datc64", PoeGame.Dat() },
            { "a.csd", PoeGame.Bom("description\n\t1 a\n\t1\n\t\t\"Adds fire\"\n\tlang \"French\"\n\t1\n\t\t\"Feu\"\n\tlang \"Thai\"\n\t1\n\t\t\"old\"\n" +
                                   "description\n\t1 b\n\t1\n\t\t\"Other\"\n\tlang \"Thai\"\n\t1\n\t\t\"old\"\n") } });
        Assert.Equal(0, Run("install"));
        // Block a's Thai text is replaced by the mapped line and its French block is kept. Block
        // b's text "Other" has no map entry, so its Thai block is dropped. LF line ends survive,
        // and Substring(1) skips the BOM character.
        Assert.Equal("description\n\t1 a\n\t1\n\t\t\"Adds fire\"\n\tlang \"French\"\n\t1\n\t\t\"Feu\"\n\tlang \"Thai\"\n\t1\n\t\t\"يضيف نارا\"\n" +
                     "description\n\t1 b\n\t1\n\t\t\"Other\"\n", PoeGame.Read(At("game"), "a.csd").Substring(1));
    }

    [Fact]
    public void BuildRefusesAGameWhoseTextsTheMapDoesNotHave() {
        PoeGame.Standard(At("game"), At("payload"));
        // With a map holding none of the game's texts, install fails before the backup is written.
        File.WriteAllBytes(At("payload/map.bin"), PoeGame.Map(new Dictionary<string, string> { { "Ice", "جليد" } }));
        Assert.Equal(1, Run("install"));
        Assert.False(File.Exists(At("backup/Bundles2/_.index.bin")));
    }
}
