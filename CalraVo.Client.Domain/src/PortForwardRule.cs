using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace CalraVo.Client.Domain;

/// <summary>
/// A single port forward rule of a host.
/// </summary>
/// <remarks>
/// Validation answers <b>only</b> "is this a storable rule": the range, the target, the kind. It deliberately refuses
/// nothing else — loopback bindings, occupied ports, and well-known ports are the user's to choose.
/// </remarks>
public sealed record PortForwardRule
{
    /// <summary>The longest host or address a forward can be aimed at, bracketed IPv6 included.</summary>
    public const int MaxTargetHostLength = 253;

    /// <summary>
    /// Identifies the rule.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>Which direction the forward runs in, and therefore how the rule is rendered.</summary>
    public required PortForwardKind Kind { get; init; }

    /// <summary>
    /// The listening port: the local end for a local and a dynamic forward, and the remote end — the one the server
    /// opens — for a remote one.
    /// </summary>
    public required int BindPort { get; init; }

    /// <summary>Where a connection arriving at the listening port is forwarded to. Unused — and left unset — for a dynamic forward, whose targets the client names per connection.</summary>
    public string? TargetHost { get; init; }

    /// <summary>The port at <see cref="TargetHost"/>. Unused, and left unset, for a dynamic forward.</summary>
    public int? TargetPort { get; init; }

    /// <summary>
    /// The rule as the notation <c>-L/-R/-D</c> use, which is how a user writes one.
    /// </summary>
    public string Notation => Kind switch
    {
        PortForwardKind.Local => $"-L {Port(BindPort)}:{TargetHost}:{Port(TargetPort)}",
        PortForwardKind.Remote => $"-R {Port(BindPort)}:{TargetHost}:{Port(TargetPort)}",
        _ => "-D " + Port(BindPort),
    };

    /// <summary>Whether this is a rule we may store, with the reason when it is not.</summary>
    public bool TryValidate([NotNullWhen(false)] out string? reason)
    {
        if (Id == Guid.Empty)
        {
            reason = "A port forward cannot have an empty id.";
            return false;
        }

        // Catches an integer cast to the enum that names no member, which Notation would otherwise
        // render as a dynamic forward.
        if (!Enum.IsDefined(Kind))
        {
            reason = $"'{(int)Kind}' is not a kind of port forward.";
            return false;
        }

        if (BindPort is < 1 or > 65535)
        {
            reason = $"A forward's listening port must be between 1 and 65535, not {BindPort}.";
            return false;
        }

        // Checked before the target checks, because a dynamic forward must carry neither a host
        // nor a port.
        if (Kind == PortForwardKind.Dynamic)
        {
            // Either value being set is refused, so a stored dynamic rule never has a half-filled
            // target.
            if (TargetHost is not null || TargetPort is not null)
            {
                reason = "A dynamic forward has no target: each connection through it names its own.";
                return false;
            }

            reason = null;
            return true;
        }

        return TargetIsStorable(out reason);
    }

    /// <summary>
    /// Renders a missing port as "?", so Notation stays printable for a rule that has not been
    /// validated.
    /// </summary>
    private static string Port(int? port) => port?.ToString(CultureInfo.InvariantCulture) ?? "?";

    private bool TargetIsStorable([NotNullWhen(false)] out string? reason)
    {
        if (string.IsNullOrWhiteSpace(TargetHost))
        {
            reason = "A forward needs a host to forward to.";
            return false;
        }

        // Counted in UTF-16 characters, so the brackets around an IPv6 address count toward the
        // limit.
        if (TargetHost.Length > MaxTargetHostLength)
        {
            reason = $"A forward's target cannot be longer than {MaxTargetHostLength} characters.";
            return false;
        }

        // Covers any whitespace, not only ASCII spaces, and every control character, so the target
        // stays one token in the notation.
        foreach (var character in TargetHost)
        {
            if (char.IsControl(character) || char.IsWhiteSpace(character))
            {
                reason = "A forward's target cannot contain spaces or control characters.";
                return false;
            }
        }

        // Also true when TargetPort is null, which the message below tells apart from an
        // out-of-range port.
        if (TargetPort is not (>= 1 and <= 65535))
        {
            reason = TargetPort is null
                ? "A forward needs a port to forward to."
                : $"A forward's target port must be between 1 and 65535, not {TargetPort.Value}.";
            return false;
        }

        reason = null;
        return true;
    }
}
