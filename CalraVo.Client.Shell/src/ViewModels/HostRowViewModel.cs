using System;
using System.Collections.Generic;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using CalraVo.Client.Domain;
using CalraVo.Client.Sync;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// A single host row in the sidebar — raw credentials beside their resolved inheritance.
/// </summary>
internal sealed partial class HostRowViewModel : ObservableObject, ISidebarRow
{
   private readonly VaultItem<HostSecret> host;
   /// <summary>
   /// Kept as given and never re-resolved, so Address, Authentication and Summary show inheritance
   /// as it stood when the row was built.
   /// </summary>
   private readonly ResolvedHost resolved;
   private readonly IReadOnlyList<string> tagLabels;
   private readonly Guid vaultId;
   private readonly string vaultName;

   /// <summary>
   /// These three are the only state that changes after construction; the generated properties
   /// raise change notifications for the view.
   /// </summary>
   [ObservableProperty]
   private bool isConnected;

   [ObservableProperty]
   private bool isChosen;

   [ObservableProperty]
   private string lastConnectedText;

   public HostRowViewModel(
      VaultItem<HostSecret> host,
      ResolvedHost resolved,
      IReadOnlyList<string> tagLabels,
      Guid vaultId,
      string vaultName)
   {
      this.host = host;
      this.resolved = resolved;
      this.tagLabels = tagLabels;
      this.vaultId = vaultId;
      this.vaultName = vaultName;
      // Both labels start empty, so HasVaultBadge and HasGroup stay false unless the creator sets
      // them in an object initializer, which runs after this constructor and overrides these
      // values.
      this.VaultBadge = string.Empty;
      this.GroupLabel = string.Empty;
      this.lastConnectedText = string.Empty;
   }

   /// <summary>The host's durable id — how the stripe remembers what the user clicked.</summary>
   internal Guid EntityId => this.host.EntityId;

   /// <summary>The vault the host lives in — where a duplicate or an edit must land.</summary>
   internal Guid VaultId => this.vaultId;

   /// <summary>The vault's name, for asking where a duplicate should go.</summary>
   internal string VaultName => this.vaultName;

   /// <summary>
   /// The small vault name to draw in the corner of the row's icon, or nothing.
   /// </summary>
   /// <remarks>
   /// Set only while the <c>All Vaults</c> filter is active — when every row comes from
   /// the one vault already on screen there is nothing to tell them apart by, and the
   /// badge stays off. Nothing is drawn when it is empty.
   /// </remarks>
   internal string VaultBadge
   {
      get;
      init;
   }

   /// <summary>Whether the row shows a vault badge at all.</summary>
   internal bool HasVaultBadge => this.VaultBadge.Length > 0;

   /// <summary>
   /// The group the host belongs to, as its display write-in, or nothing.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Set only while the list is LAID OUT BY GROUP
   /// (<see cref="ShellViewModel.ArrangeByGroup"/>) — when the whole list has already
   /// been split into sections by group there is nothing left to say, and the line stays
   /// off. Nothing is drawn when it is empty.
   /// </para>
   /// <para>
   /// This is what makes the same split work while SEARCHING: the sections it produces
   /// are search results, laid out instead of filtered, and the group label is how a row
   /// still says where it belongs — which it must, since a result no longer sits beside
   /// the rows of its own group.
   /// </para>
   /// </remarks>
   internal string GroupLabel
   {
      get;
      init;
   }

   /// <summary>Whether the row shows a group line at all.</summary>
   internal bool HasGroup => this.GroupLabel.Length > 0;

   /// <summary>The secret exactly as written on this host, with nothing substituted.</summary>
   internal HostSecret Host => this.host.Secret;

   /// <summary>The host with inheritance walked — what a connection is made from.</summary>
   internal ResolvedHost Resolved => this.resolved;

   /// <summary>The display labels of this host's tags.</summary>
   internal IReadOnlyList<string> TagLabels => this.tagLabels;

   /// <summary>Whether the host is tagged at all.</summary>
   internal bool HasTags => this.tagLabels.Count > 0;

   internal string Label => this.host.Secret.Label;

   /// <summary>Where the session goes — <c>user@host:port</c>.</summary>
   internal string Address =>
      string.Create(
         CultureInfo.InvariantCulture,
         $"{this.DisplayUsername}@{this.host.Secret.Hostname}:{this.resolved.Port.Value}");

   /// <summary>
   /// The row's tooltip: its name first, then the address to connect to.
   /// </summary>
   internal string Tooltip => this.Label + "\n" + this.Address;

   /// <summary>The username used for display — <c>—</c> when neither the host nor its parents pin one.</summary>
   private string DisplayUsername => string.IsNullOrEmpty(this.resolved.Username.Value)
      ? "—"
      : this.resolved.Username.Value;

   /// <summary>The metadata strand under the address: protocol, username, tags.</summary>
   /// <remarks>
   /// Lowercase protocol + bare username, joined with commas into a single line.
   /// </remarks>
   internal string Summary => string.Join(", ", SummaryParts());

   private IEnumerable<string> SummaryParts()
   {
      // The protocol is always the literal "ssh". With username "root" and tags "prod" and "db",
      // the summary reads "ssh, root, prod, db". An unset username is skipped here, while Address
      // shows "—" in its place.
      yield return "ssh";

      if (!string.IsNullOrEmpty(this.resolved.Username.Value))
      {
         yield return this.resolved.Username.Value;
      }

      foreach (string tag in this.tagLabels)
      {
         yield return tag;
      }
   }

   internal bool HasUnsyncedChanges => this.host.HasUnsyncedChanges;

   internal bool IsBlocked => this.host.IsBlocked;

   internal bool IsReadOnly => this.host.IsReadOnly;

   /// <summary>The authentication type, as the host-type line names it.</summary>
   internal string Authentication => this.resolved.Binding.Kind switch
   {
      ResolvedBindingKind.SshKey => "key",
      ResolvedBindingKind.Credential => "credential",
      _ => "password",
   };

   /// <summary>The push / rejected / synced badge for this host.</summary>
   internal string Badge => ItemBadge.For(
      this.host.IsBlocked,
      this.host.IsReadOnly,
      this.host.HasUnsyncedChanges);

   /// <summary>How many paths this host keeps pinned — for the details panel.</summary>
   internal int PinCount => this.host.Secret.PinnedPaths.Count;

   internal bool HasPins => this.PinCount > 0;

   /// <summary>Whether the host carries any port-forwarding rules, for the monogram's corner mark.</summary>
   internal bool HasForwards => this.host.Secret.PortForwards.Count > 0;

   /// <summary>The two-letter monogram shown in the host's icon slot.</summary>
   /// <remarks>
   /// Initials when the host has at least two words in its name — otherwise the
   /// first two letters. Always lowercased to read as a quiet brand mark.
   /// </remarks>
   internal string Monogram
   {
      get
      {
         // RemoveEmptyEntries with TrimEntries drops the gaps left by runs of separators, so every
         // word has at least one character and the [0] index below cannot fail.
         string[] words = this.Label.Split(
            MonogramWordSeparators,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

         // Two or more words give their first letters, so "web-prod.eu" becomes "wp". A single
         // word falls back to the label's first two characters, so "Gateway" becomes "ga". A
         // one-character label is used whole.
         string monogram = words.Length >= 2
            ? string.Concat(words[0][0], words[1][0])
            : this.Label.Length >= 2
               ? this.Label[..2]
               : this.Label;

         // Invariant lowering keeps the mark the same under every culture, including cultures with
         // a dotted or dotless I.
         return monogram.ToLowerInvariant();
      }
   }

   /// <summary>
   /// The name of the tinted square the monogram sits in — one of
   /// <c>violet</c>, <c>green</c>, <c>amber</c> and <c>gray</c>, chosen by the label.
   /// </summary>
   internal string MonogramHue =>
      MonogramHues[StableHash(this.Label) % (uint)MonogramHues.Length];

   // FNV-1a (32-bit offset basis 2166136261, prime 16777619) for a stable,
   // process-independent hash across the host's label. The standard
   // string.GetHashCode is randomized per process in .NET Core,
   // which would jitter the host's monogram hue on every launch.
   private static uint StableHash(string value)
   {
      // The start value and step are fixed, so a label hashes the same in every process and keeps
      // its hue across launches.
      uint hash = 2166136261;
      foreach (char c in value)
      {
         // The char widens to uint and the multiply must wrap modulo 2^32; under checked
         // arithmetic it would throw instead.
         hash = (hash ^ c) * 16777619;
      }

      return hash;
   }

   /// <summary>
   /// Changing this set changes which labels count as two words, and so their monograms.
   /// </summary>
   private static readonly char[] MonogramWordSeparators = [' ', '-', '_', '.'];
   /// <summary>
   /// The hue is the hash modulo this array's length, so reordering, adding or removing a hue
   /// re-colours hosts that already exist.
   /// </summary>
   private static readonly string[] MonogramHues = ["violet", "green", "amber", "gray"];
}
