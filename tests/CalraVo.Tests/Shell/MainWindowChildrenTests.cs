using CalraVo.Client.Import;
using CalraVo.Client.ObjectStore;
using CalraVo.Client.Shell.ViewModels;
using CalraVo.Client.Ssh;
using CalraVo.Tests.ObjectStore;
using CalraVo.Tests.Session;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.Shell;

/// <summary>The view models the window holds beside the vault: files, Hetzner import, vault administration, updates.</summary>
public sealed class MainWindowChildrenTests(CalraVoServerFixture server, SshdFixture sshd, MotoFixture s3)
    : IClassFixture<MotoFixture>
{
    /// <summary>
    /// Polls done every 50 ms and fails the test once 15,000 ms have passed, so a condition that
    /// never comes true fails after 300 waits instead of hanging. The delay takes ct, so a
    /// cancelled test stops waiting.
    /// </summary>
    private static async Task Until(Func<bool> done, CancellationToken ct)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 15_000, "timed out");
            await Task.Delay(50, ct);
        }
    }

    [Fact]
    public Task AFileIsUploadedAndDownloadedOverSftp() => UiThread.RunAsync(async ct =>
    {
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        var knownHosts = new InMemoryKnownHostStore();
        var factory = new SshNetConnectionFactory(knownHosts);
        var request = new SshConnectionRequest(SshdFixture.Host, sshd.Port, SshdFixture.User, new SshPasswordCredential(SshdFixture.Password));
        // Opening SFTP against an untrusted key throws with that key presented. The key is then
        // trusted so that BrowseAsync can connect.
        var unknown = await Assert.ThrowsAsync<SshHostKeyUnknownException>(() => factory.OpenSftpAsync(request, ct));
        await knownHosts.TrustAsync(unknown.Presentation, ct);
        await using var transfers = new TransfersViewModel(device.Session, factory, new S3ObjectStoreFactory(), TimeProvider.System);

        // With a null path the remote side opens at the login folder, and "sshd" is the label the
        // crumbs start with, as TheRemoteSideGoesToACrumbUpAndToATypedFolder checks.
        await transfers.BrowseAsync(request, "sshd", path: null, ct);
        await RoundTripAsync(transfers, ct);
    });

    [Fact]
    public Task AFileIsUploadedAndDownloadedOverAnS3Bucket() => UiThread.RunAsync(async ct =>
    {
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        // The bucket is saved into the vault as an object store, so ShowBucketsAsync can find it
        // and connect.
        await device.Session.ObjectStores.CreateAsync(device.Session.ActiveVaultId, new Client.Domain.ObjectStoreSecret
        {
            Label = "moto", Bucket = MotoFixture.Bucket, AccessKeyId = MotoFixture.AccessKeyId,
            SecretAccessKey = MotoFixture.SecretAccessKey, Endpoint = s3.Endpoint, UsePathStyle = true,
        }, ct);
        // The constructor still takes an SSH factory, but its store trusts nothing because only S3
        // is used here.
        await using var transfers = new TransfersViewModel(device.Session, new SshNetConnectionFactory(new InMemoryKnownHostStore()),
            new S3ObjectStoreFactory(), TimeProvider.System);

        await transfers.ShowBucketsAsync(ct);
        await RoundTripAsync(transfers, ct);
    });

    /// <summary>
    /// Trusts the fixture's known key up front, so the connect doesn't stop at a host-key question,
    /// then browses from the login folder. The caller disposes the view model it gets back.
    /// </summary>
    private async Task<TransfersViewModel> BrowseSshdAsync(Device device, CancellationToken ct)
    {
        var knownHosts = new InMemoryKnownHostStore();
        await knownHosts.TrustAsync(new HostKeyPresentation(SshdFixture.Host, sshd.Port, SshdFixture.HostKeyAlgorithm, sshd.HostKeyFingerprint), ct);
        var transfers = new TransfersViewModel(device.Session, new SshNetConnectionFactory(knownHosts), new S3ObjectStoreFactory(), TimeProvider.System);
        var request = new SshConnectionRequest(SshdFixture.Host, sshd.Port, SshdFixture.User, new SshPasswordCredential(SshdFixture.Password));
        await transfers.BrowseAsync(request, "sshd", path: null, ct);
        return transfers;
    }

    [Fact]
    public Task AFailedUploadShowsWhyAndIsDismissedOrRetried() => UiThread.RunAsync(async ct =>
    {
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        await using var transfers = await BrowseSshdAsync(device, ct);
        // Made by root, so the test user can't write in it until it is opened up.
        var locked = Directory.CreateDirectory($"{sshd.HomeDirectory}/locked-{Guid.NewGuid():N}").FullName;
        // Two local files are queued into the locked folder, so both jobs fail the same way.
        var local = Directory.CreateTempSubdirectory("transfers-").FullName;
        string[] files = [Path.Combine(local, "a.txt"), Path.Combine(local, "b.txt")];
        foreach (var file in files)
            await File.WriteAllTextAsync(file, "up", ct);
        // The remote side is pointed at the locked folder, so the uploads are sent there.
        await transfers.ShowRemoteAsync(locked, ct);

        transfers.QueueUploads(files);
        // Uploads run in the background, so the test waits until both jobs exist and both have
        // failed.
        await Until(() => transfers.Jobs.Count == 2 && transfers.Jobs.All(job => job.IsFailed), ct);
        Assert.All(transfers.Jobs, job => Assert.StartsWith("The server refused access", job.StatusText));
        // The summary counts the failed jobs.
        Assert.Equal("2 failed", transfers.QueueSummaryText);

        // Dismissing removes the first failed job and leaves the second one to retry.
        await transfers.DismissCommand.ExecuteAsync(transfers.Jobs[0]);
        var kept = Assert.Single(transfers.Jobs);
        // With the folder opened up before the retry, the retried upload can now write.
        File.SetUnixFileMode(locked, (UnixFileMode)0x1FF);
        transfers.RetryCommand.Execute(kept);
        await Until(() => kept.IsDone, ct);
        // The remote listing changes after the upload, so the test waits for b.txt to appear.
        // a.txt was dismissed and never retried, so it stays absent.
        await Until(() => transfers.RemoteItems.Any(row => row.Name == "b.txt"), ct);
        Assert.DoesNotContain(transfers.RemoteItems, row => row.Name == "a.txt");
    });

    [Fact]
    public Task TheRemoteSideGoesToACrumbUpAndToATypedFolder() => UiThread.RunAsync(async ct =>
    {
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        await using var transfers = await BrowseSshdAsync(device, ct);
        // The crumbs begin with the connection label, followed by each folder of the starting
        // path.
        Assert.Equal(["sshd:", "home", SshdFixture.User], transfers.RemoteCrumbs.Select(crumb => crumb.Label));

        // Crumb 1 is /home, and going up from there reaches the root.
        await transfers.NavigateCommand.ExecuteAsync(transfers.RemoteCrumbs[1].Path);
        Assert.Equal("/home", transfers.RemotePath);
        await transfers.GoUpRemoteCommand.ExecuteAsync(null);
        Assert.Equal("/", transfers.RemotePath);

        // In edit mode a typed path is committed. A path that can't be listed sets Status, while a
        // listable one leaves edit mode, shows its entries and clears Status.
        transfers.EditRemotePathCommand.Execute(null);
        Assert.True(transfers.IsRemotePathEditing);
        transfers.RemoteEditPath = "/nowhere";
        await transfers.CommitRemotePathCommand.ExecuteAsync(null);
        Assert.StartsWith("That folder could not be listed", transfers.Status);
        transfers.RemoteEditPath = "/etc";
        await transfers.CommitRemotePathCommand.ExecuteAsync(null);
        Assert.False(transfers.IsRemotePathEditing);
        // /etc on the sshd host holds passwd, which proves the listing is real.
        Assert.Contains(transfers.RemoteItems, row => row.Name == "passwd");
        Assert.Null(transfers.Status);
    });

    /// <summary>A local file goes up into the remote folder and, deleted here, comes back down.</summary>
    private static async Task RoundTripAsync(TransfersViewModel transfers, CancellationToken ct)
    {
        // When the view model is not connected, Status holds the reason, and it is shown if the
        // assertion fails.
        Assert.True(transfers.IsConnected, transfers.Status);
        var local = Directory.CreateTempSubdirectory("transfers-").FullName;
        // A random name keeps uploads from separate runs apart in the shared remote folder or
        // bucket.
        var name = "upload-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        await File.WriteAllTextAsync(Path.Combine(local, name), "up and back", ct);
        // A missing local folder is tried first to check the error text, and committing the real
        // folder then clears Status.
        transfers.LocalEditPath = local + "-missing";
        transfers.CommitLocalPathCommand.Execute(null);
        Assert.StartsWith("That folder could not be read", transfers.Status);
        transfers.LocalEditPath = local;
        transfers.CommitLocalPathCommand.Execute(null);
        Assert.Null(transfers.Status);
        // Checking the file's row marks it for UploadCommand.
        transfers.SetLocalChecked(transfers.LocalItems.Single(row => row.Name == name), true);
        transfers.UploadCommand.Execute(null);
        await Until(() => transfers.RemoteItems.Any(row => row.Name == name), ct);

        // With the local copy deleted, the file can only reappear if the download brings it back.
        File.Delete(Path.Combine(local, name));
        // ShowLocal reloads the listing, so the deleted file is gone from it before the download
        // starts.
        transfers.ShowLocal(local);
        transfers.SelectedRemoteEntry = transfers.RemoteItems.Single(row => row.Name == name);
        transfers.DownloadCommand.Execute(null);
        await Until(() => transfers.LocalItems.Any(row => row.Name == name), ct);

        Assert.Equal("up and back", await File.ReadAllTextAsync(Path.Combine(local, name), ct));
        // Every job in the queue, both the upload and the download, must have finished without
        // failure.
        Assert.All(transfers.Jobs, job => Assert.True(job.IsDone, job.StatusText));
        Directory.Delete(local, recursive: true);
    }

    [Fact]
    public async Task ServersAreListedFromHetznerAndTwoAreImported()
    {
        var ct = TestContext.Current.CancellationToken;
        // Its own Hetzner stand-in, reached by address rather than through the process-wide setting.
        var servers = Path.GetTempFileName();
        // Three servers are listed, and db has only an IPv6 network. MaxPerPage 2 splits the list
        // across pages, so seeing all three rows shows the client reads every page.
        await File.WriteAllTextAsync(servers, """
            [{"id":1,"name":"web","status":"running","public_net":{"ipv4":{"ip":"203.0.113.5"},"ipv6":null},"private_net":[]},
             {"id":2,"name":"db","status":"running","public_net":{"ipv4":null,"ipv6":{"ip":"2001:db8:2::/64"}},"private_net":[]},
             {"id":3,"name":"cache","status":"running","public_net":{"ipv4":{"ip":"203.0.113.7"},"ipv6":null},"private_net":[]}]
            """, ct);
        await using var hetzner = await HetznerCloud.StandIn.HetznerCloudStandIn.StartAsync(
            ["--urls", "http://127.0.0.1:0", "--Token", "token-0123456789", "--ServersFile", servers, "--MaxPerPage", "2"]);
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        var client = new HetznerCloudClient(new HttpClient { BaseAddress = new Uri(hetzner.Urls.First() + "/v1/") });
        var import = new HetznerImportViewModel(device.Session, client, () => [], _ => Task.CompletedTask, () => { })
        {
            Token = "token-0123456789",
        };

        await import.ReadProjectCommand.ExecuteAsync(null);
        Assert.True(import.IsShowingList, import.Summary);
        Assert.Equal(["web", "db", "cache"], import.Rows.Select(row => row.Name));
        foreach (var row in import.Rows)
        {
            // Only web and cache are selected, so the import label counts two hosts and db is left
            // out.
            row.IsSelected = row.Name is "web" or "cache";
        }

        Assert.Equal("IMPORT 2 HOSTS", import.ImportLabel);
        await import.ImportCommand.ExecuteAsync(null);

        Assert.True(import.IsDone);
        var hosts = await device.Session.Hosts.ListAsync(device.Session.ActiveVaultId, ct);
        // The imported hosts take the public IPv4 address of web and cache as their hostnames and
        // root as their user name. The names are sorted before comparing because the order of
        // import is not checked.
        Assert.Equal(["203.0.113.5", "203.0.113.7"], hosts.Items.Select(item => item.Secret.Hostname).Order());
        Assert.All(hosts.Items, item => Assert.Equal("root", item.Secret.Username));
        File.Delete(servers);
    }

    [Fact]
    public async Task AVaultIsCreatedRenamedSharedAndDeleted()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var owner = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        await using var colleague = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        // changes counts the calls to the delegate, and each ++changes returns the new count.
        var changes = 0;
        var vaults = new VaultAdministrationViewModel(owner.Session, () => owner.Server, _ => Task.FromResult(++changes));
        await vaults.ReloadAsync(ct);

        vaults.AddVaultCommand.Execute(null);
        vaults.NewVaultName = "Team";
        await vaults.ConfirmCreateVaultCommand.ExecuteAsync(null);
        // Creating a vault reports its name in curly quotes and adds a row for it.
        Assert.Equal("“Team” was created.", vaults.VaultMessage);
        var team = Assert.Single(vaults.Vaults, row => row.Name == "Team");

        vaults.RenameVaultCommand.Execute(team);
        vaults.RenameVaultName = "Ops";
        await vaults.ConfirmRenameVaultCommand.ExecuteAsync(null);
        var ops = Assert.Single(vaults.Vaults, row => row.VaultId == team.VaultId);
        Assert.Equal("Ops", ops.Name);

        // ShareVaultCommand opens the member list for ops. An address nobody has registered gives
        // the no-account message and adds nobody.
        await vaults.ShareVaultCommand.ExecuteAsync(ops);
        vaults.NewMemberName = "nobody-" + colleague.Session.Profile.Email;
        await vaults.AddMemberCommand.ExecuteAsync(null);
        Assert.Equal("Nobody with that email has a CalraVo account on this server.", vaults.VaultMessage);
        vaults.NewMemberName = colleague.Session.Profile.Email;
        await vaults.AddMemberCommand.ExecuteAsync(null);
        // A member who is found is connected and shown with a fingerprint, and a live grant for
        // their user id appears.
        Assert.True(vaults.MemberConnected, vaults.VaultMessage);
        Assert.NotNull(vaults.NewMemberFingerprint);
        Assert.Contains(vaults.Grants, grant => grant.UserId == colleague.Session.Profile.UserId && grant.IsLive);
        // The colleague has to refresh to see the shared vault among the vaults they can read.
        await colleague.Session.RefreshVaultsAsync(colleague.Server.Account, ct);
        Assert.Contains(colleague.Session.ReadableVaults, vault => vault.VaultId == ops.VaultId);
        vaults.SelectedMember = vaults.Members.Single(member => member.UserId == colleague.Session.Profile.UserId);
        // Revoking the selected member withdraws their key and rekeys the vault to generation 2.
        await vaults.RevokeManagedVaultKeyCommand.ExecuteAsync(null);
        Assert.EndsWith("key was withdrawn and the vault rekeyed to generation 2.", vaults.VaultMessage);

        vaults.CloseMembersCommand.Execute(null);
        // Deleting removes the vault from the administration list and from the session's own
        // vaults.
        vaults.DeleteVaultCommand.Execute(ops);
        await vaults.ConfirmDeleteVaultCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vaults.Vaults, row => row.VaultId == ops.VaultId);
        Assert.DoesNotContain(owner.Session.Vaults, vault => vault.VaultId == ops.VaultId);
        // The delegate is called three times over the whole flow.
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task ASpelunkSignInIsMadeListedAndSignedOut()
    {
        var ct = TestContext.Current.CancellationToken;
        await using var spelunk = await Spelunk.StandIn.SpelunkStandIn.StartAsync(
            ["--urls=http://127.0.0.1:0", $"--SshPort={sshd.Port}", $"--SignInUser={SshdFixture.User}", $"--Servers={Guid.NewGuid()}"],
            sshd.Authorize);
        await using var device = await Device.SignInAsync(server.Url, Device.NewAccount(), ct);
        // SpelunkAccounts uses the session's own SpelunkSignIns store here, so a sign-in made
        // through the view model shows up in the session's list.
        var signIns = new SpelunkSignInsViewModel(device.Session,
            new Client.Session.SpelunkAccounts(device.Session.SpelunkSignIns, new FollowingBrowser(), TimeProvider.System), () => [])
        {
            ApiAddress = spelunk.Urls.First(),
        };

        await signIns.SignInCommand.ExecuteAsync(null);
        var row = Assert.Single(signIns.SignIns);
        // Both addresses are compared without their trailing slashes, since either one may end
        // with a slash.
        Assert.StartsWith(row.ApiBase.TrimEnd('/'), spelunk.Urls.First().TrimEnd('/'));

        await signIns.SignOutCommand.ExecuteAsync(row);
        // Signing out removes both the row and the record in the session's store.
        Assert.Empty(signIns.SignIns);
        Assert.Empty(await device.Session.SpelunkSignIns.ListAsync(ct));
    }

    [Fact]
    public async Task TheUpdatesViewModelReportsWhatItsChannelFinds()
    {
        // A channel that finds no version reports that the app is up to date.
        var current = new UpdatesViewModel(new FoundUpdate(null), checkAutomatically: true, _ => { });
        await current.CheckNowCommand.ExecuteAsync(null);
        Assert.False(current.IsUpdateAvailable);
        Assert.Equal("CalraVo is up to date.", current.StatusText);

        var channel = new FoundUpdate("2.0.0");
        var updates = new UpdatesViewModel(channel, checkAutomatically: true, _ => { });
        await updates.CheckNowCommand.ExecuteAsync(null);
        Assert.True(updates.IsUpdateAvailable);
        Assert.Contains("2.0.0", updates.ReadyTitle);
        // RestartCommand hands the found update to ApplyAndRestart, and FoundUpdate records it in
        // Applied.
        updates.RestartCommand.Execute(null);
        Assert.Equal("2.0.0", channel.Applied?.Version);
    }
}
