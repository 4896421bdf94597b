/*
 * Names the operation a backup status event reports. PluginMain passes on only Archive and
 * Restore.
 */
namespace LocalFileBackupPlugin
{
    public enum BackupAction
    {
        Archive,
        Restore,
        TransferRemote,
        TransferLocal
    }
}
