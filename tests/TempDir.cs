using System; using System.IO;

// A fresh folder for each test, removed after it.
public abstract class TempDir : IDisposable {
    protected readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "t-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(dir, true); }
    protected string At(string rel) { return Path.Combine(dir, rel); }
}
