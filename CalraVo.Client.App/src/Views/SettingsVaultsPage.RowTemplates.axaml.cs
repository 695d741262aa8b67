/*
 * Builds in code, rather than markup, the visual trees for two kinds of list row on the vault
 * settings page: one for a member and one for a vault. Each builder returns a new Grid whose text
 * and visibility are bound by property name to the row's data context, so one builder serves every
 * item in a list. Colours come from resource observables, so they follow the resources in scope
 * where the row is attached. Caption text blocks share the settingsrowcaption style class, so
 * styles can target them together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CalraVo.Client.App.Views;

internal sealed partial class SettingsVaultsPage : UserControl
{
    private static class RowTemplates
    {
        /// <summary>
        /// Lays out four columns: the avatar at its natural size, the identity text taking the
        /// remaining width, a fixed 150-unit column for role and key state, and the fingerprint at
        /// its natural size.
        /// </summary>
        public static Control BuildMemberRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,150,Auto"),
                Margin = new Thickness(0, 4, 0, 4),
            };

            var avatar = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
            };
            Grid.SetColumn(avatar, 0);
            // The brush is looked up from the AvatarGradient resource once the avatar is attached
            // to a tree that provides it.
            avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("AvatarGradient"));

            var initials = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            avatar.Child = initials;
            grid.Children.Add(avatar);

            var identity = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(identity, 1);

            var name = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Text"));
            identity.Children.Add(name);

            var caption = new TextBlock { FontSize = 11 };
            caption.Classes.Add("settingsrowcaption");
            caption.Bind(TextBlock.TextProperty, new Binding("Email"));
            identity.Children.Add(caption);
            grid.Children.Add(identity);

            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(details, 2);

            var role = new TextBlock
            {
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
            };
            role.Classes.Add("settingsrowcaption");
            role.Bind(TextBlock.TextProperty, new Binding("Role"));
            details.Children.Add(role);

            var status = new TextBlock { FontSize = 10 };
            status.Classes.Add("settingsrowcaption");
            status.Bind(TextBlock.TextProperty, new Binding("KeyState"));
            details.Children.Add(status);
            grid.Children.Add(details);

            var fingerprint = new TextBlock
            {
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            };
            Grid.SetColumn(fingerprint, 3);
            // The mono class lets styles pick a fixed-width look for the fingerprint.
            fingerprint.Classes.Add("mono");
            fingerprint.Bind(TextBlock.TextProperty, new Binding("Fingerprint"));
            fingerprint.Bind(TextBlock.ForegroundProperty, fingerprint.GetResourceObservable("TextFaint"));
            grid.Children.Add(fingerprint);

            return grid;
        }

        /// <summary>
        /// Uses a fixed 10-unit column for the dot and gives the rest to the text.
        /// </summary>
        public static Control BuildVaultRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("10,*"),
                Margin = new Thickness(0, 3, 0, 3),
            };

            var activeDot = new Ellipse
            {
                Width = 6,
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(activeDot, 0);
            // The dot is shown only when IsActive is true. Its column keeps the same width either
            // way, so titles stay aligned from row to row.
            activeDot.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
            activeDot.Bind(Shape.FillProperty, activeDot.GetResourceObservable("Live"));
            grid.Children.Add(activeDot);

            var texts = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(6, 0, 0, 0),
            };
            Grid.SetColumn(texts, 1);

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Text"));
            texts.Children.Add(title);

            var caption = new TextBlock { FontSize = 11 };
            caption.Classes.Add("settingsrowcaption");
            caption.Bind(TextBlock.TextProperty, new Binding("Description"));
            texts.Children.Add(caption);
            grid.Children.Add(texts);

            // The caller owns the returned grid. Each call builds new controls, so no two rows
            // share a control.
            return grid;
        }
    }
}
