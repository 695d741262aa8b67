using System.Globalization;
using CalraVo.Client.Domain;
namespace CalraVo.Client.Import;

/// <summary>One address of a Hetzner server, with the reason it was chosen when there was a choice.</summary>
public sealed record HetznerAddress(string Value, string? Warning);

/// <summary>One Hetzner Cloud server, reduced to what CalraVo will record.</summary>
public sealed record HetznerServer(
    long Id,
    string Name,
    string Status,
    string? PublicIPv4,
    string? PublicIPv6Network,
    IReadOnlyList<string> PrivateAddresses,
    string? ServerType,
    string? Location,
    string? Image,
    IReadOnlyList<string> Labels)
{
    /// <summary>Whether the API reported a public IPv4 address.</summary>
    public bool HasPublicIPv4 => PublicIPv4 is { Length: > 0 };

    /// <summary>
    /// The <c>::1</c> address in the advertised network, taken as the address assigned to the one interface of a
    /// <c>/64</c> network. Nothing the API returns names an address for an IPv6 server; this is the inference.
    /// </summary>
    public string? FirstIPv6Address
    {
        get
        {
            // A null or empty network yields no address, and so does any text that is not IPv6.
            if (PublicIPv6Network is not { Length: > 0 } network) return null;
            var slash = network.IndexOf('/');
            // With no slash the whole string is parsed as the address.
            var prefix = slash < 0 ? network : network[..slash];
            // Rejecting other families keeps an IPv4 string in this field from being rewritten as
            // if it were IPv6.
            if (!System.Net.IPAddress.TryParse(prefix, out var address)
                || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return null;

            var bytes = address.GetAddressBytes();
            // Only the final byte is set and the other bytes stay as reported, so
            // "2001:db8:1:2::/64" gives "2001:db8:1:2::1".
            bytes[^1] = 1;
            return new System.Net.IPAddress(bytes).ToString();
        }
    }

    /// <summary>Resolves the address for <paramref name="kind"/> and says what was done about it.</summary>
    /// <remarks>
    /// A public kind falls back to the other public family when its own is missing. A private address is the
    /// first the API listed.
    /// </remarks>
    public HetznerAddress? Resolve(HetznerAddressKind kind)
    {
        // Computed once here because both public cases use it, either as the answer or as the
        // fallback.
        var derived = FirstIPv6Address;
        switch (kind)
        {
            case HetznerAddressKind.PublicIPv4:
                // HasPublicIPv4 has already ruled out null and empty, so the value can be used as
                // is.
                if (HasPublicIPv4) return new HetznerAddress(PublicIPv4!, null);
                if (derived is not null)
                    return new HetznerAddress(derived,
                        "No public IPv4. This is the first address of " + PublicIPv6Network
                        + ", which is where Hetzner's own images put the server — the API reports the network, not an address.");
                return null;

            case HetznerAddressKind.PublicIPv6:
                if (derived is not null)
                    return new HetznerAddress(derived,
                        "The API reports " + PublicIPv6Network + " rather than an address. This is the first address in it, which is where Hetzner's own images put the server.");
                if (HasPublicIPv4)
                    return new HetznerAddress(PublicIPv4!, "No public IPv6 on this server, so this is its IPv4 address.");
                return null;

            case HetznerAddressKind.Private:
                // A warning is attached only when there was a choice to make. One address carries
                // none.
                if (PrivateAddresses.Count > 1)
                    return new HetznerAddress(PrivateAddresses[0],
                        $"On {PrivateAddresses.Count} private networks. This is the first the API listed.");
                if (PrivateAddresses.Count == 1)
                    return new HetznerAddress(PrivateAddresses[0], null);
                return null;
        }

        // Kinds not handled above resolve to no address.
        return null;
    }

    /// <summary>Builds the secret for the resolved address, with the origin recorded in its notes.</summary>
    public HostSecret ToSecret(HetznerAddress address, string username, int port)
    {
        ArgumentNullException.ThrowIfNull(address);
        // A blank username is stored as null and any other is trimmed, so the record never holds
        // whitespace for it.
        return new HostSecret
        {
            Label = Name,
            Hostname = address.Value,
            Port = port,
            Username = string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
            Notes = Describe(address),
        };
    }

    private string Describe(HetznerAddress address)
    {
        // Invariant culture keeps the id's formatting the same whatever the current culture.
        var parts = new List<string> { string.Create(CultureInfo.InvariantCulture, $"server {Id}") };
        if (ServerType is { Length: > 0 } type) parts.Add(type);
        if (Location is { Length: > 0 } location) parts.Add(location);
        if (Image is { Length: > 0 } image) parts.Add("image " + image);
        if (Labels.Count > 0) parts.Add("labels " + string.Join(", ", Labels));

        // With parts "server 42", "cx22" and "fsn1" this reads "Imported from Hetzner Cloud:
        // server 42, cx22, fsn1." and any warning follows after a space.
        var sentence = "Imported from Hetzner Cloud: " + string.Join(", ", parts) + ".";
        return address.Warning is { Length: > 0 } warning
            ? sentence + " " + warning
            : sentence;
    }
}

/// <summary>The servers on an account, and anything the API said that the list cannot carry.</summary>
public sealed record HetznerImport(IReadOnlyList<HetznerServer> Servers, IReadOnlyList<string> Warnings);
