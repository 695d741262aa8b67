/*
 * Flat documents with nullable properties that snapshot a spelunk route and a port-forward rule
 * for storage. Each static From copies fields from its domain object.
 */
namespace CalraVo.Client.Domain;

using System.Text.Json.Serialization;

/// <summary>Per-server spelunk settings.</summary>
internal sealed class SpelunkPayloadDocument
{
    public string? Api { get; set; }
    public Guid? ServerId { get; set; }
    public bool? SignIn { get; set; }
    public Guid? SignedInDeviceId { get; set; }

    /// <summary>
    /// SignIn is stored as true or left null, never false, so a route that doesn't sign in through
    /// spelunk leaves the field unset.
    /// </summary>
    public static SpelunkPayloadDocument From(SpelunkRoute route) => new()
    {
        Api     = route.ApiBase,
        ServerId = route.ServerId,
        SignIn  = route.SignInThroughSpelunk ? true : null,
        SignedInDeviceId = route.SignedInDeviceId,
    };
}

/// <summary>One persistable port-forward rule.</summary>
internal sealed class PortForwardDocument
{
    public Guid? Id { get; set; }
    public int?  Kind { get; set; }
    public int?  BindPort { get; set; }
    public string? TargetHost { get; set; }
    public int?  TargetPort { get; set; }

    /// <summary>
    /// Kind holds the enum's integer value, so renumbering that enum changes what stored documents
    /// mean.
    /// </summary>
    public static PortForwardDocument From(PortForwardRule rule) => new()
    {
        Id = rule.Id, Kind = (int)rule.Kind, BindPort = rule.BindPort,
        TargetHost = rule.TargetHost, TargetPort = rule.TargetPort,
    };
}
