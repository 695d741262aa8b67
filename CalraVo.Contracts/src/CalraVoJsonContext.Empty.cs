using System.Text.Json.Serialization;

namespace CalraVo.Contracts;

public sealed partial class CalraVoJsonContext : JsonSerializerContext
{
}
