/*
 * Names relay error outcomes as one-byte codes.
 */
using MySwarm.Core;
using MySwarm.Meta;

namespace MySwarm.Net;

public enum RelayError : byte
{
    /// <summary>
    /// Zero is also the value an uninitialized RelayError holds.
    /// </summary>
    None = 0,
    CodeTaken = 1,
    NotFound = 2,
    Full = 3,
    Locked = 4,
    HostLeft = 5,
    Kicked = 6,
    Version = 7,
    ServerBusy = 8,
    BadRequest = 9,
}
