/*
 * Immutable records mirror the parts of the Hetzner servers response and error envelope that the
 * import code reads. Each property is bound to its snake_case JSON name. HetznerJsonContext
 * generates serialisation code for the two root types, HetznerServersPage and
 * HetznerErrorEnvelope, and the nested records are reached through them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalraVo.Client.Import;

/// <summary>
/// Subset of GET /servers — only the fields the import flow consumes.
/// Unknown properties are ignored so additive Hetzner changes can't break parsing.
/// </summary>
public sealed record HetznerServersPage(
    [property: JsonPropertyName("servers")] IReadOnlyList<HetznerServerDto>? Servers,
    [property: JsonPropertyName("meta")] HetznerMetaDto? Meta);

/// <summary>
/// Id is a non-nullable long, so a server object without an id deserialises with Id 0. Every other
/// field is nullable and stays null when absent.
/// </summary>
public sealed record HetznerServerDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("public_net")] HetznerPublicNetDto? PublicNet,
    [property: JsonPropertyName("private_net")] IReadOnlyList<HetznerPrivateNetDto>? PrivateNet,
    [property: JsonPropertyName("server_type")] HetznerNamedDto? ServerType,
    [property: JsonPropertyName("datacenter")] HetznerDatacenterDto? Datacenter,
    [property: JsonPropertyName("image")] HetznerNamedDto? Image,
    [property: JsonPropertyName("labels")] IReadOnlyDictionary<string, string>? Labels);

/// <summary>
/// Only IPv4 is read for the Host address; when ipv4 or its ip is missing, the mapper falls back to
/// the server name.
/// </summary>
public sealed record HetznerPublicNetDto(
    [property: JsonPropertyName("ipv4")] HetznerIpDto? IPv4,
    [property: JsonPropertyName("ipv6")] HetznerIpDto? IPv6);

public sealed record HetznerIpDto([property: JsonPropertyName("ip")] string? Ip);

public sealed record HetznerPrivateNetDto([property: JsonPropertyName("ip")] string? Ip);

public sealed record HetznerDatacenterDto(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("location")] HetznerLocationDto? Location);

public sealed record HetznerLocationDto(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("city")] string? City,
    [property: JsonPropertyName("country")] string? Country);

/// <summary>Type/image reference — only name is consumed.</summary>
public sealed record HetznerNamedDto([property: JsonPropertyName("name")] string? Name);

public sealed record HetznerMetaDto([property: JsonPropertyName("pagination")] HetznerPaginationDto? Pagination);

/// <summary>
/// A null NextPage, whether omitted or sent as null, marks the last page and ends the loop in
/// ListServersAsync.
/// </summary>
public sealed record HetznerPaginationDto([property: JsonPropertyName("next_page")] int? NextPage);

/// <summary>Hetzner's uniform error envelope: {"error":{"code","message",...}}.</summary>
public sealed record HetznerErrorEnvelope([property: JsonPropertyName("error")] HetznerErrorDto? Error);

/// <summary>
/// Code and Message are both optional; ToException uses the status-based default text when Message
/// is null.
/// </summary>
public sealed record HetznerErrorDto(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("message")] string? Message);

[JsonSourceGenerationOptions(UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip)]
[JsonSerializable(typeof(HetznerServersPage))]
[JsonSerializable(typeof(HetznerErrorEnvelope))]
internal sealed partial class HetznerJsonContext : JsonSerializerContext;
