/*
 * Drives VaultViewModel end to end through ShellVault, with the server fixture's URL and the sshd
 * fixture's port, user, password and keys. Each test runs on the UI thread through
 * UiThread.RunAsync and signs in as its own account, except the sync test, which signs one account
 * in on two devices. The tests set editor properties and run commands as the UI would, then check
 * the rows, the status text, the opened sessions and, where the view model only records, the
 * activity and connection logs. Most tests run offline; only the sync test gives the view model a
 * server.
 */
using CalraVo.Client.Domain;
using CalraVo.Client.Import;
using CalraVo.Client.Shell.ViewModels;
using CalraVo.Tests.Support;
using Spelunk.StandIn;
using Xunit;

namespace CalraVo.Tests.Shell;

/// <summary>
/// The fixtures come through the primary constructor: server supplies the URL each test signs in
/// against, and sshd supplies the host, port, user, password and client key that connections use.
/// </summary>
public sealed class VaultViewModelTests(CalraVoServerFixture server, SshdFixture sshd)
{
    [Fact]
    public Task Hosts_list_with_what_their_group_lends_filter_and_are_added_edited_tagged_and_deleted() => UiThread.RunAsync(async ct =>
    {
        // Offline, the view model gets no server connection, so every edit in this test stays in
        // the device's session.
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        var vault = shell.Vault;

        await shell.AddGroupAsync("prod", port: 2222, user: "deploy");
        await shell.AddHostAsync("web", "web.internal", group: "prod");
        await shell.AddHostAsync("db", "db.internal", port: 5432, user: "postgres");
        Assert.Equal("deploy@web.internal:2222", shell.Host("web").Address);
        Assert.Equal("postgres@db.internal:5432", shell.Host("db").Address);

        // A bad port is refused with a message, and nothing is written.
        await shell.AddHostAsync("bad", "bad.internal", port: 70000);
        Assert.Contains("between 1 and 65535", vault.Status);
        Assert.True(vault.IsEditing);
        Assert.Equal(2, vault.Hosts.Count);
        vault.CancelEditCommand.Execute(null);

        // Edit from the host's pane: after the save the pane shows the saved row, its heading as announced included, and
        // only a row the board holds (the palette's list, bound both ways, drops any other); its EDIT goes on from there.
        var heading = string.Empty;
        var unlisted = 0;
        vault.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vault.DrawerSubtitle)) heading = vault.DrawerSubtitle;
            if (e.PropertyName == nameof(vault.SelectedHost) && vault.SelectedHost is { } row && !vault.HostBoardOrder.Contains(row)) unlisted++;
        };
        // Edit: the host's own port wins over its group's; letters in the port box are refused, and an emptied box inherits.
        vault.OpenHostPaneCommand.Execute(shell.Host("web"));
        vault.EditSelectedHostCommand.Execute(null);
        vault.EditorPortText = "2200";
        await vault.SaveHostCommand.ExecuteAsync(null);
        Assert.Equal("deploy@web.internal:2200", shell.Host("web").Address);
        Assert.Same(shell.Host("web"), vault.SelectedHost);
        Assert.Equal("deploy@web.internal:2200", heading);
        Assert.Equal(0, unlisted);
        vault.EditSelectedHostCommand.Execute(null);
        // "qq" is not a number, so the save is refused with the exact range message and the editor
        // stays open for the next try.
        vault.EditorPortText = "qq";
        await vault.SaveHostCommand.ExecuteAsync(null);
        Assert.Equal("The port must be a number between 1 and 65535.", vault.Status);
        Assert.True(vault.IsEditing);
        // An empty port box clears the host's own port, so the group's 2222 shows through again.
        vault.EditorPortText = "";
        await vault.SaveHostCommand.ExecuteAsync(null);
        Assert.Equal("deploy@web.internal:2222", shell.Host("web").Address);

        // Tag a host with a new tag, typed in the editor.
        vault.SelectedHost = shell.Host("db");
        vault.EditSelectedHostCommand.Execute(null);
        vault.EditorNewTag = "critical";
        // Adding the typed tag only puts it in the editor; the following save attaches it to db.
        await vault.AddEditorTagCommand.ExecuteAsync(null);
        await vault.SaveHostCommand.ExecuteAsync(null);
        Assert.Equal(["critical"], shell.Host("db").TagLabels);

        // The board: the ungrouped hosts first, then a section per group; the filter narrows the sections too.
        Assert.Equal([("No group", "db"), ("prod", "web")], vault.VisibleSections.SelectMany(section => section.Hosts.Select(row => (section.Title, row.Label))));

        // Filter by text, group and tag.
        vault.HostFilter = "DB.int";
        Assert.Equal(["db"], vault.HostBoardOrder.Select(row => row.Label));
        vault.HostFilter = null;
        // Single works because prod is the only group; filtering by it leaves web alone and hides
        // the empty "No group" section.
        vault.ToggleGroupFilterCommand.Execute(vault.GroupFilterChoices.Single());
        Assert.Equal(["web"], vault.HostBoardOrder.Select(row => row.Label));
        Assert.Equal(["prod"], vault.VisibleSections.Select(section => section.Title));
        vault.ResetGroupFilterCommand.Execute(null);
        // The only tag is "critical", which only db carries.
        vault.ToggleTagFilterCommand.Execute(vault.TagFilterChoices.Single());
        Assert.Equal(["db"], vault.HostBoardOrder.Select(row => row.Label));
        vault.ResetTagFilterCommand.Execute(null);
        Assert.Equal(2, vault.HostBoardOrder.Count);

        // Delete a host, then the group: its host stays, ungrouped, and lends no user any more.
        vault.ChooseHostCommand.Execute(shell.Host("db"));
        vault.DeleteChosenHostsCommand.Execute(null);
        Assert.True(vault.IsConfirmingDeletion);
        await vault.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Equal(["web"], vault.Hosts.Select(row => row.Label));
        // Deleting a group also waits for confirmation; the host filed in it survives with a null
        // GroupId.
        vault.DeleteGroupCommand.Execute(vault.HostGroups.Single());
        await vault.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(vault.HostGroups);
        Assert.Null(shell.Host("web").Host.GroupId);
        // Without the group, web has no user, shown as a dash, and no port, shown as 22.
        Assert.Equal("—@web.internal:22", shell.Host("web").Address);

        // The edits are in the activity log.
        var logs = new LogsViewModel(shell.Device.Session, () => shell.Recorder.Live);
        await ShellVault.EventuallyAsync(async () =>
        {
            await logs.ReloadAsync(ct);
            return logs.Activity.Any(row => row.ItemLabel == "web" && row.Operation == "changed");
        }, ct);
    });

    [Fact]
    public Task Chosen_hosts_are_regrouped_duplicated_copied_moved_and_deleted_and_a_group_moves_with_its_hosts() => UiThread.RunAsync(async ct =>
    {
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        var vault = shell.Vault;
        var device = shell.Device;
        // The team is created straight through the device's server client even though the view
        // model is offline; the random suffix keeps the team's slug from clashing across runs.
        var team = await device.Server.Teams.CreateTeamAsync(
            new CalraVo.Contracts.CreateTeamRequest(Guid.NewGuid(), "Ops", "ops-" + Guid.NewGuid().ToString("N")[..8], null), ct);
        var teamVault = (await device.Session.CreateTeamVaultAsync(device.Server.Teams, team.TeamId, "Ops", ct)).VaultId;
        var personal = device.Session.ActiveVaultId;
        // The reload is needed before the new team vault appears among VaultChoices.
        await vault.ReloadAsync(ct);
        Assert.Contains(vault.VaultChoices, choice => choice.VaultId == teamVault);

        await shell.AddGroupAsync("g", port: 2022);
        foreach (var label in new[] { "a", "b", "c" })
            await shell.AddHostAsync(label, label + ".internal");

        // replace: true drops any earlier choice, so exactly a and b are regrouped.
        vault.ChooseHosts([shell.Host("a"), shell.Host("b")], replace: true);
        vault.RegroupChosenHostsCommand.Execute(null);
        vault.SelectedChosenHostGroup = vault.AllGroupChoices.Single(choice => choice.Label == "g");
        await vault.ConfirmRegroupChosenHostsCommand.ExecuteAsync(null);
        // Neither a nor b sets its own port, so both resolve to g's 2022.
        Assert.Equal(2022, shell.Host("a").Resolved.Port.Value);
        Assert.Equal(2022, shell.Host("b").Resolved.Port.Value);

        // Ctrl+click adds the one host, not the run from the selected one.
        vault.ChooseHostCommand.Execute(shell.Host("a"));
        // Extending from a adds c alone; b, which sits between them, stays unchosen.
        vault.ExtendHostChoiceCommand.Execute(shell.Host("c"));
        Assert.Equal(["a", "c"], vault.Hosts.Where(row => row.IsChosen).Select(row => row.Label));

        vault.ChooseHostCommand.Execute(shell.Host("c"));
        // The duplicate keeps the hostname and gets " (copy)" appended to its label.
        await vault.DuplicateChosenHostsCommand.ExecuteAsync(null);
        Assert.Equal("c.internal", shell.Host("c (copy)").Host.Hostname);

        vault.ChooseHostCommand.Execute(shell.Host("c"));
        vault.CopyChosenHostsToVaultCommand.Execute(null);
        vault.SelectedChosenHostVault = vault.VaultChoices.Single(choice => choice.VaultId == teamVault);
        await vault.ConfirmSendChosenHostsToAVaultCommand.ExecuteAsync(null);
        // A copy leaves the original in place, so two rows are labelled c, one per vault; the ids
        // are sorted because the row order across vaults is not asserted.
        Assert.Equal([personal, teamVault], vault.Hosts.Where(row => row.Label == "c").Select(row => row.VaultId).Order());

        vault.ChooseHostCommand.Execute(shell.Host("c (copy)"));
        vault.MoveChosenHostsToVaultCommand.Execute(null);
        vault.SelectedChosenHostVault = vault.VaultChoices.Single(choice => choice.VaultId == teamVault);
        await vault.ConfirmSendChosenHostsToAVaultCommand.ExecuteAsync(null);
        // A move, unlike a copy, leaves no row behind in the personal vault.
        Assert.Equal(teamVault, shell.Host("c (copy)").VaultId);

        // StartsWith('c') picks three rows: c in both vaults and "c (copy)", leaving only a and b.
        vault.ChooseHosts(vault.Hosts.Where(row => row.Label.StartsWith('c')).ToList(), replace: true);
        vault.DeleteChosenHostsCommand.Execute(null);
        await vault.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Equal(["a", "b"], vault.Hosts.Select(row => row.Label));

        // The group moves with the hosts filed in it; they keep what it lends them.
        vault.MoveGroupCommand.Execute(vault.HostGroups.Single());
        vault.SelectedMoveGroupVault = vault.VaultChoices.Single(choice => choice.VaultId == teamVault);
        await vault.ConfirmMoveGroupCommand.ExecuteAsync(null);
        var moved = vault.HostGroups.Single();
        Assert.Equal(teamVault, moved.VaultId);
        Assert.All(vault.Hosts, row => Assert.Equal((teamVault, moved.EntityId, 2022), (row.VaultId, row.Host.GroupId, row.Resolved.Port.Value)));
        // The session's own host store is read to show the personal vault is empty there, not just
        // in the view model's rows.
        Assert.Empty((await device.Session.Hosts.ListAsync(personal, ct)).Items);
    });

    [Fact]
    public Task The_keychain_takes_an_imported_and_a_generated_key_a_credential_an_object_store_and_a_tag() => UiThread.RunAsync(async ct =>
    {
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        var vault = shell.Vault;

        vault.NewKeyCommand.Execute(null);
        vault.KeyEditorLabel = "imported";
        vault.KeyEditorPrivateKey = sshd.ClientPrivateKey;
        await vault.SaveKeyCommand.ExecuteAsync(null);
        vault.OpenKeyGeneratorCommand.Execute(null);
        (vault.KeyEditorLabel, vault.KeyEditorNotes, vault.GenerateComment) = ("generated", "for ci", "ci@box");
        await vault.GenerateKeyCommand.ExecuteAsync(null);
        Assert.Equal(["generated", "imported"], vault.Keys.Select(key => key.Label));
        Assert.Equal("for ci", vault.Keys[0].Key.Notes);
        // The generated key is ed25519, and the generator comment is appended to its public key
        // line.
        Assert.StartsWith("ssh-ed25519 ", vault.Keys[0].Key.PublicKey);
        Assert.EndsWith(" ci@box", vault.Keys[0].Key.PublicKey);

        vault.NewCredentialCommand.Execute(null);
        vault.CredentialEditorLabel = "ops login";
        vault.CredentialEditorUsername = "ops";
        vault.CredentialEditorPassword = "secret";
        await vault.SaveCredentialCommand.ExecuteAsync(null);
        // The password reads back from the saved credential as typed.
        Assert.Equal(("ops", "secret"), (vault.Credentials.Single().Credential.Username, vault.Credentials.Single().Credential.Password));

        vault.NewObjectStoreCommand.Execute(null);
        vault.BucketEditorLabel = "backups";
        vault.BucketEditorBucket = "backups";
        vault.BucketEditorAccessKeyId = "S3RVER";
        vault.BucketEditorSecretAccessKey = "S3RVER";
        vault.BucketEditorEndpoint = "http://127.0.0.1:4568";
        await vault.SaveObjectStoreCommand.ExecuteAsync(null);
        // The description joins the bucket and the endpoint.
        Assert.Equal("backups at http://127.0.0.1:4568", vault.ObjectStores.Single().Description);

        vault.NewTagCommand.Execute(null);
        vault.TagEditorLabel = "prod";
        await vault.SaveTagCommand.ExecuteAsync(null);
        Assert.Equal("prod", vault.Tags.Single().Label);

        vault.ShowSectionCommand.Execute(VaultSection.Keys);
        Assert.Equal(["generated", "imported"], vault.VaultItems.Select(item => item.Name));
        vault.ShowSectionCommand.Execute(VaultSection.All);
        // All five items made above are listed: two keys, one credential, one object store and one
        // tag.
        Assert.Equal(5, vault.VaultItems.Count);
    });

    [Fact]
    public Task An_unknown_host_key_is_asked_about_rejecting_it_connects_nothing_and_trusting_it_connects_to_sshd() => UiThread.RunAsync(async ct =>
    {
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        var vault = shell.Vault;
        // opened gathers every SessionOpened event; its count shows how many connections actually
        // went through.
        var opened = new List<TerminalSessionEventArgs>();
        vault.SessionOpened += (_, e) => opened.Add(e);
        vault.NewKeyCommand.Execute(null);
        vault.KeyEditorLabel = "test key";
        vault.KeyEditorPrivateKey = sshd.ClientPrivateKey;
        await vault.SaveKeyCommand.ExecuteAsync(null);
        // The host takes sshd's port and user; the following edit sets its authentication to the
        // saved key.
        await shell.AddHostAsync("sshd", SshdFixture.Host, sshd.Port, SshdFixture.User);
        vault.SelectedHost = shell.Host("sshd");
        vault.EditSelectedHostCommand.Execute(null);
        vault.EditorSelectedAuthentication = vault.AuthenticationChoices.Single(choice => choice.Label == "test key");
        await vault.SaveHostCommand.ExecuteAsync(null);

        // The store holds no pin yet, so the connect stops at a pending host key, whose algorithm
        // and port come from sshd.
        await vault.ConnectCommand.ExecuteAsync(null);
        Assert.Equal((SshdFixture.HostKeyAlgorithm, sshd.Port), (vault.PendingHostKey?.Algorithm, vault.PendingHostKey?.Port));
        // Rejecting clears the pending key without pinning it or opening a session.
        vault.RejectHostKeyCommand.Execute(null);
        Assert.Null(vault.PendingHostKey);
        Assert.Empty(opened);
        Assert.Empty(vault.KnownHostPins);

        await vault.ConnectCommand.ExecuteAsync(null);
        // The second connect asks again; trusting pins the key and finishes the connection, so the
        // host shows as connected.
        await vault.TrustHostKeyCommand.ExecuteAsync(null);
        var session = Assert.Single(opened);
        Assert.True(shell.Workspace.IsSessionLive(session.SessionId));
        Assert.True(shell.Host("sshd").IsConnected);
        Assert.Single(vault.KnownHostPins);

        // A typed user@host:port connects too, with the password typed beside it.
        vault.SelectedHost = null;
        vault.HostFilter = $"{SshdFixture.User}@{SshdFixture.Host}:{sshd.Port}";
        vault.FilterAddressPassword = SshdFixture.Password;
        Assert.True(vault.HasFilterAddress);
        await vault.ConnectCommand.ExecuteAsync(null);
        Assert.Equal(2, opened.Count);
        Assert.Null(opened[1].HostId);

        // The closed connection is in the connection log, beside the refused one.
        await shell.Workspace.CloseSessionAsync(session.SessionId);
        var logs = new LogsViewModel(shell.Device.Session, () => shell.Recorder.Live);
        await ShellVault.EventuallyAsync(async () =>
        {
            await shell.Recorder.Pending;
            await logs.ReloadConnectionsAsync(ct);
            return logs.Connections.Any(row => row is { HostLabel: "sshd", IsLive: false, HasOutcome: false });
        }, ct);
        Assert.Contains(logs.Connections, row => row is { HostLabel: "sshd", Outcome: "host key refused" });
        Assert.Contains(logs.Connections, row => row.IsLive);

        // Forgetting the pin asks again on the next connection.
        var known = new KnownHostsViewModel(vault);
        known.Selected = known.VisiblePins.Single();
        await known.ForgetSelectedCommand.ExecuteAsync(null);
        Assert.Empty(vault.KnownHostPins);
        vault.SelectedHost = shell.Host("sshd");
        await vault.ConnectCommand.ExecuteAsync(null);
        Assert.NotNull(vault.PendingHostKey);
        Assert.Equal(2, opened.Count);
    });

    [Fact]
    public Task A_host_keeps_the_pinned_paths_and_forwards_added_in_the_editor_less_those_removed() => UiThread.RunAsync(async ct =>
    {
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        var vault = shell.Vault;
        vault.NewHostCommand.Execute(null);
        (vault.EditorLabel, vault.EditorHostname) = ("web", "web.internal");
        // Both paths are pinned in the editor; /etc is unpinned before the save, so only /var/log
        // is kept.
        foreach (var path in new[] { "/var/log", "/etc" })
        {
            vault.EditorNewPin = path;
            vault.AddEditorPinCommand.Execute(null);
        }

        vault.UnpinPathCommand.Execute("/etc");
        (vault.EditorNewForwardBindPort, vault.EditorNewForwardTarget) = ("8080", "localhost:80");
        vault.AddEditorForwardCommand.Execute(null);
        (vault.EditorNewForwardKind, vault.EditorNewForwardBindPort) = ((int)PortForwardKind.Dynamic, "1080");
        vault.AddEditorForwardCommand.Execute(null);
        vault.RemoveForwardCommand.Execute(vault.EditorForwards.Last());

        // A forward without a target port is refused with a message.
        (vault.EditorNewForwardKind, vault.EditorNewForwardBindPort, vault.EditorNewForwardTarget) = ((int)PortForwardKind.Local, "9000", "db");
        vault.AddEditorForwardCommand.Execute(null);
        Assert.Contains("port to forward to", vault.Status);

        // The saved host keeps only what the editor held: one path and one local forward.
        await vault.SaveHostCommand.ExecuteAsync(null);
        Assert.Equal(["/var/log"], shell.Host("web").Host.PinnedPaths);
        Assert.Equal(["-L 8080:localhost:80"], shell.Host("web").Host.PortForwards.Select(rule => rule.Notation));
    });

    [Fact]
    public Task A_host_routed_through_Spelunk_is_signed_in_there_and_connects_through_its_tunnel() => UiThread.RunAsync(async ct =>
    {
        // The same server id is passed to the Spelunk process and typed into the editor, so the
        // sign-in and tunnel resolve to that server.
        var serverId = Guid.NewGuid();
        // The Spelunk process listens on a free local port, forwards to sshd's port and signs in
        // as sshd's user; sshd.Authorize is passed along with these settings.
        await using var spelunk = await SpelunkStandIn.StartAsync(
            ["--urls=http://127.0.0.1:0", $"--SshPort={sshd.Port}", $"--SignInUser={SshdFixture.User}", $"--Servers={serverId}"],
            sshd.Authorize);
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        var vault = shell.Vault;
        var opened = new List<TerminalSessionEventArgs>();
        vault.SessionOpened += (_, e) => opened.Add(e);

        vault.NewHostCommand.Execute(null);
        (vault.EditorLabel, vault.EditorHostname, vault.EditorPort) = ("box", SshdFixture.Host, sshd.Port);
        (vault.EditorThroughSpelunk, vault.EditorSpelunkApi, vault.EditorSpelunkServerId, vault.EditorSpelunkSignIn) =
            (true, spelunk.Urls.First(), serverId.ToString(), true);
        // Signing in comes before the save, and afterwards the editor no longer asks for a
        // sign-in.
        await vault.SignInToSpelunkCommand.ExecuteAsync(null);
        Assert.False(vault.EditorSpelunkNeedsSignIn);
        await vault.SaveHostCommand.ExecuteAsync(null);

        vault.SelectedHost = shell.Host("box");
        // The route through Spelunk signs in without a password prompt; the host key is still
        // unknown, so it has to be trusted to finish.
        await vault.ConnectCommand.ExecuteAsync(null);
        Assert.False(vault.IsAskingForConnectPassword);
        await vault.TrustHostKeyCommand.ExecuteAsync(null);
        Assert.True(shell.Workspace.IsSessionLive(Assert.Single(opened).SessionId));
    });

    [Fact]
    public Task A_password_kept_at_the_connect_prompt_signs_the_host_in_on_the_next_connection() => UiThread.RunAsync(async ct =>
    {
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        var vault = shell.Vault;
        var opened = new List<TerminalSessionEventArgs>();
        vault.SessionOpened += (_, e) => opened.Add(e);
        // The host has neither a key nor a credential, so connecting asks for a password.
        await shell.AddHostAsync("pw", SshdFixture.Host, sshd.Port, SshdFixture.User);

        vault.SelectedHost = shell.Host("pw");
        await vault.ConnectCommand.ExecuteAsync(null);
        Assert.True(vault.IsAskingForConnectPassword);
        (vault.ConnectPassword, vault.RemembersConnectPassword) = (SshdFixture.Password, true);
        await vault.SubmitConnectPasswordCommand.ExecuteAsync(null);
        await vault.TrustHostKeyCommand.ExecuteAsync(null);
        Assert.Single(opened);

        await vault.ConnectCommand.ExecuteAsync(null);
        Assert.False(vault.IsAskingForConnectPassword);
        Assert.Equal(2, opened.Count);
        Assert.NotNull(shell.Host("pw").Host.CredentialId);
    });

    [Fact]
    public Task Sync_runs_on_demand_and_after_a_server_notice() => UiThread.RunAsync(async ct =>
    {
        // Both devices sign in to the same account, so they share the active vault; only the
        // shell's view model is online.
        var account = CalraVo.Tests.Session.Device.NewAccount();
        await using var shell = await ShellVault.StartAsync(server.Url, online: true, ct, account);
        await using var other = await CalraVo.Tests.Session.Device.SignInAsync(server.Url, account, ct);
        var vaultId = other.Session.ActiveVaultId;

        await other.Session.Hosts.CreateAsync(vaultId, new HostSecret { Label = "first", Hostname = "first.internal" }, ct);
        await other.Session.SyncAllAsync(other.Server.Sync, ct);
        // The on-demand sync pulls the host the other device pushed.
        await shell.Vault.SyncCommand.ExecuteAsync(null);
        Assert.Equal("first.internal", shell.Host("first").Host.Hostname);

        // The shell waits for its event connection before the second change, so the server's
        // notice has a connection to arrive on.
        await ShellVault.EventuallyAsync(() => Task.FromResult(shell.Device.Server.Events.IsConnected), ct);
        await other.Session.Hosts.CreateAsync(vaultId, new HostSecret { Label = "second", Hostname = "second.internal" }, ct);
        await other.Session.SyncAllAsync(other.Server.Sync, ct);
        // No sync is run this time, so only the notice can bring "second" into the list.
        await ShellVault.EventuallyAsync(() => Task.FromResult(shell.Vault.Hosts.Any(row => row.Label == "second")), ct);
    });

    [Fact]
    public Task Hosts_of_a_made_up_ssh_config_are_imported() => UiThread.RunAsync(async ct =>
    {
        await using var shell = await ShellVault.StartAsync(server.Url, online: false, ct);
        // The temporary directory holds the config and is deleted in finally even if an assertion
        // fails.
        var directory = Directory.CreateTempSubdirectory("ssh-config-");
        try
        {
            await File.WriteAllTextAsync(Path.Combine(directory.FullName, "config"), """
                Host web
                    HostName web.example.org
                    User deploy
                    Port 2200

                Host db
                    HostName 10.0.0.5
                """, ct);
            // The locator is pointed at the temporary directory, so the scan reads only the config
            // written there.
            var import = new ImportViewModel(shell.Vault, new SshConfigLocator(directory.FullName));
            await import.ScanCommand.ExecuteAsync(null);
            Assert.Equal(2, import.Rows.Count);
            foreach (var row in import.Rows)
                row.IsSelected = true;
            await import.ImportCommand.ExecuteAsync(null);

            Assert.Equal("deploy@web.example.org:2200", shell.Host("web").Address);
            // db sets no user or port, so only its hostname is checked.
            Assert.Equal("10.0.0.5", shell.Host("db").Host.Hostname);
            Assert.StartsWith("Imported 2 host(s)", import.Status);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    });
}
