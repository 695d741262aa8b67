namespace CalraVo.Contracts;

/// <summary>
/// The change-push message <c>type</c> strings.
/// A client must ignore unknown <c>type</c>s, so the set grows additively,
/// with no protocol bump.
/// </summary>
public static class VaultEventKinds
{
    /// <summary>The post-upgrade handshake marker.</summary>
    public const string Hello = "hello";

    /// <summary>This account's per-vault data changed; the body is a <see cref="VaultChangedEvent"/>.</summary>
    public const string VaultChanged = "vault.changed";

    /// <summary>The collection's own shares/teams set changed — the sole wire cause of which vaults exist from a device's perspective. No body.</summary>
    public const string VaultsChanged = "vaults.changed";
    /// <summary>A liveness probe from either side.</summary>
    public const string Ping = "ping";

    /// <summary>The reply to a ping.</summary>
    public const string Pong = "pong";
}
