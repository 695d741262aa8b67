using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsVaultsPage : UserControl
{
    /// <summary>
    /// Builds one card whose bindings all resolve against a VaultRowViewModel DataContext. Using
    /// nameof keeps those property paths in step with renames of the row's members.
    /// </summary>
    private Control BuildVaultCard()
    {
        var card = new Border
        {
            Padding = new Thickness(22, 18, 22, 18)
        };
        card.Classes.Add("settingscard");

        // The outer columns size to the avatar and the buttons. The middle column takes the rest,
        // so a long name is trimmed with an ellipsis instead of pushing the buttons off the card.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        card.Child = grid;

        // Avatar
        var avatar = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(12, 12, 12, 12),
            Background = this.FindResource("AvatarGradient") as IBrush
        };
        Grid.SetColumn(avatar, 0);
        grid.Children.Add(avatar);

        var avatarText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 20,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        avatarText.Bind(TextBlock.TextProperty, new Binding(nameof(VaultRowViewModel.Initial)));
        avatar.Child = avatarText;

        // Name, role, details and note
        var info = new StackPanel
        {
            Spacing = 7,
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        info.Children.Add(header);

        var nameText = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.25,
            Foreground = this.FindResource("Text") as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding(nameof(VaultRowViewModel.Name)));
        header.Children.Add(nameText);

        var roleChip = new Border();
        roleChip.Classes.Add("chip");
        header.Children.Add(roleChip);

        var roleText = new TextBlock();
        roleText.Bind(TextBlock.TextProperty, new Binding(nameof(VaultRowViewModel.RoleLabel)));
        roleChip.Child = roleText;

        var detailText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = this.FindResource("TextFaint") as IBrush,
            TextWrapping = TextWrapping.Wrap
        };
        detailText.Classes.Add("mono");
        detailText.Bind(TextBlock.TextProperty, new Binding(nameof(VaultRowViewModel.Detail)));
        info.Children.Add(detailText);

        var noteText = new TextBlock
        {
            FontSize = 10.5,
            Foreground = this.FindResource("WarnText") as IBrush,
            TextWrapping = TextWrapping.Wrap
        };
        noteText.Classes.Add("mono");
        noteText.Bind(TextBlock.TextProperty, new Binding(nameof(VaultRowViewModel.State)));
        // Visibility follows HasState rather than checking the text itself, so the row must
        // keep the two in step.
        noteText.Bind(Visual.IsVisibleProperty, new Binding(nameof(VaultRowViewModel.HasState)));
        info.Children.Add(noteText);

        // Actions
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // This button is visible only while the vault can be administered, not for every vault.
        actions.Children.Add(CreateActionButton(
            "ShareVaultCommand",
            nameof(VaultRowViewModel.CanAdminister),
            "See and manage who is in this vault.",
            "\uE7EF",
            false));

        actions.Children.Add(CreateActionButton(
            "RenameVaultCommand",
            nameof(VaultRowViewModel.CanAdminister),
            "Changes what this vault is called. The name is plaintext on the server, as it always was; nothing inside is re-encrypted.",
            "\uE3C9",
            false));

        // The "!" prefix negates the path, so delete is hidden whenever IsPersonal is true and shown
        // otherwise.
        actions.Children.Add(CreateActionButton(
            "DeleteVaultCommand",
            "!" + nameof(VaultRowViewModel.IsPersonal),
            "Deletes this vault and withdraws everybody's key to it. It cannot reach a machine that has already synced it.",
            "\uE872",
            true));

        return card;
    }

    private Button CreateActionButton(string commandName, string visibilityPath, string toolTip, string glyph, bool isDanger)
    {
        var button = new Button
        {
            Width = 34,
            Height = 34,
            FontSize = 15
        };
        button.Classes.Add("paneicon");
        // Only the delete button gets the "danger" class.
        if (isDanger)
            button.Classes.Add("danger");

        // The card's DataContext is the row, so the command is resolved through the page
        // ("Root") to reach its Settings object. The command name is a plain string, so
        // renaming a command in Settings will not be caught at compile time.
        button.Bind(Button.CommandProperty, new Binding("DataContext.Settings." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SettingsVaultsPage) }
        });
        // An empty binding passes the card's own row as the command parameter, so one shared
        // command acts on whichever vault was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        ToolTip.SetTip(button, toolTip);

        button.Content = new TextBlock
        {
            FontFamily = this.FindResource("IconFont") as FontFamily ?? FontFamily.Default,
            Text = glyph
        };

        return button;
    }
}
