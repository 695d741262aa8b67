namespace CalraVo.Client.Domain;

public enum ConnectionKind
{
    Terminal,
    Sftp,
    /// <summary>A terminal launch; the same stored value as <see cref="Terminal"/>.</summary>
    Launch = Terminal,
}
