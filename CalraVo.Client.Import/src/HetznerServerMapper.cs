/*
 * Converts one Hetzner server record into a domain Host. Its Id is derived from the server id and
 * the instance sort order, and location, type, status, image, sort order and labels are flattened
 * into tags.
 */
using CalraVo.Client.Domain;

namespace CalraVo.Client.Import;

public static class HetznerServerMapper
{
    public static Host ToHost(
        HetznerServerDto server,
        int instanceSortOrder,
        Guid? endpointId = null)
    {
        // ASCII unit separator: a host/user split the server can't change.
        var natural = string.Concat(server.Id.ToString(), "", instanceSortOrder.ToString());

        // Address prefers the public IPv4, then the server name, then an empty string, so it is
        // never null.
        return new Host
        {
            Id = DeterministicGuid.FromString(natural),
            EndpointId = endpointId,

            // Reserved: always null when imported.
            // Populated by SSH config import or manually; falls back to server.Name or IP at render time.
            Alias = null,
            DisplayName = server.Name,

            Address = server.PublicNet?.IPv4?.Ip ?? server.Name ?? string.Empty,
            Tags = ToTags(server, instanceSortOrder),
            HetznerServerId = server.Id
        };
    }

    private static TagSet ToTags(HetznerServerDto server, int instanceSortOrder)
    {
        var tags = new List<Tag>();

        static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        // Each of the four fixed tags is added only when its source value has non-whitespace text.
        // Labels below are copied verbatim, empty values included.
        if (NonBlank(server.Datacenter?.Location?.City) is { } city) tags.Add(new Tag("site", city));
        if (NonBlank(server.ServerType?.Name) is { } st) tags.Add(new Tag("server_type", st));
        if (NonBlank(server.Status) is { } status) tags.Add(new Tag("status", status));
        if (NonBlank(server.Image?.Name) is { } img) tags.Add(new Tag("os", img));

        tags.Add(new Tag("HetznerSortOrder", instanceSortOrder.ToString()));

        if (server.Labels is not null)
        {
            // Labels follow the fixed tags, in the dictionary's enumeration order.
            foreach (var kv in server.Labels)
                tags.Add(new Tag(kv.Key, kv.Value));
        }

        return new TagSet(tags);
    }
}
