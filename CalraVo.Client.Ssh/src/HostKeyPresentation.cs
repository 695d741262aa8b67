/*
 * Holds the host, port, key algorithm and fingerprint a server presented.
 */
namespace CalraVo.Client.Ssh;

public sealed record HostKeyPresentation(
    string Host,
    int Port,
    string Algorithm,
    string Fingerprint);
