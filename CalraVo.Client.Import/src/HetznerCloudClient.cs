using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraVo.Client.Import;

/// <summary>A Hetzner Cloud request that could not be made or did not return a usable server list.</summary>
public sealed class HetznerCloudException : Exception
{
    public HetznerCloudException(HttpStatusCode? statusCode, string? code, string message)
        : this(statusCode, code, message, null) { }

    public HetznerCloudException(HttpStatusCode? statusCode, string? code, string message, Exception? innerException)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Code = code;
    }

    /// <summary><c>null</c> means no HTTP status came back at all — the token was refused before sending,
    /// or Hetzner was unreachable.</summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>Hetzner's own error code, such as <c>forbidden</c> or <c>rate_limit_exceeded</c>. Null when
    /// it sent something that was not a Hetzner error envelope.</summary>
    public string? Code { get; }

    /// <summary>
    /// Both 401 and 403 count, so a caller can send the user back to the token whether it was wrong
    /// or lacked rights.
    /// </summary>
    public bool IsTokenProblem => StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

/// <summary>
/// Lists a Hetzner Cloud project's servers over the Cloud API.
///
/// <para>This only ever reads, and the token is not kept beyond the call.</para>
/// </summary>
public sealed class HetznerCloudClient
{
    public static readonly Uri CloudApi = new("https://api.hetzner.cloud/v1/", UriKind.Absolute);

    /// <summary>Hetzner's own ceiling, so collecting a page is one request rather than many one-server ones.</summary>
    private const int PerPage = 50;

    /// <summary>Enough for five thousand servers in one project. This is a backstop against looping against a
    /// server that keeps answering with another next page.</summary>
    private const int MaxPages = 100;

    /// <summary>The setting that points the client at another Cloud API root, such as a stand-in; it must end in <c>/v1/</c>.</summary>
    public const string ApiSetting = "CALRAVO_HETZNER_API";

    private readonly HttpClient http;

    /// <summary><see cref="CloudApi"/>, or the address the <see cref="ApiSetting"/> setting names.</summary>
    public static Uri ConfiguredApi =>
        Environment.GetEnvironmentVariable(ApiSetting) is { Length: > 0 } configured ? new Uri(configured, UriKind.Absolute) : CloudApi;

    /// <summary>Talks to the Cloud API with a client of its own.</summary>
    public HetznerCloudClient() : this(new HttpClient { BaseAddress = ConfiguredApi }) { }

    /// <summary>
    /// Asks an already-configured <see cref="HttpClient"/>. Nothing is disposed here — that is the
    /// caller's to do.
    /// </summary>
    public HetznerCloudClient(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        // A caller's client with no BaseAddress is pointed at the configured API, because requests use the
        // relative path "servers?...". An address already set is left alone.
        if (http.BaseAddress is null)
        {
            http.BaseAddress = ConfiguredApi;
        }

        this.http = http;
    }

    /// <summary>
    /// Every server in the project the token belongs to.
    ///
    /// <para>A project can hold many servers and the API answers a page at a time, so this walks them all and
    /// reports <c>"no servers"</c> only when Hetzner really did. An unreachable Hetzner, a rejected token and
    /// an empty but reachable project are three different screens, not one.</para>
    /// </summary>
    public async Task<HetznerImport> ListServersAsync(string token, CancellationToken cancellationToken)
    {
        var bearer = Sanitise(token);

        var servers = new List<HetznerServer>();
        var warnings = new List<string>();

        for (var page = 1; page <= MaxPages; page++)
        {
            var result = await ReadPageAsync(bearer, page, cancellationToken).ConfigureAwait(false);

            // A page without a servers array adds nothing but its pagination is still followed.
            foreach (var server in result.Servers ?? [])
            {
                servers.Add(Convert(server, warnings));
            }

            var next = result.Meta?.Pagination?.NextPage;
            // A next page that is missing or not past the current one ends the walk, so a server
            // echoing the same page number cannot loop until MaxPages.
            if (next is null || next <= page)
            {
                return new HetznerImport(servers, warnings);
            }
        }

        // Reached only when every one of MaxPages pages offered another, so the list holds at most
        // PerPage × MaxPages servers, e.g. 50 × 100 = 5000.
        var listed = servers.Count.ToString(CultureInfo.InvariantCulture);
        warnings.Add($"Stopped after {MaxPages.ToString(CultureInfo.InvariantCulture)} pages. "
                   + $"This list is the first {listed} servers in the project and not all of them.");

        return new HetznerImport(servers, warnings);
    }

    /// <summary>
    /// Trims the token and rejects one with whitespace inside: a token pasted with a stray line break
    /// otherwise turns into "Unauthorized" with nothing visible that differs.
    /// </summary>
    private static string Sanitise(string token)
    {
        // Trimming first lets a token with a trailing newline through; only whitespace left in the
        // middle is refused below.
        var clean = token?.Trim() ?? string.Empty;

        if (clean.Length == 0)
        {
            throw new HetznerCloudException(null, null, "Paste a Hetzner Cloud API token first.");
        }

        foreach (var c in clean)
        {
            // Control characters are checked as well as whitespace, since a pasted token can carry
            // invisible characters that char.IsWhiteSpace does not cover.
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                throw new HetznerCloudException(
                    null,
                    null,
                    "That does not look like a Hetzner Cloud API token — it has a space or a line break in the "
                  + "middle of it. A token is one unbroken run of 64 letters and digits.");
            }
        }

        return clean;
    }

    private async Task<HetznerServersPage> ReadPageAsync(string token, int page, CancellationToken cancellationToken)
    {
        // page and PerPage are formatted invariantly so the query never picks up culture-specific
        // digits.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            string.Create(CultureInfo.InvariantCulture, $"servers?page={page}&per_page={PerPage}"));

        // The token goes only on this request's header, never on the shared HttpClient, so it does
        // not outlive the call.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new HetznerCloudException(null, null, "Could not reach " + CloudApi.Host + ": " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HetznerCloudException(null, null, CloudApi.Host + " did not answer in time.", ex);
        }

        // Disposed on every path out, including the error built by FailureAsync and the JSON
        // failure below, which still read StatusCode first.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await FailureAsync(response, cancellationToken).ConfigureAwait(false);
            }

            try
            {
                var result = await response.Content.ReadFromJsonAsync(
                        HetznerJsonContext.Default.HetznerServersPage,
                        cancellationToken)
                    .ConfigureAwait(false);

                // An empty "null" body yields an empty page with no next page, which ends the walk
                // as if the project had no more servers.
                return result ?? new HetznerServersPage(null, null);
            }
            catch (JsonException ex)
            {
                throw new HetznerCloudException(
                    response.StatusCode,
                    null,
                    CloudApi.Host + " answered with something that is not a server list. That usually means a proxy "
                  + "answered instead of Hetzner.",
                    ex);
            }
        }
    }

    /// <summary>Hetzner's own error envelope is read for its code and message; a body that is not one
    /// leaves only the HTTP status to explain the failure.</summary>
    private static async Task<HetznerCloudException> FailureAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string? code = null;
        string? detail = null;

        try
        {
            var envelope = await response.Content.ReadFromJsonAsync(
                    HetznerJsonContext.Default.HetznerErrorEnvelope,
                    cancellationToken)
                .ConfigureAwait(false);

            code = envelope?.Error?.Code;
            detail = envelope?.Error?.Message;
        }
        catch (JsonException)
        {
            // Not a Hetzner body — fall through to the HTTP status rather than inventing an error.
        }
        catch (NotSupportedException)
        {
            // A content type that cannot be read as JSON at all: fall through to the status.
        }

        // Hetzner's own message is appended after the explanation, so the user sees both the plain
        // reading and the API's words.
        var said = string.IsNullOrEmpty(detail) ? string.Empty : $" Hetzner said: {detail}";

        var explanation = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized =>
                "Hetzner did not accept that token. Cloud API tokens are made per project, in the Hetzner console "
              + "under Security → API tokens, and the value is shown only once — so a token that was written down "
              + "half-copied fails exactly like this.",

            HttpStatusCode.Forbidden =>
                "That token is not allowed to read this project's servers. A read-only token is enough; a token "
              + "scoped to something narrower is not.",

            HttpStatusCode.TooManyRequests =>
                "Hetzner is rate-limiting this token. Give it a minute and start the scan again.",

            HttpStatusCode.NotFound =>
                CloudApi.Host + " has no server list at that address, which should not happen and probably means "
              + "something between here and Hetzner answered instead.",

            _ => (int)response.StatusCode >= 500
                ? "Hetzner Cloud returned " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)
                  + ". That is a fault at their end rather than anything about the token."
                : "Hetzner Cloud returned " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".",
        };

        // Code stays null when the body was not an error envelope, even though StatusCode is set.
        return new HetznerCloudException(response.StatusCode, code, explanation + said);
    }

    private static HetznerServer Convert(HetznerServerDto server, List<string> warnings)
    {
        // A server nobody named is still a server, so it is offered under its id.
        var name = server.Name;
        if (string.IsNullOrWhiteSpace(name))
        {
            // The id keeps the fallback name unique, e.g. id 42 becomes "server-42".
            name = string.Create(CultureInfo.InvariantCulture, $"server-{server.Id}");
            warnings.Add($"A server had no name in the project, so it is offered as {name}.");
        }

        // Every private network address is carried, so a server on two networks keeps both.
        var privateAddresses = (server.PrivateNet ?? [])
            .Select(network => network.Ip)
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Select(ip => ip!)
            .ToList();

        // Hetzner's way of grouping a server is key=value labels; they are carried as text, sorted.
        var labels = (server.Labels ?? new Dictionary<string, string>(StringComparer.Ordinal))
            .Select(label => string.IsNullOrEmpty(label.Value) ? label.Key : label.Key + "=" + label.Value)
            .Order(StringComparer.Ordinal)
            .ToList();

        return new HetznerServer(
            server.Id,
            name,
            string.IsNullOrEmpty(server.Status) ? "unknown" : server.Status!,
            Blank(server.PublicNet?.IPv4?.Ip),
            Blank(server.PublicNet?.IPv6?.Ip),
            privateAddresses,
            Blank(server.ServerType?.Name),
            Where(server.Datacenter),
            Blank(server.Image?.Name),
            labels);
    }

    /// <summary>The location's name together with its city and country, read as one line.</summary>
    private static string? Where(HetznerDatacenterDto? datacenter)
    {
        if (datacenter is null)
        {
            return null;
        }

        var location = datacenter.Location;
        // The location's name wins; the datacenter's own name is used only when the location has
        // none.
        var place = Blank(location?.Name) ?? Blank(datacenter.Name);
        var city = Blank(location?.City);
        var country = Blank(location?.Country);

        // Either part may be missing; with both, "Falkenstein" and "DE" join as "Falkenstein, DE".
        var where = city is not null && country is not null
            ? city + ", " + country
            : city ?? country;

        // With both parts the result reads like "fsn1 · Falkenstein, DE"; with neither it is null.
        return place is not null && where is not null
            ? place + " · " + where
            : place ?? where;
    }

    /// <summary>
    /// Turns empty or whitespace-only text into null so optional fields are either real text or
    /// absent.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
