namespace CalraVo.Contracts;

/// <summary>
/// The change-push message <c>type</c> strings (sync-v1-contract.md §10.7).
/// A client must ignore unknown <c>type</c>s, so the set grows additively:
/// the three today, and M5 (share/member lifecycle) the rest — no protocol
/// bump (protocol-versioning.md §3).
/// </summary>
public static class VaultEventKinds
{
    /// <summary>The post-upgrade handshake marker (sync-v1-contract.md §10.1).</summary>
    public const string Hello = "hello";

    /// <summary>This account's per-vault data changed; the body is a <see cref="VaultChangedEvent"/> (sync-v1-contract.md §10.2).</summary>
    public const string VaultChanged = "vault.changed";

    /// <summary>The collection's own shares/teams set changed — the sole wire cause of which vaults exist from a device's perspective (sync-v1-contract.md §10.3). No body.</summary>
    public const string VaultsChanged = "vaults.changed";
    /// <summary>A liveness probe from either side (sync-v1-contract.md §10.4).</summary>
    public const string Ping = "ping";

    /// <summary>The reply to a ping (sync-v1-contract.md §10.4).</summary>
    public const string Pong = "pong";
}
