namespace CalraVo.Client.Terminal;

/// <summary>How an open session runs: the negotiated cipher and the server's host-key algorithm.</summary>
public sealed record SessionFacts(string? Cipher, string HostKeyAlgorithm);
