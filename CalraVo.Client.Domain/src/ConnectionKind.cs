/*
 * Separates a terminal connection from an SFTP connection.
 */
namespace CalraVo.Client.Domain;

public enum ConnectionKind
{
    Terminal,
    Sftp,
}
