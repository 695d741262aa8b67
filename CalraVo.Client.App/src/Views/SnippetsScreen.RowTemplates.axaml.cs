/*
 * Builds the controls for a snippet row and for a vault-choice entry in code, with no XAML
 * template file. Each element's text and visibility come from bindings to the row's data context,
 * and chip styling comes from style classes. Colours are taken from application resources, which
 * are read once when the row is built. The private static wrappers on SnippetsScreen pass through
 * to the RowTemplates builders. Each wrapper returns a new control tree per call.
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
    internal sealed partial class SnippetsScreen : UserControl
    {
        // The row builders BuildLayout's templates name: a snippet row, and a vault choice in the
        // editor's and the move panel's lists.
        private static Control BuildSnippetRow(Shell.ViewModels.SnippetRowViewModel row, INameScope scope) => (Control)RowTemplates.BuildSnippetRow(null!);

        private static Control BuildVaultChoice(Shell.ViewModels.VaultChoiceViewModel choice, INameScope scope) => (Control)RowTemplates.BuildVaultChoice(null!);

        private static Control BuildMoveTargetChoice(Shell.ViewModels.VaultChoiceViewModel choice, INameScope scope) => (Control)RowTemplates.BuildMoveTargetChoice(null!);

        private class RowTemplates
        {
            /// <summary>
            /// Returns a vertical stack: a header line (a brace glyph, the name and up to three
            /// chips) above a single line showing the command. Every binding uses a plain path, so
            /// the values come from whatever DataContext the hosting list sets on the returned
            /// root.
            /// </summary>
            public static object BuildSnippetRow(IServiceProvider serviceProvider)
            {
                var root = new StackPanel
                {
                    Margin = new Thickness(6, 7, 6, 7),
                    Spacing = 6,
                };

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                };
                root.Children.Add(header);

                var braces = new TextBlock
                {
                    Text = "{ }",
                    FontSize = 11,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                braces.Classes.Add("mono");
                // Colours come from resource keys rather than fixed brushes, so the row matches
                // whatever the application's resources define; if a key is absent, the default
                // foreground stays.
                SetResource(braces, TextBlock.ForegroundProperty, "AccentText");
                header.Children.Add(braces);

                var name = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.Medium,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                name.Classes.Add("mono");
                // The name is trimmed with an ellipsis instead of wrapping, so a long name stays
                // on one line.
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                SetResource(name, TextBlock.ForegroundProperty, "Text");
                header.Children.Add(name);

                // Passing true adds the "warn" style class, so this chip and the warning chip
                // share one look, while the scope chip below does not.
                var runsImmediately = CreateChip(true);
                runsImmediately.Bind(Visual.IsVisibleProperty, new Binding("RunImmediately"));
                runsImmediately.Child = new TextBlock
                {
                    Text = "runs immediately",
                    FontSize = 9.5,
                };
                header.Children.Add(runsImmediately);

                var warning = CreateChip(true);
                // The chip shows only when Warning is a non-null, non-empty string. For example,
                // null or "" hides it, and "needs sudo" shows it with that text.
                warning.Bind(Visual.IsVisibleProperty, new Binding("Warning")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                var warningText = new TextBlock { FontSize = 9.5 };
                warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
                warning.Child = warningText;
                header.Children.Add(warning);

                // The scope chip's visibility comes from HasScope rather than from ScopeLabel, so
                // the label text does not control whether the chip appears.
                var scope = CreateChip(false);
                scope.Bind(Visual.IsVisibleProperty, new Binding("HasScope"));
                var scopeText = new TextBlock { FontSize = 9.5 };
                scopeText.Bind(TextBlock.TextProperty, new Binding("ScopeLabel"));
                scope.Child = scopeText;
                header.Children.Add(scope);

                var command = new TextBlock
                {
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                command.Classes.Add("mono");
                // The command sits under the header in the faint colour, trimmed to one line.
                command.Bind(TextBlock.TextProperty, new Binding("Command"));
                SetResource(command, TextBlock.ForegroundProperty, "TextFaint");
                root.Children.Add(command);

                return root;
            }

            /// <summary>
            /// BuildVaultChoice and BuildMoveTargetChoice are identical rows showing only the name.
            /// </summary>
            public static object BuildVaultChoice(IServiceProvider serviceProvider)
            {
                var text = new TextBlock { FontSize = 12 };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static object BuildMoveTargetChoice(IServiceProvider serviceProvider)
            {
                var text = new TextBlock { FontSize = 12 };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            /// <summary>
            /// Makes an empty, fixed-height pill; callers set its Child and its visibility binding.
            /// Its look depends on the "chip" and optional "warn" style classes being matched by
            /// styles defined elsewhere.
            /// </summary>
            private static Border CreateChip(bool warn)
            {
                var chip = new Border
                {
                    Padding = new Thickness(7, 0, 7, 0),
                    Height = 18,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                chip.Classes.Add("chip");
                if (warn)
                    chip.Classes.Add("warn");
                return chip;
            }

            private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                // Without a running Application, or when the key is not found, this does nothing
                // and leaves the property at its current value. A found value is set as a local
                // value, not as a dynamic resource, so it is looked up only once per row.
                if (Application.Current?.TryFindResource(key, out var value) == true)
                    target.SetValue(property, value);
            }
        }
    }
}
