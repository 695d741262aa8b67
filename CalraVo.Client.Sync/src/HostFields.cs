using CalraVo.Client.Domain;
using CalraVo.Contracts;

namespace CalraVo.Client.Sync;

/// <summary>Plaintext fields for a host; hostname and port only when relay is enabled.</summary>
internal static class HostFields
{
    internal static SyncPlaintextFields From(HostSecret host)
    {
        // Hostname and port stay out of the plaintext fields unless relay is enabled.
        if (!host.RelayEnabled)
            return new SyncPlaintextFields(false, null, null, null, null, null, null, null);
        // With relay on, only hostname and port are filled; the other five stay null.
        return new SyncPlaintextFields(
            true, host.Hostname, host.Port,
            null, null, null, null, null);
    }
}
