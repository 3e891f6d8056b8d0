using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using SynthesisCockpit;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;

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

    /// <summary>The module started on a stand-in Revit whose user is "jferrand", with a scratch folder; shut
    /// down afterwards with its static state (session, .opn service, active UI application) cleared.</summary>
    public abstract class SynthesisModuleScope : IDisposable
    {
        protected readonly TempFolder _dir = new TempFolder();
        protected readonly Application _revit = new Application { Username = "jferrand" };
        protected readonly UIApplication _ui;
        protected readonly UIControlledApplication _app;
        protected readonly LordadorModule _module = new LordadorModule();

        protected SynthesisModuleScope()
        {
            CloudSession.Clear();
            SessionContext.ClearAll();
            _ui = new UIApplication(_revit);
            _app = new UIControlledApplication(_ui);
            _module.Initialize(_app);
        }

        public void Dispose()
        {
            _module.Shutdown(_app);
            UIApplication.Current = null;
            OpnService.DetachCurrent();
            OpnService.DisableWriteProtection();
            SessionContext.ClearAll();
            _dir.Dispose();
        }
    }
}
