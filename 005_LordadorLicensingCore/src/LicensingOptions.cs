using System;
using System.Collections.Generic;

namespace Lordador.Licensing.Core
{
    public sealed class LicensingOptions
    {
        public string ProductSlug { get; set; } = string.Empty;
        public IReadOnlyList<string> FreeModuleSlugs { get; set; } = new List<string>();
        public IReadOnlyList<string> SoloModuleSlugs { get; set; } = new List<string>();
        public IReadOnlyList<string> AllModuleSlugs { get; set; } = new List<string>();
        public string PortalUrl { get; set; } = string.Empty;
        /// <summary>
        /// When empty, VerifySignature skips the machine binding check.
        /// </summary>
        public string DeviceMachineId { get; set; } = string.Empty;
        public Func<string, string> DemoUrlFor { get; set; }   // moduleSlug → demo video URL for the "Démo" button
        // Identifies which user the current entitlement belongs to. Tests inject a deterministic lambda.
        public Func<string> CurrentUserId { get; set; }
        // true = an identity session was persisted before this boot, false = no session was persisted.
        // When false, RefreshAllAsync clears a cached org entitlement. Tests inject a deterministic lambda.
        public Func<bool?> HasPersistedSession { get; set; }
        /// <summary>
        /// Null means the entitlement is honoured as resolved.
        /// </summary>
        public Edition? DevEditionOverride { get; set; }        // dev build: force an edition (Solo/Team/Free) to test the UI; null = honour the entitlement
    }
}
