/*
 * Immutable records for key log entries and for paged lists of those entries.
 */
namespace CalraVo.Contracts;

/// <summary>
/// Record equality compares the byte arrays by reference, not by their contents.
/// </summary>
public sealed record KeyLogRecord(
    long Sequence,
    Guid UserId,
    int Generation,
    byte[] EncryptionPublicKey,
    byte[] SigningPublicKey,
    byte[] StatementSignature,
    byte[] PreviousHash,
    byte[] Hash,
    DateTimeOffset CreatedAt);

public sealed record KeyLogPage(
    IReadOnlyList<KeyLogRecord> Entries,
    long HeadSequence,
    byte[] Head,
    bool HasMore);
