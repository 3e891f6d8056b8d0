namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// The cloud project the current Revit document is bound to. Set by CloudProjectLoader on load.
    /// </summary>
    internal static class CloudSession
    {
        public static string CurrentProjectId { get; private set; }
        public static string MyRole { get; private set; }
        public static string MyLotCode { get; private set; }

        /// <summary>
        /// Empty and null both mean the document is not bound to a cloud project.
        /// </summary>
        public static bool IsCloudProject => !string.IsNullOrEmpty(CurrentProjectId);

        /// <summary>
        /// Role-based SYN detection: trimmed, case-insensitive compare to the cloud value <c>"syn"</c>.
        /// </summary>
        public static bool IsSyn => RoleIs("syn");

        public static bool IsBe => RoleIs("be");

        public static bool IsStr => RoleIs("str");

        // Trimmed + case-insensitive compare for tolerance.
        private static bool RoleIs(string role)
        {
            // A null role never matches. " SYN " matches "syn".
            return string.Equals(MyRole?.Trim(), role, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overwrites all three fields together, with no merge, so a null role or lot replaces the
        /// previous value.
        /// </summary>
        public static void Set(string projectId, string role, string lotCode)
        {
            CurrentProjectId = projectId;
            MyRole = role;
            MyLotCode = lotCode;
        }

        public static void Clear()
        {
            CurrentProjectId = null;
            MyRole = null;
            MyLotCode = null;
        }
    }
}
