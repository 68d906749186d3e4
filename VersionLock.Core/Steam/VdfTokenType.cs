/*
 * Marks each VDF token as opening a block, closing one, or a string.
 */
namespace VersionLock.Core.Steam;

internal enum VdfTokenType { Open, Close, String }
