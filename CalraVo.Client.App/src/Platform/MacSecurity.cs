/*
 * Declares source-generated P/Invoke bindings into Security.framework and CoreFoundation, loaded
 * by absolute framework path, plus a helper that reads exported framework constants. Under
 * CoreFoundation's Create and Copy rule, each non-zero handle returned by a Create or Copy
 * function belongs to the caller and must be passed to CFRelease once.
 */
using System.Runtime.InteropServices;

namespace CalraVo.Client.App.Platform;

/// <summary>
/// Security.framework and CoreFoundation bindings used by the Keychain key protection.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static partial class MacSecurity
{
    internal const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
    internal const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // CFNumberType value for a native int (kCFNumberIntType).
    internal const long CFNumberIntType = 9;

    /// <summary>
    /// OSStatus results from the SecItem calls; ItemNotFound marks a query that matched no item
    /// rather than a general failure.
    /// </summary>
    internal const int Success = 0;
    internal const int ItemNotFound = -25300;

    [LibraryImport(SecurityFramework)]
    internal static partial nint SecKeyCopyPublicKey(nint key);

    [LibraryImport(SecurityFramework)]
    internal static partial int SecItemDelete(nint query);

    [LibraryImport(CoreFoundation)]
    internal static partial void CFRelease(nint handle);

    [LibraryImport(SecurityFramework)]
    internal static partial nint SecAccessControlCreateWithFlags(
        nint allocator, nint protection, AccessControlFlags flags, out nint error);

    [LibraryImport(SecurityFramework)]
    internal static partial nint SecKeyCreateRandomKey(nint parameters, out nint error);

    [LibraryImport(SecurityFramework)]
    internal static partial nint SecKeyCreateEncryptedData(nint key, nint algorithm, nint plaintext, out nint error);

    [LibraryImport(SecurityFramework)]
    internal static partial nint SecKeyCreateDecryptedData(nint key, nint algorithm, nint ciphertext, out nint error);

    [LibraryImport(SecurityFramework)]
    internal static partial int SecItemCopyMatching(nint query, out nint result);

    [LibraryImport(CoreFoundation)]
    internal static partial nint CFDataCreate(nint allocator, nint bytes, nint length);

    /// <summary>
    /// Under the Get rule the pointer belongs to the CFData, is never released on its own, and
    /// stays valid only while that data object lives.
    /// </summary>
    [LibraryImport(CoreFoundation)]
    internal static partial nint CFDataGetBytePtr(nint data);

    [LibraryImport(CoreFoundation)]
    internal static partial nint CFDataGetLength(nint data);

    [LibraryImport(CoreFoundation)]
    internal static partial nint CFNumberCreate(nint allocator, nint theType, nint valuePtr);

    [LibraryImport(CoreFoundation)]
    internal static partial nint CFDictionaryCreate(
        nint allocator, nint keys, nint values, nint numValues, nint keyCallBacks, nint valueCallBacks);

    /// <summary>
    /// Returns zero when the symbol is not exported, so callers must check the result before
    /// placing it in a dictionary or query.
    /// </summary>
    internal static nint Constant(nint library, string symbol)
    {
        // The framework globals are pointers to CFTypeRef values, so the export is dereferenced once.
        return NativeLibrary.TryGetExport(library, symbol, out var address)
            ? Marshal.ReadIntPtr(address)
            : nint.Zero;
    }

    /// <summary>
    /// Bits combine with OR; ulong matches the 64-bit CFOptionFlags width on macOS.
    /// </summary>
    [Flags]
    internal enum AccessControlFlags : ulong
    {
        UserPresence = 1 << 0,
        PrivateKeyUsage = 1 << 30,
    }
}
