namespace Lordador.Host
{
    /// <summary>Ship-time flags for the suite's Synthesis and Production
    /// modules.</summary>
    internal static class ShipFlags
    {
        /// <summary>
        /// Compile-time constants: Run starts the Synthesis and Production modules only while
        /// these are true.
        /// </summary>
        public const bool ShowSynthesis = true;
        public const bool ShowProduction = true;
    }
}
