using System.Text.Json.Serialization;

namespace CalraVo.Client.Domain
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip)]
    [JsonSerializable(typeof(HostPayloadDocument))]
    internal sealed partial class HostPayloadJsonContext : JsonSerializerContext
    {
    }
}
