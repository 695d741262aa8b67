namespace CalraVo.Client.Ssh;

/// <summary>What a forwarder was asked to do, as the user wrote it.</summary>
public sealed record SshPortForwardSpec(
    SshPortForwardKind Kind,

    /// <summary>The port the middle of this chain listens on.</summary>
    /// <remarks>
    /// Local and Dynamic: on 127.0.0.1 here, where the application connects.
    /// Remote: on 127.0.0.1 on the server.
    /// </remarks>
    int BindPort,

    /// <summary>The end of the chain that is not on 127.0.0.1. Local and remote only.</summary>
    string? TargetHost = null,

    int TargetPort = 0)
{
    /// <summary>
    /// Reason is non-null exactly when this returns false.
    /// </summary>
    public bool TryValidate([System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? reason)
    {
        // Catches a cast value such as (SshPortForwardKind)7, which CreateAsync would otherwise
        // treat as remote.
        if (!Enum.IsDefined(Kind))
        {
            reason = $"'{Kind}' is not a kind of forward.";

            return false;
        }

        // 0 lets this machine pick a free port; a remote forward needs one named.
        var minimum = Kind == SshPortForwardKind.Remote ? 1 : 0;
        if (BindPort < minimum || BindPort > 65535)
        {
            reason = $"The listening port must be between {minimum} and 65535, not {BindPort}.";

            return false;
        }

        // Dynamic is handled first because it is the only kind without a target.
        if (Kind == SshPortForwardKind.Dynamic)
        {
            if (TargetHost is not null || TargetPort != 0)
            {
                // It would be silently ignored otherwise, which is the worst way
                // for a setting the user believed they had made to be discarded.
                reason = "A dynamic forward has no target: each connection through it names its own.";

                return false;
            }

            reason = null;

            return true;
        }

        // Whitespace counts as missing, so "  " never reaches DNS.
        if (string.IsNullOrWhiteSpace(TargetHost))
        {
            reason = "A forward needs a host to forward to.";

            return false;
        }

        if (TargetPort is < 1 or > 65535)
        {
            reason = $"The target port must be between 1 and 65535, not {TargetPort}.";

            return false;
        }

        reason = null;

        return true;
    }
}
