namespace CalraVo.Client.Domain;

/// <summary>How a host authenticates once its groups are walked: the kind, the key or credential id, and the group it
/// came from (<c>null</c> when the host set it itself).</summary>
public sealed record ResolvedBinding(ResolvedBindingKind Kind, Guid? Id, Guid? FromGroupId)
{
    /// <summary>No key or credential: the password is typed when connecting.</summary>
    public static ResolvedBinding TypedByTheHost { get; } = new(ResolvedBindingKind.TypedPassword, null, null);
}
