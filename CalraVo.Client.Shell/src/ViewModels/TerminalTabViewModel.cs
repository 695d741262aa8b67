using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Ssh;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// One terminal tab: a connection attempt while it runs, then the session it opened, until that
/// ends. The attempt id is how progress and failure find the tab; the session id is how the
/// workspace's end-of-session notice finds it.
/// </summary>
internal sealed partial class TerminalTabViewModel : ObservableObject
{
    internal TerminalTabViewModel(Guid attemptId, string title, string subtitle, Guid? hostId)
    {
        AttemptId = attemptId;
        Title = title;
        Subtitle = subtitle;
        HostId = hostId;
    }

    internal Guid AttemptId { get; private set; }

    internal Guid? HostId { get; }

    internal string Title { get; }

    /// <summary>The address the tab dials.</summary>
    internal string Subtitle { get; }

    internal string TabLabel => Title;

    internal string TabTooltip => Title + "\n" + Subtitle;

    /// <summary>The workspace's session id once the shell is open.</summary>
    internal uint? SessionId { get; private set; }

    /// <summary>The negotiated cipher and host-key algorithm, for the status bar.</summary>
    internal string? Protocol { get; private set; }

    internal ObservableCollection<ConnectionStepViewModel> Steps { get; } = [.. ConnectionStepViewModel.ForConnection()];

    internal int StepCount => Steps.Count;

    internal int CompletedSteps => Steps.Count(step => step.IsDone);

    /// <summary>The host's port forwards, started over this tab's session.</summary>
    internal ObservableCollection<PortForwardViewModel> Forwards { get; } = [];

    [ObservableProperty]
    private bool isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected), nameof(IsConnecting), nameof(IsDropped), nameof(IsFailed), nameof(IsClosed))]
    private TabState state = TabState.Connecting;

    [ObservableProperty]
    private string? failureMessage;

    /// <summary>The session's grid as the page last sized it, columns × rows.</summary>
    [ObservableProperty]
    private string? sizeText;

    internal bool IsConnecting => State == TabState.Connecting;

    internal bool IsConnected => State == TabState.Connected;

    /// <summary>The session ended from the far side or the network, not from here.</summary>
    internal bool IsDropped => State == TabState.Dropped;

    internal bool IsFailed => State == TabState.Failed;

    internal bool IsClosed => State == TabState.Closed;

    /// <summary>A new attempt for the same tab, after a failure or a drop: the steps start over.</summary>
    internal void Restart(Guid attemptId)
    {
        AttemptId = attemptId;
        SessionId = null;
        foreach (var step in Steps)
        {
            step.IsDone = step.IsRunning = step.IsStopped = false;
        }

        FailureMessage = null;
        State = TabState.Connecting;
        OnPropertyChanged(nameof(CompletedSteps));
    }

    /// <summary>The attempt reached <paramref name="phase"/>: every step before it is done.</summary>
    internal void Advance(SshConnectionPhase phase)
    {
        foreach (var step in Steps)
        {
            step.IsDone = step.Phase < phase;
            step.IsRunning = step.Phase == phase;
        }

        OnPropertyChanged(nameof(CompletedSteps));
    }

    internal void Fail(string reason)
    {
        foreach (var step in Steps.Where(step => step.IsRunning))
        {
            step.IsRunning = false;
            step.IsStopped = true;
        }

        FailureMessage = reason;
        State = TabState.Failed;
    }

    internal void Open(uint sessionId, SessionFacts? facts)
    {
        SessionId = sessionId;
        Protocol = facts is null ? null : $"SSH-2 · {facts.Cipher} · {facts.HostKeyAlgorithm}";
        foreach (var step in Steps)
        {
            step.IsDone = true;
            step.IsRunning = false;
        }

        OnPropertyChanged(nameof(CompletedSteps));
        State = TabState.Connected;
    }

    /// <summary>The workspace said the session is over; its forwards go with it.</summary>
    internal void End(TerminalSessionOutcome outcome)
    {
        foreach (var forward in Forwards)
        {
            forward.SessionEnded();
        }

        FailureMessage = outcome.Message;
        State = outcome.End == SshSessionEnd.ClosedLocally ? TabState.Closed : TabState.Dropped;
    }
}

/// <summary>Where a terminal tab stands.</summary>
internal enum TabState
{
    Connecting,
    Connected,
    Failed,
    Dropped,
    Closed,
}
