namespace CalraVo.Client.App.Views;

internal sealed partial class KeychainScreen : global::Avalonia.Controls.UserControl
{
    private partial class VaultRowTemplates
    {
        public static object BuildVaultLockedText(global::System.IServiceProvider serviceProvider) =>
            new global::Avalonia.Controls.TextBlock()
            {
                [!Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("VaultLockedText"),
                FontSize = 12d,
            };

        public static object BuildVaultRow(global::System.IServiceProvider serviceProvider) =>
            new global::Avalonia.Controls.Grid()
            {
                Height = 40,
                Margin = new global::Avalonia.Thickness(6d, 0d, 10d, 0d),
                ColumnDefinitions =
                {
                    new global::Avalonia.Controls.ColumnDefinition()
                    {
                        Width = new global::Avalonia.Controls.GridLength(2d, global::Avalonia.Controls.GridUnitType.Pixel)
                    },
                    new global::Avalonia.Controls.ColumnDefinition()
                    {
                        Width = new global::Avalonia.Controls.GridLength(3d, global::Avalonia.Controls.GridUnitType.Star)
                    },
                    new global::Avalonia.Controls.ColumnDefinition()
                    {
                        Width = new global::Avalonia.Controls.GridLength(1.1d, global::Avalonia.Controls.GridUnitType.Star)
                    },
                    new global::Avalonia.Controls.ColumnDefinition()
                    {
                        Width = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto),
                        SharedSizeGroup = "KeychainVault"
                    },
                    new global::Avalonia.Controls.ColumnDefinition()
                    {
                        Width = new global::Avalonia.Controls.GridLength(1.2d, global::Avalonia.Controls.GridUnitType.Star)
                    }
                },
                Children =
                {
                    new global::Avalonia.Controls.Grid()
                    {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 1,
                        ColumnDefinitions =
                        {
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star))
                        },
                        Margin = new global::Avalonia.Thickness(10d, 0d, 8d, 0d),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Children =
                        {
                            new global::Avalonia.Controls.TextBlock()
                            {
                                [global::Avalonia.Controls.Grid.ColumnProperty] = 0,
                                FontFamily = (global::Avalonia.Media.FontFamily)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconFont").ProvideValue(serviceProvider),
                                FontSize = 15,
                                [!Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("VaultGlyph"),
                                Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("AccentText").ProvideValue(serviceProvider),
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                Margin = new global::Avalonia.Thickness(0d, 0d, 10d, 0d)
                            },
                            new global::Avalonia.Controls.TextBlock()
                            {
                                [global::Avalonia.Controls.Grid.ColumnProperty] = 1,
                                Classes =
                                {
                                    "mono"
                                },
                                [!Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("VaultPath"),
                                FontSize = 12.5d,
                                FontWeight = (global::Avalonia.Media.FontWeight)500,
                                Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Text").ProvideValue(serviceProvider),
                                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                                [!Avalonia.Controls.ToolTip.TipProperty] = new global::Avalonia.Data.Binding("VaultPath")
                            }
                        }
                    },
                    new global::Avalonia.Controls.TextBlock()
                    {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 2,
                        Classes =
                        {
                            "mono"
                        },
                        [!Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("VaultName"),
                        FontSize = 10.5d,
                        Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TextGhost").ProvideValue(serviceProvider),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                    },
                    new global::Avalonia.Controls.Border()
                    {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 3,
                        Classes =
                        {
                            "chip"
                        },
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                        Margin = new global::Avalonia.Thickness(0d, 0d, 16d, 0d),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        [!Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding("VaultReady"),
                        Child = new global::Avalonia.Controls.TextBlock()
                        {
                            [!Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("VaultStoreKind"),
                            FontSize = 10
                        }
                    },
                    new global::Avalonia.Controls.TextBlock()
                    {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 4,
                        Classes =
                        {
                            "mono"
                        },
                        [!Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("VaultVerifier"),
                        FontSize = 10.5d,
                        Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TextFaint").ProvideValue(serviceProvider),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        [!Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding("VaultVerifierVisible")
                    }
                }
            };
    }
}
