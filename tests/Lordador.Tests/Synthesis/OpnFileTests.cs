/*
 * Tests OpnService's load, save and lock handling and OpnPersistenceService's backup restore on
 * .opn files in a scratch folder. Files come from WriteSignedOpn, whose signature covers the JSON
 * text written without it, so any later text edit breaks the match. Loading sets static state
 * (current path, write protection, a lock file) that Dispose releases before deleting the folder,
 * so the next test loads through a reset service.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Persistence;

namespace Lordador.Tests.Synthesis
{
    /// <summary>
    /// The .opn file service. Writing a whole model needs WPF here (ReservationEntry has
    /// WPF-typed members that Json.NET reflects), so files are written as signed JSON and every
    /// write path is taken up to its guard.
    /// </summary>
    [Collection("Synthesis")]
    public class OpnFileTests : IDisposable
    {
        private readonly TempFolder _dir = new TempFolder();

        public void Dispose()
        {
            OpnService.ReleaseLock();
            OpnService.DetachCurrent();
            OpnService.DisableWriteProtection();
            _dir.Dispose();
        }

        /// <summary>An .opn as the service writes it: the signature is the hash of the rest.</summary>
        internal static string WriteSignedOpn(string path, string lotLabel = "R-001")
        {
            var jo = new JObject
            {
                ["opn_version"] = "2.0.0",
                ["project"] = new JObject { ["name"] = "Tour A", ["code"] = "TA" },
                ["lots"] = new JArray(new JObject { ["code"] = "CVC", ["label"] = lotLabel }),
            };
            // The signature is computed from the JSON text before the signature key exists, then
            // added to it.
            jo["signature"] = OpnSignature.Compute(jo.ToString());
            File.WriteAllText(path, jo.ToString());
            return path;
        }

        [Fact]
        public void Signed_file_loads_with_its_content_a_journal_entry_and_a_lock()
        {
            var path = WriteSignedOpn(_dir.File("tour.opn"));

            var model = OpnService.Load(path);

            Assert.Equal("R-001", model.Lots.Single().Label);
            Assert.Contains(model.Journal, j => j.Action == "OPN_OPENED");
            Assert.Equal(path, OpnService.CurrentPath);
            Assert.False(OpnService.IsWriteProtected);
            Assert.True(File.Exists(path + ".lock"));
            Assert.Equal(Environment.MachineName, OpnService.GetLockInfo(path).MachineName);
        }

        [Fact]
        public void Tampered_file_loads_write_protected_and_refuses_saves()
        {
            var path = WriteSignedOpn(_dir.File("tour.opn"));
            // Swapping the lot label leaves the stored signature as it was, so it no longer
            // matches the content.
            File.WriteAllText(path, File.ReadAllText(path).Replace("R-001", "R-999"));

            var model = OpnService.Load(path);

            Assert.True(OpnService.IsWriteProtected);
            Assert.Throws<OpnWriteProtectedException>(() => OpnService.Save(path, model));
        }

        [Fact]
        public void Save_refuses_a_file_changed_on_disk_since_it_was_loaded()
        {
            var path = WriteSignedOpn(_dir.File("tour.opn"));
            var model = OpnService.Load(path);
            // A trailing space keeps the JSON readable but changes the file on disk after the
            // load.
            File.AppendAllText(path, " ");

            Assert.Throws<OpnConflictException>(() => OpnService.Save(path, model));
        }

        [Fact]
        public void A_live_lock_from_another_machine_is_held_even_when_its_pid_is_not_running_here()
        {
            var path = WriteSignedOpn(_dir.File("tour.opn"));
            // Five pipe-separated fields: user id, display name, a current UTC time, a random
            // other machine name and the largest int as process id; the lock counts as held
            // although that process cannot be checked on this machine.
            File.WriteAllText(path + ".lock", $"u2|Marc|{DateTime.UtcNow:o}|OTHER-PC-{Guid.NewGuid():N}|{int.MaxValue}");

            Assert.True(OpnService.IsLocked(path));
        }

        [Fact]
        public void New_model_carries_project_indice_and_creation_entry()
        {
            var model = OpnService.CreateNew(new ProjectBlock { Name = "Tour A", Code = "TA", CurrentIndice = "B" }, licenseKey: null);

            Assert.Equal(new[] { "B" }, model.Indices);
            Assert.Contains(model.Journal, j => j.Action == "OPN_CREATED");
        }

        [Fact]
        public void Central_copy_with_a_bad_signature_is_restored_from_the_latest_backup()
        {
            var path = WriteSignedOpn(_dir.File("tour.opn"));
            var persistence = new OpnPersistenceService();
            // The backup is taken while the file is still correctly signed; only then is the
            // central copy altered.
            persistence.CreateBackup(path);
            File.WriteAllText(path, File.ReadAllText(path).Replace("R-001", "R-666"));

            var model = persistence.LoadFromCentral(path);

            Assert.Equal("R-001", model.Lots.Single().Label);
            // Exactly one .bak file matches after the restore.
            Assert.Single(Directory.GetFiles(_dir.Path, "tour.opn.*.bak"));
        }
    }
}
