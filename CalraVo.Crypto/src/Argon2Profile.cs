using System;
using NSec.Cryptography;

namespace CalraVo.Crypto;

/// <summary>
/// Represents a set of parameters for configuring Argon2 password-based key derivation.
/// </summary>
/// <remarks>
/// Use an Argon2Profile to specify memory and iteration costs for Argon2id, ensuring both security and
/// performance requirements are met. Predefined profiles are available for common scenarios, such as passphrase
/// storage and random secret derivation. The memory cost must be between 8 and 4096 mebibytes, and the number of
/// passes must be between 1 and 16. This restricts attack windows while obtaining reasonable performance for the
/// targeted scenarios.
/// </remarks>
public sealed record Argon2Profile
{
    /// <summary>
    /// Number of kibibytes in a mebibyte (2^10).
    /// </summary>
    private const int KibibytesPerMebibyte = 0x400;

    /// <summary>Gets the default Argon2 profile used for securing passphrases with a balanced trade-off between
    /// performance and resistance to brute-force attacks.</summary>
    /// <remarks>
    /// Select this profile when computational resource usage and computational security need to be balanced, such as in environments with moderate hardware constraints.
    /// </remarks>
    public static Argon2Profile PassphraseDefault { get; } = new(256, 4);

    /// <summary>Gets the predefined Argon2 profile that uses reduced computational resources suitable for
    /// password-based key derivation.</summary>
    /// <remarks>
    /// Use the PassphraseReduced profile when you need to optimize password hashing for environments with limited CPU or memory, such as on mobile or embedded devices. This profile balances security and performance for scenarios where resource usage is a primary concern.<br/>
    /// Select this profile when available memory on the machine, which could plausibly be an adversarial environment, is likely limited, such as in cloud environments that restrict memory allocations.
    /// </remarks>
    public static Argon2Profile PassphraseReduced { get; } = new(128, 3);

    /// <summary>
    /// Gets the Argon2Profile configuration used for password hashing with increased memory and iteration counts.
    /// </summary>
    /// <remarks>
    /// Select this profile when stronger resistance to brute-force attacks is required, such as in
    /// environments with constrained hardware, where the usage of hardware accelerators is non-existent.
    /// </remarks>
    public static Argon2Profile PassphraseHigh { get; } = new(512, 4);

    /// <summary>
    /// Gets a predefined Argon2 profile used for deriving random secrets with moderate memory and iteration
    /// requirements.
    /// </summary>
    /// <remarks>
    /// Use the Argon2 profile property when random secrets need to be derived, such as in private-key
    /// composition operations. It balances security and performance for such deterministic cryptographic
    /// operations.
    /// </remarks>
    public static Argon2Profile RandomSecret { get; } = new(64, 3);

    /// <summary>
    /// Initializes a new instance of the Argon2Profile class with the specified memory and iteration parameters.
    /// </summary>
    /// <param name="memoryMebibytes">The amount of memory, in mebibytes, to be used by the Argon2 algorithm. Must be between 8 and 4096.</param>
    /// <param name="passes">The number of iterations (passes) Argon2 will perform. Must be between 1 and 16.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if memoryMebibytes is less than 8 or greater than 4096, or if passes is less than 1 or greater than
    /// 16.</exception>
    private Argon2Profile(int memoryMebibytes, int passes)
    {
        // The upper bound keeps MemoryKibibytes within int: 4096 × 1024 = 4,194,304 KiB. Because
        // the constructor is private, every instance, whether preset or restored, has passed both
        // range checks.
        if (memoryMebibytes is < 8 or > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryMebibytes),
                memoryMebibytes,
                "Memory must be between 8 and 4096 MiB.");
        }

        // The pass count is kept to 1 through 16 inclusive. Restored values outside this range
        // fail here rather than in FromStoredParameters.
        if (passes is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(passes),
                passes,
                "Passes must be 1 to 16.");
        }

        MemoryMebibytes = memoryMebibytes;
        Passes = passes;
    }

    /// <summary>Gets the amount of memory, in mebibytes, that is used during cryptographic processing.</summary>
    /// <remarks>
    /// The memory cost depends on the selected Argon2Profile, reflecting the parameters used for key derivation, hashing, or similar cryptographic operations.
    /// </remarks>
    public int MemoryMebibytes { get; }

    /// <summary>
    /// Gets the number of password-based key derivation iterations (passes) used by the cryptographic operation.
    /// </summary>
    /// <remarks>
    /// The number of passes is determined by the selected Argon2Profile and affects the computational cost and security of the operation. Higher values generally strengthen the key derivation process but may increase processing time.
    /// </remarks>
    public int Passes { get; }

    /// <summary>
    /// Gets the number of parallel threads used for key derivation.
    /// </summary>
    /// <remarks>
    /// The parallelism is determined by the selected Argon2Profile and affects cryptographic performance and resistance to parallelized attacks.
    /// </remarks>
    public static int Parallelism => 1;

    /// <summary>
    /// Builds an <see cref="Argon2Profile"/> from previously persisted derivation parameters (memory
    /// cost stored in KiB, passes, then parallelism). Symmetric with <see cref="MemoryKibibytes"/>,
    /// which the key-storage store uses for writing; preferred over matching parameters against the
    /// predefined profiles, which would silently mis-derive the key if a predefined set ever changed.
    /// </summary>
    /// <param name="memoryKibibytes">Memory cost in KiB as persisted; must be a whole number of MiB.</param>
    /// <param name="passes">Iteration count as persisted.</param>
    /// <param name="parallelism">Degree of parallelism as persisted; must equal <see cref="Parallelism"/> (currently 1 — libsodium implements only p=1).</param>
    /// <exception cref="ArgumentOutOfRangeException">Memory cost is not a whole number of MiB, or passes are outside 1–16.</exception>
    /// <exception cref="NotSupportedException">Parallelism is greater than 1, as the native library undercalculates memory by a factor of p.</exception>
    public static Argon2Profile FromStoredParameters(int memoryKibibytes, int passes, int parallelism)
    {
        // Parallelism is rejected first and with a different exception type, so callers can tell
        // an unsupported setting from out-of-range values.
        if (parallelism != Parallelism)
        {
            throw new NotSupportedException(
                $"Argon2id parallelism {parallelism} is not supported; libsodium implements only p=1.");
        }

        // A value that is not a whole number of MiB is rejected rather than rounded down, since
        // rounding would derive a different key. For example, 262,144 KiB is accepted as 256 MiB.
        // Zero and negative multiples of 1024 pass this check but are rejected by the
        // constructor's range check.
        if (memoryKibibytes % KibibytesPerMebibyte != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryKibibytes),
                memoryKibibytes,
                "Stored memory cost must be a whole number of mebibytes.");
        }

        // Range checks on memory and passes happen in the constructor, so restored parameters obey
        // the same limits as the presets.
        return new Argon2Profile(memoryKibibytes / KibibytesPerMebibyte, passes);
    }

    /// <summary>
    /// Gets the amount of memory, in kibibytes, used by this object.
    /// </summary>
    public int MemoryKibibytes => MemoryMebibytes * KibibytesPerMebibyte;

    /// <summary>
    /// Creates a new PasswordBasedKeyDerivationAlgorithm configured for secure password hashing using the Argon2id
    /// algorithm.
    /// </summary>
    /// <remarks>
    /// The returned algorithm is suitable for securely deriving cryptographic keys from user passwords.
    /// Ensure that secure salt values are used when invoking key derivation operations to maximize security.
    /// </remarks>
    /// <returns>A PasswordBasedKeyDerivationAlgorithm instance using the Argon2id key derivation function.</returns>
    public PasswordBasedKeyDerivationAlgorithm CreateAlgorithm()
    {
        // MemorySize is given in kibibytes, hence MemoryKibibytes. PassphraseDefault gives
        // 262,144, and parallelism is always 1.
        Argon2Parameters parameters = new()
        {
            MemorySize = MemoryKibibytes,
            NumberOfPasses = Passes,
            DegreeOfParallelism = Parallelism
        };

        // A new algorithm instance is built on every call from this profile's values.
        return PasswordBasedKeyDerivationAlgorithm.Argon2id(parameters);
    }
}
