/*
 * Kinds of change an activity entry records: creation, update or deletion.
 */
namespace CalraVo.Client.Domain;

public enum ActivityOperation
{
    Created,
    Updated,
    Deleted,
}
