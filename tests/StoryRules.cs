/*
 * Drives StoryData.Merge directly on packages written by Story.Write, then writes the results into
 * the test folder and parses them again with Story.Read. AssertSizes checks that the header's two
 * size fields still match the new file lengths once texts change length.
 */
using System; using System.IO; using System.Collections.Generic; using Xunit;

public class StoryRules : TempDir {
    static Func<string, uint, string> Match(Dictionary<string, Tuple<uint, string>> rows) {
        // Mirrors Program's match: the text is returned only when the row exists and its CRC
        // equals the given one.
        return (code, crc) => rows.ContainsKey(code) && rows[code].Item1 == crc ? rows[code].Item2 : null;
    }
    // The header's total size sits before the name table, the export's serial size at its end.
    static void AssertSizes(byte[] ua, byte[] ue) {
        // For a package fresh from Story.Write, offset 61 holds 247 + uexp length - 4.
        Assert.Equal(ua.Length + ue.Length - 4, BitConverter.ToInt64(ua, 61));
        Assert.Equal(ue.Length - 4, BitConverter.ToInt64(ua, ua.Length - 16));
    }

    [Fact]
    public void AStaleLineIsCountedAndKeptAndTheSizesFollow() {
        Story.Write(dir, "Hello", "Bye");
        var p = Story.Read(dir);
        var rows = new Dictionary<string, Tuple<uint, string>> {
            { Story.Code(1), Tuple.Create(Pz.Crc("Hello"), "مرحبا بكم") }, { Story.Code(2), Tuple.Create(Pz.Crc("Old"), "وداعا") } };
        byte[] ua, ue; int replaced = 0, stale = 0;
        StoryData.Merge(p.Ua, p.Ue, rows.ContainsKey, Match(rows), out ua, out ue, ref replaced, ref stale);
        Assert.Equal(1, replaced);
        Assert.Equal(1, stale);
        AssertSizes(ua, ue);
        File.WriteAllBytes(At("s.uasset"), ua); File.WriteAllBytes(At("s.uexp"), ue);
        Assert.Equal(new[] { "مرحبا بكم", "Bye" }, Story.Read(dir).Texts);
    }

    [Fact]
    public void ACopyIsSkippedWhenItsPrimaryChangedOrItsCodeExists() {
        Story.Write(dir, "Hello", "Bye");
        var p = Story.Read(dir);
        // The first copy targets Code(2), which already exists. The second needs Code(2) to read
        // "Old", but it reads "Bye". Only the third, Code(9) copying "Hello", qualifies.
        var adds = new List<Tuple<string, string, uint>> {
            Tuple.Create(Story.Code(1), Story.Code(2), Pz.Crc("Hello")),
            Tuple.Create(Story.Code(2), Story.Code(8), Pz.Crc("Old")),
            Tuple.Create(Story.Code(1), Story.Code(9), Pz.Crc("Hello")) };
        var added = new HashSet<string>();
        byte[] ua, ue; int replaced = 0, stale = 0;
        // With no known codes and no matches, nothing is replaced, and only the copies can change
        // the package.
        StoryData.Merge(p.Ua, p.Ue, c => false, (c, crc) => null, adds, added, out ua, out ue, ref replaced, ref stale);
        Assert.Equal(new[] { Story.Code(9) }, added);
        AssertSizes(ua, ue);
        File.WriteAllBytes(At("s.uasset"), ua); File.WriteAllBytes(At("s.uexp"), ue);
        var q = Story.Read(dir);
        Assert.Equal(new[] { "Hello", "Bye", "Hello" }, q.Texts);
        // The table grows from two entries to three, by the one added copy.
        Assert.Equal(3, q.Table.Count);
    }
}
