/*
 * Builds, in code, the controls for the drawer's list rows and editor labels, each call returning
 * a new, unattached control tree for a single item. The two row builders share one layout: a
 * bordered three-column grid holding an icon, a monospace text trimmed with an ellipsis, and a
 * small button. That button's command is taken from the DataContext of the nearest ItemsControl
 * ancestor, and its parameter is the row's own item. Brushes and the icon font are copied from
 * application resources once, at build time, through SetStaticResource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CalraVo.Client.App.Views
{
    internal sealed partial class HostDrawer : UserControl
    {
        private partial class DrawerTemplates
        {
            /// <summary>
            /// Makes one pinned-path row. The text binding has no path, so the item itself is shown
            /// as the path.
            /// </summary>
            public static object BuildPinnedPathRow(IServiceProvider serviceProvider)
            {
                var icon = new TextBlock
                {
                    FontSize = 14D,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = "\uE2C7"
                };
                Grid.SetColumn(icon, 0);
                SetStaticResource(icon, TextBlock.FontFamilyProperty, "IconFont", serviceProvider);
                SetStaticResource(icon, TextBlock.ForegroundProperty, "TextFaint", serviceProvider);

                var path = new TextBlock
                {
                    FontSize = 12.5D,
                    Margin = new Thickness(8D, 0D, 8D, 0D),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(path, 1);
                path.Classes.Add("mono");
                // An empty Binding binds to the whole DataContext, so the row shows the item as
                // is. For example, a string item is shown as that string.
                path.Bind(TextBlock.TextProperty, new Binding());

                var unpin = new Button
                {
                    Content = "✕",
                    Width = 22D,
                    Height = 22D,
                    FontSize = 11D
                };
                Grid.SetColumn(unpin, 2);
                unpin.Classes.Add("flat");
                unpin.Classes.Add("paneicon");
                // The row's own DataContext is the item, so the command is read from the
                // ItemsControl's DataContext instead. If no ItemsControl ancestor exists, the
                // binding finds no source and the button has no command.
                unpin.Bind(Button.CommandProperty, new Binding("DataContext.UnpinPathCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                // Passing the item tells the shared command which path to unpin.
                unpin.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(unpin, "Unpins this path");

                // Auto,*,Auto keeps the icon and the button at their natural widths and gives the
                // text all remaining width, where long paths are cut with an ellipsis.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                grid.Children.Add(icon);
                grid.Children.Add(path);
                grid.Children.Add(unpin);

                var border = new Border
                {
                    Height = 33D,
                    CornerRadius = new CornerRadius(9D),
                    BorderThickness = new Thickness(1D),
                    Padding = new Thickness(8D, 0D, 8D, 0D),
                    Child = grid
                };
                SetStaticResource(border, Border.BackgroundProperty, "Field", serviceProvider);
                SetStaticResource(border, Border.BorderBrushProperty, "Border", serviceProvider);

                return border;
            }

            public static object BuildRowStack(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Template priority lets a local value set on the panel override this 6-pixel
                // spacing.
                panel.SetValue(StackPanel.SpacingProperty, 6D, BindingPriority.Template);

                return panel;
            }

            /// <summary>
            /// Builds one port-forward row, laid out like the pinned-path row but showing the
            /// item's Notation.
            /// </summary>
            public static object BuildForwardRow(IServiceProvider serviceProvider)
            {
                var icon = new TextBlock
                {
                    FontSize = 14D,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = "\uE8D4"
                };
                Grid.SetColumn(icon, 0);
                SetStaticResource(icon, TextBlock.FontFamilyProperty, "IconFont", serviceProvider);
                SetStaticResource(icon, TextBlock.ForegroundProperty, "TextFaint", serviceProvider);

                var summary = new TextBlock
                {
                    FontSize = 12.5D,
                    Margin = new Thickness(8D, 0D, 8D, 0D),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(summary, 1);
                summary.Classes.Add("mono");
                summary.Bind(TextBlock.TextProperty, new Binding("Notation"));
                // The tooltip repeats the full Notation, so a summary cut by trimming can still be
                // read in full.
                summary.Bind(ToolTip.TipProperty, new Binding("Notation"));

                var remove = new Button
                {
                    Content = "✕",
                    Width = 22D,
                    Height = 22D,
                    FontSize = 11D
                };
                Grid.SetColumn(remove, 2);
                remove.Classes.Add("flat");
                remove.Classes.Add("paneicon");
                // Same ancestor lookup as the unpin button, so removal is handled by the list's
                // view model, with the item as the parameter.
                remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveForwardCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                remove.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(remove, "Removes this forward");

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                grid.Children.Add(icon);
                grid.Children.Add(summary);
                grid.Children.Add(remove);

                var border = new Border
                {
                    Height = 33D,
                    CornerRadius = new CornerRadius(9D),
                    BorderThickness = new Thickness(1D),
                    Padding = new Thickness(8D, 0D, 8D, 0D),
                    Child = grid
                };
                SetStaticResource(border, Border.BackgroundProperty, "Field", serviceProvider);
                SetStaticResource(border, Border.BorderBrushProperty, "Border", serviceProvider);

                return border;
            }

            /// <summary>
            /// Shows the item's Name at font size 12, smaller than the 12.5 used for row text.
            /// </summary>
            public static object BuildEditorNameText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock
                {
                    FontSize = 12D
                };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));

                return text;
            }

            /// <summary>
            /// Unlike the name text, no font size is set here, so the size inherited from the
            /// parent applies.
            /// </summary>
            public static object BuildEditorLabelText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Label"));

                return text;
            }

            /// <summary>
            /// The lookup goes through Application.Current rather than serviceProvider. When no
            /// application exists, the null-conditional operator makes the property be set to null.
            /// </summary>
            private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                // The resource is resolved once, from the application's resources, when the row is
                // built, so a later change to the resource dictionary does not update rows already
                // created.
                target.SetValue(property, Application.Current?.FindResource(key));
            }
        }
    }
}
