/*
 * Defines a device's sync role; Off is the enum's default zero value.
 */
namespace TeltaTra.Core.Networking;

public enum SyncRole { Off, Leader, Follower }
