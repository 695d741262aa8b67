namespace CalraVo.Client.Domain;

public enum ConnectionOutcome
{
    Closed,
    Failed,
    Refused,
}
