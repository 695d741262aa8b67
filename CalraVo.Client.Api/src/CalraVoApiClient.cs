/*
 * Maps each API operation to one HTTP request against a relative path, with request bodies
 * serialized and responses deserialized through the source-generated type info in
 * CalraVoJsonContext. Every public method funnels into one of four private helpers.
 * GetAnonymousAsync sends without credentials. SendAsync and SendNoContentAsync attach a bearer
 * token, and SendAsync hands off to SendCoreAsync for deserialization. DeleteAsync turns a 404
 * into false. Each authenticated call asks the token provider for a token at send time, and any
 * non-success status becomes a CalraVoApiException carrying the status code and the raw response
 * text. Because paths are relative, the shared HttpClient must have its BaseAddress set before any
 * call.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CalraVo.Client.Auth;
using CalraVo.Contracts;

namespace CalraVo.Client.Api;

/// <summary>
/// Client for the CalraVo control-plane HTTP API: account and device enrollment, sync, team and
/// membership administration, the user directory, the key log, vault grants and relay tickets.
/// One <see cref="HttpClient"/> and one <see cref="IAccessTokenProvider"/> are shared across all of them.
/// </summary>
public sealed class CalraVoApiClient(HttpClient http, IAccessTokenProvider tokens) : IAccountApi, ISyncApi, ITeamApi, IDirectoryApi, IVaultGrantApi, IRelayApi
{
    /// <summary>
    /// Every helper sends through this client; a relative request URI cannot be sent by an
    /// HttpClient without a BaseAddress, so that must point at the server.
    /// </summary>
    private HttpClient http = http;
    /// <summary>
    /// Consulted once per authenticated request rather than once per client instance, so whatever
    /// refresh the provider performs applies on each call; the metadata and configuration reads
    /// never touch it.
    /// </summary>
    private IAccessTokenProvider tokens = tokens;

    /// <summary>
    /// These paths are joined to the client's BaseAddress; all sit under /api/v1 except the
    /// configuration document, which lives at a well-known location outside the versioned prefix.
    /// </summary>
    private const string MetaPath = "/api/v1/meta";
    private const string ConfigurationPath = "/.well-known/calravo-configuration";
    private const string MePath = "/api/v1/me";
    private const string EnrollmentPath = "/api/v1/me/enrollment";
    private const string DevicesPath = "/api/v1/me/devices";
    private const string DirectoryPath = "/api/v1/directory";
    private const string KeyLogPath = "/api/v1/keylog";
    private const string TeamsPath = "/api/v1/teams";

    /// <summary>
    /// This and the configuration read go through GetAnonymousAsync, so they work before sign-in or
    /// when no token can be obtained.
    /// </summary>
    public Task<MetaResponse> GetMetaAsync(CancellationToken cancellationToken) =>
        GetAnonymousAsync(MetaPath, CalraVoJsonContext.Default.MetaResponse, cancellationToken);

    public Task<CalraVoConfiguration> GetConfigurationAsync(CancellationToken cancellationToken) =>
        GetAnonymousAsync(ConfigurationPath, CalraVoJsonContext.Default.CalraVoConfiguration, cancellationToken);

    /// <summary>
    /// PortForwardId is always sent as null, so a ticket is only ever requested for the host
    /// itself.
    /// </summary>
    public Task<RelayTicketResponse> IssueRelayTicketAsync(Guid hostId, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            "/api/v1/relay/tickets",
            JsonContent.Create(
                new RelayTicketRequest(hostId, PortForwardId: null),
                CalraVoJsonContext.Default.RelayTicketRequest),
            CalraVoJsonContext.Default.RelayTicketResponse,
            cancellationToken);

    public Task<MeResponse> GetMeAsync(CancellationToken cancellationToken) =>
        SendAsync<MeResponse>(HttpMethod.Get, MePath, content: null, CalraVoJsonContext.Default.MeResponse, cancellationToken);

    /// <summary>
    /// JsonContent.Create serializes with the generated type info; the content becomes the
    /// request's Content and is disposed together with the request when SendAsync's using scope
    /// ends.
    /// </summary>
    public Task<EnrollmentResponse> EnrollAsync(EnrollmentRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            EnrollmentPath,
            JsonContent.Create(request, CalraVoJsonContext.Default.EnrollmentRequest),
            CalraVoJsonContext.Default.EnrollmentResponse,
            cancellationToken);

    public Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            DevicesPath,
            JsonContent.Create(request, CalraVoJsonContext.Default.RegisterDeviceRequest),
            CalraVoJsonContext.Default.RegisterDeviceResponse,
            cancellationToken);

    /// <summary>Revokes one of the caller's own devices; <c>false</c> when the server reports it as not found.</summary>
    public Task<bool> RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken) =>
        DeleteAsync(string.Create(CultureInfo.InvariantCulture, $"{DevicesPath}/{deviceId}"), cancellationToken);

    /// <summary>
    /// A Guid formats in the same hyphenated form under any culture, so plain interpolation here
    /// yields the same path text as the invariant-culture paths elsewhere.
    /// </summary>
    public Task<SyncPullResponse> SyncPullAsync(Guid vaultId, SyncPullRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            $"/api/v1/vaults/{vaultId}/sync/pull",
            JsonContent.Create(request, CalraVoJsonContext.Default.SyncPullRequest),
            CalraVoJsonContext.Default.SyncPullResponse,
            cancellationToken);

    public Task<SyncPushResponse> SyncPushAsync(Guid vaultId, SyncPushRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            $"/api/v1/vaults/{vaultId}/sync/push",
            JsonContent.Create(request, CalraVoJsonContext.Default.SyncPushRequest),
            CalraVoJsonContext.Default.SyncPushResponse,
            cancellationToken);

    /// <summary>
    /// An empty JSON array yields an empty list, while a literal null body is turned into an
    /// exception by SendCoreAsync.
    /// </summary>
    public Task<IReadOnlyList<TeamSummary>> ListTeamsAsync(CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Get,
            TeamsPath,
            content: null,
            CalraVoJsonContext.Default.IReadOnlyListTeamSummary,
            cancellationToken);

    public Task<TeamSummary> CreateTeamAsync(CreateTeamRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            TeamsPath,
            JsonContent.Create(request, CalraVoJsonContext.Default.CreateTeamRequest),
            CalraVoJsonContext.Default.TeamSummary,
            cancellationToken);

    /// <summary>
    /// PUT carries the new team settings in the body and returns the team summary as the server
    /// reports it after the update.
    /// </summary>
    public Task<TeamSummary> UpdateTeamAsync(Guid teamId, UpdateTeamRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Put,
            string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}"),
            JsonContent.Create(request, CalraVoJsonContext.Default.UpdateTeamRequest),
            CalraVoJsonContext.Default.TeamSummary,
            cancellationToken);

    /// <summary>Returns <c>true</c> when the team existed (false only when there was nothing to archive).</summary>
    public Task<bool> ArchiveTeamAsync(Guid teamId, CancellationToken cancellationToken) =>
        DeleteAsync(string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}"), cancellationToken);

    /// <summary>
    /// Only the status matters here: success completes the task with no value, and any non-success
    /// status throws.
    /// </summary>
    public Task TransferTeamOwnershipAsync(Guid teamId, TransferTeamOwnershipRequest request, CancellationToken cancellationToken) =>
        SendNoContentAsync(
            HttpMethod.Post,
            string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}/owner"),
            JsonContent.Create(request, CalraVoJsonContext.Default.TransferTeamOwnershipRequest),
            cancellationToken);

    public Task<IReadOnlyList<TeamMemberSummary>> ListTeamMembersAsync(Guid teamId, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Get,
            string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}/members"),
            content: null,
            CalraVoJsonContext.Default.IReadOnlyListTeamMemberSummary,
            cancellationToken);

    public Task<TeamMemberSummary> AddTeamMemberAsync(Guid teamId, AddTeamMemberRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}/members"),
            JsonContent.Create(request, CalraVoJsonContext.Default.AddTeamMemberRequest),
            CalraVoJsonContext.Default.TeamMemberSummary,
            cancellationToken);

    /// <summary>
    /// The member is chosen by the userId path segment, not by the body; the response is that
    /// member's summary after the role change.
    /// </summary>
    public Task<TeamMemberSummary> ChangeTeamMemberRoleAsync(Guid teamId, Guid userId, ChangeTeamMemberRoleRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Put,
            string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}/members/{userId}/role"),
            JsonContent.Create(request, CalraVoJsonContext.Default.ChangeTeamMemberRoleRequest),
            CalraVoJsonContext.Default.TeamMemberSummary,
            cancellationToken);

    /// <summary>Returns <c>true</c> when the member existed (false only when there was nothing to remove).</summary>
    public Task<bool> RemoveTeamMemberAsync(Guid teamId, Guid userId, CancellationToken cancellationToken) =>
        DeleteAsync(string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}/members/{userId}"), cancellationToken);

    /// <summary>
    /// The vault is created under the team named in the path, and the server's summary of the new
    /// vault is returned.
    /// </summary>
    public Task<VaultSummary> CreateTeamVaultAsync(Guid teamId, CreateTeamVaultRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            string.Create(CultureInfo.InvariantCulture, $"{TeamsPath}/{teamId}/vaults"),
            JsonContent.Create(request, CalraVoJsonContext.Default.CreateTeamVaultRequest),
            CalraVoJsonContext.Default.VaultSummary,
            cancellationToken);

    public Task<IReadOnlyList<DirectoryEntry>> LookupByEmailAsync(string email, CancellationToken cancellationToken)
    {
        // Null, empty or whitespace-only input throws ArgumentException before any token is
        // fetched or request sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        return SendAsync(
            HttpMethod.Get,
            DirectoryPath + "?email=" + Uri.EscapeDataString(email),
            content: null,
            CalraVoJsonContext.Default.IReadOnlyListDirectoryEntry,
            cancellationToken);
    }

    /// <summary>The first matching entry for this account, or <c>null</c> when nothing matches.</summary>
    public async Task<DirectoryEntry?> LookupByIdAsync(Guid userId, CancellationToken cancellationToken)
    {
        var entries = await SendAsync(
            HttpMethod.Get,
            string.Create(CultureInfo.InvariantCulture, $"{DirectoryPath}?userId={userId}"),
            content: null,
            CalraVoJsonContext.Default.IReadOnlyListDirectoryEntry,
            cancellationToken).ConfigureAwait(false);
        // Entries after the first are dropped, and an empty array maps to null instead of
        // throwing.
        return entries.Count == 0 ? null : entries[0];
    }

    public Task<KeyLogPage> ReadKeyLogAsync(long afterSequence, int? limit, CancellationToken cancellationToken)
    {
        // When limit is null the parameter is left out entirely. For example, afterSequence 42
        // with limit 100 gives "/api/v1/keylog?after=42&limit=100", and with no limit gives
        // "/api/v1/keylog?after=42". Invariant culture keeps both numbers in plain digits
        // regardless of the thread's culture.
        var path = limit is { } cap
            ? string.Create(CultureInfo.InvariantCulture, $"{KeyLogPath}?after={afterSequence}&limit={cap}")
            : string.Create(CultureInfo.InvariantCulture, $"{KeyLogPath}?after={afterSequence}");
        return SendAsync(
            HttpMethod.Get,
            path,
            content: null,
            CalraVoJsonContext.Default.KeyLogPage,
            cancellationToken);
    }

    /// <summary>Updates an existing vault and returns its new summary.</summary>
    public Task<VaultSummary> RenameVaultAsync(Guid vaultId, UpdateVaultRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Put,
            string.Create(CultureInfo.InvariantCulture, $"/api/v1/vaults/{vaultId}"),
            JsonContent.Create(request, CalraVoJsonContext.Default.UpdateVaultRequest),
            CalraVoJsonContext.Default.VaultSummary,
            cancellationToken);

    /// <summary>
    /// Deletes a vault; returns <c>true</c> when it existed (false only when there was nothing to remove).
    /// </summary>
    public Task<bool> DeleteVaultAsync(Guid vaultId, CancellationToken cancellationToken) =>
        DeleteAsync(string.Create(CultureInfo.InvariantCulture, $"/api/v1/vaults/{vaultId}"), cancellationToken);

    /// <summary>
    /// Reads the grant list for one vault as a single response object rather than a bare array.
    /// </summary>
    public Task<VaultGrantsResponse> ListVaultGrantsAsync(Guid vaultId, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Get,
            string.Create(CultureInfo.InvariantCulture, $"/api/v1/vaults/{vaultId}/grants"),
            content: null,
            CalraVoJsonContext.Default.VaultGrantsResponse,
            cancellationToken);

    /// <summary>
    /// The response body is ignored; a failed grant surfaces only as the exception thrown by
    /// SendNoContentAsync.
    /// </summary>
    public Task IssueVaultGrantAsync(Guid vaultId, IssueVaultGrantRequest request, CancellationToken cancellationToken) =>
        SendNoContentAsync(
            HttpMethod.Post,
            string.Create(CultureInfo.InvariantCulture, $"/api/v1/vaults/{vaultId}/grants"),
            JsonContent.Create(request, CalraVoJsonContext.Default.IssueVaultGrantRequest),
            cancellationToken);

    /// <summary>
    /// Posts to the vault's rekey path and returns the vault summary as it stands after the rekey.
    /// </summary>
    public Task<VaultSummary> RekeyVaultAsync(Guid vaultId, RekeyVaultRequest request, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            string.Create(CultureInfo.InvariantCulture, $"/api/v1/vaults/{vaultId}/rekey"),
            JsonContent.Create(request, CalraVoJsonContext.Default.RekeyVaultRequest),
            CalraVoJsonContext.Default.VaultSummary,
            cancellationToken);

    /// <summary>
    /// Returns <c>true</c> when the grant was removed, <c>false</c> when the vault has no such
    /// grant for this user (the server replies 404).
    /// </summary>
    public Task<bool> RevokeVaultGrantAsync(Guid vaultId, Guid userId, CancellationToken cancellationToken) =>
        DeleteAsync(string.Create(CultureInfo.InvariantCulture, $"/api/v1/vaults/{vaultId}/grants/{userId}"), cancellationToken);

    /// <summary>
    /// Sends a GET without an <c>Authorization</c> header, for the public endpoints.
    /// </summary>
    private async Task<T> GetAnonymousAsync<T>(string path, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        // No Authorization header is ever set on this request, and the using declaration disposes
        // it once the response has been read.
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        return await SendCoreAsync(request, typeInfo, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the request with a bearer token from <see cref="IAccessTokenProvider.GetAccessTokenAsync"/>.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        // The token is fetched after the request is built; if the provider throws or is cancelled,
        // the using declaration still disposes the request together with its attached content.
        var accessToken = await tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // Uses the standard bearer scheme, producing the header "Authorization: Bearer <token>".
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await SendCoreAsync(request, typeInfo, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For a write whose response body is ignored; a non-success status still
    /// surfaces as <see cref="CalraVoApiException"/>.
    /// </summary>
    private async Task SendNoContentAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        var accessToken = await tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // The response is disposed at the end of the method, and on success its body is never
        // read.
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read as plain text and handed with the status to FromResponse,
            // whatever format the server used.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw CalraVoApiException.FromResponse(response.StatusCode, body);
        }
    }

    /// <summary>
    /// Sends a DELETE: a 404 becomes <c>false</c>, any other success <c>true</c>, and any other
    /// failure a <see cref="CalraVoApiException"/>.
    /// </summary>
    private async Task<bool> DeleteAsync(string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, path);
        var accessToken = await tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // This is checked before the general success test because a 404 would otherwise fall into
        // the failure branch and throw; here it means the target was already absent.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw CalraVoApiException.FromResponse(response.StatusCode, body);
        }
        // Any 2xx status, such as 200 or 204, counts as removed, and the body is not read.
        return true;
    }

    /// <summary>
    /// A non-success status becomes <see cref="CalraVoApiException"/> built from the response body;
    /// a success with an empty body is reported the same way.
    /// </summary>
    private async Task<T> SendCoreAsync<T>(HttpRequestMessage request, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        // Network errors and cancellation raised by HttpClient are not caught here and reach the
        // caller unchanged.
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The thrown exception carries the actual status code, for example 403 or 500, along
            // with the raw body text.
            throw CalraVoApiException.FromResponse(response.StatusCode, body);
        }
        // Deserialization uses the source-generated type info, so a T without an entry in
        // CalraVoJsonContext cannot reach this method.
        var result = await response.Content.ReadFromJsonAsync(typeInfo, cancellationToken).ConfigureAwait(false);
        // A success whose body deserializes to null, such as a literal JSON null, is reported with
        // status OK and the expected type name in the message, for example "...where a MeResponse
        // was expected."
        return result is null
            ? throw new CalraVoApiException(HttpStatusCode.OK, null, $"The server returned an empty body where a {typeof(T).Name} was expected.")
            : result;
    }
}
