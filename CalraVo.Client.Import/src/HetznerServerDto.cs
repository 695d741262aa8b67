/*
 * Records for binding a server JSON object with System.Text.Json, where each property reads the
 * snake_case key named in its JsonPropertyName attribute. The nested records hold addresses, type,
 * datacenter location and image, and each nested reference is nullable, so callers must check for
 * null before reading addresses or names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalraVo.Client.Import;

internal sealed record HetznerServerDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("public_net")] HetznerPublicNetDto? PublicNet,
    [property: JsonPropertyName("private_net")] IReadOnlyList<HetznerPrivateNetDto>? PrivateNet,
    [property: JsonPropertyName("server_type")] HetznerNamedDto? ServerType,
    [property: JsonPropertyName("datacenter")] HetznerDatacenterDto? Datacenter,
    [property: JsonPropertyName("image")] HetznerNamedDto? Image,
    [property: JsonPropertyName("labels")] IReadOnlyDictionary<string, string>? Labels);

internal sealed record HetznerPublicNetDto(
    [property: JsonPropertyName("ipv4")] HetznerIpDto? IPv4,
    [property: JsonPropertyName("ipv6")] HetznerIpDto? IPv6);

/// <summary>
/// The same shape serves both the IPv4 and the IPv6 entry, and either address may be null.
/// </summary>
internal sealed record HetznerIpDto([property: JsonPropertyName("ip")] string? Ip);

internal sealed record HetznerPrivateNetDto([property: JsonPropertyName("ip")] string? Ip);

internal sealed record HetznerNamedDto([property: JsonPropertyName("name")] string? Name);

internal sealed record HetznerDatacenterDto(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("location")] HetznerLocationDto? Location);

internal sealed record HetznerLocationDto(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("city")] string? City,
    [property: JsonPropertyName("country")] string? Country);

/// <summary>
/// Wraps the object under the "error" key, and Error is null when that key is absent or null.
/// </summary>
internal sealed record HetznerErrorEnvelope([property: JsonPropertyName("error")] HetznerErrorDto? Error);
