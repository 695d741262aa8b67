/*
 * Fetches every page of a project's server list from the Hetzner Cloud API and maps each server to
 * a Host. ListServersAsync drives the paging, GetPageAsync builds each page's query, and
 * GetJsonAsync sends the authenticated request and deserialises it through the source-generated
 * HetznerJsonContext. Transport failures, non-success statuses and unreadable bodies surface as
 * HetznerCloudException, and ToException picks the error kind from the status code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CalraVo.Client.Domain;

namespace CalraVo.Client.Import;

/// <summary>
/// Lists the servers of one project. The API token never leaves this class's
/// HttpClient — it must not be logged or surfaced in exception messages.
/// </summary>
public sealed class HetznerCloudClient : IHetznerInventorySource
{
    // Hetzner caps per_page at 50.
    private const int PageSize = 50;

    private readonly HttpClient _http;

    public HetznerCloudClient(HttpClient http) => _http = http;

    public async Task<IReadOnlyList<Host>> ListServersAsync(
        string apiToken,
        int instanceSortOrder,
        CancellationToken ct = default)
    {
        var hosts = new List<Host>();
        // Paging stops when a response has no next_page, which includes a missing meta or
        // pagination object. Servers are ordered by Id within each page, not across pages.
        for (var page = 1; ; page++)
        {
            var dto = await GetPageAsync(apiToken, page, ct).ConfigureAwait(false);
            foreach (var server in (dto.Servers ?? []).OrderBy(s => s.Id))
                hosts.Add(HetznerServerMapper.ToHost(server, instanceSortOrder, endpointId: null));
            if (dto.Meta?.Pagination?.NextPage is not { } next) break;
            page = next - 1; // loop's ++ lands on next_page
        }
        return hosts;
    }

    private async Task<HetznerServersPage> GetPageAsync(string apiToken, int page, CancellationToken ct)
    {
        return await GetJsonAsync<HetznerServersPage>($"servers?per_page={PageSize}&page={page}", apiToken, ct).ConfigureAwait(false);
    }

    private async Task<T> GetJsonAsync<T>(string relativeUrl, string apiToken, CancellationToken ct)
    {
        // A relative URL such as servers?per_page=50&page=1 only resolves if the injected
        // HttpClient has a BaseAddress.
        using var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
        request.Headers.Add("Authorization", $"Bearer {apiToken}");

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is read later
            // inside the using block. Cancellation is not caught here and propagates to the
            // caller.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // The caught exception is not attached as an inner exception, so its details do not
            // reach callers.
            throw new HetznerCloudException(HetznerErrorKind.Network, null, "Hetzner API is not reachable.");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode) throw await ToException(response).ConfigureAwait(false);

            try
            {
                // A JSON null body yields null, which fails the is T test and maps to the same
                // unreadable-response error as malformed JSON.
                return await response.Content
                    .ReadFromJsonAsync(typeof(T), HetznerJsonContext.Default, ct)
                    .ConfigureAwait(false) is T page
                    ? page
                    : throw new HetznerCloudException(HetznerErrorKind.Other, null, "Hetzner returned an unreadable response.");
            }
            catch (JsonException) when (!ct.IsCancellationRequested)
            {
                // The filter lets a JsonException raised after cancellation escape unwrapped, so
                // it is not reported as an unreadable response.
                throw new HetznerCloudException(HetznerErrorKind.Other, null, "Hetzner returned an unreadable response.");
            }
        }
    }

    private static async Task<HetznerCloudException> ToException(HttpResponseMessage response)
    {
        // For example, 403 gives ReadOnlyToken, and a 500 gives Other with the default text
        // "Hetzner API error (500)."
        var (kind, defaultMessage) = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => (HetznerErrorKind.InvalidToken, "Invalid or revoked API token."),
            HttpStatusCode.Forbidden => (HetznerErrorKind.ReadOnlyToken, "Token lacks permissions (a read-only project token suffices)."),
            HttpStatusCode.TooManyRequests => (HetznerErrorKind.RateLimited, "Hetzner API rate limit reached; retry shortly."),
            _ => (HetznerErrorKind.Other, $"Hetzner API error ({(int)response.StatusCode})."),
        };

        string? code = null, message = null;
        try
        {
            // When the body parses, Hetzner's own error message replaces the default text. A body
            // that isn't valid JSON is ignored, so the status-based message still applies.
            var envelope = await response.Content.ReadFromJsonAsync<HetznerErrorEnvelope>(
                HetznerJsonContext.Default.HetznerErrorEnvelope);
            code = envelope?.Error?.Code;
            message = envelope?.Error?.Message;
        }
        catch (JsonException) { }

        return new HetznerCloudException(kind, code, message ?? defaultMessage);
    }
}
