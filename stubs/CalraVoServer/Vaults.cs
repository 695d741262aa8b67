// Stands in for the CalraVo server's vaults: rename and delete, grants (a wrap per recipient and key
// generation), rekey, and sync. Sync keeps a version per record and one change sequence per vault:
// a push applies only at the expected version, a pull pages by the sequence the cursor names. The
// server never opens a payload.
using CalraVo.Contracts;
using static CalraVoServer.StandIn.CalraVoServerStandIn;

namespace CalraVoServer.StandIn;

internal static class Vaults
{
    private const int ReadFlag = 1;
    private const int WriteFlag = 2;

    public static void Map(RouteGroupBuilder api, StandInState state, int maxPush)
    {
        var vaults = api.MapGroup("/vaults/{vaultId:guid}");

        vaults.MapPut("", async (Guid vaultId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.UpdateVaultRequest);
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Problem(400, ProblemCodes.MalformedRequest, "A vault needs a name.");
            }
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                vault.Name = request.Name;
                state.Notify(vault.Grants.Keys, new VaultEvent(VaultEventKinds.VaultsChanged, null, null, null, null, null));
                return Results.Json(Summary(vault, Caller(context).Id), Json.VaultSummary);
            }
        });

        vaults.MapDelete("", (Guid vaultId, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                state.Vaults.Remove(vaultId);
                state.Notify(vault.Grants.Keys, new VaultEvent(VaultEventKinds.VaultsChanged, null, null, null, null, null));
                return Results.NoContent();
            }
        });

        vaults.MapGet("/grants", (Guid vaultId, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                var grants = vault.Grants
                    .OrderBy(g => g.Value.CreatedAt)
                    .Select(g =>
                    {
                        var user = state.Users[g.Key];
                        var newest = g.Value.Wraps.Keys.Max();
                        return new VaultGrantSummary(
                            user.Id, user.Email, user.DisplayName, newest,
                            newest == vault.KeyGeneration ? VaultGrantState.Active : VaultGrantState.AwaitingRewrap,
                            g.Value.GranterUserId, g.Value.CreatedAt, null);
                    })
                    .ToList();
                return Results.Json(new VaultGrantsResponse(vault.Id, vault.KeyGeneration, vault.RekeyRequired, grants), Json.VaultGrantsResponse);
            }
        });

        vaults.MapPost("/grants", async (Guid vaultId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.IssueVaultGrantRequest);
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                if (Account.Fingerprint(state, request.RecipientUserId) is not { } fingerprint)
                {
                    return Problem(404, ProblemCodes.NoSuchAccount, "The recipient has no enrolled key.");
                }
                if (!Account.SameBytes(fingerprint, request.RecipientKeyFingerprint))
                {
                    return Problem(422, ProblemCodes.InvalidVaultGrant, "The grant is wrapped to a key the recipient does not hold.");
                }
                if (request.KeyGeneration < 1 || request.KeyGeneration > vault.KeyGeneration || request.WrappedVaultKey is not { Length: > 0 })
                {
                    return Problem(422, ProblemCodes.InvalidVaultGrant, $"The vault is at key generation {vault.KeyGeneration}.");
                }
                if (!vault.Grants.TryGetValue(request.RecipientUserId, out var grant))
                {
                    vault.Grants[request.RecipientUserId] = grant = new Grant(Caller(context).Id, DateTimeOffset.UtcNow);
                }
                grant.Wraps[request.KeyGeneration] = request.WrappedVaultKey;
                state.Notify([request.RecipientUserId], new VaultEvent(VaultEventKinds.VaultsChanged, null, null, null, null, null));
                return Results.NoContent();
            }
        });

        vaults.MapDelete("/grants/{userId:guid}", (Guid vaultId, Guid userId, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                if (!vault.Grants.Remove(userId))
                {
                    return Problem(404, "not-found", "That user holds no grant to this vault.");
                }
                // The one removed still knows the current key: the vault wants a new one.
                vault.RekeyRequired = true;
                state.Notify([userId], new VaultEvent(VaultEventKinds.VaultsChanged, null, null, null, null, null));
                return Results.NoContent();
            }
        });

        vaults.MapPost("/rekey", async (Guid vaultId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.RekeyVaultRequest);
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                if (request.KeyGeneration != vault.KeyGeneration + 1 || request.WrappedVaultKey is not { Length: > 0 })
                {
                    return Problem(409, ProblemCodes.VaultConflict, $"The vault is at key generation {vault.KeyGeneration}; a rekey names the next one.");
                }
                // The caller's wrap becomes current; everyone else awaits a rewrap at the new generation.
                vault.KeyGeneration = request.KeyGeneration;
                vault.RekeyRequired = false;
                vault.Grants[Caller(context).Id].Wraps[request.KeyGeneration] = request.WrappedVaultKey;
                state.Notify(vault.Grants.Keys, new VaultEvent(VaultEventKinds.VaultsChanged, null, null, null, null, null));
                return Results.Json(Summary(vault, Caller(context).Id), Json.VaultSummary);
            }
        });

        vaults.MapPost("/sync/pull", async (Guid vaultId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.SyncPullRequest);
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                long after = 0;
                if (request.Cursor is not null && (!long.TryParse(request.Cursor, out after) || after < 0 || after > vault.Sequence))
                {
                    return Problem(400, ProblemCodes.InvalidCursor, "The cursor is not one this vault issued.");
                }
                var limit = Math.Clamp(request.Limit ?? 500, 1, 1000);
                var matching = vault.Records.Values
                    .Where(r => r.ChangeSequence > after && (request.EntityTypes is null || request.EntityTypes.Contains(r.EntityType)))
                    .OrderBy(r => r.ChangeSequence)
                    .Take(limit + 1)
                    .ToList();
                var hasMore = matching.Count > limit;
                var page = matching.Take(limit).ToList();
                return Results.Json(
                    new SyncPullResponse(
                        page,
                        (hasMore ? page[^1].ChangeSequence : vault.Sequence).ToString(),
                        hasMore,
                        DateTimeOffset.UtcNow,
                        vault.KeyGeneration),
                    Json.SyncPullResponse);
            }
        });

        vaults.MapPost("/sync/push", async (Guid vaultId, HttpContext context) =>
        {
            var request = await ReadAsync(context, Json.SyncPushRequest);
            if (request.Operations.Count > maxPush)
            {
                return Problem(413, ProblemCodes.PushBatchTooLarge, $"At most {maxPush} operations per push.");
            }
            lock (state.Gate)
            {
                if (Reach(state, vaultId, context, out var vault) is { } refused)
                {
                    return refused;
                }
                var results = request.Operations.Select(operation => Apply(vault, operation)).ToList();
                if (results.Any(r => r.Status == SyncOperationStatus.Applied))
                {
                    state.Notify(vault.Grants.Keys, new VaultEvent(
                        VaultEventKinds.VaultChanged, vault.Id, vault.Sequence, vault.KeyGeneration, DateTimeOffset.UtcNow, null));
                }
                return Results.Json(new SyncPushResponse(results, vault.Sequence.ToString()), Json.SyncPushResponse);
            }
        });
    }

    /// <summary>The vault as this caller sees it: their wrap at the current generation and at the older ones.</summary>
    public static VaultSummary Summary(Vault vault, Guid userId)
    {
        var wraps = vault.Grants[userId].Wraps;
        return new VaultSummary(
            vault.Id, vault.Name, vault.IsPersonal, vault.TeamId, vault.KeyGeneration, ReadFlag | WriteFlag,
            wraps.GetValueOrDefault(vault.KeyGeneration)!,
            vault.RekeyRequired,
            wraps.Where(w => w.Key < vault.KeyGeneration).Select(w => new VaultKeyWrap(w.Key, w.Value)).ToList());
    }

    /// <summary>Call under the gate: null when the caller holds a grant to the vault, else the refusal.</summary>
    private static IResult? Reach(StandInState state, Guid vaultId, HttpContext context, out Vault vault)
    {
        if (!state.Vaults.TryGetValue(vaultId, out vault!))
        {
            return Problem(404, "not-found", "No such vault.");
        }
        return vault.Grants.ContainsKey(Caller(context).Id) ? null : Problem(403, ProblemCodes.Forbidden, "You hold no grant to this vault.");
    }

    private static SyncPushResult Apply(Vault vault, SyncPushOperation operation)
    {
        if (vault.Applied.TryGetValue(operation.OperationId, out var earlier))
        {
            return earlier with { Status = SyncOperationStatus.Duplicate };
        }
        if (operation.EntityType == SyncEntityType.Unspecified
            || operation.Operation is not (SyncOperation.Upsert or SyncOperation.Delete)
            || (operation.Operation == SyncOperation.Upsert && operation.Payload is null && operation.PlaintextFields is null))
        {
            return Result(operation, SyncOperationStatus.Invalid, detail: "An upsert carries a payload or fields; type and operation are required.");
        }

        var key = (operation.EntityType, operation.EntityId);
        var current = vault.Records.GetValueOrDefault(key);
        if (current is null && operation.Operation == SyncOperation.Delete)
        {
            return Result(operation, SyncOperationStatus.Invalid, detail: "There is no such record to delete.");
        }
        if (current?.Version != operation.ExpectedVersion)
        {
            return Result(operation, SyncOperationStatus.Conflict, server: current, detail: "The record is not at the expected version.");
        }

        // The next version is expected + 1: the payload's AAD already says so.
        var change = new SyncChange(
            operation.EntityType, operation.EntityId, operation.Operation, (current?.Version ?? 0) + 1, ++vault.Sequence,
            operation.Operation == SyncOperation.Delete ? null : operation.Payload,
            operation.Operation == SyncOperation.Delete ? null : operation.PlaintextFields,
            DateTimeOffset.UtcNow);
        vault.Records[key] = change;
        var applied = new SyncPushResult(operation.OperationId, SyncOperationStatus.Applied, change.Version, change.ChangeSequence, null, null);
        vault.Applied[operation.OperationId] = applied;
        return applied;
    }

    private static SyncPushResult Result(SyncPushOperation operation, SyncOperationStatus status, SyncChange? server = null, string? detail = null) =>
        new(operation.OperationId, status, null, null, server, detail);
}
