/*
 * Builds the hosts screen in code and hands its key controls to the code-behind.
 * InitializeComponent calls PopulateLayout, which adds two deferred gradient brushes to the
 * screen's resources, resolves colour and font tokens through FindToken, assembles a two-column
 * grid (hosts view left, drawer right) and registers five named controls in a NameScope attached
 * to the screen; InitializeComponent then reads four of them back into fields. Nearly everything
 * shown changes through bindings by property-name strings against a DataContext this code never
 * sets, so a renamed view-model property leaves its control at its default value instead of
 * failing to compile. BuildTile builds one host card separately.
 */
#nullable enable

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views
{
    internal sealed partial class HostsScreen : UserControl
    {
        /// <summary>
        /// Must run once per screen. It replaces screen.Content and attaches a fresh NameScope, and
        /// a second run would add the MonogramBg and MonogramFg keys to the same dictionary again,
        /// which a dictionary add rejects for an existing key.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, HostsScreen screen)
        {
            // The cast throws InvalidCastException before anything is built if Resources is some
            // other kind of resource dictionary.
            var resources = (ResourceDictionary)screen.Resources;
            // A deferred entry builds its brush only when the key is first resolved, so nothing is
            // allocated for a screen that never asks for it. Both stops share one RGB value and
            // differ only in alpha, so this brush fades from a faint tint to fully transparent.
            // The axis runs from 20% across the top edge to 80% across the bottom, which is
            // steeper than a corner-to-corner diagonal.
            resources.AddDeferred("MonogramBg", _ => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.2, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.8, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#45325DF2"), 0),
                    new GradientStop(Color.Parse("#00325DF2"), 1)
                }
            });
            // Unlike MonogramBg, this brush runs corner to corner, from (0,0) to (1,1), between
            // two fully opaque colours, so it fills with no transparency at all. Both monogram
            // brushes live in the screen's own dictionary, so only lookups that pass through this
            // screen can find them. No FindToken call in this file reads either of them.
            resources.AddDeferred("MonogramFg", _ => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#FF7AA2FF"), 0),
                    new GradientStop(Color.Parse("#FF325DF2"), 1)
                }
            });

            // The filter text binds one way from the view model. Typing does not write HostFilter back
            // through this binding, so anything that updates Filter from keystrokes has to reach
            // this box by its registered name.
            var hostFilter = new TextBox
            {
                Name = "HostFilter",
                [!TextBox.TextProperty] = new Binding("HostFilter") { Mode = BindingMode.OneWay },
                Height = 40,
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                FontFamily = FindToken<FontFamily>(screen, "MonoFont") ?? FontFamily.Default,
                PlaceholderText = "Find a host by name, address or note…   ·   Ctrl+K searches and connects"
            };

            // The board lists sections, not hosts. Each VisibleSections item becomes a HostSection
            // whose bindings resolve against that section: the template ignores its arguments, and
            // the item container supplies the item as DataContext. Only HostSectionViewModel items
            // match this template. The WrapPanel places sections side by side and starts a new row
            // when the width runs out. That wrapping works only because the surrounding
            // ScrollViewer disables horizontal scrolling and so gives the panel a finite width.
            // Focusable lets the board itself hold keyboard focus.
            var board = new ItemsControl
            {
                Name = "Board",
                Focusable = true,
                [!ItemsControl.ItemsSourceProperty] = new Binding("VisibleSections"),
                ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel()),
                ItemTemplate = new FuncDataTemplate<HostSectionViewModel>((_, _) => new HostSection())
            };

            // Row 3 is the only star row of the left grid, so the scroll viewer gets whatever
            // height the header, filter and panel rows leave over. For example, in a
            // 1000-pixel-wide viewport, the StackPanel's 26-pixel side margins leave 948 for the
            // board's WrapPanel. The empty-board hint sits under the board in the same StackPanel
            // and scrolls with it. MaxWidth 480 with left alignment keeps a long message from
            // spanning the whole width.
            var scroll = new ScrollViewer
            {
                [Grid.RowProperty] = 3,
                Name = "Scroll",
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Margin = new Thickness(26, 0, 26, 26),
                    Spacing = 16,
                    Children =
                    {
                        board,
                        new TextBlock
                        {
                            Classes = { "hint" },
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 480,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 4, 0, 0),
                            [!Visual.IsVisibleProperty] = new Binding("BoardIsEmpty"),
                            [!TextBlock.TextProperty] = new Binding("EmptyMessage")
                        }
                    }
                }
            };

            // Band shares row 3 with the scroll viewer and comes after it among the children, so
            // it draws on top of the board. With IsHitTestVisible false, pointer input passes
            // through it to the cards and the empty space beneath. It starts hidden. Because it is
            // aligned top-left and has no size set here, it does not stretch over the row, so
            // anything that shows it must also give it a size and position. Its brushes are
            // resolved once, when the layout is built.
            var band = new Border
            {
                [Grid.RowProperty] = 3,
                Name = "Band",
                IsVisible = false,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = FindToken<IBrush>(screen, "AccentWash"),
                BorderBrush = FindToken<IBrush>(screen, "Accent"),
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(2, 2, 2, 2)
            };

            // The drawer is created up front so it can be registered by name, but it is laid out
            // inside the right-hand panel further down. Nothing in this file sets its DataContext,
            // so it inherits the screen's.
            var drawer = new HostDrawer
            {
                Name = "Drawer"
            };

            // The outer grid gives the hosts view a star column and the drawer an Auto column.
            // When IsDrawerOpen is false the drawer's panel is hidden, and hidden controls take no
            // layout space, so the Auto column shrinks to zero and the hosts view takes the full
            // width. When the drawer opens, the left side loses exactly the drawer's width, and
            // the board's WrapPanel rewraps to match.
            screen.Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new Grid
                    {
                        // Rows of the hosts view from top to bottom: header, filter box, stacked
                        // action panels, then the scrolling board. The first three rows are Auto,
                        // so each panel that becomes visible in row 2 pushes the board down and
                        // shortens its visible height rather than overlapping it.
                        [Grid.ColumnProperty] = 0,
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                        Children =
                        {
                            new Grid
                            {
                                // Column 2 is the only star column and nothing is placed in it. It
                                // takes up the spare width, which pushes the Group, Tag and New
                                // host buttons against the right edge while the title and path
                                // chip stay on the left.
                                [Grid.RowProperty] = 0,
                                Margin = new Thickness(26, 26, 26, 16),
                                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The title's colour, like every FindToken value in this
                                        // layout, is looked up once while the tree is built and
                                        // assigned directly rather than bound. A resource replaced
                                        // later therefore does not reach these controls. In the
                                        // chip beside the title, MinWidth 34 keeps a one-character
                                        // or empty AppliedPathLabel from shrinking the chip below
                                        // 34 pixels.
                                        [Grid.ColumnProperty] = 0,
                                        Text = "Hosts",
                                        FontSize = 33,
                                        FontWeight = FontWeight.Bold,
                                        LetterSpacing = -0.5,
                                        Foreground = FindToken<IBrush>(screen, "Text"),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Margin = new Thickness(10, 0, 0, 0),
                                        MinWidth = 34,
                                        Height = 30,
                                        CornerRadius = new CornerRadius(9, 9, 9, 9),
                                        Padding = new Thickness(8, 0, 8, 0),
                                        Background = FindToken<IBrush>(screen, "Chip"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = new TextBlock
                                        {
                                            Classes = { "mono" },
                                            [!TextBlock.TextProperty] = new Binding("AppliedPathLabel"),
                                            FontSize = 12.5,
                                            Foreground = FindToken<IBrush>(screen, "TextDim"),
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 3,
                                        Classes = { "ghost" },
                                        Height = 40,
                                        Margin = new Thickness(0, 0, 8, 0),
                                        Content = "Group ▾",
                                        [ToolTip.TipProperty] = "Narrow the board to one or more groups",
                                        Flyout = new Flyout
                                        {
                                            Placement = PlacementMode.BottomEdgeAlignedLeft,
                                            Content = new StackPanel
                                            {
                                                Width = 240,
                                                Spacing = 8,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // In the group filter flyout, each
                                                        // GroupFilterChoices item is drawn by a
                                                        // GroupCheckmarkButton that receives that choice as
                                                        // its DataContext. The reset button, divider and New
                                                        // group button come after the list, so they stay at
                                                        // the bottom however many groups there are. The
                                                        // reset button is shown only while
                                                        // NoGroupFilterSelected is true. The fixed width of
                                                        // 240 keeps the flyout the same size whatever the
                                                        // group names are.
                                                        Classes = { "label" },
                                                        Text = "FILTER BY GROUP"
                                                    },
                                                    new ItemsControl
                                                    {
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("GroupFilterChoices"),
                                                        ItemTemplate = new FuncDataTemplate<GroupFilterChoice>((_, _) => new GroupCheckmarkButton())
                                                    },
                                                    new Button
                                                    {
                                                        Classes = { "ghost" },
                                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                                        HorizontalContentAlignment = HorizontalAlignment.Left,
                                                        Content = "All groups",
                                                        [!Visual.IsVisibleProperty] = new Binding("NoGroupFilterSelected"),
                                                        [!Button.CommandProperty] = new Binding("ResetGroupFilterCommand")
                                                    },
                                                    new Border
                                                    {
                                                        Height = 1,
                                                        Background = FindToken<IBrush>(screen, "BorderSubtle")
                                                    },
                                                    new Button
                                                    {
                                                        Classes = { "ghost" },
                                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                                        HorizontalContentAlignment = HorizontalAlignment.Left,
                                                        Content = "New group…",
                                                        [!Button.CommandProperty] = new Binding("NewGroupCommand"),
                                                        [ToolTip.TipProperty] = "A heading for the board, and the port, username and key the hosts under it inherit."
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 4,
                                        Classes = { "ghost" },
                                        Height = 40,
                                        Margin = new Thickness(0, 0, 8, 0),
                                        Content = "Tag ▾",
                                        [ToolTip.TipProperty] = "Narrow the board to one or more tags",
                                        Flyout = new Flyout
                                        {
                                            Placement = PlacementMode.BottomEdgeAlignedLeft,
                                            Content = new StackPanel
                                            {
                                                Width = 240,
                                                Spacing = 8,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The tag flyout follows the same arrangement as the
                                                        // group one. TagFilterChoices are drawn by
                                                        // TagCheckmarkButton, and the reset button shows
                                                        // while NoTagFilterSelected is true. This flyout has
                                                        // no divider and no create button.
                                                        Classes = { "label" },
                                                        Text = "FILTER BY TAG"
                                                    },
                                                    new ItemsControl
                                                    {
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("TagFilterChoices"),
                                                        ItemTemplate = new FuncDataTemplate<TagFilterChoice>((_, _) => new TagCheckmarkButton())
                                                    },
                                                    new Button
                                                    {
                                                        Classes = { "ghost" },
                                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                                        HorizontalContentAlignment = HorizontalAlignment.Left,
                                                        Content = "All tags",
                                                        [!Visual.IsVisibleProperty] = new Binding("NoTagFilterSelected"),
                                                        [!Button.CommandProperty] = new Binding("ResetTagFilterCommand")
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 5,
                                        Classes = { "accent" },
                                        Height = 40,
                                        FontSize = 13.5,
                                        Content = "+ New host",
                                        [!Button.CommandProperty] = new Binding("NewHostCommand")
                                    }
                                }
                            },
                            new Border
                            {
                                [Grid.RowProperty] = 1,
                                Margin = new Thickness(26, 0, 26, 16),
                                Child = hostFilter
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 2,
                                Margin = new Thickness(26, 0, 26, 12),
                                Spacing = 10,
                                Children =
                                {
                                    new Border
                                    {
                                        // Row 2 stacks action panels in a fixed order: merge
                                        // conflicts, single delete, move group, selection bar,
                                        // send to vault, change group, and selection delete. Each
                                        // panel has its own visibility flag, and nothing here
                                        // stops several from showing at once; visible panels
                                        // simply stack. Even with every panel hidden, the
                                        // StackPanel's bottom margin leaves a 12-pixel gap above
                                        // the board. This first panel appears while
                                        // RemoteProposalOpen is true.
                                        Padding = new Thickness(14, 10, 14, 10),
                                        Background = FindToken<IBrush>(screen, "Panel"),
                                        CornerRadius = new CornerRadius(10, 10, 10, 10),
                                        BorderBrush = FindToken<IBrush>(screen, "Border"),
                                        BorderThickness = new Thickness(1, 1, 1, 1),
                                        [!Visual.IsVisibleProperty] = new Binding("RemoteProposalOpen"),
                                        Child = new StackPanel
                                        {
                                            Spacing = 6,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // The conflict rows scroll inside a 180-pixel cap,
                                                    // so a long list cannot grow this panel past that
                                                    // height plus its heading and button. Each
                                                    // ConflictRowViewModel gets its own ConflictBanner.
                                                    // DISMISS ALL sits outside the scroll viewer, so it
                                                    // stays reachable however many rows there are.
                                                    Text = "Some changes could not be merged automatically.",
                                                    Foreground = FindToken<IBrush>(screen, "Info"),
                                                    FontWeight = FontWeight.SemiBold
                                                },
                                                new ScrollViewer
                                                {
                                                    MaxHeight = 180,
                                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                                    Content = new ItemsControl
                                                    {
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("ConflictRows"),
                                                        ItemTemplate = new FuncDataTemplate<ConflictRowViewModel>((_, _) => new ConflictBanner())
                                                    }
                                                },
                                                new Button
                                                {
                                                    Classes = { "ghost" },
                                                    Content = "DISMISS ALL",
                                                    HorizontalAlignment = HorizontalAlignment.Left,
                                                    [!Button.CommandProperty] = new Binding("DismissConflictsCommand")
                                                }
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        Padding = new Thickness(10, 10, 10, 10),
                                        Background = FindToken<IBrush>(screen, "DangerWash"),
                                        CornerRadius = new CornerRadius(10, 10, 10, 10),
                                        [!Visual.IsVisibleProperty] = new Binding("DeleteConfirmationOpen"),
                                        Child = new ConfirmDeleteCard()
                                    },
                                    new Border
                                    {
                                        Padding = new Thickness(10, 10, 10, 10),
                                        Background = FindToken<IBrush>(screen, "Panel"),
                                        CornerRadius = new CornerRadius(10, 10, 10, 10),
                                        BorderBrush = FindToken<IBrush>(screen, "Border"),
                                        BorderThickness = new Thickness(1, 1, 1, 1),
                                        [!Visual.IsVisibleProperty] = new Binding("IsMovingGroup"),
                                        Child = new StackPanel
                                        {
                                            Spacing = 8,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // This ComboBox binds its selection to
                                                    // SelectedMoveGroupVault, and its items show the
                                                    // choice's Display name. A null choice gives an empty
                                                    // row.
                                                    Classes = { "label" },
                                                    Text = "MOVE GROUP TO VAULT"
                                                },
                                                new ComboBox
                                                {
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("VaultChoices"),
                                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedMoveGroupVault"),
                                                    ItemTemplate = new FuncDataTemplate<VaultChoiceViewModel>((choice, _) => new TextBlock { Text = choice?.Display })
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 10.5,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "The group goes with the groups inside it and every host filed under them, all re-encrypted with the other vault's key. Any group it is nested under stays behind, so it arrives at the top level, and the hosts' tags stay behind with it."
                                                },
                                                new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        new Button
                                                        {
                                                            // The negated path turns MOVE off for as long as
                                                            // IsBusy is true. CANCEL has no such binding and
                                                            // stays usable, and the send-to-vault and
                                                            // change-group panels repeat this pairing. The
                                                            // ComboBox above binds SelectedItem without an
                                                            // explicit mode, which for that property is two-way,
                                                            // so picking a vault writes SelectedMoveGroupVault
                                                            // at once, before MOVE is pressed.
                                                            Classes = { "accent" },
                                                            Content = "MOVE",
                                                            [!Button.CommandProperty] = new Binding("ConfirmMoveGroupCommand"),
                                                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                                                        },
                                                        new Button
                                                        {
                                                            Classes = { "ghost" },
                                                            Content = "CANCEL",
                                                            [!Button.CommandProperty] = new Binding("CancelMoveGroupCommand")
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                                        [!Visual.IsVisibleProperty] = new Binding("IsChoosingHosts"),
                                        Children =
                                        {
                                            new Border
                                            {
                                                // The selection bar shows while IsChoosingHosts is
                                                // true. The accent chip shows ChosenHostCount, the
                                                // same value the send and change-group panels repeat
                                                // beside their titles. The hint takes the remaining
                                                // star column and ends in an ellipsis when space
                                                // runs short instead of wrapping onto a second line.
                                                [Grid.ColumnProperty] = 0,
                                                Classes = { "chip", "accent" },
                                                Padding = new Thickness(6, 1, 6, 1),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("ChosenHostCount"),
                                                    FontSize = 9.5
                                                }
                                            },
                                            new Button
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Classes = { "flat" },
                                                Margin = new Thickness(6, 0, 0, 0),
                                                Padding = new Thickness(5, 1, 5, 1),
                                                FontSize = 9.5,
                                                Content = "CLEAR",
                                                [!Button.CommandProperty] = new Binding("ClearHostChoiceCommand"),
                                                [ToolTip.TipProperty] = "Takes the ticks off every card  ·  Esc, or a click on the space around them"
                                            },
                                            new TextBlock
                                            {
                                                [Grid.ColumnProperty] = 2,
                                                Classes = { "hint" },
                                                FontSize = 10,
                                                Margin = new Thickness(8, 0, 0, 0),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                TextTrimming = TextTrimming.CharacterEllipsis,
                                                Text = "right-click one of them for what can be done to all of them"
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        Padding = new Thickness(10, 10, 10, 10),
                                        Background = FindToken<IBrush>(screen, "Panel"),
                                        CornerRadius = new CornerRadius(10, 10, 10, 10),
                                        BorderBrush = FindToken<IBrush>(screen, "Border"),
                                        BorderThickness = new Thickness(1, 1, 1, 1),
                                        [!Visual.IsVisibleProperty] = new Binding("IsSendingChosenHostsToAVault"),
                                        Child = new StackPanel
                                        {
                                            Spacing = 8,
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // In the send-to-vault panel, the title, note,
                                                    // checkbox label, checkbox hint and confirm label
                                                    // all come from view-model properties, unlike the
                                                    // fixed texts of the move panel, so the same panel
                                                    // can read differently from one selection to the
                                                    // next. The title sits in the Auto column, and the
                                                    // count follows it in the star column.
                                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The option checkbox and the hint below it both
                                                            // bind IsVisible to SelectionVaultHasOption, so they
                                                            // appear and disappear together. IsChecked binds
                                                            // two-way by default, so ticking the box writes
                                                            // BringsTheChosenBindingAlong straight away. The
                                                            // vault ComboBox shares VaultChoices with the move
                                                            // panel but writes SelectedChosenHostVault.
                                                            [Grid.ColumnProperty] = 0,
                                                            Classes = { "label" },
                                                            [!TextBlock.TextProperty] = new Binding("ChosenHostVaultPanelTitle")
                                                        },
                                                        new TextBlock
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Classes = { "mono" },
                                                            Margin = new Thickness(8, 0, 0, 0),
                                                            FontSize = 11,
                                                            Foreground = FindToken<IBrush>(screen, "TextFaint"),
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                            [!TextBlock.TextProperty] = new Binding("ChosenHostCount")
                                                        }
                                                    }
                                                },
                                                new ComboBox
                                                {
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("VaultChoices"),
                                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedChosenHostVault"),
                                                    ItemTemplate = new FuncDataTemplate<VaultChoiceViewModel>((choice, _) => new TextBlock { Text = choice?.Display })
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 10.5,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    [!TextBlock.TextProperty] = new Binding("ChosenHostVaultPanelNote")
                                                },
                                                new CheckBox
                                                {
                                                    [!Visual.IsVisibleProperty] = new Binding("SelectionVaultHasOption"),
                                                    [!ToggleButton.IsCheckedProperty] = new Binding("BringsTheChosenBindingAlong"),
                                                    Content = new TextBlock
                                                    {
                                                        FontSize = 11.5,
                                                        TextWrapping = TextWrapping.Wrap,
                                                        [!TextBlock.TextProperty] = new Binding("SelectionVaultOptionLabel")
                                                    }
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 10.5,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    [!Visual.IsVisibleProperty] = new Binding("SelectionVaultHasOption"),
                                                    [!TextBlock.TextProperty] = new Binding("SelectionVaultOptionHint")
                                                },
                                                new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        new Button
                                                        {
                                                            // The confirm button's Content is bound to
                                                            // ChosenHostVaultPanelVerb, so its label follows the
                                                            // view model. It is off while IsBusy is true; CANCEL
                                                            // is not.
                                                            Classes = { "accent" },
                                                            [!ContentControl.ContentProperty] = new Binding("ChosenHostVaultPanelVerb"),
                                                            [!Button.CommandProperty] = new Binding("ConfirmSendChosenHostsToAVaultCommand"),
                                                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                                                        },
                                                        new Button
                                                        {
                                                            Classes = { "ghost" },
                                                            Content = "CANCEL",
                                                            [!Button.CommandProperty] = new Binding("CancelSendChosenHostsToAVaultCommand")
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        Padding = new Thickness(10, 10, 10, 10),
                                        Background = FindToken<IBrush>(screen, "Panel"),
                                        CornerRadius = new CornerRadius(10, 10, 10, 10),
                                        BorderBrush = FindToken<IBrush>(screen, "Border"),
                                        BorderThickness = new Thickness(1, 1, 1, 1),
                                        [!Visual.IsVisibleProperty] = new Binding("IsRegroupingChosenHosts"),
                                        Child = new StackPanel
                                        {
                                            Spacing = 8,
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // The filing panel acts on the current selection and
                                                    // binds its target to SelectedChosenHostGroup. Its rows are
                                                    // drawn by GroupProposalRow.
                                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The change-group panel shows while
                                                            // IsRegroupingChosenHosts is true. Its ComboBox
                                                            // binds SelectedItem in the default two-way mode, so
                                                            // choosing a row updates the view model immediately.
                                                            // Pressing FILE only runs the confirm command, and
                                                            // cancelling is left entirely to
                                                            // CancelRegroupChosenHostsCommand.
                                                            [Grid.ColumnProperty] = 0,
                                                            Classes = { "label" },
                                                            Text = "CHANGE GROUP"
                                                        },
                                                        new TextBlock
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Classes = { "mono" },
                                                            Margin = new Thickness(8, 0, 0, 0),
                                                            FontSize = 11,
                                                            Foreground = FindToken<IBrush>(screen, "TextFaint"),
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                            [!TextBlock.TextProperty] = new Binding("ChosenHostCount")
                                                        }
                                                    }
                                                },
                                                new ComboBox
                                                {
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("AllGroupChoices"),
                                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedChosenHostGroup"),
                                                    ItemTemplate = new FuncDataTemplate<GroupChoice>((_, _) => new GroupProposalRow())
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    FontSize = 10.5,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "A group lends its port, its account and its key to every host filed under it that says nothing itself, so this can change what these machines dial. Nothing else about them moves."
                                                },
                                                new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        new Button
                                                        {
                                                            // FILE follows the same busy rule as MOVE. The panel
                                                            // after this one holds a second ConfirmDeleteCard, a
                                                            // separate instance from the one shown for
                                                            // DeleteConfirmationOpen. Both inherit the screen's
                                                            // DataContext, so any difference between the two
                                                            // comes from the view model, not from anything set
                                                            // here.
                                                            Classes = { "accent" },
                                                            Content = "FILE",
                                                            [!Button.CommandProperty] = new Binding("ConfirmRegroupChosenHostsCommand"),
                                                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                                                        },
                                                        new Button
                                                        {
                                                            Classes = { "ghost" },
                                                            Content = "CANCEL",
                                                            [!Button.CommandProperty] = new Binding("CancelRegroupChosenHostsCommand")
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        Padding = new Thickness(10, 10, 10, 10),
                                        Background = FindToken<IBrush>(screen, "DangerWash"),
                                        CornerRadius = new CornerRadius(10, 10, 10, 10),
                                        [!Visual.IsVisibleProperty] = new Binding("SelectionDeleteConfirmationOpen"),
                                        Child = new ConfirmDeleteCard()
                                    }
                                }
                            },
                            scroll,
                            band
                        }
                    },
                    new Panel
                    {
                        [Grid.ColumnProperty] = 1,
                        [!Visual.IsVisibleProperty] = new Binding("IsDrawerOpen"),
                        Children =
                        {
                            drawer
                        }
                    }
                }
            };

            // Names are registered by hand in a scope attached to the screen; the Name properties
            // set above are not what makes Find work here. Each string must match the one
            // InitializeComponent looks up. On a mismatch, Find returns null, the cast passes the
            // null through, and the field stays null until its first use throws
            // NullReferenceException.
            var names = new NameScope();
            // Registering a name that is already bound to a different control in this scope
            // throws, so each control here gets its own distinct name.
            names.Register("HostFilter", hostFilter);
            names.Register("Scroll", scroll);
            names.Register("Board", board);
            // Band has no bindings in this file, so registering it is the only way the code-behind
            // can reach it.
            names.Register("Band", band);
            // The drawer can be found by name in this scope, just as the other four controls can.
            names.Register("Drawer", drawer);
            // The scope is attached only after the whole tree exists. That is why
            // InitializeComponent must call PopulateLayout before GetNameScope; called earlier,
            // GetNameScope returns null, and the null-forgiving operator hides that until Find is
            // called on it.
            NameScope.SetNameScope(screen, names);
            // Complete marks registration in this scope as finished, so names must all be
            // registered before this line.
            names.Complete();
        }

        /// <summary>
        /// These fields are set by InitializeComponent from the name scope. The null! initialiser
        /// only quiets nullable warnings, so the fields really are null until then, and any code
        /// that uses them must run after InitializeComponent.
        /// </summary>
        private ItemsControl Board = null!;
        /// <summary>
        /// Holds the same instance as the hostFilter local in PopulateLayout, so text set through
        /// this field appears in the visible box.
        /// </summary>
        private TextBox HostFilter = null!;
        private ScrollViewer Scroll = null!;
        private Border Band = null!;

        /// <summary>
        /// Builds the screen with PopulateLayout and picks up the parts the code-behind drives
        /// from the names it registered.
        /// </summary>
        private void InitializeComponent()
        {
            PopulateLayout(new System.ComponentModel.Design.ServiceContainer(), this);
            var names = NameScope.GetNameScope(this)!;
            Board = (ItemsControl)names.Find("Board")!;
            HostFilter = (TextBox)names.Find("HostFilter")!;
            Scroll = (ScrollViewer)names.Find("Scroll")!;
            Band = (Border)names.Find("Band")!;
        }

        /// <summary>A host card of the board (the tile builder), for a section's card list.</summary>
        internal static Control BuildTile() => (Control)TileTemplates.BuildHostTile(new System.ComponentModel.Design.ServiceContainer());

        /// <summary>
        /// Looks a token up first through the screen, then through the application. A value of the
        /// wrong type becomes null through the as cast. In particular, a wrong-typed value found at
        /// screen level returns null at once and never falls back to the application. Callers
        /// handle null differently: the font falls back to FontFamily.Default, while a null brush
        /// is assigned as it is.
        /// </summary>
        private static T? FindToken<T>(HostsScreen screen, string key) where T : class
        {
            // TryFindResource searches from the screen up through its parents' resources. While
            // the screen has no parent yet, that search covers little beyond the screen's own
            // dictionary, which by this point already holds the two monogram brushes.
            if (screen.TryFindResource(key, out var value))
            {
                // For example, a key found on the screen that holds a Color rather than an IBrush
                // returns null here, even if the application defines a brush under the same key.
                return value as T;
            }

            // This line runs only when the screen-level search finds nothing. If
            // Application.Current is null, the result is null. A key found nowhere also ends as
            // null for the IBrush and FontFamily lookups in this file, because a miss is not an
            // instance of either type.
            return Application.Current?.FindResource(key) as T;
        }
    }
}
