/*
 * Immutable row pairing a host label with whether that host is connected.
 */
namespace CalraVo.Client.Shell.ViewModels;

internal sealed record UsedByHostRowViewModel(
    string Label,
    bool IsConnected);
