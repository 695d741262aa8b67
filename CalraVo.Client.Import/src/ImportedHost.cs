using CalraVo.Client.Domain;
namespace CalraVo.Client.Import;

/// <summary>
/// A single <c>ssh_config(5)</c> <c>Host</c> block, reduced to what CalraVo can store about a host, with
/// warnings for what it could not.
/// </summary>
public sealed record ImportedHost(
    string Alias,
    string Hostname,
    string? Username,
    int Port,
    IReadOnlyList<string> IdentityFiles,
    string? ProxyJump,
    HostOptions Options,
    IReadOnlyList<string> Warnings)
{
    /// <summary>The address string as OpenSSH would resolve it for this block.</summary>
    public string Address => Username is { Length: > 0 } user ? $"{user}@{Hostname}:{Port}" : $"{Hostname}:{Port}";

    /// <summary>
    /// Builds the secret for this host. The block's options are kept, and the first <c>IdentityFile</c> and the
    /// <c>ProxyJump</c> are added as <see cref="HostOption"/>s.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Only the first <c>IdentityFile</c> is recorded as a host option; the notes say how many keys were listed.
    /// </para>
    /// </remarks>
    public HostSecret ToSecret()
    {
        // Copying into a new list means the additions below leave this record's Options unchanged.
        var options = new List<HostOption>(Options);
        var notes = new List<string>();

        // With three key files only the first becomes an option, and the note says "listed 3
        // keys".
        if (IdentityFiles.Count > 0)
        {
            options.Add(new HostOption("IdentityFile", IdentityFiles[0]));
            notes.Add(IdentityFiles.Count == 1
                ? "ssh_config used the key at " + IdentityFiles[0] + "."
                : $"ssh_config listed {IdentityFiles.Count} keys, the first being {IdentityFiles[0]}.");
        }

        // An empty ProxyJump is treated as absent, so it adds neither an option nor a note.
        if (ProxyJump is { Length: > 0 } jump)
        {
            options.Add(new HostOption("ProxyJump", jump));
            notes.Add("ssh_config reached this through " + jump + ". CalraVo does not route through a jump host yet.");
        }

        return new HostSecret
        {
            Label = Alias,
            Hostname = Hostname,
            Port = Port,
            Username = Username,
            Notes = notes.Count == 0 ? null : string.Join(" ", notes),
            Options = HostOptions.Create(options),
        };
    }
}
