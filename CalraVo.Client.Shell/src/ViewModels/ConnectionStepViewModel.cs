using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>One step of a connection as the connecting card lists it: done, running, or where it stopped.</summary>
internal sealed partial class ConnectionStepViewModel(SshConnectionPhase phase, string caption) : ObservableObject
{
    internal SshConnectionPhase Phase { get; } = phase;

    internal string Caption { get; } = caption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Mark))]
    private bool isDone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Mark))]
    private bool isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Mark))]
    private bool isStopped;

    internal string Mark => IsDone ? "✓" : IsStopped ? "✕" : IsRunning ? "…" : "·";

    /// <summary>The steps every connection goes through, in order.</summary>
    internal static IReadOnlyList<ConnectionStepViewModel> ForConnection() =>
    [
        new(SshConnectionPhase.Reaching, "Reaching the host"),
        new(SshConnectionPhase.CheckingHostKey, "Checking the host key"),
        new(SshConnectionPhase.Authenticating, "Signing in"),
        new(SshConnectionPhase.OpeningShell, "Opening the shell"),
    ];
}
