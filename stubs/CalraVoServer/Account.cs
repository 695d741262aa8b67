// Stands in for the CalraVo server's account side: me, enrollment (key statement, binding id_token
// and signature checked, key-log record appended, personal vault created), devices, the directory
// and the hash-chained key log.
using System.Security.Cryptography;
using CalraVo.Contracts;
using CalraVo.Crypto;
using static CalraVoServer.StandIn.CalraVoServerStandIn;

namespace CalraVoServer.StandIn;

internal static class Account
{
    public static void Map(RouteGroupBuilder api, StandInState state)
    {
        api.MapGet("/me", (HttpContext context) =>
        {
            var user = Caller(context);
            lock (state.Gate)
            {
                var enrolled = user.Enrollment?.Request;
                return Results.Json(
                    new MeResponse(
                        user.Id, user.Issuer, user.Subject, user.Email, user.DisplayName,
                        EnrollmentRequired: enrolled is null,
                        enrolled?.Statement.KeyGeneration,
                        enrolled?.WrappedPrivateKey,
                        enrolled?.KdfParameters,
                        state.Vaults.Values.Where(v => v.Grants.ContainsKey(user.Id)).Select(v => Vaults.Summary(v, user.Id)).ToList()),
                    Json.MeResponse);
            }
        });

        api.MapPost("/me/enrollment", async (HttpContext context) =>
        {
            var user = Caller(context);
            var request = await ReadAsync(context, Json.EnrollmentRequest);
            var statement = request.Statement;
            var fields = new KeyStatementFields(
                statement.Version, statement.Issuer, statement.Subject, statement.Email, statement.EncryptionPublicKey,
                statement.SigningPublicKey, statement.KeyGeneration, statement.CreatedAt, statement.DeviceName);
            byte[] canonical;
            try
            {
                canonical = KeyStatementCodec.Encode(fields);
            }
            catch (ArgumentException e)
            {
                return Problem(400, ProblemCodes.InvalidEnrollment, e.Message);
            }
            if (statement.Issuer != user.Issuer || statement.Subject != user.Subject || statement.KeyGeneration != 1)
            {
                return Problem(400, ProblemCodes.InvalidEnrollment, "The key statement names another identity or generation.");
            }
            if (!DshSignatures.VerifyKeyStatement(statement.SigningPublicKey, canonical, request.StatementSignature))
            {
                return Problem(400, ProblemCodes.InvalidEnrollment, "The key statement's signature does not verify.");
            }
            // The id_token binds the statement: its nonce is the statement's hash, its subject the caller.
            var claims = IdentityProvider.ReadIdToken(request.IdentityProviderToken);
            if (claims is null
                || (string?)claims["nonce"] != KeyStatementCodec.ToNonce(KeyStatementCodec.ComputeBinding(canonical))
                || (string?)claims["sub"] != user.Subject)
            {
                return Problem(400, ProblemCodes.InvalidEnrollment, "The identity provider token does not bind this key statement.");
            }

            var now = DateTimeOffset.UtcNow;
            lock (state.Gate)
            {
                if (user.Enrollment is not null)
                {
                    return Problem(409, ProblemCodes.AlreadyEnrolled, "This account is already enrolled.");
                }
                var personal = request.PersonalVault;
                if (state.Vaults.ContainsKey(personal.VaultId))
                {
                    return Problem(409, ProblemCodes.VaultConflict, "A vault with this id exists.");
                }

                var previous = state.KeyLog.Count == 0 ? KeyLogChain.CreateGenesisPreviousHash() : state.KeyLog[^1].Hash;
                var at = KeyLogChain.TruncateTimestamp(now);
                var record = new KeyLogRecord(
                    state.KeyLog.Count + 1, user.Id, statement.KeyGeneration, statement.EncryptionPublicKey, statement.SigningPublicKey,
                    request.StatementSignature, previous,
                    KeyLogChain.ComputeEntryHash(previous, user.Id, statement.KeyGeneration, statement.EncryptionPublicKey,
                        statement.SigningPublicKey, request.StatementSignature, at),
                    at);
                state.KeyLog.Add(record);

                var vault = new Vault { Id = personal.VaultId, Name = personal.Name, IsPersonal = true };
                vault.Grants[user.Id] = new Grant(user.Id, now) { Wraps = { [1] = personal.WrappedVaultKey } };
                state.Vaults[vault.Id] = vault;

                Guid? deviceId = null;
                if (request.DevicePublicKey is { } devicePublicKey)
                {
                    deviceId = Guid.NewGuid();
                    user.Devices[deviceId.Value] = new RegisterDeviceRequest(statement.DeviceName, devicePublicKey, request.DeviceWrappedPrivateKey);
                }

                var fingerprint = DshCrypto.ComputeFingerprint(statement.EncryptionPublicKey, statement.SigningPublicKey);
                user.Enrollment = new Enrollment(request, fingerprint, record.Sequence);
                return Results.Json(
                    new EnrollmentResponse(user.Id, statement.KeyGeneration, fingerprint, vault.Id, deviceId, record.Sequence),
                    Json.EnrollmentResponse);
            }
        });

        api.MapPost("/me/devices", async (HttpContext context) =>
        {
            var user = Caller(context);
            var request = await ReadAsync(context, Json.RegisterDeviceRequest);
            if (string.IsNullOrWhiteSpace(request.Name) || request.PublicKey is not { Length: 32 } || request.WrappedPrivateKey is not { Length: > 0 })
            {
                return Problem(400, ProblemCodes.InvalidDeviceRegistration, "A device needs a name, a 32-byte public key and a wrapped private key.");
            }
            lock (state.Gate)
            {
                if (user.Enrollment is null)
                {
                    return Problem(428, ProblemCodes.EnrollmentRequired, "Enroll before registering a device.");
                }
                var id = Guid.NewGuid();
                user.Devices[id] = request;
                return Results.Json(new RegisterDeviceResponse(id, DateTimeOffset.UtcNow), Json.RegisterDeviceResponse);
            }
        });

        api.MapDelete("/me/devices/{deviceId:guid}", (Guid deviceId, HttpContext context) =>
        {
            var user = Caller(context);
            lock (state.Gate)
            {
                return user.Devices.Remove(deviceId) ? Results.NoContent() : Problem(404, "not-found", "No such device.");
            }
        });

        api.MapGet("/directory", (HttpRequest request) =>
        {
            var email = request.Query["email"].ToString();
            Guid.TryParse(request.Query["userId"], out var userId);
            if (email.Length == 0 && userId == Guid.Empty)
            {
                return Problem(400, ProblemCodes.MalformedRequest, "Look up by email or userId.");
            }
            lock (state.Gate)
            {
                // Only enrolled accounts have keys to list.
                var found = state.Users.Values
                    .Where(u => u.Enrollment is not null && (email.Length > 0 ? string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) : u.Id == userId))
                    .Select(u => Entry(u, u.Enrollment!))
                    .ToList();
                return Results.Json<IReadOnlyList<DirectoryEntry>>(found, Json.IReadOnlyListDirectoryEntry);
            }
        });

        api.MapGet("/keylog", (HttpRequest request) =>
        {
            long.TryParse(request.Query["after"], out var after);
            var limit = int.TryParse(request.Query["limit"], out var asked) ? Math.Clamp(asked, 1, 500) : 500;
            lock (state.Gate)
            {
                var page = state.KeyLog.Where(r => r.Sequence > after).Take(limit).ToList();
                return Results.Json(
                    new KeyLogPage(
                        page,
                        state.KeyLog.Count,
                        state.KeyLog.Count == 0 ? KeyLogChain.CreateGenesisPreviousHash() : state.KeyLog[^1].Hash,
                        page.Count > 0 && page[^1].Sequence < state.KeyLog.Count),
                    Json.KeyLogPage);
            }
        });
    }

    private static DirectoryEntry Entry(User user, Enrollment enrollment)
    {
        var statement = enrollment.Request.Statement;
        return new DirectoryEntry(
            user.Id, user.Email, user.DisplayName, statement.EncryptionPublicKey, statement.SigningPublicKey,
            enrollment.Fingerprint, statement.KeyGeneration, enrollment.KeyLogSequence);
    }

    /// <summary>Call under the gate: the enrolled user's current key fingerprint, or null.</summary>
    public static byte[]? Fingerprint(StandInState state, Guid userId) =>
        state.Users.GetValueOrDefault(userId)?.Enrollment?.Fingerprint;

    public static bool SameBytes(byte[]? a, byte[]? b) =>
        a is not null && b is not null && CryptographicOperations.FixedTimeEquals(a, b);
}
