using System.Security.Cryptography;
using CalraVo.Client.Api;
using CalraVo.Contracts;
using CalraVo.Crypto;
using Xunit;

namespace CalraVo.Tests.Crypto;

public sealed class KeyLogAuditTests
{
    [Fact]
    public async Task A_chained_key_log_verifies_its_recipient_and_a_rewritten_record_breaks_it()
    {
        Guid ann = Guid.NewGuid(), bob = Guid.NewGuid();
        var log = new List<KeyLogRecord>();
        Append(log, ann, 1);
        (byte[] enc, byte[] sig) = Append(log, bob, 1);
        var bobEntry = new DirectoryEntry(bob, "bob@example.test", "Bob", enc, sig, DshCrypto.ComputeFingerprint(enc, sig), 1, 2);

        AuditedKeyLog audited = await KeyLogAudit.ReadAsync(new LogDirectory(log), TestContext.Current.CancellationToken);
        Assert.Equal(RecipientVerdict.Verified, KeyLogAudit.Verify(audited, bobEntry).Verdict);

        log[0] = log[0] with { CreatedAt = log[0].CreatedAt.AddMinutes(1) };
        AuditedKeyLog rewritten = await KeyLogAudit.ReadAsync(new LogDirectory(log), TestContext.Current.CancellationToken);
        Assert.Equal(RecipientVerdict.ChainBroken, KeyLogAudit.Verify(rewritten, bobEntry).Verdict);
    }

    private static (byte[] Encryption, byte[] Signing) Append(List<KeyLogRecord> log, Guid userId, int generation)
    {
        byte[] previous = log.Count == 0 ? KeyLogChain.CreateGenesisPreviousHash() : log[^1].Hash;
        byte[] enc = RandomNumberGenerator.GetBytes(32), sig = RandomNumberGenerator.GetBytes(32), signature = RandomNumberGenerator.GetBytes(64);
        DateTimeOffset at = DateTimeOffset.UtcNow;
        byte[] hash = KeyLogChain.ComputeEntryHash(previous, userId, generation, enc, sig, signature, at);
        log.Add(new KeyLogRecord(log.Count + 1, userId, generation, enc, sig, signature, previous, hash, at));
        return (enc, sig);
    }

    private sealed class LogDirectory(List<KeyLogRecord> log) : IDirectoryApi
    {
        public Task<KeyLogPage> ReadKeyLogAsync(long afterSequence, int? limit, CancellationToken cancellationToken) =>
            Task.FromResult(new KeyLogPage([.. log.Where(r => r.Sequence > afterSequence)], log[^1].Sequence, log[^1].Hash, false));

        public Task<IReadOnlyList<DirectoryEntry>> LookupByEmailAsync(string email, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<DirectoryEntry?> LookupByIdAsync(Guid userId, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
