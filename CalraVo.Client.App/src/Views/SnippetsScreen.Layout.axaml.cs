/*
 * Builds the whole snippets screen in code and binds every part by property name to the current
 * DataContext, which is expected to expose the rows, filter, edit fields, flags and commands named
 * in the bindings. A header holds a count chip, the filter box and the new-snip button. Below it,
 * the list of snippet cards sits on the left and a fixed-width side pane on the right. In the side
 * pane, boolean flags from the DataContext choose between the editor and the details view. Inside
 * the details view, further flags show the insert buttons, the move panel or the delete
 * confirmation. Two controls are registered by name in a NameScope that is attached to this
 * control and then completed at the very end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

sealed partial class SnippetsScreen : UserControl {
    private void BuildLayout() {
        // Collects named controls while the tree is built. It is attached to this control only
        // after every Register call, just before Complete seals it.
        var names = new NameScope();

        // Resources are looked up once, while the tree is built. If there is no running
        // Application or the key is missing, this returns null, and each "as IBrush" or "as
        // FontFamily" below then yields null as well.
        static object? Resource(string key) => Application.Current?.FindResource(key);
        // Small section caption, such as NAME or VAULT. Its look comes mostly from the "label"
        // style class; only the font size is fixed here.
        static TextBlock Label(string text) => new TextBlock { Classes = { "label" }, Text = text, FontSize = 10 };
        // Wrapped explanatory text with the "hint" style class, used for the warnings under the
        // vault, run and move controls.
        static TextBlock Hint(string text) => new TextBlock { Classes = { "hint" }, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Text = text };

        // Applies only to ListBoxes with the "snipcards" class and targets the ContentPresenter
        // inside each item's template. The 1px transparent border reserves the space that the
        // accent border later fills, so selecting a card changes only its colour and not its size.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("snipcards").Child().OfType<ListBoxItem>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
            Setters = {
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
            },
        });
        // Hovering over a card fills it with the Track brush and leaves the transparent border in
        // place.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("snipcards").Child().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
            Setters = {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Track")),
            },
        });
        // A selected card gets the Track fill and an Accent-coloured border. The thickness stays
        // at the 1px set by the base style.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("snipcards").Child().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
            Setters = {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Track")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Accent")),
            },
        });
        // Repeats the selected setters for the case where both :selected and :pointerover are set,
        // so hovering over a selected card keeps its accent border and fill.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("snipcards").Child().OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
            Setters = {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Track")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Accent")),
            },
        });

        // Row 0 (Auto) takes the header at its natural height. Row 1 (*) gives the body all
        // remaining space.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(26) };
        // The grid replaces any existing Content. Children added to it later still appear, because
        // they go into this same grid instance.
        Content = layout;

        // Header: title, count chip, filter and the new-snippet button.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 20) };
        // Of the columns "Auto,Auto,*,Auto,Auto", column 2 gets no child. Its star width works as
        // a spacer that pushes the filter and the button to the right edge.
        Grid.SetRow(header, 0);
        layout.Children.Add(header);

        var title = new TextBlock {
            Text = "Snips",
            FontSize = 33,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.5,
            Foreground = Resource("Text") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var countText = new TextBlock {
            Classes = { "mono" },
            FontSize = 12.5,
            Foreground = Resource("TextDim") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Shows Rows.Count, so the chip counts the same collection the list below is bound to.
        countText.Bind(TextBlock.TextProperty, new Binding("Rows.Count"));
        var countChip = new Border {
            Margin = new Thickness(12, 0, 0, 0),
            MinWidth = 34,
            Height = 30,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 0),
            Background = Resource("Chip") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Child = countText,
        };
        Grid.SetColumn(countChip, 1);
        header.Children.Add(countChip);

        var filter = new TextBox {
            Name = "SnippetFilter",
            Width = 280,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 10, 0),
            PlaceholderText = "filter by name or command",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // TextBox.Text binds two-way by default, so each edit writes Filter back to the
        // DataContext.
        filter.Bind(TextBox.TextProperty, new Binding("Filter"));
        // Registered under the same string as its Name, so name lookups within this control's
        // scope can find the filter box.
        names.Register("SnippetFilter", filter);
        // Column 3 sits right after the spacer column, with the new-snip button in column 4 beyond
        // it.
        Grid.SetColumn(filter, 3);
        header.Children.Add(filter);

        var newButton = new Button { Classes = { "accent" }, Height = 40, FontSize = 13.5, Content = "+ New snip" };
        newButton.Bind(Button.CommandProperty, new Binding("NewSnippetCommand"));
        Grid.SetColumn(newButton, 4);
        header.Children.Add(newButton);

        // Body: snippet list on the left, details or editor on the right.
        var body = new Border {
            BorderBrush = Resource("Border") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
        };
        Grid.SetRow(body, 1);
        layout.Children.Add(body);

        // The side pane has a fixed width of 340; the list column takes all the rest of the body's
        // width.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,340") };
        body.Child = columns;

        // The list and the empty hint both sit in row 0 and overlap. The Auto row 1 holds the
        // action footer.
        var listPane = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Background = Resource("Pane") as IBrush };
        Grid.SetColumn(listPane, 0);
        columns.Children.Add(listPane);

        // Each SnippetRowViewModel item is drawn by BuildSnippetRow. The "snipcards" class links
        // this list to the card styles defined above.
        var list = new ListBox {
            Name = "SnippetList",
            Classes = { "snipcards" },
            Focusable = true,
            Margin = new Thickness(10, 10, 10, 4),
            ItemTemplate = new FuncDataTemplate<SnippetRowViewModel>(BuildSnippetRow),
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // SelectedItem binds two-way, so clicking a card sets SelectedSnippet, and a change made
        // in the DataContext moves the highlight.
        list.Bind(ListBox.SelectedItemProperty, new Binding("SelectedSnippet"));
        names.Register("SnippetList", list);
        Grid.SetRow(list, 0);
        listPane.Children.Add(list);

        var emptyHint = new TextBlock {
            Classes = { "hint" },
            FontSize = 12,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 360,
        };
        emptyHint.Bind(TextBlock.TextProperty, new Binding("EmptyHint"));
        // The "!" prefix negates the bound boolean, so this hint covers row 0 only while
        // HasSnippets is false.
        emptyHint.Bind(Visual.IsVisibleProperty, new Binding("!HasSnippets"));
        Grid.SetRow(emptyHint, 0);
        listPane.Children.Add(emptyHint);

        var listActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var listFooter = new Border {
            Padding = new Thickness(16, 10),
            BorderBrush = Resource("BorderSubtle") as IBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = listActions,
        };
        // The whole footer, with Edit, Move and Delete, takes space only while HasSelection is
        // true.
        listFooter.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));
        Grid.SetRow(listFooter, 1);
        listPane.Children.Add(listFooter);

        var editButton = new Button { Classes = { "ghost" }, Content = "Edit" };
        editButton.Bind(Button.CommandProperty, new Binding("EditSnippetCommand"));
        editButton.Bind(InputElement.IsEnabledProperty, new Binding("HasSelection"));
        listActions.Children.Add(editButton);

        var moveButton = new Button { Classes = { "ghost" }, Content = "Move to vault…" };
        moveButton.Bind(Button.CommandProperty, new Binding("BeginMoveCommand"));
        // Move is enabled by CanMove, a separate flag from the HasSelection that gates Edit and
        // Delete.
        moveButton.Bind(InputElement.IsEnabledProperty, new Binding("CanMove"));
        ToolTip.SetTip(moveButton, "Re-encrypts this snippet with another vault's key. Everybody who holds that key can then read and insert it.");
        listActions.Children.Add(moveButton);

        var deleteButton = new Button { Classes = { "danger" }, Content = "Delete" };
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        deleteButton.Bind(InputElement.IsEnabledProperty, new Binding("HasSelection"));
        listActions.Children.Add(deleteButton);

        var side = new Border {
            Background = Resource("Sidebar") as IBrush,
            BorderBrush = Resource("Border") as IBrush,
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        Grid.SetColumn(side, 1);
        columns.Children.Add(side);

        var sideContent = new StackPanel { Margin = new Thickness(18, 20), Spacing = 10 };
        // The ScrollViewer lets the tall editor or details content scroll inside the fixed
        // 340-wide pane.
        side.Child = new ScrollViewer { Content = sideContent };

        // Editor
        var editor = new StackPanel { Spacing = 8 };
        // The editor and the details block below bind to IsEditing and !IsEditing. With a boolean
        // value, exactly one of them is visible at a time.
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        sideContent.Children.Add(editor);

        editor.Children.Add(Label("NAME"));

        var nameBox = new TextBox { PlaceholderText = "name", FontFamily = Resource("MonoFont") as FontFamily };
        // Two-way by default, so typing updates EditName directly; nothing is saved until
        // SaveCommand runs.
        nameBox.Bind(TextBox.TextProperty, new Binding("EditName"));
        editor.Children.Add(nameBox);

        var vaultSection = new StackPanel { Spacing = 4 };
        // The vault picker is shown only when ShowVaultChoice is true; otherwise the editor shows
        // no vault section.
        vaultSection.Bind(Visual.IsVisibleProperty, new Binding("ShowVaultChoice"));
        editor.Children.Add(vaultSection);

        vaultSection.Children.Add(Label("VAULT"));

        var vaultCombo = new ComboBox {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<VaultChoiceViewModel>(BuildVaultChoice),
        };
        vaultCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("VaultChoices"));
        // Two-way, so the chosen VaultChoiceViewModel is written to EditVault. Items are drawn
        // through BuildVaultChoice.
        vaultCombo.Bind(ComboBox.SelectedItemProperty, new Binding("EditVault"));
        vaultSection.Children.Add(vaultCombo);

        vaultSection.Children.Add(Hint("A shared vault means everybody holding its key can read this command and insert it into their own terminals."));

        editor.Children.Add(Label("COMMAND"));

        // AcceptsReturn keeps line breaks as typed. NoWrap means each line on screen is one real
        // line of the command.
        var commandBox = new TextBox {
            PlaceholderText = "the command",
            AcceptsReturn = true,
            Height = 140,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = Resource("MonoFont") as FontFamily,
            FontSize = 12,
        };
        commandBox.Bind(TextBox.TextProperty, new Binding("EditText"));
        editor.Children.Add(commandBox);

        var notesBox = new TextBox {
            PlaceholderText = "notes",
            AcceptsReturn = true,
            Height = 48,
            TextWrapping = TextWrapping.Wrap,
        };
        notesBox.Bind(TextBox.TextProperty, new Binding("EditNotes"));
        editor.Children.Add(notesBox);

        var runRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        editor.Children.Add(runRow);

        var runText = new StackPanel { Spacing = 3 };
        Grid.SetColumn(runText, 0);
        runRow.Children.Add(runText);
        runText.Children.Add(new TextBlock {
            Text = "Runs on insert",
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = Resource("TextDim") as IBrush,
        });
        runText.Children.Add(Hint("Off means the command is typed at the prompt and waits for you. That single Enter is the only thing standing between a saved command and a running one, so leave it off unless you meant it."));

        var runCheck = new CheckBox { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 0, 0, 0) };
        // CheckBox.IsChecked binds two-way, so this toggles EditRunsOnInsert. It decides whether
        // the run button appears in the details view after saving.
        runCheck.Bind(CheckBox.IsCheckedProperty, new Binding("EditRunsOnInsert"));
        Grid.SetColumn(runCheck, 1);
        runRow.Children.Add(runCheck);

        var editorActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        editor.Children.Add(editorActions);

        var saveButton = new Button { Classes = { "accent" }, Content = "Save" };
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        editorActions.Children.Add(saveButton);

        var cancelEditButton = new Button { Classes = { "ghost" }, Content = "Cancel" };
        cancelEditButton.Bind(Button.CommandProperty, new Binding("CancelEditCommand"));
        editorActions.Children.Add(cancelEditButton);

        // Details
        var details = new StackPanel { Spacing = 10 };
        // Details show whenever the editor is hidden. Within it, chooseHint and the selected block
        // split on HasSelection.
        details.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        sideContent.Children.Add(details);

        var chooseHint = new TextBlock { Classes = { "hint" }, FontSize = 12, Text = "Choose a snippet to see it in full and put it into a terminal." };
        chooseHint.Bind(Visual.IsVisibleProperty, new Binding("!HasSelection"));
        details.Children.Add(chooseHint);

        var selected = new StackPanel { Spacing = 10 };
        selected.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));
        details.Children.Add(selected);

        var selectedName = new TextBlock {
            Classes = { "mono" },
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = Resource("Text") as IBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        // If SelectedSnippet is null, the path gives no value and the name stays empty, but the
        // selected block is hidden by then anyway.
        selectedName.Bind(TextBlock.TextProperty, new Binding("SelectedSnippet.Name"));
        selected.Children.Add(selectedName);

        selected.Children.Add(Label("COMMAND"));

        // A SelectableTextBlock, so the user can select and copy the command. It derives from
        // TextBlock, which is why TextBlock.TextProperty is bound below.
        var commandText = new SelectableTextBlock {
            Classes = { "mono" },
            FontSize = 11.5,
            LineHeight = 19,
            Foreground = Resource("TextFaint") as IBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        // Reads through two levels, the row's Snippet and then its Command, rather than a property
        // on the row itself.
        commandText.Bind(TextBlock.TextProperty, new Binding("SelectedSnippet.Snippet.Command"));
        selected.Children.Add(new Border {
            CornerRadius = new CornerRadius(10),
            Background = Resource("Pane") as IBrush,
            BorderBrush = Resource("BorderMid") as IBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Child = commandText,
        });

        var notesText = new TextBlock {
            Classes = { "mono" },
            FontSize = 11,
            Foreground = Resource("TextFaint") as IBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        notesText.Bind(TextBlock.TextProperty, new Binding("SelectedSnippet.Snippet.Notes"));
        // IsNotNullOrEmpty hides the notes block when there are no notes, so it adds no empty gap
        // within the StackPanel spacing.
        notesText.Bind(Visual.IsVisibleProperty, new Binding("SelectedSnippet.Snippet.Notes") { Converter = StringConverters.IsNotNullOrEmpty });
        selected.Children.Add(notesText);

        var vaultInfo = new StackPanel { Spacing = 4 };
        // The vault block is shown only when ShowVault is true; otherwise it is left out of the
        // details.
        vaultInfo.Bind(Visual.IsVisibleProperty, new Binding("ShowVault"));
        selected.Children.Add(vaultInfo);

        vaultInfo.Children.Add(Label("VAULT"));

        var vaultRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        vaultInfo.Children.Add(new Border {
            Height = 38,
            CornerRadius = new CornerRadius(10),
            Background = Resource("Pane") as IBrush,
            BorderBrush = Resource("BorderMid") as IBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 0),
            Child = vaultRow,
        });

        var vaultName = new TextBlock {
            Classes = { "mono" },
            FontSize = 11.5,
            Foreground = Resource("TextDim") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        vaultName.Bind(TextBlock.TextProperty, new Binding("SelectedVaultName"));
        Grid.SetColumn(vaultName, 0);
        vaultRow.Children.Add(vaultName);

        // A glyph from the IconFont resource, drawn in the fixed Auto column to the right of the
        // vault name.
        var vaultIcon = new TextBlock {
            FontFamily = Resource("IconFont") as FontFamily,
            Text = "\uE897",
            FontSize = 14,
            Foreground = Resource("TextFaint") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(vaultIcon, 1);
        vaultRow.Children.Add(vaultIcon);

        var insertActions = new StackPanel { Spacing = 6 };
        // Insert and run are grouped so that ShowInsertActions hides both buttons and the warning
        // together.
        insertActions.Bind(Visual.IsVisibleProperty, new Binding("ShowInsertActions"));
        selected.Children.Add(insertActions);

        var insertButton = new Button {
            Classes = { "accent" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // The caption comes from InsertLabel rather than fixed text, so the DataContext controls
        // what the button says.
        insertButton.Bind(ContentControl.ContentProperty, new Binding("InsertLabel"));
        insertButton.Bind(Button.CommandProperty, new Binding("InsertCommand"));
        insertButton.Bind(InputElement.IsEnabledProperty, new Binding("CanInsert"));
        ToolTip.SetTip(insertButton, "Types the command at the prompt and stops. Nothing runs until you press Enter there.");
        insertActions.Children.Add(insertButton);

        var runButton = new Button {
            Classes = { "danger" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        runButton.Bind(ContentControl.ContentProperty, new Binding("RunLabel"));
        runButton.Bind(Button.CommandProperty, new Binding("InsertAndRunCommand"));
        // The run button, which presses Enter after typing, appears only when the selected
        // snippet's SelectedRunsOnInsert is true. It shares CanInsert with the plain insert
        // button.
        runButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedRunsOnInsert"));
        runButton.Bind(InputElement.IsEnabledProperty, new Binding("CanInsert"));
        ToolTip.SetTip(runButton, "Types the command and presses Enter. Offered because this snippet is marked as one that runs.");
        insertActions.Children.Add(runButton);

        var insertHint = Hint("Whatever is in the terminal receives this. Nothing here can tell whether that is a shell prompt, an editor, or a password prompt with the echo off — so check the tab before you insert.");
        // Centred so it lines up under the two stretched full-width buttons above it.
        insertHint.TextAlignment = TextAlignment.Center;
        insertActions.Children.Add(insertHint);

        var movePanel = new StackPanel { Spacing = 8 };
        // Shown while IsMoving is true, so that the target is picked here and the move happens
        // only through ConfirmMoveCommand.
        movePanel.Bind(Visual.IsVisibleProperty, new Binding("IsMoving"));
        selected.Children.Add(movePanel);

        movePanel.Children.Add(Label("MOVE TO VAULT"));

        var moveCombo = new ComboBox {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<VaultChoiceViewModel>(BuildMoveTargetChoice),
        };
        moveCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("MoveTargets"));
        // Two-way, so the picked target is written to MoveTarget. The items come from MoveTargets
        // and are drawn by BuildMoveTargetChoice.
        moveCombo.Bind(ComboBox.SelectedItemProperty, new Binding("MoveTarget"));
        movePanel.Children.Add(moveCombo);

        movePanel.Children.Add(Hint("The snippet is re-encrypted with the other vault's key, so everybody who holds that key can read this command and insert it — and nobody else can. Nothing else about it changes."));

        var moveActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        movePanel.Children.Add(moveActions);

        var confirmMoveButton = new Button { Classes = { "accent" }, Content = "Move" };
        confirmMoveButton.Bind(Button.CommandProperty, new Binding("ConfirmMoveCommand"));
        moveActions.Children.Add(confirmMoveButton);

        var cancelMoveButton = new Button { Classes = { "ghost" }, Content = "Cancel" };
        cancelMoveButton.Bind(Button.CommandProperty, new Binding("CancelMoveCommand"));
        moveActions.Children.Add(cancelMoveButton);

        var deleteContent = new StackPanel { Spacing = 8 };
        var deletePanel = new Border {
            Background = Resource("DangerWash") as IBrush,
            BorderBrush = Resource("DangerSoft") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = deleteContent,
        };
        // The footer's Delete button and this panel are bound to different commands. The snippet
        // is removed through ConfirmDeleteCommand, and the panel is visible while
        // IsConfirmingDelete is true.
        deletePanel.Bind(Visual.IsVisibleProperty, new Binding("IsConfirmingDelete"));
        selected.Children.Add(deletePanel);

        var deleteTitle = new TextBlock { Classes = { "heading" }, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        // The title and the warning text are both bound, so their wording comes from DeleteTitle
        // and DeleteWarning in the DataContext.
        deleteTitle.Bind(TextBlock.TextProperty, new Binding("DeleteTitle"));
        deleteContent.Children.Add(deleteTitle);

        var deleteWarning = new TextBlock { Foreground = Resource("WarnText") as IBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        deleteWarning.Bind(TextBlock.TextProperty, new Binding("DeleteWarning"));
        deleteContent.Children.Add(deleteWarning);

        var deleteActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        deleteContent.Children.Add(deleteActions);

        var confirmDeleteButton = new Button { Classes = { "danger" }, Content = "Delete snippet" };
        confirmDeleteButton.Bind(Button.CommandProperty, new Binding("ConfirmDeleteCommand"));
        deleteActions.Children.Add(confirmDeleteButton);

        var cancelDeleteButton = new Button { Classes = { "ghost" }, Content = "Cancel" };
        cancelDeleteButton.Bind(Button.CommandProperty, new Binding("CancelDeleteCommand"));
        deleteActions.Children.Add(cancelDeleteButton);

        // Why the last save or insert did nothing (an empty name or command, a session that has ended).
        var status = new TextBlock { Foreground = Resource("WarnText") as IBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Added to sideContent after both the editor and the details, so the message shows in
        // either mode. It is hidden whenever Status is null or empty.
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Bind(Visual.IsVisibleProperty, new Binding("Status") { Converter = StringConverters.IsNotNullOrEmpty });
        sideContent.Children.Add(status);

        // The scope is attached only after both names are registered. Complete then marks it
        // finished, so every Register call has to come before this point.
        NameScope.SetNameScope(this, names);
        names.Complete();
    }
}
