namespace Production.Services.Revit
{
    /// <summary>
    /// Thrown when the Revit bridge is used before it has been initialised.
    /// </summary>
    public sealed class BridgeNotReadyException : Exception
    {
        /// <summary>
        /// Thrown by the bridge's callers when it is used before initialisation.
        /// </summary>
        public BridgeNotReadyException()
            : base("The Production Revit bridge is not initialised.")
        {
        }
    }
}
