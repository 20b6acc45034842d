using System.IO;

namespace AdminPanelCompanion
{
    // Backup sets live in the world's data folder under backups/, one folder a set.
    internal static class Wave2Backup
    {
        // Null while the store is not ready.
        internal static string CurrentSetParent()
        {
            string dir = FeatureStore.DataDir;
            return dir == null ? null : Path.Combine(dir, "backups");
        }
    }
}
