using System;

namespace SynthesisCockpit.Services
{
    /// <summary>
    /// Levée par <see cref="OpnService.Save"/> quand la protection d'écriture est active
    /// (tamper détecté, signature invalide non acquittée par le SYN). L'appelant doit
    /// traiter la sauvegarde comme un échec et garder le dirty flag levé, sans crasher.
    /// </summary>
    public sealed class OpnWriteProtectedException : Exception
    {
        /// <summary>
        /// TrySaveTargeted also propagates it, through the same guard.
        /// </summary>
        public OpnWriteProtectedException(string message) : base(message) { }
    }
}
