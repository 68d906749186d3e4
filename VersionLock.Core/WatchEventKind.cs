/*
 * Names the three kinds of event a version watch can report.
 */
namespace VersionLock.Core;

public enum WatchEventKind { SnapshotTaken, SnapshotFailed, UpdateApplied }
