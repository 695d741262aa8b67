/*
 * Immutable record reporting the server version, supported API, sync and crypto versions, features
 * and operation and payload limits.
 */
namespace CalraVo.Contracts;

public sealed record MetaResponse(
    string ServerVersion,
    IReadOnlyList<int> ApiVersions,
    int SyncProtocolVersion,
    int CryptoSpecVersion,
    IReadOnlyList<string> Features,
    string MinClientVersion,
    int MaxOperationsPerPush,
    long MaxPayloadBytes,
    long MaxItemPayloadBytes);
