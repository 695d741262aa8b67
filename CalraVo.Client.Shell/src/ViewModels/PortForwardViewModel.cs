using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// One of the session's port forwards as the window shows it;
/// <c>SessionEnded</c> clears what has no session left to live under.
/// </summary>
internal sealed partial class PortForwardViewModel : ObservableObject
{
    private readonly Func<SshPortForwardSpec, CancellationToken, Task<ISshPortForward>> start;
    private readonly Action<Action> post;
    private ISshPortForward? forward;
    private bool sessionOver;

    internal PortForwardViewModel(
        PortForwardRule rule,
        Func<SshPortForwardSpec, CancellationToken, Task<ISshPortForward>> start,
        Action<Action> post)
    {
        Rule = rule;
        this.start = start;
        this.post = post;
    }

    internal PortForwardRule Rule { get; }

    internal string Notation => Rule.Notation;

    /// <summary>
    /// Where the tunnel goes and which way. A dynamic rule names no target —
    /// the SOCKS client chooses it per connection.
    /// </summary>
    internal string Route => Rule.Kind switch
    {
        PortForwardKind.Local => $"localhost:{Port(Rule.BindPort)} here → {Rule.TargetHost}:{Port(Rule.TargetPort)} from the remote",
        PortForwardKind.Remote => $"localhost:{Port(Rule.BindPort)} on the remote → {Rule.TargetHost}:{Port(Rule.TargetPort)} from here",
        _ => $"SOCKS proxy on localhost:{Port(Rule.BindPort)}, out through the remote",
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListening))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    [NotifyPropertyChangedFor(nameof(StateText))]
    [NotifyCanExecuteChangedFor(nameof(ToggleCommand))]
    private PortForwardState state;

    [ObservableProperty]
    private string? detail;

    internal bool IsListening => State == PortForwardState.Listening;

    internal bool IsFailed => State == PortForwardState.Failed;

    /// <summary>
    /// A forward cannot be revived: once the session is gone there is nothing
    /// left to forward through.
    /// </summary>
    internal bool CanToggle => !sessionOver && State is not PortForwardState.Starting;

    internal string StateText => State switch
    {
        PortForwardState.Starting => "STARTING",
        PortForwardState.Listening => "LISTENING",
        PortForwardState.Failed => "FAILED",
        _ => "OFF",
    };

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private Task ToggleAsync() => IsListening ? StopAsync() : StartAsync();

    internal async Task StartAsync()
    {
        // A second start while one is pending or listening would open a duplicate listener.
        if (sessionOver || State is PortForwardState.Starting or PortForwardState.Listening)
        {
            return;
        }

        State = PortForwardState.Starting;
        Detail = null;

        ISshPortForward opened;
        try
        {
            opened = await start(ToSpec(Rule), CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The session decides which ports are free for us, so it is the
            // only thing that knows why this one would not open.
            if (!sessionOver)
            {
                // Only while the session lives: otherwise SessionEnded has already shown the row
                // as stopped with the session, and this would overwrite it.
                Detail = ex.Message;
                State = PortForwardState.Failed;
            }

            return;
        }

        // The session ended while the start was in flight, and SessionEnded found no forward to
        // release, so the one just opened is disposed here rather than kept.
        if (sessionOver)
        {
            await opened.DisposeAsync().ConfigureAwait(true);
            return;
        }

        forward = opened;

        // A listener can die after it opened — its client drops, the address
        // it bound goes away — and nothing else would tell the window.
        opened.ErrorOccurred += OnForwardError;
        State = PortForwardState.Listening;
    }

    internal async Task StopAsync()
    {
        await ReleaseAsync().ConfigureAwait(true);
        // After the session ends, SessionEnded owns the row's final state and message.
        if (!sessionOver)
        {
            State = PortForwardState.Stopped;
            Detail = null;
        }
    }

    /// <summary>
    /// The session is being torn down: the forward is released and the row
    /// can no longer be toggled.
    /// </summary>
    internal void SessionEnded()
    {
        if (sessionOver)
        {
            return;
        }

        sessionOver = true;
        // Not awaited; ReleaseAsync clears the forward before its first await and drops disposal
        // errors.
        _ = ReleaseAsync();

        // A failed row keeps its state and message so the error stays visible after the session
        // ends.
        if (State != PortForwardState.Failed)
        {
            State = PortForwardState.Stopped;
            Detail = "Stopped with the session.";
        }

        // CanToggle also depends on sessionOver, which the generated State notifications do not
        // cover; an already stopped row raises no State change at all.
        OnPropertyChanged(nameof(CanToggle));
        ToggleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A missing target port becomes 0; a dynamic forward carries no host or port.
    /// </summary>
    internal static SshPortForwardSpec ToSpec(PortForwardRule rule) => rule.Kind switch
    {
        PortForwardKind.Local => new SshPortForwardSpec(
            SshPortForwardKind.Local, rule.BindPort, rule.TargetHost, rule.TargetPort ?? 0),
        PortForwardKind.Remote => new SshPortForwardSpec(
            SshPortForwardKind.Remote, rule.BindPort, rule.TargetHost, rule.TargetPort ?? 0),
        _ => new SshPortForwardSpec(SshPortForwardKind.Dynamic, rule.BindPort, null, 0),
    };

    private async Task ReleaseAsync()
    {
        var ssh = forward;
        if (ssh is null)
        {
            return;
        }

        // Cleared before any await, so a second release finds nothing and cannot dispose twice.
        forward = null;
        // Unhooked first, so errors raised during disposal do not reach the row.
        ssh.ErrorOccurred -= OnForwardError;

        try
        {
            await ssh.DisposeAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// The update runs through post, not on whatever thread raises the event.
    /// </summary>
    private void OnForwardError(object? sender, SshPortForwardErrorEventArgs e) =>
        post(() =>
        {
            // Don't overwrite a user stop, which has already marked it stopped.
            if (State == PortForwardState.Listening)
            {
                Detail = e.Message;
            }
        });

    /// <summary>
    /// Null shows as "?", e.g. "localhost:? here".
    /// </summary>
    private static string Port(int? port) => port?.ToString(CultureInfo.InvariantCulture) ?? "?";
}
