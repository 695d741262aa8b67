/*
 * Groups a key statement's identity strings, encryption and signing public key bytes, generation,
 * creation time and optional device name.
 */
using System;
using NSec.Cryptography;

namespace CalraVo.Crypto;

/// <summary>
/// Record equality compares the byte arrays by reference, so copies with identical key bytes are
/// unequal.
/// </summary>
public sealed record KeyStatementFields(
    int Version,
    string Issuer,
    string Subject,
    string Email,
    Byte[] EncryptionPublicKey,
    Byte[] SigningPublicKey,
    int KeyGeneration,
    DateTimeOffset CreatedAt,
    string? DeviceName);
