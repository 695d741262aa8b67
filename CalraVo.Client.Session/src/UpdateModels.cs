namespace CalraVo.Client.Session;

/// <summary>Where this device's provisioning stands.</summary>
public enum ProvisionStatus
{
    /// <summary>A response this enum has not named, which fails closed.</summary>
    Unspecified = 0,

    /// <summary>The server has no element for this device; enrolment is required.</summary>
    EnrollmentRequired,

    /// <summary>The device is provisioned and ready.</summary>
    Ready,
}

/// <summary>
/// Where an unlock is, as the one question a Resume page actually asks.
/// </summary>
/// <remarks>
/// This surfaces the answer <see cref="CalraVo.Client.Storage.VaultKeySealStore"/> gives for
/// the UI, which has neither a vault store nor a device key instance of its own.
/// </remarks>
public enum UnlockStatus
{
    /// <summary>Not yet checked; also the value an unknown response must fail closed on.</summary>
    Unspecified = 0,

    /// <summary>The sealed key opens with this key and passphrase.</summary>
    Unlocked,

    /// <summary>No sealed key exists; a passphrase alone could only create one that fails later.</summary>
    NotEnrolled,

    /// <summary>A sealed key exists and refuses this. <see cref="UnlockStatus.NotEnrolled"/> would be a lie.</summary>
    WrongPassphrase,

    /// <summary>
    /// A sealed key exists, but no vault it covers can be read. None of that unlocks anything,
    /// and <see cref="UnlockStatus.NotEnrolled"/> would steer a user to enroll again.
    /// </summary>
    NoReadableVault,

    /// <summary>The sealed key carries an algorithm this build cannot open.</summary>
    UnsupportedKdf,

    /// <summary>No device key to unlock with; a passphrase alone could only guess one.</summary>
    NoDeviceKey,

    /// <summary>
    /// The operating system could not release or seal the key: a locked store, a denied
    /// consent, or no seal support at all. A passphrase still works, and naming this
    /// <see cref="UnlockStatus.DeviceKeyRejected"/> would send someone to re-enrol a device
    /// whose key the OS simply refused this time.
    /// </summary>
    DeviceKeyUnavailable,

    /// <summary>The stored device key no longer opens what it sealed, so the device must enroll again.</summary>
    DeviceKeyRejected,
}

/// <summary>
/// How this device's removal from its servers went.
/// </summary>
/// <remarks>
/// A distinct outcome rather than a message, because exactly one outcome is safe to
/// present as finished: once the local credential is gone this device cannot remove
/// itself again, so a partial result must carry enough to retry.
/// </remarks>
public enum DeviceRevocation
{
    /// <summary>
    /// There is no publisher to reach the servers with, or no device identity to revoke,
    /// which is not the same thing as every revocation having failed.
    /// </summary>
    NothingRegistered,

    /// <summary>The local device identity was removed, and it is not the whole story.</summary>
    LocalOnly,

    /// <summary>The identity was removed locally and from every element that held it.</summary>
    Complete,
}
