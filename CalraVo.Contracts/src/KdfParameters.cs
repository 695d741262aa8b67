namespace CalraVo.Contracts;

/// <summary>The key derivation behind a wrapped private key; memory is in KiB.</summary>
public sealed record KdfParameters(
    string Algorithm,
    byte[] Salt,
    int MemoryKibibytes,
    int Passes,
    int Parallelism);
