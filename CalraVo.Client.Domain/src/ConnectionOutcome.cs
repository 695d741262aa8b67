namespace CalraVo.Client.Domain;

public enum ConnectionOutcome
{
    Closed,
    Failed,
    Refused,
    // The names the logs screen reads; the same stored values as Closed and Refused.
    Completed = Closed,
    HostKeyFailed = Refused,
}
