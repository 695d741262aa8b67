namespace CalraVo.Core.Protocol;

/// <summary>
/// The protocol versions this code speaks, as a server announces them in its meta document.
/// </summary>
public static class ProtocolVersions
{
    public const int Api = 1;
    public const int SyncProtocol = 1;
    public const int CryptoSpec = 1;
}
