/*
 * One ICE server entry: its URLs, with a username and credential.
 */
using MessagePack;

namespace TaltaVel.Core.Signaling;

[MessagePackObject]
public sealed record IceServerDto(
    [property: Key(0)] string[] Urls,
    [property: Key(1)] string Username,
    [property: Key(2)] string Credential);
