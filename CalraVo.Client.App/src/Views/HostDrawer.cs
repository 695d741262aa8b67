/*
 * Static factory methods build, in code, the Avalonia controls that make up the drawer's item
 * templates: wrap panels for tags, tag chips and toggle buttons, monospaced and plain text lines,
 * a title with an optional subtitle, and a spaced stack. Each builder creates a fresh control tree
 * per call and binds it by reflection to the data item it will be given. Toggle buttons reach past
 * their item to the list's own data context to find the command they run.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraVo.Client.App.Views
{
    internal sealed partial class HostDrawer : UserControl
    {
        private partial class DrawerTemplates
        {
            /// <summary>
            /// Wraps a path in a reflection binding, resolved at runtime against the control's
            /// DataContext; the path "." binds to the item itself rather than to a property of it.
            /// </summary>
            private static ReflectionBinding Bind(string path)
            {
                return new ReflectionBinding(path);
            }

            public static object BuildTagChipPanel(IServiceProvider serviceProvider)
            {
                // Returned as the items panel so chips flow onto a new line when the row runs out
                // of width.
                return new WrapPanel();
            }

            public static object BuildTagChip(IServiceProvider serviceProvider)
            {
                var chip = new Border();
                chip.Classes.Add("chip");
                chip.Padding = new Thickness(6, 1, 6, 1);
                // Right and bottom margins space the chips from each other both along a row and
                // between wrapped rows.
                chip.Margin = new Thickness(0, 0, 4, 2);

                var text = new TextBlock();
                chip.Child = text;
                // The whole item is the text source, so each tag item is shown as it converts to
                // text.
                text.Bind(TextBlock.TextProperty, Bind("."));
                text.FontSize = 9.5;

                return chip;
            }

            public static object BuildMonoItemText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Classes.Add("mono");
                text.Bind(TextBlock.TextProperty, Bind("."));
                text.FontSize = 12;
                // Long values are cut with an ellipsis instead of widening the drawer.
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Margin = new Thickness(0, 0, 0, 2);
                return text;
            }

            public static object BuildAddressText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Classes.Add("mono");
                // Same look as the mono item text, but reads the item's Address property instead
                // of the item itself.
                text.Bind(TextBlock.TextProperty, Bind("Address"));
                text.FontSize = 12;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Margin = new Thickness(0, 0, 0, 2);
                return text;
            }

            public static object BuildNameText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, Bind("Name"));
                text.FontSize = 12;
                return text;
            }

            public static object BuildDescriptionText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, Bind("Description"));
                return text;
            }

            public static object BuildTagTogglePanel(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object BuildTagToggle(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("chiptoggle");
                // The "worn" class is present only while the item's IsChecked is true, which lets
                // styles mark the selected tags.
                button.BindClass("worn", Bind("IsChecked"), null);
                button.Margin = new Thickness(0, 0, 4, 4);

                // Inside the template the DataContext is the tag item, so the command is looked up
                // on the DataContext of the nearest ItemsControl ancestor, which holds the list.
                var commandBinding = Bind("DataContext.ToggleTagCommand");
                commandBinding.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                };
                button.Bind(Button.CommandProperty, commandBinding);
                // Passing the item as the parameter tells the shared command which tag was
                // clicked.
                button.Bind(Button.CommandParameterProperty, Bind("."));

                var text = new TextBlock();
                button.Content = text;
                text.Bind(TextBlock.TextProperty, Bind("Label"));
                text.FontSize = 10.5;

                return button;
            }

            public static object BuildTitleWithSubtitle(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 6;

                var title = new TextBlock();
                panel.Children.Add(title);
                title.Bind(TextBlock.TextProperty, Bind("Title"));

                var hint = new TextBlock();
                panel.Children.Add(hint);
                hint.Bind(TextBlock.TextProperty, Bind("Subtitle"));
                hint.Classes.Add("hint");
                hint.FontSize = 11;
                hint.VerticalAlignment = VerticalAlignment.Center;
                // A second binding on the same Subtitle path turns it into a visibility flag,
                // hiding the hint when the subtitle is null or empty.
                var visibleBinding = Bind("Subtitle");
                visibleBinding.Converter = StringConverters.IsNotNullOrEmpty;
                hint.Bind(Visual.IsVisibleProperty, visibleBinding);

                return panel;
            }

            public static object BuildSpacedStack(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Setting the 6-pixel spacing at template priority, not as a local value, lets a
                // local value set on the panel still take precedence.
                panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
                return panel;
            }
        }
    }
}
