namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// What this platform calls "unlock without your passphrase", in the words a
/// user would use — so the dialog reads the same whatever the OS, without
/// pretending a Secure Enclave is a wallet or a fingerprint is a keystore.
///
/// Plain records — no Avalonia types — so the wording is testable without a
/// window.
/// </summary>
internal sealed record DeviceUnlockWording(
    /// <summary>What this platform's keystore is called, as a sentence opener.</summary>
    string Name,
    /// <summary>The one primary action.</summary>
    string Button,
    /// <summary>While we wait on the platform's own prompt.</summary>
    string Wait,
    /// <summary>How it unlocks, for the tip and the profile.</summary>
    string Gesture,
    /// <summary>Where the key actually lives, in words.</summary>
    string Keeper,
    /// <summary>What it needs when it is unavailable.</summary>
    string Needs)
{
    /// <summary>macOS: the Secure Enclave, behind Touch ID or the password.</summary>
    internal static DeviceUnlockWording Mac { get; } = new(
        "Touch ID on this Mac",
        "USE TOUCH ID",
        "Waiting for Touch ID…",
        "Touch ID or your login password",
        "the Secure Enclave holds a device key",
        "That needs a Mac with a Secure Enclave and a login password set.");

    /// <summary>Linux: a device key in the TPM behind a PIN.</summary>
    internal static DeviceUnlockWording Linux { get; } = new(
        "A device PIN on this machine",
        "USE DEVICE PIN",
        "Waiting for your PIN…",
        "a PIN the TPM checks",
        "the TPM holds a device key",
        "That needs a TPM 2.0 this account is allowed to use.");

    /// <summary>Android: biometric unlock over a hardware keystore.</summary>
    internal static DeviceUnlockWording Android { get; } = new(
        "Fingerprint unlock on this phone",
        "USE FINGERPRINT",
        "Waiting for your fingerprint…",
        "your fingerprint",
        "the phone's keystore holds a device key",
        "That needs a screen lock and a keystore willing to release the key.");

    /// <summary>Windows: the TPM behind Windows Hello.</summary>
    internal static DeviceUnlockWording Windows { get; } = new(
        "Windows Hello on this machine",
        "USE WINDOWS HELLO",
        "Waiting for Windows…",
        "a Windows confirmation",
        "the TPM holds a device key",
        "That needs a TPM and a Windows keystore willing to release the key.");

    /// <summary>The pane shown for the platform this build runs on.</summary>
    internal static DeviceUnlockWording ForThisPlatform { get; } =
        OperatingSystem.IsAndroid() ? Android
        : OperatingSystem.IsMacOS() ? Mac
        : OperatingSystem.IsLinux() ? Linux
        : Windows;

    /// <summary>What the panel offers before it has enrolled.</summary>
    internal string Offer =>
        $"Registers this machine so a later launch can open the keychain with {Gesture} instead of your passphrase. Your passphrase keeps working.";

    /// <summary>What the panel shows once enrolled.</summary>
    internal string Registered => $"Registered · {Keeper} that can open the keychain with {Gesture}.";

    /// <summary>What the panel shows when the keystore is not available.</summary>
    internal string Unavailable =>
        $"This machine has nowhere to keep a device key, so the keychain will keep asking for your passphrase. {Needs}";

    /// <summary>The footnote under the offer.</summary>
    internal string Tip => $"Opens the keychain with this machine's device key, after {Gesture}.";
}
