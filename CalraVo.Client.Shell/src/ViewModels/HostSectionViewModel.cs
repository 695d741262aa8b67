namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// One section of the Hosts board: the hosts filed under no group (first, under a plain heading), or those filed under one
/// group, with the group's bar.
/// </summary>
internal sealed record HostSectionViewModel(string Title, bool ShowsHeader, SidebarGroupHeader? Group, IReadOnlyList<HostRowViewModel> Hosts)
{
    internal bool ShowsGroupBar => Group is not null;
}
