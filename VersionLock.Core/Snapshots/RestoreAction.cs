/*
 * Lists the three choices a restore can make for a file.
 */
namespace VersionLock.Core.Snapshots;

public enum RestoreAction { Restore, Quarantine, Keep }
