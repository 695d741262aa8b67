using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Session;
using CalraVo.Client.Shell.Keyboard;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>The keys above the on-screen keyboard: the user's own bar, the named groups, the
/// quick-access tabs and the per-session command history.</summary>
internal sealed partial class TerminalKeyboardViewModel : ObservableObject
{
    private readonly ClientSettingsStore settings;
    private readonly Func<TypingTarget?> target;
    private readonly Func<uint, ReadOnlyMemory<byte>, ValueTask> send;
    private readonly Func<uint, RecentOutput> recent;
    private readonly Func<uint, string, bool, CancellationToken, Task<bool>> insert;
    private readonly Func<uint, Task> paste;
    private readonly List<string> bar = [];
    private readonly List<string> groupOrder = [];
    private readonly HashSet<string> hiddenGroups = new(StringComparer.Ordinal);
    private readonly List<CustomTerminalKey> customKeys = [];
    private readonly Dictionary<string, KeyButtonViewModel> buttons = new(StringComparer.Ordinal);
    private readonly TypedCommandHistory history = new();

    internal ObservableCollection<KeyRowViewModel> BarRows { get; } = [];
    internal ObservableCollection<KeyGroupViewModel> Groups { get; } = [];
    internal ObservableCollection<BarEditorRowViewModel> BarEditor { get; } = [];
    internal ObservableCollection<GroupEditorRowViewModel> GroupEditor { get; } = [];
    internal ObservableCollection<CustomKeyRowViewModel> CustomKeyEditor { get; } = [];
    internal ObservableCollection<HistoryEntry> History => history.Entries;

    [ObservableProperty] private bool isControlLatched;
    [ObservableProperty] private bool isAltLatched;
    [ObservableProperty] private bool isQuickAccessOpen;
    [ObservableProperty] private bool isSidePanelOpen;
    [ObservableProperty] private bool isCustomizing;
    [ObservableProperty] private bool cursorGestures;
    [ObservableProperty] private QuickAccessTab selectedTab;

    [ObservableProperty] private string newKeyLabel = string.Empty;
    [ObservableProperty] private string newKeySequence = string.Empty;

    /// <summary>The outcome of the last change the user made, said on screen rather than silently refused.</summary>
    [ObservableProperty] private string customizeStatus = string.Empty;

    internal TerminalKeyboardViewModel(
        ClientSettingsStore settings,
        Func<TypingTarget?> target,
        Func<uint, ReadOnlyMemory<byte>, ValueTask> send,
        Func<uint, RecentOutput> recent,
        Func<uint, string, bool, CancellationToken, Task<bool>> insert,
        Func<uint, Task> paste)
    {
        this.settings = settings;
        this.target = target;
        this.send = send;
        this.recent = recent;
        this.insert = insert;
        this.paste = paste;

        // With no stored section, every list is null, so Load falls back to the default bar, and
        // both flags start true.
        TerminalKeyboardSettings stored = settings.Read().TerminalKeyboard
            ?? new TerminalKeyboardSettings(null, null, null, null, null, true, true);
        Load(stored);
        // An unknown or missing tab name falls back to the Keys tab.
        selectedTab = Enum.TryParse(stored.QuickAccessTab, out QuickAccessTab tab) ? tab : QuickAccessTab.Keys;
        isSidePanelOpen = stored.SidePanelOpen;
        cursorGestures = stored.CursorGestures;
        Rebuild();
    }

    internal bool HasBar => bar.Count > 0;
    internal bool HasHistory => History.Count > 0;
    /// <summary>
    /// Sixteen is the bar's hard cap, which Load, ToggleOnBar and AddCustomKey all respect.
    /// </summary>
    internal bool CanAddToBar => bar.Count < TerminalKeyCatalog.MaximumBarKeys;
    internal string BarCountText => $"{bar.Count} of {TerminalKeyCatalog.MaximumBarKeys}";

    internal bool IsKeysTab => SelectedTab == QuickAccessTab.Keys;
    internal bool IsSnippetsTab => SelectedTab == QuickAccessTab.Snippets;
    internal bool IsHistoryTab => SelectedTab == QuickAccessTab.History;
    internal bool IsAppearanceTab => SelectedTab == QuickAccessTab.Appearance;

    /// <summary>
    /// Any latch change, including the clear after a send, repaints every cached button.
    /// </summary>
    partial void OnIsControlLatchedChanged(bool value) => RefreshLatches();

    partial void OnIsAltLatchedChanged(bool value) => RefreshLatches();

    partial void OnSelectedTabChanged(QuickAccessTab value)
    {
        OnPropertyChanged(nameof(IsKeysTab));
        OnPropertyChanged(nameof(IsSnippetsTab));
        OnPropertyChanged(nameof(IsHistoryTab));
        OnPropertyChanged(nameof(IsAppearanceTab));
    }

    /// <summary>Send the focused session bytes, taking what the latches owe once and clearing them.</summary>
    internal void Send(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // An empty send returns before the latches are read, so a latched Ctrl or Alt stays held
        // for the next real key.
        if (bytes.Length == 0)
        {
            return;
        }

        // No session in front of the device is not an error worth interrupting: there is simply
        // nowhere for the bytes to go, exactly as the native keyboard behaves with no selection.
        TypingTarget? target = this.target();
        if (target is null)
        {
            return;
        }

        // Modifiers are applied only here, and only to this one send. Clearing both latches right
        // after makes Ctrl and Alt one-shot, and each clear refreshes the latched look of the
        // buttons.
        byte[] applied = TerminalModifiers.Apply(bytes, IsControlLatched, IsAltLatched);
        IsControlLatched = false;
        IsAltLatched = false;

        // The history sees the bytes as they are sent, with the modifiers applied.
        history.Observe(target.SessionId, target.Host, applied, () => recent(target.SessionId));
        // The history may have gained an entry, so the tab's visibility is re-read.
        OnPropertyChanged(nameof(HasHistory));

        send(target.SessionId, applied).AsTask();
    }

    // A run of arrow presses goes out as one send of the arrow's bytes repeated count times.
    internal void SendArrow(ArrowDirection direction, int count)
    {
        if (count <= 0)
        {
            return;
        }

        TypingTarget? target = this.target();
        if (target is null)
        {
            return;
        }

        // An unlisted direction maps to no key and sends nothing, so the catalogue lookup below
        // only ever sees these four identifiers.
        string? keyId = direction switch
        {
            ArrowDirection.Left => "left",
            ArrowDirection.Down => "down",
            ArrowDirection.Up => "up",
            ArrowDirection.Right => "right",
            _ => null,
        };
        if (keyId is null)
        {
            return;
        }

        byte[] arrow = TerminalKeyCatalog.ById[keyId].Bytes;
        // The buffer is the arrow's bytes laid end to end count times. A three-byte arrow pressed
        // four times gives twelve bytes.
        var repeated = new byte[arrow.Length * count];
        for (int index = 0; index < count; index++)
        {
            Array.Copy(arrow, 0, repeated, index * arrow.Length, arrow.Length);
        }

        history.Observe(target.SessionId, target.Host, repeated, () => recent(target.SessionId));

        // One send for the whole run, so the repeats arrive together.
        send(target.SessionId, repeated).AsTask();
    }

    internal void Press(TerminalKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        switch (key.Kind)
        {
            case TerminalKeyKind.Control:
                // Ctrl and Alt never send anything themselves. A second press releases the latch,
                // and Send releases it after the next key.
                IsControlLatched = !IsControlLatched;
                break;
            case TerminalKeyKind.Alt:
                IsAltLatched = !IsAltLatched;
                break;
            case TerminalKeyKind.Paste:
            {
                TypingTarget? target = this.target();
                if (target is not null)
                {
                    // Paste sends the pasteboard, not what it holds, so there is no command text to
                    // remember; only that the session went on its way.
                    history.NoteInserted(target.SessionId, () => recent(target.SessionId));
                    paste(target.SessionId);
                }

                break;
            }
            default:
                Send(key.Bytes);
                break;
        }
    }

    internal void ForgetSession(uint sessionId) => history.Forget(sessionId);

    [RelayCommand]
    internal void ClearHistory()
    {
        history.Clear();
        OnPropertyChanged(nameof(HasHistory));
    }

    [RelayCommand]
    private async Task InsertHistoryAsync(HistoryEntry? entry)
    {
        // The recent output rides along so the history knows what the command was about.
        TypingTarget? target = this.target();
        if (entry is null || target is null)
        {
            return;
        }

        // The session is noted before the insert starts, so the recent output is taken from before
        // the command goes in.
        history.NoteInserted(target.SessionId, () => recent(target.SessionId));
        // The continuation stays on the captured context, so whatever follows runs where the
        // command started.
        await insert(target.SessionId, entry.Command, false, CancellationToken.None).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ToggleQuickAccess() => IsQuickAccessOpen = !IsQuickAccessOpen;

    internal void CloseQuickAccess() => IsQuickAccessOpen = false;

    [RelayCommand]
    private void ToggleSidePanel()
    {
        IsSidePanelOpen = !IsSidePanelOpen;
        Save();
    }

    [RelayCommand]
    private void SelectTab(QuickAccessTab tab)
    {
        SelectedTab = tab;
        Save();
    }

    [RelayCommand]
    private void ToggleCursorGestures()
    {
        CursorGestures = !CursorGestures;
        Save();
    }

    private void RefreshLatches()
    {
        foreach (KeyButtonViewModel button in buttons.Values)
        {
            button.IsLatched = button.Key.Kind switch
            {
                TerminalKeyKind.Control => IsControlLatched,
                TerminalKeyKind.Alt => IsAltLatched,
                _ => false,
            };
        }
    }

    [RelayCommand]
    private void OpenCustomize()
    {
        CustomizeStatus = string.Empty;
        IsQuickAccessOpen = false;
        IsCustomizing = true;
    }

    [RelayCommand]
    private void CloseCustomize()
    {
        NewKeyLabel = string.Empty;
        NewKeySequence = string.Empty;
        CustomizeStatus = string.Empty;
        IsCustomizing = false;
    }

    [RelayCommand]
    private void ResetLayout()
    {
        bar.Clear();
        bar.AddRange(TerminalKeyCatalog.DefaultBar);
        groupOrder.Clear();
        hiddenGroups.Clear();
        NormaliseGroupOrder();
        CustomizeStatus = "The bar and the groups are back as they shipped.";
        Commit();
    }

    [RelayCommand]
    private void AddCustomKey()
    {
        string label = NewKeyLabel.Trim();
        // The label is trimmed before it is measured. "  ab  " counts as two characters, and one
        // of only spaces is refused as empty.
        if (label.Length is 0 or > 10)
        {
            CustomizeStatus = "A key needs a label of one to ten characters.";
            return;
        }

        // A sequence that parses but decodes to no bytes is refused as well, so every custom key
        // sends at least one byte.
        if (!KeySequence.TryParse(NewKeySequence, out byte[] decoded) || decoded.Length == 0)
        {
            CustomizeStatus = string.IsNullOrEmpty(NewKeySequence)
                ? "Say what the key sends."
                : "That sequence ends in a lone backslash or a \\x without two hex digits.";
            return;
        }

        // A fresh identifier for every key, whatever the label: two keys both called 'gs' must never
        // share a place on the bar.
        string id = TerminalKeyCatalog.CustomPrefix + Guid.CreateVersion7().ToString("N");
        customKeys.Add(new CustomTerminalKey(id, label, NewKeySequence));
        // The first custom key brings the "custom" group into the order. Deleting the last one
        // takes it out again.
        NormaliseGroupOrder();

        // Go straight onto the bar while there is room: a key the user asked for, buried in
        // customisation, is a key the user never gets. A full bar is said plainly instead.
        bool added = CanAddToBar;
        if (added)
        {
            bar.Add(id);
        }

        CustomizeStatus = added ? $"Added '{label}' to the bar." : $"Added '{label}' to YOUR KEYS. The bar is full; take a key off it to make room.";
        NewKeyLabel = string.Empty;
        NewKeySequence = string.Empty;
        Commit();
    }

    private void ToggleOnBar(string id)
    {
        // Removal succeeds only when the key is on the bar, so the same action takes a key off or
        // puts it on.
        if (bar.Remove(id))
        {
            Commit();
            return;
        }

        if (!CanAddToBar)
        {
            CustomizeStatus = "The bar holds 16 keys. Take one off first.";
            return;
        }

        bar.Add(id);
        CustomizeStatus = string.Empty;
        Commit();
    }

    private void MoveOnBar(string id, int by)
    {
        int from = bar.IndexOf(id);
        int to = from + by;
        // A missing id (from -1) or a move past either end does nothing and saves nothing.
        if (from < 0 || to < 0 || to >= bar.Count)
        {
            return;
        }

        (bar[from], bar[to]) = (bar[to], bar[from]);
        Commit();
    }

    private void MoveGroup(string id, int by)
    {
        int from = groupOrder.IndexOf(id);
        int to = from + by;
        if (from < 0 || to < 0 || to >= groupOrder.Count)
        {
            return;
        }

        (groupOrder[from], groupOrder[to]) = (groupOrder[to], groupOrder[from]);
        Commit();
    }

    private void SetGroupShown(string id, bool shown)
    {
        // The add or remove reports whether the hidden set actually changed, so a repeated switch
        // saves nothing. Only the groups are rebuilt, because the bar is untouched.
        if (shown ? hiddenGroups.Remove(id) : hiddenGroups.Add(id))
        {
            Save();
            RebuildGroups();
        }
    }

    private void DeleteCustomKey(string id)
    {
        // The key leaves the list, the bar and the button cache together, so no row or cached
        // button can point at bytes that no longer exist.
        customKeys.RemoveAll(key => string.Equals(key.Id, id, StringComparison.Ordinal));
        bar.Remove(id);
        buttons.Remove(id);
        NormaliseGroupOrder();
        Commit();
    }

    private void Load(TerminalKeyboardSettings stored)
    {
        foreach (CustomTerminalKey key in stored.CustomKeys ?? [])
        {
            // Re-checked on the way IN: the client wrote this file but a pull overwrites it.
            if (key is not null && key.Id is { } id && key.Label is { } label && key.Sequence is { } sequence
                && id.StartsWith(TerminalKeyCatalog.CustomPrefix, StringComparison.Ordinal)
                && TerminalKeyCatalog.FromCustom(id, label, sequence) is not null
                && customKeys.TrueForAll(existing => !string.Equals(existing.Id, id, StringComparison.Ordinal)))
            {
                customKeys.Add(key);
            }
        }

        // Only identifiers that still EXIST become buttons, and only once each: the layout is read
        // from a file that a pull overwrites, so it cannot be trusted to be sensible.
        foreach (string id in stored.Bar ?? [.. TerminalKeyCatalog.DefaultBar])
        {
            // Unknown ids and duplicates are skipped, and the bar stops at 16 even if the file
            // holds more.
            if (bar.Count < TerminalKeyCatalog.MaximumBarKeys
                && KeyFor(id) is not null && !bar.Contains(id))
            {
                bar.Add(id);
            }
        }

        // The stored order is taken as read and then normalised, which removes unknown and
        // repeated group ids.
        groupOrder.AddRange(stored.GroupOrder ?? []);
        hiddenGroups.UnionWith(stored.HiddenGroups ?? []);
        NormaliseGroupOrder();
    }

    /// <summary>Drop what does not exist, and seat what the stored list never knew at the end in
    /// catalogue order - so a group added by a later build appears rather than vanishing.</summary>
    private void NormaliseGroupOrder()
    {
        List<string> known = TerminalKeyCatalog.Groups.Select(group => group.Id).ToList();
        if (customKeys.Count > 0)
        {
            known.Add(TerminalKeyCatalog.CustomGroupId);
        }

        // Known ids keep their stored order and the rest follow. Stored ["b","x","a","a"] with
        // known ["a","b","c"] becomes ["b","a","c"].
        List<string> ordered = [.. groupOrder.Where(known.Contains).Distinct(StringComparer.Ordinal)];
        ordered.AddRange(known.Where(id => !ordered.Contains(id)));
        groupOrder.Clear();
        groupOrder.AddRange(ordered);
    }

    private TerminalKey? KeyFor(string id)
    {
        if (TerminalKeyCatalog.ById.TryGetValue(id, out TerminalKey? key))
        {
            return key;
        }

        // The label and the bytes come from the STORED pairing, never from the identifier.
        return customKeys.Find(custom => string.Equals(custom.Id, id, StringComparison.Ordinal))
            is { } custom
            ? TerminalKeyCatalog.FromCustom(custom.Id, custom.Label, custom.Sequence)
            : null;
    }

    private TerminalKeyGroup? GroupFor(string id)
    {
        if (string.Equals(id, TerminalKeyCatalog.CustomGroupId, StringComparison.Ordinal))
        {
            return new TerminalKeyGroup(id, "YOUR KEYS",
                [.. customKeys.Select(key => KeyFor(key.Id)).OfType<TerminalKey>()]);
        }

        return TerminalKeyCatalog.Groups.FirstOrDefault(group => string.Equals(group.Id, id, StringComparison.Ordinal));
    }

    private KeyButtonViewModel ButtonFor(TerminalKey key)
    {
        // One button per key id is kept across rebuilds. The same button can then appear on the
        // bar and in a group, and RefreshLatches reaches every button through this cache.
        if (!buttons.TryGetValue(key.Id, out KeyButtonViewModel? button))
        {
            button = new KeyButtonViewModel(key, Press);
            buttons[key.Id] = button;
        }

        return button;
    }

    private void Commit()
    {
        Save();
        Rebuild();
    }

    private void Save()
    {
        // The whole settings record is read and rewritten with only this section replaced, so
        // other settings survive.
        settings.Write(settings.Read() with
        {
            TerminalKeyboard = new TerminalKeyboardSettings(
                bar.ToArray(),
                groupOrder.ToArray(),
                [.. hiddenGroups.Order(StringComparer.Ordinal)],
                customKeys.ToArray(),
                SelectedTab.ToString(),
                IsSidePanelOpen,
                CursorGestures),
        });
    }

    private void RebuildGroups()
    {
        Groups.Clear();
        foreach (string id in groupOrder)
        {
            if (hiddenGroups.Contains(id))
            {
                continue;
            }

            // Empty groups get no row.
            if (GroupFor(id) is { Keys.Count: > 0 } group)
            {
                Groups.Add(new KeyGroupViewModel(group.Title, [.. group.Keys.Select(ButtonFor)]));
            }
        }
    }

    private void Rebuild()
    {
        // Bar ids that no longer resolve to a key are skipped here rather than removed from the
        // bar.
        List<TerminalKey> current = bar.Select(KeyFor).OfType<TerminalKey>().ToList();

        BarRows.Clear();
        // The bar shows at most two rows of eight. Eleven keys give one row of 8 and one of 3.
        foreach (TerminalKey[] row in current.Chunk(TerminalKeyCatalog.BarRowWidth))
        {
            BarRows.Add(new KeyRowViewModel([.. row.Select(ButtonFor)]));
        }

        RebuildGroups();

        // The customisation sheet's copy: the group order with a switch and the two movers, the bar
        // with its two movers and its removal, and the custom keys with their removal. The sheet only
        // SHOWS what a collection holds - every decision and every write stays here.
        GroupEditor.Clear();
        for (int index = 0; index < groupOrder.Count; index++)
        {
            if (GroupFor(groupOrder[index]) is not { } group)
            {
                continue;
            }

            // Each row's callbacks capture their own id, so a row acts on its own group whatever
            // the loop does afterwards.
            string id = group.Id;
            GroupEditor.Add(new GroupEditorRowViewModel(
                group.Title,
                !hiddenGroups.Contains(id),
                shown => SetGroupShown(id, shown),
                index > 0 ? () => MoveGroup(id, -1) : null,
                index < groupOrder.Count - 1 ? () => MoveGroup(id, 1) : null,
                [.. group.Keys.Select(key => new KeyChoiceViewModel(key.Label, bar.Contains(key.Id), () => ToggleOnBar(key.Id)))]));
        }

        BarEditor.Clear();
        for (int index = 0; index < current.Count; index++)
        {
            string id = current[index].Id;
            BarEditor.Add(new BarEditorRowViewModel(
                current[index],
                index < TerminalKeyCatalog.BarRowWidth ? "TOP ROW" : "SECOND ROW",
                index > 0 ? () => MoveOnBar(id, -1) : null,
                index < current.Count - 1 ? () => MoveOnBar(id, 1) : null,
                () => ToggleOnBar(id)));
        }

        CustomKeyEditor.Clear();
        foreach (CustomTerminalKey key in customKeys)
        {
            string id = key.Id;
            CustomKeyEditor.Add(new CustomKeyRowViewModel(key.Label, key.Sequence, () => DeleteCustomKey(id)));
        }

        RefreshLatches();
        OnPropertyChanged(nameof(HasBar));
        OnPropertyChanged(nameof(CanAddToBar));
        OnPropertyChanged(nameof(BarCountText));
    }
}
