namespace CalraVo.Contracts;

/// <summary>
/// A push operation's verb.
/// </summary>
public enum SyncOperation
{
    /// <summary>The sentinel for a missing <c>operation</c> (an additive enum's zero value).</summary>
    Unspecified = 0,

    /// <summary>Create or replace the record. Tags use this for rename.</summary>
    Upsert = 1,

    /// <summary>Tombstone or hard-delete the record (or, for an activity-log entry, delete the bounded payload and tombstone the entry) under the composite-aware conflict comparison.</summary>
    Delete = 2
}
