using System;
using System.Linq;

using CalraVo.Client.Session;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>A vault sync conflict, as one row of the sidebar banner and the conflicts window.</summary>
internal sealed class ConflictRowViewModel
{
   /// <summary>
   /// Every property reads from the notice on each access; the row keeps no copy of its own.
   /// </summary>
   private readonly ConflictNotice notice;

   public ConflictRowViewModel(ConflictNotice notice) => this.notice = notice;

   /// <summary>The durable id, used to remove the row once the conflict is resolved.</summary>
   internal Guid Id => this.notice.Id;

   /// <summary>
   /// When a field's removal was overridden, Detail reads like "name: a removal was overridden; 'B'
   /// was kept". With no fields, only the summary shows.
   /// </summary>
   internal string Summary => this.notice.Summary;

   /// <summary>
   /// Which fields were reconciled and how — <c>"name: kept 'B', discarded 'A'"</c>
   /// one per line.
   /// </summary>
   /// <remarks>
   /// Empty when no field details were reported.
   /// </remarks>
   internal string Detail => this.notice.Fields.Count == 0
      ? string.Empty
      : string.Join(
         Environment.NewLine,
         this.notice.Fields.Select(entry => entry.DiscardedWasRemoval
            ? entry.Field + ": a removal was overridden; '" + entry.Kept + "' was kept"
            : $"{entry.Field}: kept '{entry.Kept}', discarded '{entry.Discarded}'"));

   /// <summary>Whether there is any per-field detail to show under the summary.</summary>
   internal bool HasDetail => this.notice.Fields.Count > 0;
}
