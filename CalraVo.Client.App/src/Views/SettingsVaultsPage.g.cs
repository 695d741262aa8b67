#pragma warning disable 1591

namespace CalraVo.Client.App.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using CalraVo.Client.Shell.ViewModels;
    using CalraVo.Contracts;

    internal sealed partial class SettingsVaultsPage : 
        Avalonia.Controls.UserControl
    {
        private static object? FindStaticResource(string key)
        {
            var application = Application.Current;
            return application?.FindResource(application.ActualThemeVariant, key);
        }

        private static void BuildLayout(IServiceProvider serviceProvider, SettingsVaultsPage page)
        {
            var nameScope = new NameScope();
            page.Name = "Root";
            nameScope.Register("Root", page);

            // Header: title with vault count, and the sync / new vault buttons.
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                },
                Children =
                {
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        Spacing = 14d,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Classes = { "settingstitle" }, Text = "Vaults" },
                            new Border
                            {
                                [Border.BackgroundProperty] = FindStaticResource("Chip"),
                                CornerRadius = new CornerRadius(9d),
                                MinWidth = 34d,
                                Height = 30d,
                                Child = new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("Settings.Vaults.Count"),
                                    FontSize = 13.5d,
                                    FontWeight = FontWeight.SemiBold,
                                    [TextBlock.ForegroundProperty] = FindStaticResource("TextFaint"),
                                    Margin = new Thickness(8, 0, 8, 0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 12d,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "ghost" },
                                Height = 40d,
                                Content = "SYNC NOW",
                                [!Button.CommandProperty] = new Binding("Sync.RefreshVaultsCommand"),
                            },
                            new Button
                            {
                                Classes = { "accent" },
                                Height = 40d,
                                Content = "+ NEW VAULT",
                                [!Button.CommandProperty] = new Binding("Settings.AddVaultCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                            },
                        },
                    },
                },
            };

            var syncStatus = new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                FontSize = 11.5d,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Right,
                [TextBlock.ForegroundProperty] = FindStaticResource("TextFaint"),
                [!Visual.IsVisibleProperty] = new Binding("Sync.StatusText")
                {
                    Converter = StringConverters.IsNotNullOrEmpty,
                    FallbackValue = "False",
                },
                [!TextBlock.TextProperty] = new Binding("Sync.StatusText"),
            };

            var createCard = new Border
            {
                Classes = { "settingscard" },
                Margin = new Thickness(0, 20, 0, 0),
                Padding = new Thickness(20),
                [!Visual.IsVisibleProperty] = new Binding("Settings.IsCreatingVault"),
                Child = new StackPanel
                {
                    Spacing = 8d,
                    Children =
                    {
                        new TextBlock { Classes = { "settingsrowtitle" }, Text = "New vault" },
                        new TextBox
                        {
                            PlaceholderText = "Name",
                            [!TextBox.TextProperty] = new Binding("Settings.NewVaultName"),
                        },
                        new TextBlock
                        {
                            Classes = { "settingsrowcaption" },
                            Text = "Its key is made on this machine and nobody else has it. Add people to it once it exists, then press SHARE KEY.",
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8d,
                            Children =
                            {
                                new Button
                                {
                                    Classes = { "accent" },
                                    Height = 36d,
                                    Content = "CREATE",
                                    [!Button.CommandProperty] = new Binding("Settings.ConfirmCreateVaultCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                },
                                new Button
                                {
                                    Classes = { "ghost" },
                                    Height = 36d,
                                    Content = "CANCEL",
                                    [!Button.CommandProperty] = new Binding("Settings.CancelCreateVaultCommand"),
                                },
                            },
                        },
                    },
                },
            };

            var renameCard = new Border
            {
                Classes = { "settingscard" },
                Margin = new Thickness(0, 20, 0, 0),
                Padding = new Thickness(20),
                [!Visual.IsVisibleProperty] = new Binding("Settings.IsRenamingVault"),
                Child = new StackPanel
                {
                    Spacing = 8d,
                    Children =
                    {
                        new TextBlock { Classes = { "settingsrowtitle" }, Text = "Rename vault" },
                        new TextBox
                        {
                            PlaceholderText = "Name",
                            [!TextBox.TextProperty] = new Binding("Settings.RenameVaultName"),
                        },
                        new TextBlock
                        {
                            Classes = { "settingsrowcaption" },
                            Text = "Everybody who shares this vault sees the new name. Nothing is re-encrypted and no key changes — the name has always been stored in plain text, because a person has to be able to pick a vault before anything is decrypted.",
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8d,
                            Children =
                            {
                                new Button
                                {
                                    Classes = { "accent" },
                                    Height = 36d,
                                    Content = "SAVE",
                                    [!Button.CommandProperty] = new Binding("Settings.ConfirmRenameVaultCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                },
                                new Button
                                {
                                    Classes = { "ghost" },
                                    Height = 36d,
                                    Content = "CANCEL",
                                    [!Button.CommandProperty] = new Binding("Settings.CancelRenameVaultCommand"),
                                },
                            },
                        },
                    },
                },
            };

            var deleteCard = new Border
            {
                Classes = { "settingscard" },
                Margin = new Thickness(0, 20, 0, 0),
                Padding = new Thickness(20),
                [Border.BackgroundProperty] = FindStaticResource("DangerWash"),
                [Border.BorderBrushProperty] = FindStaticResource("DangerSoft"),
                [!Visual.IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings =
                    {
                        new Binding("Settings.IsDeletingVault"),
                        new Binding("!Settings.IsManagingMembers"),
                    },
                },
                Child = new StackPanel
                {
                    Spacing = 8d,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Settings.PendingDeletion.Name"),
                            FontSize = 14.5d,
                            FontWeight = FontWeight.Bold,
                            [TextBlock.ForegroundProperty] = FindStaticResource("Text"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Settings.PendingDeletion.MemberCount"),
                            FontSize = 12.5d,
                            [TextBlock.ForegroundProperty] = FindStaticResource("WarnText"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8d,
                            Children =
                            {
                                new Button
                                {
                                    Classes = { "danger" },
                                    Height = 36d,
                                    Content = "CONFIRM",
                                    [!Button.CommandProperty] = new Binding("Settings.ConfirmDeleteVaultCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                },
                                new Button
                                {
                                    Classes = { "ghost" },
                                    Height = 36d,
                                    Content = "CANCEL",
                                    [!Button.CommandProperty] = new Binding("Settings.CancelDeleteVaultCommand"),
                                },
                            },
                        },
                    },
                },
            };

            var identityCard = new Border
            {
                Classes = { "settingscard" },
                Margin = new Thickness(0, 20, 0, 0),
                Padding = new Thickness(20, 18, 20, 18),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 14d,
                    Children =
                    {
                        CreateLiveDot(),
                        new StackPanel
                        {
                            Spacing = 6d,
                            Children =
                            {
                                new TextBlock
                                {
                                    Classes = { "mono" },
                                    [!TextBlock.TextProperty] = new Binding("Settings.NewMemberFingerprint"),
                                    FontSize = 13d,
                                    FontWeight = FontWeight.Bold,
                                    LetterSpacing = 0.5d,
                                    [TextBlock.ForegroundProperty] = FindStaticResource("Text"),
                                },
                                new TextBlock { Classes = { "settingsrowcaption" }, Text = "End-to-end encrypted." },
                            },
                        },
                    },
                },
            };

            var vaultList = new StackPanel
            {
                Spacing = 10d,
                Margin = new Thickness(0, 0, 0, 40),
                [!Visual.IsVisibleProperty] = new Binding("Settings.HasVaults"),
                Children =
                {
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Settings.Vaults"),
                        ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ListTemplates.VaultsPanel(serviceProvider)),
                        ItemTemplate = new FuncDataTemplate(typeof(VaultRowViewModel), (_, _) => (Control)ListTemplates.VaultCard(serviceProvider)),
                    },
                },
            };

            var content = new StackPanel
            {
                MaxWidth = 1100,
                Margin = new Thickness(40, 40, 40, 40),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children =
                {
                    header,
                    syncStatus,
                    createCard,
                    renameCard,
                    deleteCard,
                    identityCard,
                    new TextBlock
                    {
                        Classes = { "settingssection" },
                        Text = "YOUR VAULTS",
                        Margin = new Thickness(0, 32, 0, 12),
                    },
                    vaultList,
                    new TextBlock
                    {
                        Classes = { "settingsrowcaption" },
                        Margin = new Thickness(0, 20, 0, 40),
                        TextWrapping = TextWrapping.Wrap,
                        [!Visual.IsVisibleProperty] = new Binding("!Settings.HasVaults"),
                        Text = "No vaults yet. Unlock your keychain to see the personal one, or make a vault to share hosts and credentials with colleagues.",
                    },
                    new TextBlock
                    {
                        Margin = new Thickness(0, 0, 0, 40),
                        FontSize = 11.5d,
                        TextWrapping = TextWrapping.Wrap,
                        [TextBlock.ForegroundProperty] = FindStaticResource("TextFaint"),
                        [!Visual.IsVisibleProperty] = new Binding("Settings.VaultMessage")
                        {
                            Converter = StringConverters.IsNotNullOrEmpty,
                        },
                        [!TextBlock.TextProperty] = new Binding("Settings.VaultMessage"),
                    },
                },
            };

            // Members overlay.
            var membersTitle = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                },
                Margin = new Thickness(0, 0, 0, 14),
                Children =
                {
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 0,
                        [!TextBlock.TextProperty] = new Binding("Settings.ManagedVault.Name")
                        {
                            StringFormat = "{0} · Members",
                        },
                        FontSize = 18d,
                        FontWeight = FontWeight.Bold,
                        LetterSpacing = -0.25d,
                        [TextBlock.ForegroundProperty] = FindStaticResource("Text"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "paneicon" },
                        Width = 26d,
                        Height = 26d,
                        [!Button.CommandProperty] = new Binding("Settings.CloseMembersCommand"),
                        [ToolTip.TipProperty] = "Close",
                        Content = new TextBlock
                        {
                            [TextBlock.FontFamilyProperty] = FindStaticResource("IconFont"),
                            Text = "\uE5CD",
                            FontSize = 15d,
                        },
                    },
                },
            };

            var pendingDeletionCard = new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(10),
                [Border.BackgroundProperty] = FindStaticResource("DangerWash"),
                [Border.BorderBrushProperty] = FindStaticResource("DangerSoft"),
                BorderThickness = new Thickness(1),
                [!Visual.IsVisibleProperty] = new Binding("Settings.IsDeletingVault"),
                Child = new StackPanel
                {
                    Spacing = 8d,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Settings.PendingDeletion.Name"),
                            FontSize = 13.5d,
                            FontWeight = FontWeight.Bold,
                            [TextBlock.ForegroundProperty] = FindStaticResource("Text"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Settings.PendingDeletion.MemberCount"),
                            FontSize = 11.5d,
                            [TextBlock.ForegroundProperty] = FindStaticResource("WarnText"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8d,
                            Children =
                            {
                                new Button
                                {
                                    Classes = { "danger" },
                                    Content = "CONFIRM",
                                    [!Button.CommandProperty] = new Binding("Settings.ConfirmDeleteVaultCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                },
                                new Button
                                {
                                    Classes = { "ghost" },
                                    Content = "CANCEL",
                                    [!Button.CommandProperty] = new Binding("Settings.CancelDeleteVaultCommand"),
                                },
                            },
                        },
                    },
                },
            };

            var roleSection = new StackPanel
            {
                Spacing = 8d,
                [!Visual.IsVisibleProperty] = new Binding("Settings.CanManageMembers"),
                Children =
                {
                    new TextBlock { Classes = { "label" }, Text = "SET THE SELECTED MEMBER'S ROLE" },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6d,
                        Children =
                        {
                            CreateRoleButton("VIEWER", TeamMemberRole.Viewer),
                            CreateRoleButton("MEMBER", TeamMemberRole.Member),
                            CreateRoleButton("ADMIN", TeamMemberRole.Admin),
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8d,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "ghost" },
                                Content = "HAND OVER",
                                [!Button.CommandProperty] = new Binding("Settings.TransferMemberCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                [!Visual.IsVisibleProperty] = new Binding("Settings.HasOtherMembers"),
                                [ToolTip.TipProperty] = "Hands this vault to the selected member. They become its owner and you become an admin; only the new owner can hand it on again.",
                            },
                            new Button
                            {
                                Classes = { "danger" },
                                Content = "REMOVE",
                                [!Button.CommandProperty] = new Binding("Settings.RemoveMemberCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                [ToolTip.TipProperty] = "Removes the selected member and withdraws every key they hold to this vault. It blocks future reads only.",
                            },
                        },
                    },
                },
            };

            var inviteSection = new StackPanel
            {
                Spacing = 8d,
                [!Visual.IsVisibleProperty] = new Binding("Settings.CanManageMembers"),
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "settingssection" },
                        Text = "INVITE",
                        Margin = new Thickness(0),
                    },
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(140d, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(44d, GridUnitType.Pixel)),
                        },
                        Children =
                        {
                            new TextBox
                            {
                                [Grid.ColumnProperty] = 0,
                                PlaceholderText = "colleague@example.com",
                                [!TextBox.TextProperty] = new Binding("Settings.NewMemberName"),
                                Margin = new Thickness(0, 0, 8, 0),
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Spacing = 4d,
                                Children =
                                {
                                    CreateInviteRoleButton("VIEWER", "Settings.InviteAsViewer", TeamMemberRole.Viewer),
                                    CreateInviteRoleButton("MEMBER", "Settings.InviteAsMember", TeamMemberRole.Member),
                                },
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "accent" },
                                Width = 44d,
                                Content = "+",
                                [!Button.CommandProperty] = new Binding("Settings.AddMemberCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                Margin = new Thickness(8, 0, 0, 0),
                                [ToolTip.TipProperty] = "Adds the account that signs in with this address. An address with no account here is refused and says so.",
                            },
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "settingsrowcaption" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Adding somebody lets the server serve them this vault. It does not let them read it — that needs a vault key, which SHARE KEY below wraps for them.",
                    },
                },
            };

            var membersSection = new StackPanel
            {
                Spacing = 8d,
                [!Visual.IsVisibleProperty] = new Binding("!Settings.IsPersonalVault"),
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "settingssection" },
                        Text = "MEMBERS",
                        Margin = new Thickness(0),
                    },
                    new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Settings.Members"),
                        [!ListBox.SelectedItemProperty] = new Binding("Settings.SelectedMember"),
                        Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                        BorderThickness = new Thickness(0),
                        MaxHeight = 220,
                        ItemTemplate = new FuncDataTemplate(typeof(VaultMemberRowViewModel), (_, _) => (Control)ListTemplates.MemberRow(serviceProvider)),
                    },
                    pendingDeletionCard,
                    roleSection,
                    inviteSection,
                },
            };

            var keySection = new StackPanel
            {
                Spacing = 8d,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8d,
                        [!Visual.IsVisibleProperty] = new Binding("Settings.HasSelectedMember"),
                        Children =
                        {
                            new Button
                            {
                                Classes = { "accent" },
                                Content = "SHARE KEY",
                                [!Button.CommandProperty] = new Binding("Settings.ShareManagedVaultKeyCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                [ToolTip.TipProperty] = "Wraps this vault's key to the selected member. Their published key is checked against the server's append-only key log first.",
                            },
                            new Button
                            {
                                Classes = { "danger" },
                                Content = "WITHDRAW KEY",
                                [!Button.CommandProperty] = new Binding("Settings.RevokeManagedVaultKeyCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
                                [ToolTip.TipProperty] = "Withdraws the selected member's key to this vault. Blocks future reads only.",
                            },
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "settingssection" },
                        Text = "KEY HOLDERS",
                        Margin = new Thickness(0),
                    },
                    new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Settings.Grants"),
                        Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                        BorderThickness = new Thickness(0),
                        MaxHeight = 120,
                        ItemTemplate = new FuncDataTemplate(typeof(VaultGrantRowViewModel), (_, _) => (Control)ListTemplates.KeyHolderRow(serviceProvider)),
                    },
                    new TextBlock
                    {
                        Classes = { "settingsrowcaption" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "A vault's membership list cannot be deleted on its own — the server refuses to archive it while the vault it carries still exists. Deleting the vault itself is the card's own icon, outside this panel.",
                    },
                },
            };

            var membersBody = new ScrollViewer
            {
                [Grid.RowProperty] = 1,
                Content = new StackPanel
                {
                    Spacing = 16d,
                    Children =
                    {
                        new TextBlock
                        {
                            Classes = { "settingsrowcaption" },
                            TextWrapping = TextWrapping.Wrap,
                            [!Visual.IsVisibleProperty] = new Binding("Settings.IsLoadingMembers"),
                            [!TextBlock.TextProperty] = new Binding("Settings.MemberMessage"),
                        },
                        membersSection,
                        new StackPanel
                        {
                            Spacing = 8d,
                            [!Visual.IsVisibleProperty] = new Binding("Settings.IsPersonalVault"),
                            Children =
                            {
                                new TextBlock
                                {
                                    Classes = { "settingssection" },
                                    Text = "YOURS ALONE",
                                    Margin = new Thickness(0),
                                },
                                new TextBlock
                                {
                                    Classes = { "settingsrowcaption" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Nobody can be added to your personal vault, and the server refuses a key grant on one outright. Make a vault for the things you want to share, and put them in it.",
                                },
                            },
                        },
                        new Border
                        {
                            Height = 1d,
                            [Border.BackgroundProperty] = FindStaticResource("BorderSubtle"),
                        },
                        keySection,
                    },
                },
            };

            var membersBackdrop = new Border
            {
                Name = "MembersBackdrop",
                Background = new ImmutableSolidColorBrush(0x9905050Au),
                [!Visual.IsVisibleProperty] = new Binding("Settings.IsManagingMembers"),
                Child = new Border
                {
                    MaxWidth = 860,
                    MaxHeight = 620,
                    Margin = new Thickness(30),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    [Border.BackgroundProperty] = FindStaticResource("Chrome"),
                    [Border.BorderBrushProperty] = FindStaticResource("BorderMid"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14),
                    Child = new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition(new GridLength(0d, GridUnitType.Auto)),
                            new RowDefinition(new GridLength(1d, GridUnitType.Star)),
                        },
                        Margin = new Thickness(26, 22),
                        Children = { membersTitle, membersBody },
                    },
                },
            };
            nameScope.Register("MembersBackdrop", membersBackdrop);
            membersBackdrop.AddHandler(
                InputElement.PointerPressedEvent,
                new EventHandler<PointerPressedEventArgs>(page.OnBackdropPressed),
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            page.Content = new Panel
            {
                Children =
                {
                    new ScrollViewer { Content = content },
                    membersBackdrop,
                },
            };

            NameScope.SetNameScope(page, nameScope);
            nameScope.Complete();
        }

        private static Ellipse CreateLiveDot()
        {
            var dot = new Ellipse
            {
                Classes = { "dot" },
                Width = 9d,
                Height = 9d,
                Margin = new Thickness(0, 7, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            dot.BindClass("live", new Binding("Settings.MemberConnected"), null!);
            return dot;
        }

        private static Button CreateRoleButton(string content, TeamMemberRole role)
        {
            return new Button
            {
                Classes = { "flat", "choice" },
                Content = content,
                [!Button.CommandProperty] = new Binding("Settings.SetMemberRoleCommand"),
                CommandParameter = role,
                [!InputElement.IsEnabledProperty] = new Binding("!Settings.IsBusy"),
            };
        }

        private static Button CreateInviteRoleButton(string content, string activePath, TeamMemberRole role)
        {
            var button = new Button
            {
                Content = content,
                Classes = { "flat", "choice" },
            };
            button.BindClass("active", new Binding(activePath), null!);
            button[!Button.CommandProperty] = new Binding("Settings.SetInviteRoleCommand");
            button.CommandParameter = role;
            return button;
        }
    }
}
