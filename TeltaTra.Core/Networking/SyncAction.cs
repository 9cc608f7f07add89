/*
 * Defines the sync actions; Pause is the enum's default zero value.
 */
namespace TeltaTra.Core.Networking;

public enum SyncAction { Pause, StartAt, PlayFrom }
