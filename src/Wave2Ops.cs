namespace AdminPanelCompanion
{
    // Operations log: which game patches are active.
    internal static class Wave2Ops
    {
        internal static void ReportPatch(string name, bool ok)
        {
            CompanionPlugin.FeatureLog("Patch " + name + (ok ? ": active." : ": NOT active."));
        }
    }
}
