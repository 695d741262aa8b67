namespace CalraVo.Contracts;

/// <summary>Renames a vault.</summary>
public sealed record UpdateVaultRequest(string Name);
