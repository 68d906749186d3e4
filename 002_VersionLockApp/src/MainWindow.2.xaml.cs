/*
 * Enums naming the main window's display tones and the kinds of primary action.
 */
using System.Windows;
using System.Windows.Controls;
using VersionLock.Core;
using VersionLock.Core.Snapshots;

namespace VersionLock.App;

public enum Tone
{
    Muted,
    Ok,
    Info,
    Warn,
}

public enum PrimaryKind
{
    Protect,
    NeedsPro,
    Snapshot,
    RollBack,
    Hold,
    Done,
}
