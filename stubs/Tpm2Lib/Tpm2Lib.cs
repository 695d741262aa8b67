// Stand-in for the TSS.NET library (namespace Tpm2Lib), which is not served here. It holds only the types and
// members LinuxDeviceKeyStore calls, and it acts as a machine with no TPM: connecting to the device always fails,
// so the program finds no TPM and falls back to its other device-key stores.
namespace Tpm2Lib;

public class TpmException(string message) : Exception(message);

public abstract class Tpm2Device : IDisposable
{
    public abstract void Connect();
    public virtual void Dispose() => GC.SuppressFinalize(this);
}

public sealed class LinuxTpmDevice : Tpm2Device
{
    public override void Connect() => throw new TpmException("No TPM device on this machine.");
}

public enum Behavior { Default, Strict }
public enum TpmAlgId : ushort { Null = 0x10, Sha256 = 0x0B, Aes = 0x06, Cfb = 0x43 }
public enum EccCurve : ushort { NistP256 = 3 }

[Flags]
public enum ObjectAttr : uint
{
    FixedTPM = 0x2, FixedParent = 0x10, SensitiveDataOrigin = 0x20, UserWithAuth = 0x40,
    NoDA = 0x400, Restricted = 0x10000, Decrypt = 0x20000,
}

public abstract class TpmStructure
{
    public byte[] GetTpmRepresentation() => throw new TpmException("No TPM device on this machine.");
}

public sealed class TpmRh { public static readonly TpmHandle Owner = new(); }
public sealed class TpmHandle : TpmStructure;
public sealed class TpmPrivate : TpmStructure;
public sealed class EccPoint : TpmStructure;
public sealed class NullAsymScheme : TpmStructure;
public sealed class NullKdfScheme : TpmStructure;
public sealed class NullSchemeKeyedhash : TpmStructure;
public sealed class Tpm2bDigestKeyedhash : TpmStructure;
public sealed class SymDefObject(TpmAlgId algorithm, ushort keyBits, TpmAlgId mode) : TpmStructure;
public sealed class EccParms(SymDefObject symmetric, NullAsymScheme scheme, EccCurve curve, NullKdfScheme kdf) : TpmStructure;
public sealed class KeyedhashParms(NullSchemeKeyedhash scheme) : TpmStructure;

public sealed class TpmPublic : TpmStructure
{
    public TpmPublic() { }
    public TpmPublic(TpmAlgId nameAlg, ObjectAttr attributes, byte[]? authPolicy, TpmStructure parameters, TpmStructure unique) { }
}

public sealed class SensitiveCreate : TpmStructure
{
    public SensitiveCreate() { }
    public SensitiveCreate(byte[] userAuth, byte[] data) { }
}

public class SessionBase
{
    public static explicit operator SessionBase(byte[] authValue) => new();
}

public static class Marshaller
{
    public static T FromTpmRepresentation<T>(byte[] bytes) where T : TpmStructure =>
        throw new TpmException("No TPM device on this machine.");
}

public sealed class Tpm2(Tpm2Device device, Behavior behavior)
{
    public Tpm2 this[SessionBase session] => this;

    public TpmHandle CreatePrimary(TpmHandle hierarchy, SensitiveCreate sensitive, TpmPublic template, byte[]? outsideInfo,
        object[] creationPcr, out TpmPublic outPublic, out object? creationData, out byte[]? creationHash, out object? ticket)
    {
        device.Connect();
        throw new TpmException("No TPM device on this machine.");
    }

    public TpmPrivate Create(TpmHandle parent, SensitiveCreate sensitive, TpmPublic template, byte[]? outsideInfo,
        object[] creationPcr, out TpmPublic outPublic, out object? creationData, out byte[]? creationHash, out object? ticket)
    {
        device.Connect();
        throw new TpmException("No TPM device on this machine.");
    }

    public TpmHandle Load(TpmHandle parent, TpmPrivate inPrivate, TpmPublic inPublic)
    {
        device.Connect();
        throw new TpmException("No TPM device on this machine.");
    }

    public byte[] Unseal(TpmHandle item)
    {
        device.Connect();
        throw new TpmException("No TPM device on this machine.");
    }

    public void FlushContext(TpmHandle handle) => device.Connect();
}
