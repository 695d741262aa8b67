using System;

using CalraVo.Client.Domain;
using CalraVo.Client.Sync;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>A reference to something selectable in the host editor's picker.</summary>
/// <remarks>
/// One instance is SHARED across the key picker and the credential picker: the kind
/// is what tells a credential and an SSH key apart.
/// </remarks>
internal sealed record AuthenticationChoice(
   AuthenticationKind Kind,
   Guid? EntityId,
   string Label,
   string Qualifier)
{
   /// <summary>The password row — what an unbound or legacy host authenticates with.</summary>
   internal static AuthenticationChoice Typed { get; } = new(AuthenticationKind.Typed, null, "Password (ask each time)", string.Empty);

   /// <summary>The inherited row — keep whatever the root group falls back to.</summary>
   internal static AuthenticationChoice Inherited { get; } = new(AuthenticationKind.Inherited, null, "Inherit from group", string.Empty);

   /// <summary>The root group's own <i>No default binding</i> pin, in the picker that pins.</summary>
   internal static AuthenticationChoice NoDefault { get; } = new(AuthenticationKind.Typed, null, "No default binding", string.Empty);

   /// <summary>An SSH key present in the editor's source list.</summary>
   internal static AuthenticationChoice ForKey(Guid entityId, string label)
      => new(AuthenticationKind.SshKey, entityId, label, "SSH key");

   /// <summary>A credential present in the editor's source list.</summary>
   internal static AuthenticationChoice ForCredential(Guid entityId, string label)
      => new(AuthenticationKind.Credential, entityId, label, "credential");

   /// <summary>A placeholder for a reference that no longer matches anything in the list.</summary>
   /// <remarks>
   /// Shown, never resolved: a binding can name a credential or a key that the current
   /// selection does not reach, and that reference must survive the editor untouched.
   /// </remarks>
   internal static AuthenticationChoice Missing(AuthenticationKind kind, Guid entityId) => new(
      kind,
      entityId,
      kind == AuthenticationKind.Credential ? "(a credential that is no longer here)" : "(a key that is no longer here)",
      kind == AuthenticationKind.Credential ? "credential" : "SSH key");
}

/// <summary>An application SSH private key, as the sidebar's <i>SSH KEYS</i> section shows it.</summary>
internal sealed class SshKeyRowViewModel
{
   /// <summary>
   /// All three are fixed at construction; a changed key or a move to another vault needs a new
   /// row.
   /// </summary>
   private readonly VaultItem<SshKeySecret> key;
   private readonly Guid vaultId;
   private readonly string vaultName;

   public SshKeyRowViewModel(VaultItem<SshKeySecret> key, Guid vaultId, string vaultName)
   {
      this.key = key;
      this.vaultId = vaultId;
      this.vaultName = vaultName;
      // The badge starts empty, so HasVaultBadge is false unless the creator's object initializer
      // sets it after this constructor runs.
      this.VaultBadge = string.Empty;
   }

   /// <summary>The key's durable id — how a host's pin names it.</summary>
   internal Guid EntityId => this.key.EntityId;

   /// <summary>The vault the key lives in — where an edit or a removal must land.</summary>
   internal Guid VaultId => this.vaultId;

   /// <summary>The vault's name, for asking where a new key should be filed.</summary>
   internal string VaultName => this.vaultName;

   /// <summary>The secret exactly as written, with nothing substituted.</summary>
   internal SshKeySecret Key => this.key.Secret;

   internal string Label => this.key.Secret.Label;

   /// <summary>
   /// The small vault name to draw in the corner of the row's icon, or nothing.
   /// </summary>
   /// <remarks>Set only while the <c>All Vaults</c> filter is active.</remarks>
   internal string VaultBadge
   {
      // Init-only, so the badge is fixed for the row's life; showing a different filter means
      // building new rows.
      get;
      init;
   }

   /// <summary>Whether the row shows a vault badge at all.</summary>
   internal bool HasVaultBadge => this.VaultBadge.Length > 0;

   /// <summary>What a picker shows under the label, in place of hosts' <c>ssh</c> strand.</summary>
   /// <remarks>
   /// Only the FACTS about the item — that it has a passphrase, that a public half was
   /// stored — and never the passphrase itself.
   /// </remarks>
   internal string Description => this.key.Secret switch
   {
      { Passphrase: not null, PublicKey: not null } => "passphrase · public half stored",
      { Passphrase: not null } => "passphrase · no public half",
      { PublicKey: not null } => "no passphrase · public half stored",
      _ => "no passphrase · no public half",
   };

   /// <summary>
   /// These flags also feed Badge; they are exposed raw as well, for views that test them directly.
   /// </summary>
   internal bool HasUnsyncedChanges => this.key.HasUnsyncedChanges;

   internal bool IsBlocked => this.key.IsBlocked;

   internal bool IsReadOnly => this.key.IsReadOnly;

   /// <summary>The push / rejected / synced badge for this key.</summary>
   internal string Badge => ItemBadge.For(
      this.key.IsBlocked,
      this.key.IsReadOnly,
      this.key.HasUnsyncedChanges);
}

/// <summary>An S3-compatible object store, as the sidebar's <i>OBJECT STORES</i> section shows it.</summary>
internal sealed class ObjectStoreRowViewModel
{
   /// <summary>
   /// Unlike the key and credential rows, the store row carries no vault id, vault name or vault
   /// badge.
   /// </summary>
   private readonly VaultItem<ObjectStoreSecret> store;

   public ObjectStoreRowViewModel(VaultItem<ObjectStoreSecret> store) => this.store = store;

   /// <summary>The store's durable id — what connecting to an object bucket names.</summary>
   internal Guid EntityId => this.store.EntityId;

   /// <summary>The secret exactly as written, with nothing substituted.</summary>
   internal ObjectStoreSecret Store => this.store.Secret;

   internal string Label => this.store.Secret.Label;

   /// <summary>Which bucket the store is at — its endpoint, or its region when there is none.</summary>
   /// <remarks>
   /// The access key is never part of this.
   /// </remarks>
   internal string Description => this.store.Secret.Endpoint is { } endpoint
      ? $"{this.store.Secret.Bucket} at {endpoint}"
      : $"{this.store.Secret.Bucket} · {this.store.Secret.Region}";

   internal bool HasUnsyncedChanges => this.store.HasUnsyncedChanges;

   internal bool IsBlocked => this.store.IsBlocked;

   internal bool IsReadOnly => this.store.IsReadOnly;

   /// <summary>The push / rejected / synced badge for this store.</summary>
   internal string Badge => ItemBadge.For(
      this.store.IsBlocked,
      this.store.IsReadOnly,
      this.store.HasUnsyncedChanges);
}

/// <summary>A user-ID or password credential, as the sidebar's <i>CREDENTIALS</i> section shows it.</summary>
internal sealed class CredentialRowViewModel
{
   /// <summary>
   /// Fixed at construction, like the key row's fields.
   /// </summary>
   private readonly VaultItem<CredentialSecret> credential;
   private readonly Guid vaultId;
   private readonly string vaultName;

   public CredentialRowViewModel(VaultItem<CredentialSecret> credential, Guid vaultId, string vaultName)
   {
      this.credential = credential;
      this.vaultId = vaultId;
      this.vaultName = vaultName;
      // The badge starts empty for the same reason as on the key row: only an object initializer
      // turns it on.
      this.VaultBadge = string.Empty;
   }

   /// <summary>The credential's durable id — how a host's pin names it.</summary>
   internal Guid EntityId => this.credential.EntityId;

   /// <summary>The vault the credential lives in — where an edit or a removal must land.</summary>
   internal Guid VaultId => this.vaultId;

   /// <summary>The vault's name, for asking where a new credential should be filed.</summary>
   internal string VaultName => this.vaultName;

   /// <summary>The secret exactly as written, with nothing substituted.</summary>
   internal CredentialSecret Credential => this.credential.Secret;

   internal string Label => this.credential.Secret.Label;

   /// <summary>
   /// The small vault name to draw in the corner of the row's icon, or nothing.
   /// </summary>
   /// <remarks>Set only while the <c>All Vaults</c> filter is active.</remarks>
   internal string VaultBadge
   {
      // Init-only, so the badge stays as it was when the row was built.
      get;
      init;
   }

   /// <summary>Whether the row shows a vault badge at all.</summary>
   internal bool HasVaultBadge => this.VaultBadge.Length > 0;

   /// <summary>The username the credential stores, or a note that it has none.</summary>
   internal string Description => this.credential.Secret.Username ?? "uses each host's own username";

   internal bool HasUnsyncedChanges => this.credential.HasUnsyncedChanges;

   internal bool IsBlocked => this.credential.IsBlocked;

   internal bool IsReadOnly => this.credential.IsReadOnly;

   /// <summary>The push / rejected / synced badge for this credential.</summary>
   internal string Badge => ItemBadge.For(
      this.credential.IsBlocked,
      this.credential.IsReadOnly,
      this.credential.HasUnsyncedChanges);
}

/// <summary>How a sidebar item's sync state is worded as a badge.</summary>
internal static class ItemBadge
{
   /// <summary>The badge for an item that can be pushed, read only, or rejected.</summary>
   internal static string For(bool isBlocked, bool isReadOnly, bool hasUnsyncedChanges)
   {
      // The checks run in order of precedence: a blocked item reads "rejected" even when it is
      // also read only or unsynced, and read only outranks unsynced.
      if (isBlocked)
      {
         return "rejected";
      }

      if (isReadOnly)
      {
         return "newer version";
      }

      // An item with nothing pending gets the empty string, and HasVaultBadge-style length checks
      // treat that as no badge.
      return hasUnsyncedChanges ? "not synced" : string.Empty;
   }
}
