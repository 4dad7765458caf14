namespace Privobex.BuildMaster.Extensibility.Actions
{
    /// <summary>
    /// Defines standard action category names to promote reuse.
    /// </summary>
    internal static class StandardActionCategoryNames
    {
        public const string Files = "Files";
        public const string General = "General";
        /// <summary>
        /// These values are display text with spaces, so renaming a value changes the category
        /// users see.
        /// </summary>
        public const string Issue_Tracking = "Issue Tracking";
        public const string Source_Control = "Source Control";
        public const string Database = "Database";
        public const string Reporting = "Reporting";
    }
}
