namespace CalraVo.Client.Import;

/// <summary>Which of a Hetzner server's addresses an imported host dials.</summary>
public enum HetznerAddressKind
{
    PublicIPv4,
    PublicIPv6,
    Private,
}
