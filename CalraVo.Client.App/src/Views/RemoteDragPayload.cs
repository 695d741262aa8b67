using System.Collections.Generic;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// In-app payload from a remote-grid drag gesture. Keeps the full ordered row list for
/// multi-select drags.
/// </summary>
internal sealed record RemoteDragPayload(IReadOnlyList<RemoteEntryRowViewModel> Rows);
