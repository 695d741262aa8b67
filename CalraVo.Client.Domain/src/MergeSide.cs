/*
 * Names the side of a merge, local or remote, that a value came from.
 */
namespace CalraVo.Client.Domain;

public enum MergeSide
{
    Local,
    Remote,
}
