using System;
using System.IO;

namespace Lordador.Tests.Synthesis
{
    /// <summary>The module keeps its state in statics (session, cloud session, .opn service): its tests run one at a time.</summary>
    [CollectionDefinition("Synthesis", DisableParallelization = true)]
    public class SynthesisCollection { }

    /// <summary>A folder under the temp directory, deleted afterwards.</summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syn-" + Guid.NewGuid().ToString("N"));
        public TempFolder() => Directory.CreateDirectory(Path);
        public string File(string name) => System.IO.Path.Combine(Path, name);
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }
}
