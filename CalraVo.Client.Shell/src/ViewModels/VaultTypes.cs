using CalraVo.Client.Api;
using CalraVo.Client.Domain;
using CalraVo.Client.Sync;
using CalraVo.Contracts;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>A row of the host sidebar: a host, or a group's heading.</summary>
internal interface ISidebarRow
{
}

/// <summary>One group a host or group can be filed under; a null id is "no group".</summary>
internal sealed record GroupChoice(Guid? EntityId, Guid VaultId, string Label);

/// <summary>A group's heading in the sidebar and on the Hosts board, with the hosts filed under it.</summary>
internal sealed record SidebarGroupHeader(Guid? GroupId, Guid VaultId, string Name, string Path, int HostCount, int SubgroupCount, bool IsCollapsed,
    HostGroupRowViewModel? Model)
    : ISidebarRow
{
    /// <summary>The path of the group it is nested under, empty at the top level.</summary>
    internal string ParentPath => Path.EndsWith(" / " + Name, StringComparison.Ordinal) ? Path[..^(Name.Length + 3)] : string.Empty;

    internal bool HasParentPath => ParentPath.Length > 0;

    internal bool HasHosts => HostCount > 0;

    internal string HostCountText => HostCount == 1 ? "1 host" : $"{HostCount} hosts";

    internal string SubgroupCountText => SubgroupCount == 1 ? "1 subgroup" : $"{SubgroupCount} subgroups";
}

/// <summary>A group chip of the host filter.</summary>
internal sealed record GroupFilterChoice(Guid EntityId, string Label, bool IsChecked);

/// <summary>A tag chip of the host filter, and a tag in the host editor.</summary>
internal sealed record TagFilterChoice(Guid EntityId, string Label, bool IsChecked);

/// <summary>A host group as the group list and the group editor show it.</summary>
internal sealed partial class HostGroupRowViewModel(VaultItem<HostGroupSecret> group, Guid vaultId, string vaultName, string path, int hostCount)
    : ISidebarRow
{
    internal Guid EntityId => group.EntityId;

    internal Guid VaultId => vaultId;

    internal string VaultName => vaultName;

    internal HostGroupSecret Group => group.Secret;

    internal string Label => group.Secret.Label;

    internal string Initials => (Label.Length >= 2 ? Label[..2] : Label).ToUpperInvariant();

    /// <summary>The group's labels from the top of its chain down, "Parent / Child".</summary>
    internal string Path => path;

    internal int HostCount => hostCount;

    internal bool HasHosts => hostCount > 0;

    internal bool IsReadOnly => group.IsReadOnly;

    internal string Badge => ItemBadge.For(group.IsBlocked, group.IsReadOnly, group.HasUnsyncedChanges);
}

/// <summary>A tag as the keychain and Settings › Tags show it.</summary>
internal sealed partial class TagRowViewModel(VaultItem<TagSecret> tag, Guid vaultId, int usage)
{
    internal Guid EntityId => tag.EntityId;

    internal Guid VaultId => vaultId;

    internal string Label => tag.Secret.Label;

    internal int Usage => usage;

    internal string UsageText => usage == 1 ? "1 host" : $"{usage} hosts";

    internal bool IsReadOnly => tag.IsReadOnly;
}

/// <summary>An address typed into the host filter, <c>user@host:port</c>.</summary>
internal sealed record ManualEndpoint(string Host, int Port, string Username)
{
    /// <summary>
    /// Reads <c>user@host</c> or <c>user@host:port</c>; text without an <c>@</c> is a search, not an address, and gives
    /// neither an endpoint nor a refusal.
    /// </summary>
    internal static bool TryParse(string? text, out ManualEndpoint? endpoint, out string? refusal)
    {
        endpoint = null;
        refusal = null;
        var trimmed = text?.Trim() ?? string.Empty;
        var at = trimmed.IndexOf('@', StringComparison.Ordinal);
        if (at < 0 || trimmed.Any(char.IsWhiteSpace))
            return false;

        var user = trimmed[..at];
        var rest = trimmed[(at + 1)..];
        var port = HostSecret.DefaultPort;
        var colon = rest.LastIndexOf(':');
        if (colon >= 0)
        {
            if (!int.TryParse(rest[(colon + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port)
                || port is < 1 or > 65535)
            {
                refusal = "The port must be a number between 1 and 65535.";
                return false;
            }

            rest = rest[..colon];
        }

        if (user.Length == 0 || rest.Length == 0)
        {
            refusal = "Type it as user@host or user@host:port.";
            return false;
        }

        endpoint = new ManualEndpoint(rest, port, user);
        return true;
    }

    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Username}@{Host}:{Port}");
}

/// <summary>The key or credential a moving host uses, which may be brought along.</summary>
internal sealed record MovableBinding(ResolvedBindingKind Kind, Guid EntityId, Guid VaultId, string Label)
{
    internal string Noun => Kind == ResolvedBindingKind.SshKey ? "key" : "credential";
}

/// <summary>How many hosts and groups were pointed at a moved key or credential, and how many could not be.</summary>
internal sealed record ReAimed(int Hosts, int Groups, int Skipped);

/// <summary>What an import has written so far.</summary>
internal sealed class ImportTally
{
    internal int Hosts { get; set; }

    internal int Keys { get; set; }

    internal int Refused { get; set; }
}

/// <summary>The automatic sync's pending waits, kept across turns of its loop.</summary>
internal sealed class AutoSyncWaits
{
    internal IVaultEventStream? Watching { get; set; }

    internal Task<bool>? Tick { get; set; }

    internal Task<VaultEvent>? Notice { get; set; }
}

/// <summary>A host group together with the vault it is kept in.</summary>
internal sealed record VaultGroupItem(Guid VaultId, string VaultName, VaultItem<HostGroupSecret> Item);

/// <summary>Where one connection goes, and the Spelunk route it is reached through, if any.</summary>
internal sealed record ConnectionTarget(string Label, string Host, int Port, string Username, Guid? HostId, bool RelayEnabled, PortForwardList Forwards,
    SpelunkRoute? Spelunk = null)
{
    internal string Address => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Username}@{Host}:{Port}");
}

/// <summary>How one connection signs in: a typed password, or the key or credential a host is bound to.</summary>
internal sealed record HostAuthentication(ResolvedBindingKind Kind, Guid? EntityId, string? Password);

/// <summary>The keychain's segmented switch.</summary>
internal enum VaultSection
{
    All,
    Keys,
    Credentials,
    Tags,
    ObjectStores,
}

internal enum VaultItemKind
{
    Key,
    Credential,
    Tag,
    ObjectStore,
}

/// <summary>How a host or group signs in, as the editor's picker offers it.</summary>
internal enum AuthenticationKind
{
    Typed,
    Inherited,
    SshKey,
    Credential,
}

/// <summary>What a confirmed deletion removes.</summary>
internal enum DeletionTarget
{
    Host,
    ChosenHosts,
    Group,
    Key,
    Credential,
    Tag,
    ObjectStore,
}

internal enum VaultActionKind
{
    RemoveMember,
    ChangeRole,
    TransferOwnership,
    ShareKey,
    RevokeKey,
}

internal enum QuickAccessTab
{
    Keys,
    Snippets,
    History,
    Appearance,
}

internal enum LogSection
{
    Connections,
    Activity,
}

internal enum PortForwardState
{
    Stopped,
    Starting,
    Listening,
    Failed,
}

internal enum RemoteMoveKind
{
    Rename,
    Move,
}

internal sealed partial record VaultRowViewModel
{
    /// <summary>A team's vault, shared with its members.</summary>
    internal bool IsShared => !IsPersonal && TeamId is not null;
}
