/*
 * Turns a failed HTTP response into an exception that carries the status and the server's error
 * code. FromResponse parses the body as JSON and, for an object, takes its code plus detail, then
 * title, as the message. A body that fails to parse, is not an object, or has neither field keeps
 * the raw body as the message.
 */
using System.Net;
using System.Text.Json;

namespace CalraVo.Client.Api;

public sealed class CalraVoApiException : Exception
{
    public CalraVoApiException(HttpStatusCode statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public HttpStatusCode StatusCode { get; }
    public string         Code       { get; }

    internal static CalraVoApiException FromResponse(HttpStatusCode statusCode, string body)
    {
        string? code = null;
        string  message = body;
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                code    = ReadString(root, "code");
                message = ReadString(root, "detail") ?? ReadString(root, "title") ?? body;
            }
        }
        catch (JsonException)
        {
        }

        // A blank message leaves only the status, so a 404 with an empty body becomes "The server
        // returned 404."
        string text = string.IsNullOrWhiteSpace(message)
            ? $"The server returned {(int)statusCode}."
            : $"The server returned {(int)statusCode}: {message}";
        return new CalraVoApiException(statusCode, code!, text);
    }

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
}
