/*
 * How a three-way merge settled a value: both agreed, one side won, or edits conflicted.
 */
namespace CalraVo.Client.Domain;

public enum MergeDecision
{
    Agreed,
    TookLocal,
    TookRemote,
    Conflicted,
}
