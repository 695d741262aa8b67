/*
 * Builds the Hetzner Cloud import screen in code: theme-based styles, then three step panels
 * stacked in one Panel, each shown or hidden by its own bound flag. The token step, list step and
 * done step are bound to IsAskingForToken, IsShowingList and IsDone. Controls take their data from
 * bindings on the inherited data context, so all state lives in the view model and this method
 * only wires paths and commands. Colours and fonts come from ThemeResource and are resolved once,
 * so a theme change later does not reach them. BuildLayout has to run before the screen is shown,
 * because it assigns Content.
 */
#pragma warning disable AVLN3001
namespace CalraVo.Client.App.Views;

#pragma warning disable RegexGeneratorCouldBeUsed
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CalraVo.Client.Import;
using CalraVo.Client.Shell.ViewModels;

internal sealed partial class HetznerImportScreen : UserControl
{
    /// <summary>
    /// Looks the key up from this control first and falls back to the application's resources. The
    /// fallback matters because BuildLayout can run before the control is attached to a tree, when
    /// its own lookup cannot reach application resources. If neither lookup finds the key, the
    /// result is null, and the setter or property gets null rather than throwing. The value is a
    /// snapshot, not a dynamic resource reference.
    /// </summary>
    private object? ThemeResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    /// <summary>
    /// Builds the whole visual tree once. The local variables are built first and only assembled
    /// into Content at the end, so each step panel can be read on its own. Nothing here keeps
    /// references to the controls, so later changes have to go through the bound view model
    /// properties.
    /// </summary>
    private void BuildLayout()
    {
        // Hover highlight for the import row borders. The ":pointerover" pseudo-class is added by
        // the framework while the pointer is over the row, so the background reverts by itself
        // when the pointer leaves.
        Styles.Add(new Style(x => x.OfType<Border>().Class("importrow").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, ThemeResource("Track")) }
        });
        // The meaning chip takes one of three tone classes, "new", "exists" or "warn". Each tone
        // has a pair of styles: one colours the Border background and one colours its direct
        // TextBlock child.
        Styles.Add(new Style(x => x.OfType<Border>().Class("meaningchip").Class("new"))
        {
            Setters = { new Setter(Border.BackgroundProperty, ThemeResource("LiveWash")) }
        });
        // Child() matches only a TextBlock that is the Border's immediate child. A TextBlock
        // wrapped in another panel inside the chip would keep its default foreground.
        Styles.Add(new Style(x => x.OfType<Border>().Class("meaningchip").Class("new").Child().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, ThemeResource("Live")) }
        });
        // The "exists" tone uses the neutral chip background and faint text, so servers that are
        // already stored read as quieter than new ones.
        Styles.Add(new Style(x => x.OfType<Border>().Class("meaningchip").Class("exists"))
        {
            Setters = { new Setter(Border.BackgroundProperty, ThemeResource("Chip")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("meaningchip").Class("exists").Child().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, ThemeResource("TextFaint")) }
        });
        // The "warn" tone uses the same WarnWash background and WarnText foreground as the
        // warnings box and the invalid-port message below, so all warnings look alike.
        Styles.Add(new Style(x => x.OfType<Border>().Class("meaningchip").Class("warn"))
        {
            Setters = { new Setter(Border.BackgroundProperty, ThemeResource("WarnWash")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("meaningchip").Class("warn").Child().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, ThemeResource("WarnText")) }
        });

        // Local factory for the three address toggles in the DIAL row. Each chip sends its
        // HetznerAddressKind to ChooseAddressCommand. It shows as chosen through the "worn" class,
        // which follows the boolean at wornPath, for example IsIpv4 for PublicIPv4.
        Button AddressChip(string text, string wornPath, HetznerAddressKind kind)
        {
            // The chip is a plain Button, not a ToggleButton, so it holds no checked state of its
            // own. Which chip looks selected depends only on the view model flag named by
            // wornPath.
            var chip = new Button
            {
                Content = text,
                Classes = { "chiptoggle" },
                [!Button.CommandProperty] = new Binding("ChooseAddressCommand"),
                CommandParameter = kind,
            };
            // The "worn" class is added while the bound value is true and removed while it is
            // false. If the view model raises a change for all three flags together, the three
            // chips switch over in one step.
            chip.BindClass("worn", new Binding(wornPath), null!);
            return chip;
        }

        // The token is bound straight to Token and masked with PasswordChar. The mask affects only
        // what is drawn; the bound string holds the full token.
        var tokenBox = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Token"),
            PasswordChar = '•',
            Height = 42,
            FontSize = 13,
            [TemplatedControl.FontFamilyProperty] = ThemeResource("MonoFont"),
            PlaceholderText = "64 characters, from Security → API tokens",
        };
        // Enter runs the same command as the READ THE PROJECT button, but only while the token box
        // has focus. The button is also disabled through !IsReading, and this binding has no such
        // gate.
        // A key binding has no data context of its own, so it reads the token box's.
        tokenBox.KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse("Enter"),
            [!KeyBinding.CommandProperty] = new Binding("DataContext.ReadProjectCommand") { Source = tokenBox },
        });

        // First step. It has one card with the token field, the hint text and the two buttons, and
        // shows only while IsAskingForToken is true. The second row is star-sized and empty, so it
        // takes up the spare height and keeps the card at the top.
        var tokenStep = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("IsAskingForToken"),
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                new Border
                {
                    // The card sits in row 0 of the step grid, which is Auto, so its height
                    // follows its content.
                    [Grid.RowProperty] = 0,
                    CornerRadius = new CornerRadius(12),
                    [Border.BackgroundProperty] = ThemeResource("Raised"),
                    [Border.BorderBrushProperty] = ThemeResource("Border"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(24, 22, 24, 22),
                    Child = new StackPanel
                    {
                        Spacing = 14,
                        Children =
                        {
                            new TextBlock
                            {
                                // Card heading. The two hint lines below it come from TokenHint
                                // and Summary, so the view model can change their wording, for
                                // example to report a failed read, without touching the layout.
                                Text = "Cloud API token",
                                FontSize = 13.5,
                                FontWeight = FontWeight.SemiBold,
                                [TextBlock.ForegroundProperty] = ThemeResource("Text"),
                            },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                FontSize = 11.5,
                                LineHeight = 17.5,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("TokenHint"),
                            },
                            tokenBox,
                            new TextBlock
                            {
                                Classes = { "hint" },
                                FontSize = 11.5,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("Summary"),
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Children =
                                {
                                    new Button
                                    {
                                        // CANCEL and READ THE PROJECT are right-aligned, with the
                                        // accent button last. The read button is disabled through
                                        // the negated binding "!IsReading", so a second press
                                        // cannot start another read while one is running.
                                        Classes = { "ghost" },
                                        Height = 42,
                                        Content = "CANCEL",
                                        [!Button.CommandProperty] = new Binding("CancelCommand"),
                                        [ToolTip.TipProperty] = "Back to Preferences. Nothing has been sent.",
                                    },
                                    new Button
                                    {
                                        Classes = { "accent" },
                                        Height = 42,
                                        Content = "READ THE PROJECT",
                                        [!Button.CommandProperty] = new Binding("ReadProjectCommand"),
                                        [!InputElement.IsEnabledProperty] = new Binding("!IsReading"),
                                        [ToolTip.TipProperty] = "Lists the project's servers. Nothing is stored, and the token is forgotten as soon as the list arrives.",
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        // Top card of the list step. It holds the address kind, user, port, vault and key
        // controls. Changing any of them changes what the rows below resolve to, through the bound
        // view model.
        var choiceCard = new Border
        {
            [Grid.RowProperty] = 0,
            CornerRadius = new CornerRadius(12),
            [Border.BackgroundProperty] = ThemeResource("Raised"),
            [Border.BorderBrushProperty] = ThemeResource("Border"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 18, 20, 18),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new Grid
                    {
                        // Five columns: DIAL label, chips (star), USER label, user box, port box.
                        // Only the chip column stretches, so the user and port boxes stay fixed at
                        // 120 and 66 wide at the right edge.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                // The label sits in an Auto column with vertical centring, so it
                                // lines up with the 34-high text boxes in the same row.
                                [Grid.ColumnProperty] = 0,
                                Classes = { "label" },
                                Text = "DIAL",
                                FontSize = 9.5,
                                LetterSpacing = 1,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    AddressChip("PUBLIC IPv4", "IsIpv4", HetznerAddressKind.PublicIPv4),
                                    AddressChip("PUBLIC IPv6", "IsIpv6", HetznerAddressKind.PublicIPv6),
                                    AddressChip("PRIVATE NETWORK", "IsPrivateNetwork", HetznerAddressKind.Private),
                                },
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "label" },
                                Text = "USER",
                                FontSize = 9.5,
                                LetterSpacing = 1,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(14, 0, 0, 0),
                            },
                            new TextBox
                            {
                                [Grid.ColumnProperty] = 3,
                                [!TextBox.TextProperty] = new Binding("User"),
                                Width = 120,
                                Height = 34,
                                [TemplatedControl.FontFamilyProperty] = ThemeResource("MonoFont"),
                                FontSize = 12.5,
                                [ToolTip.TipProperty] = "Every Hetzner Linux image puts the project's SSH keys on root and creates no other account.",
                            },
                            new TextBox
                            {
                                [Grid.ColumnProperty] = 4,
                                [!TextBox.TextProperty] = new Binding("Port"),
                                Width = 66,
                                Height = 34,
                                [TemplatedControl.FontFamilyProperty] = ThemeResource("MonoFont"),
                                FontSize = 12.5,
                                [ToolTip.TipProperty] = "The SSH port every imported host gets.",
                            },
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 18,
                        Children =
                        {
                            new StackPanel
                            {
                                // The vault picker shows only when HasVaultChoice is true. When it
                                // is hidden, its Auto column collapses to zero width and the key
                                // picker moves to the left edge.
                                [Grid.ColumnProperty] = 0,
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("HasVaultChoice"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Both pickers use a FuncDataTemplate typed to their item
                                        // class. An item that is not a VaultChoiceViewModel (or,
                                        // for the key picker, a HetznerKeyChoice) does not match
                                        // the template and falls back to default display.
                                        Classes = { "label" },
                                        Text = "VAULT",
                                        FontSize = 9.5,
                                        LetterSpacing = 1,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new ComboBox
                                    {
                                        Width = 230,
                                        Height = 34,
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Vaults"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedVault"),
                                        [ToolTip.TipProperty] = "Which vault the imported hosts are written into. A shared one is readable by everybody who holds its key.",
                                        ItemTemplate = new FuncDataTemplate<VaultChoiceViewModel>((_, _) => CreateBoundText("Display")),
                                    },
                                },
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("HasKeyChoice"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The key picker shows only when HasKeyChoice is true. Its
                                        // selection is two-way bound to SelectedKey, so the view
                                        // model can preselect a key and the combo box shows it.
                                        Classes = { "label" },
                                        Text = "KEY",
                                        FontSize = 9.5,
                                        LetterSpacing = 1,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new ComboBox
                                    {
                                        Width = 260,
                                        Height = 34,
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Keys"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedKey"),
                                        [ToolTip.TipProperty] = "A key already in your keychain, which every imported host is pointed at. Nothing is copied — the host stores the key's id, exactly as one bound by hand does.",
                                        ItemTemplate = new FuncDataTemplate<HetznerKeyChoice>((_, _) => CreateBoundText("Label")),
                                    },
                                },
                            },
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "hint" },
                        FontSize = 11.5,
                        LineHeight = 17,
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("AddressHint"),
                    },
                    new TextBlock
                    {
                        Classes = { "hint" },
                        FontSize = 11,
                        [!Visual.IsVisibleProperty] = new Binding("!IsPortValid"),
                        [TextBlock.ForegroundProperty] = ThemeResource("WarnText"),
                        Text = "That is not a port. Give a number between 1 and 65535.",
                    },
                },
            },
        };

        // Row 1 of the list step, shown only when HasWarnings is true. When hidden, the Auto row
        // takes no height and its 14 top margin goes with it, so the table moves up. Each warning
        // string becomes one item through CreateWarningText.
        var warnings = new Border
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(10),
            [Border.BackgroundProperty] = ThemeResource("WarnWash"),
            [Border.BorderBrushProperty] = ThemeResource("WarnSoft"),
            BorderThickness = new Thickness(1),
            [!Visual.IsVisibleProperty] = new Binding("HasWarnings"),
            Child = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Warnings"),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateWarningText()),
            },
        };

        // Header checkbox built from a flat Button, so a press always runs ToggleAllCommand. The
        // view model decides whether that means tick or untick, and AllSelected decides what is
        // drawn.
        var selectAll = new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "flat" },
            Width = 18,
            Height = 18,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("ToggleAllCommand"),
            [ToolTip.TipProperty] = "Tick or untick every row this address choice can reach",
            Content = new Panel
            {
                Width = 18,
                Height = 18,
                Children =
                {
                    new Border
                    {
                        // Two overlapping squares in one Panel. One is bound to AllSelected and
                        // the other to its negation, so exactly one is visible at a time: a filled
                        // accent square with a glyph when all are selected, otherwise an empty
                        // outline. The glyph brush uint.MaxValue is ARGB 0xFFFFFFFF, opaque white,
                        // and does not follow the theme.
                        CornerRadius = new CornerRadius(5),
                        [Border.BackgroundProperty] = ThemeResource("Accent"),
                        [!Visual.IsVisibleProperty] = new Binding("AllSelected"),
                        Child = new TextBlock
                        {
                            [TextBlock.FontFamilyProperty] = ThemeResource("IconFont"),
                            Text = "\uE5CA",
                            FontSize = 13,
                            Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                    new Border
                    {
                        CornerRadius = new CornerRadius(5),
                        [Border.BorderBrushProperty] = ThemeResource("BorderMid"),
                        BorderThickness = new Thickness(1.5),
                        [!Visual.IsVisibleProperty] = new Binding("!AllSelected"),
                    },
                },
            },
        };

        // The server table fills row 2, the star row, so it takes the height left over by the
        // card, warnings and footer. ClipToBounds keeps the row backgrounds inside the 12-radius
        // corners. The table is hidden when HasRows is false.
        var table = new Border
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 14, 0, 0),
            CornerRadius = new CornerRadius(12),
            [Border.BackgroundProperty] = ThemeResource("Pane"),
            [Border.BorderBrushProperty] = ThemeResource("Border"),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("HasRows"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new Border
                    {
                        // Header bar with a bottom rule only: thickness (0,0,0,1) draws just the
                        // lower edge. The rows sit under it in the second grid row.
                        [Grid.RowProperty] = 0,
                        Padding = new Thickness(24, 14, 24, 10),
                        [Border.BorderBrushProperty] = ThemeResource("Border"),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("24,*,1.3*,0.6*,1.1*,1.3*"),
                            Children =
                            {
                                selectAll,
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "label" },
                                    Text = "SERVER",
                                    FontSize = 9.5,
                                    LetterSpacing = 1,
                                    Margin = new Thickness(14, 0, 0, 0),
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "label" },
                                    Text = "ADDRESS",
                                    FontSize = 9.5,
                                    LetterSpacing = 1,
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 3,
                                    Classes = { "label" },
                                    Text = "STATE",
                                    FontSize = 9.5,
                                    LetterSpacing = 1,
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 4,
                                    Classes = { "label" },
                                    Text = "TYPE",
                                    FontSize = 9.5,
                                    LetterSpacing = 1,
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 5,
                                    Classes = { "label" },
                                    Text = "WHAT THIS MEANS",
                                    FontSize = 9.5,
                                    LetterSpacing = 1,
                                },
                            },
                        },
                    },
                    new ItemsControl
                    {
                        [Grid.RowProperty] = 1,
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Rows"),
                        Template = CreateItemsTemplate(),
                        ItemsPanel = CreateItemsPanel(),
                        ItemTemplate = new FuncDataTemplate<HetznerRowViewModel>((_, _) => BuildImportRow()),
                    },
                },
            },
        };

        // Row 3 of the list step. The footer stays at the bottom because the table row above it
        // takes all spare height. It holds the summary, the selection count and the three actions.
        var listFooter = new StackPanel
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(0, 16, 0, 0),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    // Summary is bound here and also in the token and done steps. One view model
                    // string serves whichever step is visible.
                    Classes = { "hint" },
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding("Summary"),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The selection text takes the star column, so it wraps or trims
                            // before it can push the Auto-sized buttons off the right edge.
                            [Grid.ColumnProperty] = 0,
                            Classes = { "hint" },
                            FontSize = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBlock.TextProperty] = new Binding("SelectionSummary"),
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                new Button
                                {
                                    // ANOTHER TOKEN, CANCEL and the import button are on one row.
                                    // The import button's text comes from ImportLabel and it is
                                    // enabled by CanImport, so the view model controls both the
                                    // wording, such as a count, and when an import is allowed.
                                    Classes = { "ghost" },
                                    Height = 44,
                                    Content = "ANOTHER TOKEN",
                                    [!Button.CommandProperty] = new Binding("AnotherTokenCommand"),
                                    [ToolTip.TipProperty] = "Back to the token box, for another project. This list goes with it — the token it came from was not kept.",
                                },
                                new Button
                                {
                                    Classes = { "ghost" },
                                    Height = 44,
                                    Content = "CANCEL",
                                    [!Button.CommandProperty] = new Binding("CancelCommand"),
                                    [ToolTip.TipProperty] = "Back to Preferences. Nothing is stored.",
                                },
                                new Button
                                {
                                    Classes = { "accent" },
                                    Height = 44,
                                    [!ContentControl.ContentProperty] = new Binding("ImportLabel"),
                                    [!Button.CommandProperty] = new Binding("ImportCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("CanImport"),
                                },
                            },
                        },
                    },
                },
            },
        };

        // Four rows map to card, warnings, table and footer. The children already carry their own
        // Grid.Row values 0 to 3, so their order in Children does not decide placement.
        var listStep = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("IsShowingList"),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Children = { choiceCard, warnings, table, listFooter },
        };

        // Last step, shown while IsDone is true. The middle star row is empty, which keeps the
        // explanation card at the top and the buttons at the bottom.
        var doneStep = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("IsDone"),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children =
            {
                new Border
                {
                    // The card in row 0 repeats the Summary binding under a fixed heading and a
                    // fixed paragraph. Only the summary changes from one import to the next.
                    [Grid.RowProperty] = 0,
                    CornerRadius = new CornerRadius(12),
                    [Border.BackgroundProperty] = ThemeResource("Raised"),
                    [Border.BorderBrushProperty] = ThemeResource("Border"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(24, 22, 24, 22),
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new TextBlock
                            {
                                // Fixed heading. The next block is bound to Summary, and the
                                // paragraph after it is constant text.
                                Text = "What happens next",
                                FontSize = 13.5,
                                FontWeight = FontWeight.SemiBold,
                                [TextBlock.ForegroundProperty] = ThemeResource("Text"),
                            },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                FontSize = 11.5,
                                LineHeight = 17.5,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("Summary"),
                            },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                FontSize = 11.5,
                                LineHeight = 17.5,
                                TextWrapping = TextWrapping.Wrap,
                                Text = "The list this came from is one press away. Going back to it and importing the rest costs nothing — what was just stored is marked as already here. It is the list this scan produced, though, not a fresh one: a server made in the Hetzner console since then is not in it.",
                            },
                        },
                    },
                },
                new StackPanel
                {
                    [Grid.RowProperty] = 2,
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children =
                    {
                        new Button
                        {
                            // BACK TO THE LIST goes to BackToListCommand and shows the same scan
                            // again. DONE reuses CancelCommand, so finishing and cancelling run
                            // the same command.
                            Classes = { "ghost" },
                            Height = 44,
                            Content = "ANOTHER TOKEN",
                            [!Button.CommandProperty] = new Binding("AnotherTokenCommand"),
                            [ToolTip.TipProperty] = "Back to the token box, for another project.",
                        },
                        new Button
                        {
                            Classes = { "ghost" },
                            Height = 44,
                            Content = "BACK TO THE LIST",
                            [!Button.CommandProperty] = new Binding("BackToListCommand"),
                            [ToolTip.TipProperty] = "The same servers, with what you just stored marked as already here.",
                        },
                        new Button
                        {
                            Classes = { "accent" },
                            Height = 44,
                            Content = "DONE",
                            [!Button.CommandProperty] = new Binding("CancelCommand"),
                            [ToolTip.TipProperty] = "Back to Preferences.",
                        },
                    },
                },
            },
        };

        // Root layout. The width grows with the window up to 1100 with a 40 margin all round.
        // There are three rows: the header, the Intro text, and a Panel that fills the rest.
        Content = new Grid
        {
            MaxWidth = 1100,
            Margin = new Thickness(40),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children =
            {
                new StackPanel
                {
                    // Header stack with the title and a step line. StepLabel and StepDetail are
                    // bound, so the header follows whichever step the view model is on.
                    [Grid.RowProperty] = 0,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            // Fixed title. The "settingstitle" class gives it its look from the
                            // styles, not from local properties.
                            Classes = { "settingstitle" },
                            Text = "Import from Hetzner Cloud",
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The step label and its mono detail sit side by side, both
                                    // centred vertically. The detail uses the faint text colour
                                    // resolved when the layout is built.
                                    Classes = { "label" },
                                    [!TextBlock.TextProperty] = new Binding("StepLabel"),
                                    FontSize = 9.5,
                                    LetterSpacing = 1,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                new TextBlock
                                {
                                    Classes = { "mono" },
                                    [!TextBlock.TextProperty] = new Binding("StepDetail"),
                                    FontSize = 12,
                                    [TextBlock.ForegroundProperty] = ThemeResource("TextFaint"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                            },
                        },
                    },
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    Classes = { "hint" },
                    [!TextBlock.TextProperty] = new Binding("Intro"),
                    FontSize = 12,
                    Margin = new Thickness(0, 12, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                },
                new Panel
                {
                    [Grid.RowProperty] = 2,
                    Margin = new Thickness(0, 18, 0, 0),
                    Children = { tokenStep, listStep, doneStep },
                },
            },
        };
    }
}
