using CalraVo.Client.Ssh;

namespace CalraVo.Client.Session;

/// <summary>
/// Resolves how the operator can reach a host over SSH, and keeps whatever is needed to keep
/// that path open.
/// </summary>
/// <remarks>
/// <para>
/// Two paths exist and neither substitutes for the other. Reaching a host by its own name
/// needs no proxy; reaching it through a relay needs a loopback listener that the operator
/// dials instead.
/// </para>
/// <para>
/// A listener started for a route is not closed by the route itself, because that would
/// sever a connection the caller was just given. Ownership of it passes to the caller through
/// <see cref="IAsyncDisposable"/>.
/// </para>
/// </remarks>
public interface IConnectionRoute : IAsyncDisposable
{
    /// <summary>
    /// The loopback listener that mints the address this route connects to, or
    /// <see langword="null"/> when the host is dialled by its own name and no proxy is needed.
    /// </summary>
    SshLoopbackProxy? Proxy { get; }

    /// <summary>
    /// A reason the operator should see, or <see langword="null"/> when a route was found.
    /// </summary>
    /// <remarks>Meaningful only while <see cref="Proxy"/> is <see langword="null"/>.</remarks>
    string? Failure { get; }
}
