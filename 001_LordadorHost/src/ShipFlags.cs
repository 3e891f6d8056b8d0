namespace Lordador.Host
{
    /// <summary>Ship-time flags for the suite's Synthesis and Production
    /// modules.</summary>
    internal static class ShipFlags
    {
        /// <summary>
        /// Compile-time constants: with both false, Run never starts the Synthesis or Production
        /// modules.
        /// </summary>
        public const bool ShowSynthesis = false;
        public const bool ShowProduction = false;
    }
}
