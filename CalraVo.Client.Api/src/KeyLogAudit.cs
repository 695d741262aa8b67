using System.Security.Cryptography;
using CalraVo.Contracts;
using CalraVo.Crypto;

namespace CalraVo.Client.Api;

// What the client will wrap a vault key to after reading the log itself. The directory already said
// where a person's key is; this says whether that is believable.
public sealed record VerifiedRecipient(DirectoryEntry Entry, byte[] KeyLogHead, byte[] Fingerprint);

public sealed record RecipientVerification(RecipientVerdict Verdict, VerifiedRecipient? Recipient, string Message)
{
    public bool IsVerified => Verdict == RecipientVerdict.Verified && Recipient is not null;
}

// Reading the log is the client's own act. The transparency log is what makes the directory trustworthy
// without making it something to trust: the server is not asked, because a server that serves forged
// keys would say the forgeries are fine.
public static class KeyLogAudit
{
    private const int PageSize = 500;

    // Every page is checked. A break anywhere means nobody's log has been read, because a log that does
    // not hash together is not a log a later page could be appended to.
    public static async Task<AuditedKeyLog> ReadAsync(IDirectoryApi directory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(directory);

        var entries = new List<KeyLogRecord>();
        // The first record must link to the genesis value. Head starts there too, so a break on
        // the first page still reports a head.
        byte[] previous = KeyLogChain.CreateGenesisPreviousHash();
        // Zero asks for the log from the start; later pages resume after the last record that
        // linked.
        long after      = 0;
        byte[] head     = previous;

        while (true)
        {
            KeyLogPage page = await directory.ReadKeyLogAsync(after, PageSize, cancellationToken).ConfigureAwait(false);

            foreach (KeyLogRecord record in page.Entries)
            {
                // One unlinked record throws away everything read so far, earlier pages included.
                if (!Links(record, previous))
                {
                    return new AuditedKeyLog(null, head);
                }

                entries.Add(record);
                previous = record.Hash;
                after    = record.Sequence;
            }

            // Only the last page's head is compared with the chain's end below.
            head = page.Head;
            if (!page.HasMore)
            {
                break;
            }

            if (page.Entries.Count == 0)
            {
                // A server that says more is coming and sends nothing is not going to.
                return new AuditedKeyLog(null, head);
            }
        }

        // A log that links to itself but not to its own head is not the chain the server claims to hold.
        if (entries.Count > 0 && !CryptographicOperations.FixedTimeEquals(previous, head))
        {
            return new AuditedKeyLog(null, head);
        }

        return new AuditedKeyLog(entries, head);
    }

    public static RecipientVerification Verify(AuditedKeyLog log, DirectoryEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(log);

        // Entries is null exactly when ReadAsync found a break, so this must come before any
        // per-account lookup.
        if (log.Entries is null)
        {
            return new RecipientVerification(RecipientVerdict.ChainBroken, null,
                "The server's key log does not verify. Nothing will be shared with anyone until it does — " +
                "an unverifiable log is the same as no log.");
        }

        if (entry is null)
        {
            return new RecipientVerification(RecipientVerdict.NotFound, null,
                "No account here has that address. They have to sign in to this server once before " +
                "anything can be shared with them.");
        }

        // Recomputed from the keys themselves. Only this value, not the directory's, is carried
        // into VerifiedRecipient.
        byte[] fingerprint = DshCrypto.ComputeFingerprint(entry.EncryptionPublicKey, entry.SigningPublicKey);
        if (!CryptographicOperations.FixedTimeEquals(fingerprint, entry.Fingerprint))
        {
            // The directory hashed a different key than the one it handed over. Either way the two agree
            // with each other and with nothing else.
            return new RecipientVerification(RecipientVerdict.FingerprintMismatch, null,
                "The fingerprint the directory returned is not the fingerprint of the keys it returned " +
                "with it.");
        }

        return Compare(log, entry, fingerprint);
    }

    private static RecipientVerification Compare(AuditedKeyLog log, DirectoryEntry entry, byte[] fingerprint)
    {
        // An account may have several generations; all are gathered so the newest can be found.
        List<KeyLogRecord> theirs = log.Entries!.Where(e => e.UserId == entry.UserId).ToList();
        if (theirs.Count == 0)
        {
            return new RecipientVerification(RecipientVerdict.NotEnrolled, null,
                "That account has published no identity key, so there is nothing to wrap a vault key to.");
        }

        // A directory generation ahead of the log is not caught here. It fails the exact match
        // below instead.
        int newest = theirs.Max(e => e.Generation);
        if (newest > entry.KeyGeneration)
        {
            // The directory answered, but with a key that has been replaced. A vault key wrapped to it
            // would be one its owner could no longer open.
            return new RecipientVerification(RecipientVerdict.Superseded, null,
                $"The key log has generation {newest} for that account and the directory offered " +
                $"{entry.KeyGeneration}. Wrapping to a superseded key would open nothing.");
        }

        // Generation and both keys must match the same record. A logged key under another
        // generation does not count.
        KeyLogRecord? published = theirs.Find(e =>
            e.Generation == entry.KeyGeneration &&
            e.EncryptionPublicKey.AsSpan().SequenceEqual(entry.EncryptionPublicKey) &&
            e.SigningPublicKey.AsSpan().SequenceEqual(entry.SigningPublicKey));

        if (published is null)
        {
            return new RecipientVerification(RecipientVerdict.NotInKeyLog, null,
                "The key the directory returned does not appear in the append-only key log. This is " +
                "exactly the substitution the log exists to catch; do not share anything with this " +
                "account until it is explained.");
        }

        return new RecipientVerification(
            RecipientVerdict.Verified,
            new VerifiedRecipient(entry, log.Head, fingerprint),
            "Verified against the key log. Compare the fingerprint with them out of band before sharing " +
            "anything that matters.");
    }

    private static bool Links(KeyLogRecord entry, byte[] previous)
    {
        // The link is checked before hashing, so a record served out of order fails without its
        // hash being computed.
        if (!CryptographicOperations.FixedTimeEquals(entry.PreviousHash, previous))
        {
            return false;
        }

        byte[] computed;
        try
        {
            // All stored fields are passed in, so the stored Hash must cover CreatedAt and the
            // signature as well as the keys.
            computed = KeyLogChain.ComputeEntryHash(
                entry.PreviousHash, entry.UserId, entry.Generation,
                entry.EncryptionPublicKey, entry.SigningPublicKey, entry.StatementSignature, entry.CreatedAt);
        }
        catch (ArgumentException)
        {
            // An entry whose hash cannot be computed is a mismatch, and it breaks the chain like any other one.
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(computed, entry.Hash);
    }
}

/// <summary>
/// Entries is null when the chain did not verify. Head is then whatever head was last seen, or
/// genesis.
/// </summary>
public sealed record AuditedKeyLog(IReadOnlyList<KeyLogRecord>? Entries, byte[] Head);
