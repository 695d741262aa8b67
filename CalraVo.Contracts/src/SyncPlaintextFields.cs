/*
 * Defines one immutable record whose eight fields all default, so callers name only fields they
 * set.
 */
using System;

namespace CalraVo.Contracts;

/// <summary>
/// Records compare by value, so two instances with equal fields are equal.
/// </summary>
public sealed record SyncPlaintextFields(
    bool RelayEnabled = false,
    string? Hostname = null,
    int? Port = null,
    Guid? GroupId = null,
    Guid? ParentId = null,
    Guid? RelatedId = null,
    int? Kind = null,
    string? PublicKeyFingerprint = null);
