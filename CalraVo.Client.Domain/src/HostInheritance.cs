using System;
using System.Collections.Generic;

namespace CalraVo.Client.Domain;

/// <summary>A setting whether the host itself set it or inherited it from a group</summary>
/// <param name="FromGroupId">The group it came from; <c>null</c> when the host set it itself</param>
public readonly record struct Inherited<T>(T Value, Guid? FromGroupId)
{
    /// <summary>Whether a group supplied this rather than the host setting it itself</summary>
    public bool IsInherited => FromGroupId is not null;
}

/// <summary>What a host's settings effectively are once its groups have been walked: the host's own first, then each
/// group up its chain until one fills in what is left</summary>
public sealed record ResolvedHost(
    Inherited<int>     Port,
    Inherited<string?> Username,
    ResolvedBinding    Binding
);

/// <summary>Resolves a host's effective settings by walking its chain of groups</summary>
public static class HostInheritance
{
    /// <returns>What <paramref name="host"/> effectively is: the host's own settings first, then each group up its
    /// chain until one fills in what is left - the host's own credential, else the first group's, then the next's</returns>
    public static ResolvedHost Resolve(HostSecret host, IReadOnlyDictionary<Guid, HostGroupSecret> groups)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(groups);

        // The host's own values win. Null here means unset, and only unset settings get filled
        // from groups.
        Inherited<int>?     port     = host.Port is { } own ? new(own, FromGroupId: null) : null;
        Inherited<string?>? username = host.Username is not null ? new(host.Username, FromGroupId: null) : null;
        // A host that asks for a password gets a non-null binding, so no group's key or credential
        // replaces it.
        ResolvedBinding?    binding  = BindingOf(host);

        // Each setting takes the nearest group that sets it, so port, user and binding may come
        // from different groups.
        foreach ((Guid groupId, HostGroupSecret group) in Chain(host.GroupId, groups))
        {
            if (port is null && group.DefaultPort is { } inheritedPort)
            {
                port = new(inheritedPort, groupId);
            }

            if (username is null && group.DefaultUsername is not null)
            {
                username = new(group.DefaultUsername, groupId);
            }

            // A binding comes whole from one group and is never mixed across groups.
            if (binding is null)
            {
                binding = BindingOf(group, groupId);
            }

            // Chain is lazy, so breaking here skips the lookups of the remaining ancestors.
            if (port is not null && username is not null && binding is not null)
            {
                break;
            }
        }

        // The fallbacks carry no group ID, so IsInherited is false and port 22 reads as if the
        // host set it.
        return new(port ?? new Inherited<int>(HostSecret.DefaultPort, FromGroupId: null), username ?? new Inherited<string?>(null, FromGroupId: null), binding ?? ResolvedBinding.TypedByTheHost);
    }

    /// <returns>The chain of groups extending <paramref name="groupId"/>, nearest first; stops at an ancestor that no
    /// longer exists or at a cycle instead of walking forever</returns>
    public static IEnumerable<(Guid GroupId, HostGroupSecret Group)> Chain(Guid? groupId, IReadOnlyDictionary<Guid, HostGroupSecret> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);

        var visited = new HashSet<Guid>();

        for (var current = groupId; current is not null;)
        {
            var id = current.Value;

            // This check runs before the lookup, so a loop A→B→A yields A and B once each and then
            // stops.
            if (!visited.Add(id))
            {
                yield break;
            }

            // A missing group ends the chain, and the groups above it are never reached.
            if (!groups.TryGetValue(id, out HostGroupSecret? group))
            {
                yield break;
            }

            yield return (id, group);
            current = group.ParentId;
        }
    }

    /// <returns><c>null</c> when the host leaves the binding to its group</returns>
    private static ResolvedBinding? BindingOf(HostSecret host)
    {
        // A key wins over a credential when both are set.
        if (host?.SshKeyId is { } keyId)
        {
            return new(ResolvedBindingKind.SshKey, keyId, FromGroupId: null);
        }

        if (host?.CredentialId is { } credentialId)
        {
            return new(ResolvedBindingKind.Credential, credentialId, FromGroupId: null);
        }

        return host?.AsksForPassword == true ? ResolvedBinding.TypedByTheHost : null;
    }

    /// <returns><c>null</c> when the group leaves the binding to its own parent</returns>
    private static ResolvedBinding? BindingOf(HostGroupSecret group, Guid groupId)
    {
        if (group?.DefaultSshKeyId is { } keyId)
        {
            return new(ResolvedBindingKind.SshKey, keyId, groupId);
        }

        return group?.DefaultCredentialId is { } credentialId ? new ResolvedBinding(ResolvedBindingKind.Credential, credentialId, groupId) : null;
    }
}
