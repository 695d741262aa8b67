namespace CalraVo.Client.Domain;

/// <summary>
/// A host as it was fetched from the vault: its decoded secret, and the schema version
/// that secret was written under.
/// </summary>
/// <remarks>
/// <para>
/// The version has to travel with the value rather than sit beside it in the editor.
/// The exporter refuses a host decoded from a future schema
/// (it does not offer to export one) but it has
/// to be reachable from *outside* the editor too, because the two-hop ssh_config flow
/// exports from the form's own state and the test suite exports through the cache
/// directly. Carrying it here makes the refusal a property of the value rather than of
/// whichever caller happens to be holding the parallel flag.
/// </para>
/// </remarks>
/// <param name="SchemaVersion">The secret's own <c>schemaVersion</c>. Anything above 11
/// is newer than this build's writer accepts.</param>
public sealed record HostSecretDocument(HostSecret Host, int SchemaVersion)
{
	/// <summary>True when this build's writer refuses the document as-is.</summary>
	public bool IsReadOnly => SchemaVersion > HostSecretCodec.CurrentSchemaVersion;
}
