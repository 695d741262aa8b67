/*
 * Kinds of port forward: local, remote or dynamic.
 */
namespace CalraVo.Client.Domain;

public enum PortForwardKind
{
    Local,
    Remote,
    Dynamic,
}
