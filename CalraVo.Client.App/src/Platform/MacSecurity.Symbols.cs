/*
 * Resolves, once per process, the CoreFoundation and Security framework symbols needed to build
 * keychain and Secure Enclave key queries, and provides a scope that releases CoreFoundation
 * objects. Resolve returns a cached MacSymbols whose properties hold the looked-up handles, or
 * zero for any that could not be found. Because a failed load yields an instance with zero handles
 * rather than throwing, callers should check Complete before using any handle. CoreFoundationScope
 * records handles passed through Keep and releases them together through MacSecurity.CFRelease
 * when disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace CalraVo.Client.App.Platform;

[SupportedOSPlatform("macos")]
internal sealed class CoreFoundationScope : IDisposable
{
    /// <summary>
    /// Handles in the order Keep received them; this scope owns one release of each.
    /// </summary>
    private readonly List<nint> owned = [];
    private bool disposed;

    internal nint Keep(nint handle)
    {
        if (handle != IntPtr.Zero)
        {
            owned.Add(handle);
        }

        return handle; // Nothing to release for IntPtr.Zero.
    }

    public void Dispose()
    {
        // A second Dispose returns here, so no handle is released twice.
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Releases newest first: handles kept as A then B are released B, then A.
        for (var i = owned.Count - 1; i >= 0; i--)
        {
            MacSecurity.CFRelease(owned[i]);
        }

        // Emptying the list means a Keep after disposal is recorded but never released.
        owned.Clear();
    }
}

[SupportedOSPlatform("macos")]
internal sealed class MacSymbols
{
    /// <summary>
    /// ExecutionAndPublication runs Load at most once, even when threads race on Resolve. Its
    /// result, including an incomplete one, is cached for the life of the process and never
    /// retried.
    /// </summary>
    private static readonly Lazy<MacSymbols> Cached = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    private MacSymbols()
    {
    }

    /// <summary>
    /// Every property is init-only, so this answer cannot change after Load, although it is
    /// recomputed on each read.
    /// </summary>
    internal bool Complete => AllResolved();

    internal nint True { get; private init; }
    internal nint TypeDictionaryKeyCallBacks { get; private init; }
    internal nint TypeDictionaryValueCallBacks { get; private init; }
    internal nint Class { get; private init; }
    internal nint ClassKey { get; private init; }
    internal nint ReturnRef { get; private init; }
    internal nint UseDataProtectionKeychain { get; private init; }
    internal nint UseOperationPrompt { get; private init; }
    internal nint AttrKeyType { get; private init; }
    internal nint AttrKeySizeInBits { get; private init; }
    internal nint AttrTokenId { get; private init; }
    internal nint AttrIsPermanent { get; private init; }
    internal nint AttrApplicationTag { get; private init; }
    internal nint AttrAccessControl { get; private init; }
    internal nint PrivateKeyAttrs { get; private init; }
    internal nint KeyTypeEcSecPrimeRandom { get; private init; }
    internal nint TokenIdSecureEnclave { get; private init; }
    internal nint AccessibleWhenUnlockedThisDeviceOnly { get; private init; }
    internal nint EciesAlgorithm { get; private init; }

    /// <summary>
    /// Every caller gets the same instance.
    /// </summary>
    internal static MacSymbols Resolve() => Cached.Value;

    private static MacSymbols Load()
    {
        try
        {
            // The Security framework is tried only if CoreFoundation loaded; failing either
            // returns an instance with every handle zero.
            if (!NativeLibrary.TryLoad(MacSecurity.CoreFoundation, out var core)
                || !NativeLibrary.TryLoad(MacSecurity.SecurityFramework, out var sec))
            {
                return new MacSymbols();
            }

            // CFTypeDictionary callback records are exported *data*, not
            // constants: their addresses are used as they are.
            var keyCallBacks = NativeLibrary.TryGetExport(core, "kCFTypeDictionaryKeyCallBacks", out var kcb)
                ? kcb : IntPtr.Zero;
            // A missing callback export leaves zero here, which makes Complete false instead of
            // throwing.
            var valueCallBacks = NativeLibrary.TryGetExport(core, "kCFTypeDictionaryValueCallBacks", out var vcb)
                ? vcb : IntPtr.Zero;

            // Properties are set through MacSecurity.Constant; any it leaves at zero show up as
            // incomplete through Complete.
            return new MacSymbols
            {
                True = MacSecurity.Constant(core, "kCFBooleanTrue"),
                TypeDictionaryKeyCallBacks = keyCallBacks,
                TypeDictionaryValueCallBacks = valueCallBacks,
                Class = MacSecurity.Constant(sec, "kSecClass"),
                ClassKey = MacSecurity.Constant(sec, "kSecClassKey"),
                ReturnRef = MacSecurity.Constant(sec, "kSecReturnRef"),
                UseDataProtectionKeychain = MacSecurity.Constant(sec, "kSecUseDataProtectionKeychain"),
                UseOperationPrompt = MacSecurity.Constant(sec, "kSecUseOperationPrompt"),
                AttrKeyType = MacSecurity.Constant(sec, "kSecAttrKeyType"),
                AttrKeySizeInBits = MacSecurity.Constant(sec, "kSecAttrKeySizeInBits"),
                AttrTokenId = MacSecurity.Constant(sec, "kSecAttrTokenID"),
                AttrIsPermanent = MacSecurity.Constant(sec, "kSecAttrIsPermanent"),
                AttrApplicationTag = MacSecurity.Constant(sec, "kSecAttrApplicationTag"),
                AttrAccessControl = MacSecurity.Constant(sec, "kSecAttrAccessControl"),
                PrivateKeyAttrs = MacSecurity.Constant(sec, "kSecPrivateKeyAttrs"),
                KeyTypeEcSecPrimeRandom = MacSecurity.Constant(sec, "kSecAttrKeyTypeECSECPrimeRandom"),
                TokenIdSecureEnclave = MacSecurity.Constant(sec, "kSecAttrTokenIDSecureEnclave"),
                AccessibleWhenUnlockedThisDeviceOnly = MacSecurity.Constant(sec, "kSecAttrAccessibleWhenUnlockedThisDeviceOnly"),
                EciesAlgorithm = MacSecurity.Constant(sec, "kSecKeyAlgorithmECIESEncryptionCofactorX963SHA256AESGCM"),
            };
        }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException)
        {
            // Handled like a failed TryLoad: an empty instance, so callers see Complete as false.
            return new MacSymbols();
        }
    }

    /// <summary>
    /// True only when every one of the handles above is nonzero; a single missing symbol makes the
    /// whole set unusable.
    /// </summary>
    private bool AllResolved() => True != IntPtr.Zero && TypeDictionaryKeyCallBacks != IntPtr.Zero
        && TypeDictionaryValueCallBacks != IntPtr.Zero && Class != IntPtr.Zero && ClassKey != IntPtr.Zero
        && ReturnRef != IntPtr.Zero && UseDataProtectionKeychain != IntPtr.Zero
        && UseOperationPrompt != IntPtr.Zero && AttrKeyType != IntPtr.Zero
        && AttrKeySizeInBits != IntPtr.Zero && AttrTokenId != IntPtr.Zero && AttrIsPermanent != IntPtr.Zero
        && AttrApplicationTag != IntPtr.Zero && AttrAccessControl != IntPtr.Zero
        && PrivateKeyAttrs != IntPtr.Zero && KeyTypeEcSecPrimeRandom != IntPtr.Zero
        && TokenIdSecureEnclave != IntPtr.Zero && AccessibleWhenUnlockedThisDeviceOnly != IntPtr.Zero
        && EciesAlgorithm != IntPtr.Zero;
}
