using System;

using CalraVo.Client.Domain;
using ConnectionStep = CalraVo.Client.Ssh.SshConnectionPhase;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>Identifies a connection attempt and the terminal tab it paints into.</summary>
/// <remarks>
/// The pair stays together: <see cref="AttemptId"/> is how the tab matches
/// its own completion among several races, and <see cref="SessionId"/> is
/// the terminal core's handle repainting it.
/// </remarks>
internal sealed class TerminalSessionEventArgs(
   Guid attemptId,
   uint sessionId,
   string label,
   string address,
   string cipher,
   string hostKeyAlgorithm,
   string identityLabel,
   Guid? hostId,
   PortForwardList? forwards = null) : EventArgs
{
   /// <summary>The forwarding tunnels the attempt requests once authenticated — empty when the host has none.</summary>
   internal PortForwardList Forwards { get; } = forwards ?? PortForwardList.Empty;

   /// <summary>
   /// Several attempts can run at once, so a tab matches its own completion by this id rather than
   /// by label or address.
   /// </summary>
   internal Guid AttemptId { get; } = attemptId;

   /// <summary>
   /// This is the terminal core's handle, kept beside the attempt id so the tab can repaint through
   /// it.
   /// </summary>
   internal uint SessionId { get; } = sessionId;

   internal string Label { get; } = label;

   internal string Address { get; } = address;

   /// <summary>The SSH algorithm suite the attempt negotiated, for the host-detail panel.</summary>
   internal string Cipher { get; } = cipher;

   /// <summary>The SSH host-key signature algorithm the attempt negotiated.</summary>
   internal string HostKeyAlgorithm { get; } = hostKeyAlgorithm;

   /// <summary>The signed-in user's name, shown in the host-detail panel footer.</summary>
   internal string IdentityLabel { get; } = identityLabel;

   /// <summary>
   /// The durable id of the host whose settings the attempt connected,
   /// or <see langword="null"/> when it connected through a quick target.
   /// </summary>
   /// <remarks>
   /// This is what the completion handler compares against each tab's recorded
   /// host id to find that tab. A quick target has no durable id, so it can never
   /// be matched — and never should.
   /// </remarks>
   internal Guid? HostId { get; } = hostId;
}

/// <summary>Identifies a connection attempt announced while it is still running.</summary>
internal sealed class ConnectionAttemptEventArgs(
   Guid attemptId,
   string label,
   string address,
   Guid? hostId) : EventArgs
{
   /// <summary>
   /// The same id is carried by the progress, failure and session arguments, which is how they are
   /// tied back to this announcement.
   /// </summary>
   internal Guid AttemptId { get; } = attemptId;

   internal string Label { get; } = label;

   internal string Address { get; } = address;

   /// <summary>See <see cref="TerminalSessionEventArgs.HostId"/>.</summary>
   internal Guid? HostId { get; } = hostId;
}

/// <summary>Reports where a pending connection currently is, for the waiting tab's status line.</summary>
internal sealed class ConnectionProgressEventArgs(
   Guid attemptId,
   ConnectionStep step) : EventArgs
{
   /// <summary>
   /// Progress is matched to the waiting tab by this id alone.
   /// </summary>
   internal Guid AttemptId { get; } = attemptId;

   internal ConnectionStep Step { get; } = step;
}

/// <summary>Why a connection ended without ever producing a session.</summary>
internal sealed class ConnectionFailedEventArgs(
   Guid attemptId,
   string reason,
   bool isAwaitingAnAnswer) : EventArgs
{
   /// <summary>
   /// A failure carries only the attempt id, so the tab that announced the attempt is found by it.
   /// </summary>
   internal Guid AttemptId { get; } = attemptId;

   internal string Reason { get; } = reason;

   internal bool IsAwaitingAnAnswer { get; } = isAwaitingAnAnswer;
}

/// <summary>Names one host, so a screen can be opened on that host's machine.</summary>
// The host travels whole rather than as an id: the browser needs its connection binding
// and its inherited username, and both can come from a group rather than the host —
// resolving the host again on the far side of the event would repeat the tree walk and
// could only ever disagree with it.
internal sealed class HostFilesEventArgs(HostRowViewModel host) : EventArgs
{
   /// <summary>
   /// The whole row travels, so the receiver reads Resolved as the sidebar already computed it.
   /// </summary>
   internal HostRowViewModel Host { get; } = host;
}
