using CalraVo.Client.Domain;
using Xunit;

namespace CalraVo.Tests.Domain;

public sealed class HostInheritanceTests
{
    [Fact]
    public void AHostTakesEachSettingFromTheNearestGroupThatSetsIt()
    {
        Guid parentId = Guid.CreateVersion7(), childId = Guid.CreateVersion7(), keyId = Guid.CreateVersion7();
        var groups = new Dictionary<Guid, HostGroupSecret>
        {
            [parentId] = new() { Label = "all", DefaultPort = 2222, DefaultUsername = "ops", DefaultSshKeyId = keyId },
            [childId] = new() { Label = "web", ParentId = parentId, DefaultUsername = "deploy" },
        };
        var host = new HostSecret { Label = "web-1", Hostname = "web-1.test", GroupId = childId };

        var resolved = HostInheritance.Resolve(host, groups);

        Assert.Equal(new Inherited<int>(2222, parentId), resolved.Port);
        Assert.Equal(new Inherited<string?>("deploy", childId), resolved.Username);
        Assert.Equal(new ResolvedBinding(ResolvedBindingKind.SshKey, keyId, parentId), resolved.Binding);
        Assert.Equal(ResolvedBinding.TypedByTheHost, HostInheritance.Resolve(host with { AsksForPassword = true }, groups).Binding);
    }

    [Fact]
    public void AGroupCycleEndsTheWalk()
    {
        Guid a = Guid.CreateVersion7(), b = Guid.CreateVersion7();
        var groups = new Dictionary<Guid, HostGroupSecret>
        {
            [a] = new() { Label = "a", ParentId = b },
            [b] = new() { Label = "b", ParentId = a },
        };

        var resolved = HostInheritance.Resolve(new HostSecret { Label = "h", Hostname = "h", GroupId = a }, groups);

        Assert.Equal((22, false), (resolved.Port.Value, resolved.Port.IsInherited));
        Assert.Equal(ResolvedBindingKind.TypedPassword, resolved.Binding.Kind);
    }
}
