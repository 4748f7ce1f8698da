/*
 * Shows a preset library and its editor, rebuilding the Page and Overlay panels in code from the
 * attached PresetLibraryViewModel on each render. Attach subscribes to the model's Changed,
 * DraftTextChanged and SyncChanged events. Changed goes through ScheduleRender, which merges many
 * changes into one background-priority Render. The other two events refresh only the sync card or
 * the editor feedback in place. Render shows the library when the model has no draft, and
 * otherwise the editor or one of the champion, spell, rune or item pickers, which are purely local
 * view state opened by OpenPicker and closed by ClosePicker. Keyboard focus survives each rebuild
 * through automation ids collected in focusTargets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorleNia.Windows.Phone.Presets;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Phone.UI.Presets;

/// <summary>The preset library, editor and build pickers.</summary>
public partial class PresetLibraryView : UserControl
{
    /// <summary>
    /// Library and Editor follow whether the model has a draft; the other four are pickers opened
    /// from the editor. Spells is drawn as an overlay on top of a rebuilt editor, while the other
    /// pickers replace the editor's content.
    /// </summary>
    private enum Surface { Library, Editor, Runes, Items, Champions, Spells }

    /// <summary>
    /// Number of picker tiles shown at first. Each "Show more" press adds another page of this
    /// size, and a new search, filter or picker starts again from one page.
    /// </summary>
    private const int PickerPageSize = 48;

    /// <summary>
    /// Only Attach assigns this field. Closures that wait on a confirmation dialog capture Model
    /// and compare it with this field afterwards, so they can tell whether a different model was
    /// attached while the dialog was open.
    /// </summary>
    private PresetLibraryViewModel? model;
    private PresetLibraryViewModel? Model => model;

    /// <summary>
    /// View-only state that the model never sees. Render forces it to Library when there is no
    /// draft, and to Editor when a different draft appears.
    /// </summary>
    private Surface surface = Surface.Library;
    /// <summary>
    /// Working copy of the preset while the spell overlay is open; the model's draft changes only
    /// when Done is pressed. It is null when the overlay is closed, and RenderSpellPicker then
    /// draws nothing.
    /// </summary>
    private BuildPreset? spellSelection;
    /// <summary>
    /// 0 edits the D key (Spell1ID) and 1 edits the F key (Spell2ID).
    /// </summary>
    private int spellSlot;
    /// <summary>
    /// Candidate preset for the rune picker. When it is null, the picker starts from the draft, and
    /// ClosePicker clears it so a cancelled page leaves no trace.
    /// </summary>
    private BuildPreset? runeSelection;
    /// <summary>
    /// Notes shown above the rune picker and handed to the model together with the page when Save
    /// Runes is pressed.
    /// </summary>
    private IReadOnlyList<string> runeNotes = [];
    /// <summary>
    /// Automation id of the editor control that opened the current picker, so focus can return to
    /// it when the picker closes.
    /// </summary>
    private string? pickerReturnFocus;
    /// <summary>
    /// Search text and visible tile count, shared by the champion and item pickers and reset each
    /// time a picker opens.
    /// </summary>
    private string pickerSearch = "";
    private int pickerLimit = PickerPageSize;
    /// <summary>
    /// Editor scroll position, recorded when a picker opens. ClosePicker sets restoreEditorOffset
    /// so the next editor render scrolls back to this position instead of jumping to the top.
    /// </summary>
    private double editorOffset;
    private bool restoreEditorOffset;
    /// <summary>
    /// Id of the draft drawn by the last Render. Comparing it with the model's current draft id
    /// shows whether a draft was opened, switched or closed since then.
    /// </summary>
    private Guid? renderedDraft;
    private PresetItemFilter itemFilter = PresetItemFilter.All;
    /// <summary>
    /// Index into PresetEditing.Blocks of the group the item picker is filling.
    /// </summary>
    private int itemGroup;
    /// <summary>
    /// Null means the picker adds a new item to the group; a number means it replaces the item at
    /// that index.
    /// </summary>
    private int? itemPosition;
    private long? selectedItem;
    /// <summary>
    /// Stays false until a tile is clicked, so a preselected current item cannot be re-chosen
    /// without an explicit pick.
    /// </summary>
    private bool itemChosen;
    /// <summary>
    /// Holds the model's ItemNote after a rejected choice, and shows it in the Selected card.
    /// </summary>
    private string? pickerError;

    /// <summary>
    /// Automation id to focus after the next Render. It takes priority over the previously focused
    /// control, and Render clears it once used.
    /// </summary>
    private string? nextFocus;
    /// <summary>
    /// True while a Render is queued on the dispatcher.
    /// </summary>
    private bool renderPending;
    /// <summary>
    /// Maps automation ids to the controls built by the current Render. Identify fills it, Render
    /// clears it, and focus is restored by looking ids up here.
    /// </summary>
    private readonly Dictionary<string, Control> focusTargets = new();
    /// <summary>
    /// References into the current tree that event handlers update in place. Each one is null
    /// whenever the surface that owns it is not shown, so those handlers do nothing then.
    /// </summary>
    private StackPanel? syncCard;
    private TextBlock? outcomeSync;
    private Button? saveButton;
    private StackPanel? draftFeedback;

    public PresetLibraryView()
    {
        InitializeComponent();
        // Attaching on Loaded and detaching on Unloaded adds and removes the model event
        // subscriptions along with the control's presence in the visual tree.
        Loaded += (_, _) => Attach(DataContext as PresetLibraryViewModel);
        Unloaded += (_, _) => Attach(null);
        DataContextChanged += (_, args) =>
        {
            // Before the control is loaded, a new DataContext is picked up by the Loaded handler
            // instead.
            if (IsLoaded)
                Attach(args.NewValue as PresetLibraryViewModel);
        };
        // The preview event sees Escape before any child control can handle it.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Switches to another model, or to none. The surface goes back to Library and renderedDraft to
    /// null, so an existing draft on the new model is treated as newly opened and gets the editor.
    /// Render runs even when next is null, which empties the page.
    /// </summary>
    private void Attach(PresetLibraryViewModel? next)
    {
        // Attaching the same instance again would double the event handlers, so it is ignored.
        if (ReferenceEquals(model, next))
            return;
        if (model is not null)
        {
            // Unsubscribing before the swap stops the old model from triggering renders of this
            // control.
            model.Changed -= ScheduleRender;
            model.DraftTextChanged -= RefreshEditorFeedback;
            model.SyncChanged -= RefreshSync;
        }
        model = next;
        surface = Surface.Library;
        renderedDraft = null;
        nextFocus = null;
        if (model is not null)
        {
            model.Changed += ScheduleRender;
            model.DraftTextChanged += RefreshEditorFeedback;
            model.SyncChanged += RefreshSync;
        }
        Render();
    }

    /// <summary>Coalesces the many toggles and recommendation checks one edit can
    /// cause into a single frame of layout work.</summary>
    private void ScheduleRender()
    {
        // While a render is queued, further calls are absorbed, so ten Changed events in a row
        // produce one Render.
        if (renderPending)
            return;
        renderPending = true;
        Dispatcher.InvokeAsync(() =>
        {
            // The flag is cleared before Render runs, so a change raised during that Render queues
            // a fresh pass instead of being lost.
            renderPending = false;
            Render();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds everything shown. It captures focus, caret and scroll position, chooses the
    /// surface, clears the panels and cached references, draws the surface, and then restores
    /// scroll position and focus in that order.
    /// </summary>
    private void Render()
    {
        // WPF drops keyboard focus when a subtree is cleared. Put the next
        // keyboard user on whatever they changed instead of dumping focus to
        // the page top after every edit; the choice is boiled down to the
        // button's stable id because its instance does not survive the rebuild.
        var rawFocus = Keyboard.FocusedElement as Control;
        // Only focus inside this control counts; focus elsewhere in the window gives no id to
        // restore.
        var focusId = rawFocus is not null && IsAncestorOf(rawFocus)
            ? AutomationProperties.GetAutomationId(rawFocus)
            : null;
        // Saved so that typing in a rebuilt text box keeps its caret position instead of jumping
        // to the start.
        var caret = (rawFocus as TextBox)?.CaretIndex;

        // Surface rules: with no draft, Library. With a draft whose id differs from renderedDraft,
        // or while still on Library, Editor. Otherwise the current surface is kept, so an open
        // picker survives model changes for the same draft.
        var draftID = model?.Draft?.Preset.Id;
        var previousSurface = surface;
        if (draftID is null)
            surface = Surface.Library;
        else if (renderedDraft != draftID || surface == Surface.Library)
            surface = Surface.Editor;
        // A draft just closed, through save, cancel or delete, and nothing asked for focus. Focus
        // then goes to the Edit button of the last changed preset, or to New Preset.
        if (renderedDraft is not null && draftID is null && nextFocus is null)
            nextFocus = Model.LastChangedID is { } changedID ? $"Edit-{changedID}" : "NewPreset";
        // Decides whether to scroll to the top. After OpenPicker, for example, the surface was
        // already changed before Render ran, so it is the pending nextFocus that makes this true.
        var changedDraft = renderedDraft != draftID || previousSurface != surface || nextFocus is not null;
        // Read before the panels are cleared, because clearing collapses the content and the
        // offset with it.
        var scrollOffset = PageScroll.VerticalOffset;
        renderedDraft = draftID;

        // Every control from the previous pass is discarded here. Stale focus ids and cached
        // references are dropped at the same time so nothing points into the detached tree.
        Page.Children.Clear();
        Overlay.Children.Clear();
        Overlay.Visibility = Visibility.Collapsed;
        // RenderSpellPicker disables scrolling while its overlay is up, so each pass first
        // re-enables it.
        PageScroll.IsEnabled = true;
        focusTargets.Clear();
        syncCard = null;
        outcomeSync = null;
        saveButton = null;
        draftFeedback = null;

        if (model is null)
            return;

        if (Model.Draft is not { } draft)
        {
            RenderLibrary();
        }
        else
        {
            // Spells falls through to the default branch: the editor is drawn, and RenderEditor
            // adds the spell overlay on top.
            switch (surface)
            {
            case Surface.Runes: RenderRunePicker(draft); break;
            case Surface.Items: RenderItemPicker(draft); break;
            case Surface.Champions: RenderChampionPicker(draft); break;
            default: RenderEditor(draft); break;
            }
            // The item picker hides the editor's feedback, so a failed command, such as preparing
            // the item catalog, is shown above the picker.
            if (surface == Surface.Items && Model.CommandError is { } commandError)
            {
                var commandErrorText = Text(commandError, "PhoneReading");
                commandErrorText.Foreground = BrushFor("FgAmberBrush");
                Page.Children.Insert(0, commandErrorText);
            }
        }

        // A return from a picker restores the saved editor position first. Otherwise, a changed
        // draft or surface scrolls to the top, except under the spell overlay. Plain edits keep
        // the previous offset so the page does not jump.
        if (restoreEditorOffset && surface == Surface.Editor)
        {
            restoreEditorOffset = false;
            PageScroll.ScrollToVerticalOffset(editorOffset);
        }
        else if (changedDraft && surface != Surface.Spells)
            PageScroll.ScrollToTop();
        else
            PageScroll.ScrollToVerticalOffset(scrollOffset);

        // An explicit request wins over the control that had focus before the rebuild.
        var targetId = nextFocus ?? focusId;
        nextFocus = null;
        if (targetId is not null && focusTargets.TryGetValue(targetId, out var target))
        {
            // A command refreshes the model before the library behind it can know
            // its final row. Focus after that render; moving focus is still never
            // a second source of model truth.
            void Focus()
            {
                if (!target.IsVisible || !target.IsEnabled)
                    return;
                target.Focus();
                // The caret is restored only when focus returns to the same id it came from, and
                // it is clamped to the new text. For example, caret 10 in text now 7 characters
                // long lands at 7.
                if (caret is { } index && focusId == targetId && target is TextBox field)
                    field.CaretIndex = Math.Min(index, field.Text.Length);
            }
            // Loaded priority runs after layout, when the new control is visible and can accept
            // focus.
            Dispatcher.InvokeAsync(Focus, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Escape cancels the draft from the editor, or closes the open picker, the spell overlay
    /// included. It is ignored with no draft, while a command runs, or when a combo box drop-down
    /// is open, so that Escape only closes the drop-down.
    /// </summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && model?.Draft is not null && !Model.IsWorking &&
            Keyboard.FocusedElement is not ComboBox { IsDropDownOpen: true })
        {
            if (surface == Surface.Editor)
                Model.Cancel();
            else
                ClosePicker();
            // Marked handled so no child control acts on the same key.
            e.Handled = true;
        }
    }

    // The library list: New actions, the saved entries, sync status and the
    // note that applying a preset is always explicit.
    private void RenderLibrary()
    {
        // The header actions are created first so that AddHeader can place them; if none are
        // added, AddHeader omits the actions column.
        var header = Wrap();
        if (Model.LoadState == PresetLibraryLoadState.Ready)
        {
            // New is blocked while a command runs or the library is full.
            AddButton(header, "+ New Preset", () => OpenDraft(Model.BeginNew),
                "NewPreset", !Model.IsWorking && !Model.IsFull);
            if (Model.Entries.Count > 0)
            {
                // The template menu offers every saved entry, and opening one starts a new draft
                // from that preset.
                AddMenu(header, "New from Template",
                    Model.Entries.Select<BuildPreset, (string, Action)>(
                        preset => (preset.Name, () => OpenDraft(() => Model.BeginTemplate(preset.Id)))),
                    !Model.IsFull && !Model.IsWorking, "NewTemplate");
            }
        }
        AddHeader("Preset builds",
            "Saved on this PC and synced locally to paired iPhones. Saving never changes League.",
            header);

        // Until the library is Ready, only a status card or a loading line is shown, followed by a
        // return.
        if (Model.LoadState != PresetLibraryLoadState.Ready)
        {
            RenderLibraryState();
            return;
        }

        if (Model.Outcome is { } outcome)
        {
            // Any outcome kind other than Created, Updated or Deleted gets the new-library label.
            var label = outcome.Kind switch
            {
                PresetSaveOutcomeKind.Created => $"“{outcome.Name}” saved",
                PresetSaveOutcomeKind.Updated => $"“{outcome.Name}” updated",
                PresetSaveOutcomeKind.Deleted => $"“{outcome.Name}” deleted",
                _ => "New preset library started",
            };
            var card = AddCard(Page, label, "FgSuccessBrush");
            // Kept so that RefreshSync can update the summary under the outcome without a rebuild.
            outcomeSync = Text(Model.Sync.Summary, "PhoneMeta");
            card.Children.Add(outcomeSync);
            AddButton(card, "Dismiss", Model.DismissOutcome, "DismissOutcome");
        }
        if (Model.Error is { } error)
        {
            AddCard(Page, "Preset library", "FgAmberBrush").Children.Add(Text(error, "PhoneReading"));
        }

        // Entries take a little over two thirds of the width, with the status column beside them;
        // FigmaColumnsPanel receives 700 as its StackBelow value.
        var columns = Columns(Page, "2.1*,*", 700d);
        var entries = new StackPanel();
        var status = new StackPanel();
        columns.Children.Add(entries);
        columns.Children.Add(status);

        var count = Model.Entries.Count;
        var libraryCard = AddCard(entries, $"Library · {count} {(count == 1 ? "preset" : "presets")}",
            "WsVioletBrush", "ON THIS PC");
        if (count == 0)
            libraryCard.Children.Add(Text("No presets yet. Use New Preset to build one.", "PhoneReading"));
        if (Model.IsFull)
            libraryCard.Children.Add(Text("The library holds up to 50 presets.", "PhoneReading"));
        foreach (var preset in Model.Entries)
        {
            // A divider goes before every row except the first, so dividers sit only between rows.
            if (preset != Model.Entries[0])
                libraryCard.Children.Add(Divider());
            RenderLibraryRow(libraryCard, preset);
        }

        // The card starts empty with no title; RefreshSync writes its whole content, both now and
        // on every SyncChanged.
        syncCard = AddCard(status, "Sync to paired iPhones", "WsTealBrush", addTitle: false);
        RefreshSync();
        var apply = AddCard(status, "Applying is always explicit", "WsTealBrush", addTitle: false);
        var row = new DockPanel();
        var info = FigmaIcon("0dc4e", 14);
        info.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(info);
        var note = new StackPanel();
        note.Children.Add(Text("Applying is always explicit", "PhoneCardTitle"));
        note.Children.Add(Text("A preset changes League only when you tap Apply in champion select.", "PhoneMeta"));
        row.Children.Add(note);
        apply.Children.Add(row);
    }

    /// <summary>
    /// Loading states get a single line. Unavailable and unreadable libraries get an amber card
    /// with Try Again, and an unreadable one also gets a reset that first archives the old library.
    /// </summary>
    private void RenderLibraryState()
    {
        if (Model.LoadState is PresetLibraryLoadState.NotLoaded or PresetLibraryLoadState.Loading)
        {
            Page.Children.Add(Text("Reading the preset library…", "PhoneReading"));
            return;
        }
        // Only the Unreadable state offers to start a new library.
        var fatal = Model.LoadState == PresetLibraryLoadState.Unreadable;
        var card = AddCard(Page, fatal
            ? "The preset library can’t be read"
            : "The preset library isn’t available", "FgAmberBrush");
        // Used when the model gives no error message of its own.
        card.Children.Add(Text(Model.Error ?? "The library couldn’t be loaded.", "PhoneReading"));
        var row = Wrap(card);
        AddAsyncButton(row, "Try Again", () => Model.LoadAsync(), "RetryLibrary", !Model.IsWorking);
        if (fatal)
        {
            AddAsyncButton(row, "Start a New Library…", async () =>
            {
                // Captured before the modal dialog. If another model was attached while the dialog
                // was open, the reset is skipped instead of running against the wrong library.
                var owner = Model;
                if (Confirm("Start a new preset library?",
                    "The unreadable library will be archived. A new, empty library will replace it.")
                    && ReferenceEquals(model, owner))
                    await owner.ResetAsync();
            }, "ResetLibrary", !Model.IsWorking);
        }
    }

    /// <summary>
    /// Icon, name and summary go on the left and the action tray on the right; FigmaColumnsPanel
    /// receives 470 as its StackBelow value.
    /// </summary>
    private void RenderLibraryRow(StackPanel parent, BuildPreset preset)
    {
        var columns = Columns(parent, "1.2*,*", 470d);
        var primary = new DockPanel { Margin = new Thickness(0, 3, 0, 5) };
        columns.Children.Add(primary);
        var icon = ChampionIcon(preset.ChampionID, 36);
        icon.Margin = new Thickness(0, 0, 10, 0);
        primary.Children.Add(icon);
        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        primary.Children.Add(details);
        var name = Text(preset.Name, "PhoneBody");
        name.FontWeight = System.Windows.FontWeights.SemiBold;
        details.Children.Add(name);
        // The first perk id is the primary path's keystone; the rune editor reads PerkIDs[0] as
        // the keystone row. An empty list gives 0, and the checks below then hide the keystone.
        var perk = (preset.Runes.PerkIDs.FirstOrDefault());
        // Null parts are dropped by OfType<string>. A preset with no keystone therefore shows only
        // champion, role and queue.
        details.Children.Add(Text(string.Join(" · ", new[]
        {
            ChampionName(preset.ChampionID),
            PresetEditing.RoleTitle(preset.Role),
            PresetEditing.QueueTitle(preset.Queue),
            perk > 0 ? RuneName(perk) : null,
        }.OfType<string>()), "PhoneMeta"));

        var tray = Wrap();
        tray.VerticalAlignment = VerticalAlignment.Center;
        columns.Children.Add(tray);
        tray.Children.Add(GameIcon("spell", preset.Spell1ID, SpellName(preset.Spell1ID), 24));
        tray.Children.Add(GameIcon("spell", preset.Spell2ID, SpellName(preset.Spell2ID), 24));
        if (perk > 0)
            tray.Children.Add(GameIcon("perk", perk, RuneName(perk), 24));
        // The tray icons carry no text, so the D and F spell names are given to assistive
        // technology here.
        AutomationProperties.SetHelpText(details, $"D: {SpellName(preset.Spell1ID)}. F: {SpellName(preset.Spell2ID)}.");
        // Only the most recently changed preset shows how its last save went.
        string? status = Model.LastChangedID == preset.Id
            ? Model.Outcome?.Kind switch
            {
                PresetSaveOutcomeKind.Created => "Just saved",
                PresetSaveOutcomeKind.Updated => "Updated",
                _ => null,
            }
            : null;
        if (status is not null)
            tray.Children.Add(Pill(status, PresetSyncTone.Success));
        // The id matches the "Edit-{id}" focus target that Render picks after a draft closes, so
        // focus comes back to this row.
        AddButton(tray, $"Edit", () => OpenDraft(() => Model.BeginEdit(preset.Id)),
            $"Edit-{preset.Id}", !Model.IsWorking, automationName: $"Edit {preset.Name}");
        // firstEnabled applies only to the first choice: Use as Template is disabled when the
        // library is full, while Delete stays available.
        AddMenu(tray, "…", [
            ("Use as Template", () => OpenDraft(() => Model.BeginTemplate(preset.Id))),
            ("Delete…", () => _ = model?.RunCommandAsync(() => DeleteConfirmedAsync(preset))),
        ], !Model.IsWorking, $"Actions-{preset.Id}", $"Actions for {preset.Name}", !Model.IsFull);
    }

    /// <summary>
    /// Refreshes sync text in place. The outcome summary updates whenever it is shown, and the full
    /// sync card is rebuilt only while the library is shown.
    /// </summary>
    private void RefreshSync()
    {
        if (model is null)
            return;
        var sync = Model.Sync;
        if (outcomeSync is not null)
            outcomeSync.Text = sync.Summary;
        if (syncCard is null)
            return;
        // An action-driven refresh recalculates delivery and eligibility. Keep
        // the user's button with its replacement; mouse focus remains implicit.
        var raw = Keyboard.FocusedElement as Control;
        var focusId = raw is not null && syncCard.IsAncestorOf(raw)
            ? AutomationProperties.GetAutomationId(raw)
            : null;
        syncCard.Children.Clear();
        syncCard.Children.Add(Text("Sync to paired iPhones", "PhoneCardTitle"));
        // The overall summary appears when there are no paired devices or when a retry is
        // possible; otherwise the per-device rows cover it.
        if (sync.Devices.Count == 0 || sync.CanRetry)
            syncCard.Children.Add(Text(sync.Summary, "PhoneReading"));
        // A null device id asks the model to retry delivery to every device.
        if (sync.CanRetry)
            AddAsyncButton(syncCard, "Retry", () => Model.RetrySyncAsync(null), "RetryAllSync", Model.CanRetrySync);
        foreach (var device in sync.Devices)
        {
            var name = Text(device.Name, "PhoneBody");
            name.FontWeight = System.Windows.FontWeights.SemiBold;
            syncCard.Children.Add(name);
            var statusRow = Wrap(syncCard);
            statusRow.Children.Add(Pill(device.Label, device.Tone));
            if (device.CanRetry)
                AddAsyncButton(statusRow, "Retry",
                    () => Model.RetrySyncAsync(device.Id), "RetrySync-" + device.Id,
                    Model.CanRetrySync, automationName: $"Retry preset sync to {device.Name}");
            syncCard.Children.Add(Text(device.Detail, "PhoneMeta"));
            syncCard.Children.Add(Divider());
        }
        if (Model.SyncError is { } error)
            syncCard.Children.Add(Text(error, "PhoneReading"));
        syncCard.Children.Add(Text(
            "Paired iPhones receive your presets over the local network.", "PhoneMeta"));
        // The replacement button with the same id, such as "RetrySync-{device id}", gets focus
        // back, but only if it is enabled. Identify has already overwritten the old entry in
        // focusTargets.
        if (focusId is not null && focusTargets.TryGetValue(focusId, out var target) && target.IsEnabled)
            target.Focus();
    }

    /// <summary>
    /// The open delegate reports whether a draft was started. Only then is the name box chosen as
    /// the focus target for the render that the model change triggers.
    /// </summary>
    private void OpenDraft(Func<bool> open)
    {
        if (open())
            nextFocus = "PresetName";
    }

    /// <summary>
    /// Used from the library row menu and from the editor. The owner check stops a delete from
    /// reaching a model attached while the dialog was open.
    /// </summary>
    private async Task DeleteConfirmedAsync(BuildPreset preset)
    {
        var owner = Model;
        if (Confirm($"Delete “{preset.Name}”?",
            "This removes the preset from your library and paired iPhones receive the change when they sync.")
            && ReferenceEquals(model, owner))
            await owner.DeleteAsync(preset.Id);
    }

    /// <summary>
    /// No is the default button, so pressing Enter declines. The dialog is owned by the hosting
    /// window when there is one.
    /// </summary>
    private bool Confirm(string title, string message)
    {
        var owner = Window.GetWindow(this);
        var result = owner is null
            ? System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
            : System.Windows.MessageBox.Show(owner, message, title, System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No);
        return result == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>
    /// Title and subtitle go in the wider column and the actions beside them; the actions column is
    /// left out when it has no buttons.
    /// </summary>
    private void AddHeader(string title, string subtitle, WrapPanel actions, double stackBelow = 600)
    {
        var columns = Columns(Page, "1.6*,*", stackBelow);
        columns.Margin = new Thickness(0, 0, 0, 14);
        var texts = new StackPanel();
        texts.Children.Add(Text(title, "PhonePageTitle"));
        texts.Children.Add(Text(subtitle, "PhoneMeta"));
        columns.Children.Add(texts);
        if (actions.Children.Count > 0)
            columns.Children.Add(actions);
    }

    /// <summary>
    /// Every page layout here goes through this helper, which adds the panel to its parent with a
    /// fixed gap and row gap.
    /// </summary>
    private FigmaColumnsPanel Columns(Panel panel, string sizes, double stackBelow = 600)
    {
        var result = new FigmaColumnsPanel { Columns = sizes, StackBelow = stackBelow, Gap = 16, RowGap = 8 };
        panel.Children.Add(result);
        return result;
    }

    /// <summary>
    /// Returns the inner StackPanel, not the card, so callers add content straight into it. The
    /// accent brush travels through Tag for HudCardStyle. addTitle false leaves the title to the
    /// caller, as the sync card does when it rebuilds itself.
    /// </summary>
    private StackPanel AddCard(Panel host, string title, string accent, string? eyebrow = null, bool addTitle = true)
    {
        var content = new StackPanel();
        if (eyebrow is not null)
            content.Children.Add(Text(eyebrow, "PhoneEyebrow"));
        if (addTitle)
            content.Children.Add(Text(title, "PhoneCardTitle"));
        host.Children.Add(new ContentControl
        {
            Style = StyleFor("HudCardStyle"),
            Tag = BrushFor(accent),
            Content = content,
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(20, 12, 14, 9),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        });
        return content;
    }

    // Resolved live, not captured once, so a swapped theme dictionary reaches
    // every rebuilt control.
    private Style StyleFor(string key) => (Style)FindResource(key);
    private Brush BrushFor(string key) => (Brush)FindResource(key);

    private TextBlock Text(string text, string style) => new()
    {
        Text = text,
        Style = StyleFor(style),
        Margin = new Thickness(0, 0, 0, 4),
    };

    private Border Divider() => new()
    {
        Height = 1,
        Background = BrushFor("WsStrokeBrush"),
        Margin = new Thickness(0, 5, 0, 7),
    };

    /// <summary>
    /// Static because it needs no resources; the parent is optional so a header panel can be built
    /// before it is placed.
    /// </summary>
    private static WrapPanel Wrap(Panel? parent = null)
    {
        var result = new WrapPanel { VerticalAlignment = VerticalAlignment.Top };
        parent?.Children.Add(result);
        return result;
    }

    /// <summary>
    /// A non-null id makes the button a focus target and gives it an automation id. The label
    /// doubles as the accessible name unless one is given.
    /// </summary>
    private Button AddButton(Panel parent, string label, Action click, string? id = null,
        bool enabled = true, string style = "FgButton", string? automationName = null)
    {
        var button = MakeButton(label, id, enabled, style, automationName);
        button.Click += (_, _) => click();
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// The click runs through the model's RunCommandAsync; with no model attached it does nothing.
    /// </summary>
    private Button AddAsyncButton(Panel parent, string label, Func<Task> click, string? id = null,
        bool enabled = true, string style = "FgButton", string? automationName = null)
    {
        var button = MakeButton(label, id, enabled, style, automationName);
        button.Click += async (_, _) =>
        {
            if (model is not null)
                await model.RunCommandAsync(click);
        };
        parent.Children.Add(button);
        return button;
    }

    private Button MakeButton(string label, string? id, bool enabled, string style, string? automationName)
    {
        var button = new Button
        {
            Content = label,
            IsEnabled = enabled,
            Style = StyleFor(style),
            Margin = new Thickness(0, 2, 6, 4),
        };
        Identify(button, id, automationName ?? label);
        return button;
    }

    // The label stays text so the action never reads off the glyph alone.
    private void AddPrimaryGlyph(Button button, string label)
    {
        var row = new DockPanel();
        row.Children.Add(FigmaIcon("04bf6", 12));
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        button.Content = row;
    }

    /// <summary>
    /// The empty name and empty fallback mean no initials are drawn behind the image. A transparent
    /// background replaces the usual icon tile colour.
    /// </summary>
    private Border FigmaIcon(string identifier, int size)
    {
        var icon = Icon($"pack://application:,,,/Resources/Figma/{identifier}.png", "", size, fallback: "");
        icon.Background = Brushes.Transparent;
        return icon;
    }

    /// <summary>
    /// Every control gets an accessible name, but only those with an id become focus targets. A
    /// repeated id keeps the later control: when both the error card and the conflict card add
    /// "ReloadLibrary", focus goes to the conflict card's button.
    /// </summary>
    private void Identify(Control control, string? id, string name)
    {
        AutomationProperties.SetName(control, name);
        if (id is null) return;
        AutomationProperties.SetAutomationId(control, id);
        focusTargets[id] = control;
    }

    /// <summary>
    /// The button opens its context menu on click, below the button. With firstEnabled false, only
    /// the first choice is disabled and the rest follow their own rules.
    /// </summary>
    private Button AddMenu(Panel parent, string label, IEnumerable<(string Label, Action Choose)> choices,
        bool enabled = true, string? id = null, string? automationName = null, bool firstEnabled = true)
    {
        var button = MakeButton(label, id, enabled, "FgButton", automationName);
        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = BrushFor("WsToolbarBrush"),
            Foreground = BrushFor("WsTextPrimaryBrush"),
        };
        var first = true;
        foreach (var choice in choices)
        {
            var item = new MenuItem { Header = choice.Label, IsEnabled = !first || firstEnabled };
            item.Click += (_, _) => choice.Choose();
            menu.Items.Add(item);
            first = false;
        }
        button.ContextMenu = menu;
        button.Click += (_, _) => menu.IsOpen = true;
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Each keystroke calls update with the full text, with no delay or batching.
    /// </summary>
    private TextBox AddTextBox(Panel parent, string id, string name, string value, Action<string> update)
    {
        var input = new TextBox { Text = value, Style = StyleFor("PhoneTextBox"), Margin = new Thickness(0, 0, 0, 6) };
        Identify(input, id, name);
        input.TextChanged += (_, _) => update(input.Text);
        parent.Children.Add(input);
        return input;
    }

    /// <summary>
    /// Shows label(choice) strings and maps the selected index back into choices. Publishing to the
    /// model happens only through Publish below.
    /// </summary>
    private ComboBox AddCombo<T>(Panel parent, string id, string name, IReadOnlyList<T> choices,
        T value, Func<T, string> label, Action<T> update)
    {
        var combo = new ComboBox
        {
            Style = StyleFor("PresetCombo"),
            Margin = new Thickness(0, 0, 0, 6),
        };
        Identify(combo, id, name);
        foreach (var choice in choices)
        {
            combo.Items.Add(label(choice));
            // The initial selection is set before the handlers are attached, so filling the list
            // never publishes a change.
            if (EqualityComparer<T>.Default.Equals(choice, value))
                combo.SelectedIndex = combo.Items.Count - 1;
        }
        // While the popup is open the selection follows the arrow keys; publish
        // the choice when the popup closes, and only once per committed index.
        var committed = combo.SelectedIndex;
        void SelectionChanged(object _, SelectionChangedEventArgs __)
        {
            if (!combo.IsDropDownOpen)
                Publish();
        }
        void DropDownClosed(object _, EventArgs __) => Publish();
        void Publish()
        {
            var selected = combo.SelectedIndex;
            // Opening on index 3, arrowing to 1 and back to 3, then closing gives selected ==
            // committed, so nothing is sent. Index -1, meaning no selection, is never published.
            if (selected < 0 || selected == committed)
                return;
            committed = selected;
            update(choices[selected]);
        }
        combo.SelectionChanged += SelectionChanged;
        combo.DropDownClosed += DropDownClosed;
        parent.Children.Add(combo);
        return combo;
    }

    private Border Pill(string text, PresetSyncTone tone)
    {
        // Each tone becomes the string Tag that PhonePill styles on; any unlisted tone is shown as
        // "off".
        var style = tone switch
        {
            PresetSyncTone.Success => "ok",
            PresetSyncTone.Info => "info",
            PresetSyncTone.Progress => "progress",
            PresetSyncTone.Attention => "warn",
            _ => "off",
        };
        var label = Text(text, "PhonePillText");
        label.Margin = new Thickness();
        return new Border
        {
            Style = StyleFor("PhonePill"), Tag = style,
            Margin = new Thickness(0, 2, 6, 4),
            Child = label,
        };
    }

    // Catalogue names first, then the names saved with the preset, then the
    // bundled fallback.
    private string ChampionName(long? id) =>
        id is null ? Model.Catalog.Champions.Name(null)
        : Model.Catalog.Champions.Option(id.Value)?.Name
            ?? Model.SavedNames?.ChampionNames.GetValueOrDefault(id.Value)
            ?? Model.Catalog.Champions.Name(id.Value);

    /// <summary>
    /// Spell id 0 means the slot is empty, so its name is "Unassigned". Other ids try the known
    /// names, then the names saved with the preset, then the bundled catalogue.
    /// </summary>
    private string SpellName(long id) => id == 0 ? "Unassigned"
        : PresetEditing.KnownSpellName(id)
            ?? Model.SavedNames?.SpellNames.GetValueOrDefault(id)
            ?? BundledSpellCatalog.Name(id);

    /// <summary>
    /// Same order as spells: known names, then saved names, then the bundled perk name.
    /// </summary>
    private string RuneName(long id) => PresetEditing.KnownRuneName(id)
        ?? Model.SavedNames?.RuneNames.GetValueOrDefault(id)
        ?? BundledRuneCatalog.PerkName(id);

    /// <summary>
    /// The portrait URL comes from the catalogue's patch and the champion's image key. An unknown
    /// champion passes a null key, and its name comes from ChampionName's fallbacks.
    /// </summary>
    private Border ChampionIcon(long? id, int size)
    {
        var champions = Model.Catalog.Champions;
        var name = ChampionName(id);
        return Icon(DDragonAssets.ChampionPortrait(champions.Patch, champions.Option(id)?.ImageKey), name, size);
    }

    // Bundled icons, so spells and runes show even while the Data Dragon
    // catalogue is offline.
    private Border GameIcon(string kind, long id, string name, int size) =>
        Icon(id > 0 ? $"pack://application:,,,/Resources/PresetGameIcons/{kind}-{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}.png" : null, name, size,
            kind is "perk" or "style");

    /// <summary>
    /// Draws an icon tile: initials underneath and the image on top. Initials are the upper-cased
    /// first letters of up to two words split on spaces and hyphens, so "red side" gives "RS". A
    /// fallback replaces them entirely, and "" shows nothing.
    /// </summary>
    private Border Icon(string? url, string name, int size, bool round = false, string? fallback = null)
    {
        var abbreviation = fallback ?? string.Concat(
            name.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));
        var initials = Text(abbreviation, "PhoneMeta");
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        initials.Margin = new Thickness();
        var stack = new Grid();
        stack.Children.Add(initials);
        // The converter receives the size as its parameter. Any result that is not an ImageSource
        // leaves the initials as the only content.
        if (url is not null &&
            ((UrlToImageSourceConverter)FindResource("IconConverter")).Convert(url, typeof(ImageSource), size.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture) is ImageSource source)
        {
            var image = new Image
            {
                Source = source,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // A round icon is clipped to a circle with radius size / 2, so 24 gives 12; other
            // icons get 5-pixel corners, matching the border.
            var radius = round ? size / 2.0 : 5.0;
            image.Clip = new RectangleGeometry(new Rect(0, 0, size, size), radius, radius);
            // A downloading image has no frame yet; show the initials instead
            // of an empty tile.
            initials.Visibility = source is System.Windows.Media.Imaging.BitmapImage { IsDownloading: true }
                ? Visibility.Visible : Visibility.Collapsed;
            // A failed download brings the initials back.
            image.ImageFailed += (_, _) => initials.Visibility = Visibility.Visible;
            stack.Children.Add(image);
        }
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(round ? size / 2.0 : 5),
            Background = BrushFor("WsIconBgBrush"),
            Child = stack,
            ToolTip = name,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Builds the header actions and title, a feedback panel updated in place, and three card
    /// columns. The spell overlay goes on top when that picker is open.
    /// </summary>
    private void RenderEditor(PresetDraft draft)
    {
        var preset = draft.Preset;
        var actions = Wrap();
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        // Only a preset that already exists can be deleted, and only while the library is Ready.
        if (!draft.IsNew)
            AddAsyncButton(actions, "Delete…", () => DeleteConfirmedAsync(preset), "DeletePreset",
                !Model.IsWorking && Model.LoadState == PresetLibraryLoadState.Ready);
        AddButton(actions, "Cancel", Model.Cancel, "CancelDraft", !Model.IsWorking);
        // Kept so that RefreshEditorFeedback can toggle Save as the draft text changes, without
        // rebuilding the form.
        saveButton = AddAsyncButton(actions, "Save Preset", Model.SaveAsync, "SavePreset", Model.CanSave, "FgPrimaryButton");
        AddPrimaryGlyph(saveButton, "Save Preset");
        var subtitle = draft.Origin switch
        {
            PresetDraftOrigin.Template template =>
                $"From the “{template.SourceName}” template. Saves as a new preset on this PC.",
            PresetDraftOrigin.Edit edit =>
                $"Editing “{edit.OriginalName}”. Saves changes to this PC without applying them to League.",
            _ => "Build a preset and save it on this PC.",
        };
        AddHeader(draft.IsNew ? "New preset build" : "Edit preset build", subtitle, actions);
        draftFeedback = new StackPanel();
        Page.Children.Add(draftFeedback);
        RefreshEditorFeedback();

        // Three card columns; FigmaColumnsPanel receives 860 as its StackBelow value.
        var columns = Columns(Page, "1*,1.2*,1*", 860d);
        var left = new StackPanel();
        var middle = new StackPanel();
        columns.Children.Add(left);
        columns.Children.Add(middle);
        var right = new StackPanel();
        columns.Children.Add(right);
        // The whole form is disabled while a command runs, so no edit can race a save.
        columns.IsEnabled = !Model.IsWorking;
        RenderBasics(left, preset);
        RenderSpells(left, preset);
        RenderRunes(middle, preset);
        RenderSkills(middle, preset);
        RenderItems(right, preset);
        if (surface == Surface.Spells)
            RenderSpellPicker();
    }

    /// <summary>
    /// Runs after RenderEditor builds the editor and on every DraftTextChanged. Typing therefore
    /// updates Save, issues and notes without rebuilding the text boxes, which would lose focus. It
    /// does nothing unless the editor is shown.
    /// </summary>
    private void RefreshEditorFeedback()
    {
        if (model?.Draft is not { } draft || saveButton is null || draftFeedback is null)
            return;
        saveButton.IsEnabled = Model.CanSave;
        draftFeedback.Children.Clear();
        if (Model.IsWorking)
            draftFeedback.Children.Add(Text("Working on the preset library…", "PhoneMeta"));
        if (Model.Error is { } error)
        {
            var card = AddCard(draftFeedback, "Preset library", "FgAmberBrush");
            card.Children.Add(Text(error, "PhoneReading"));
            // Reload appears here only when the library is not Ready and there is no conflict; the
            // conflict card below carries its own Reload button.
            if (Model.LoadState != PresetLibraryLoadState.Ready && !Model.HasConflict)
                AddAsyncButton(Wrap(card), "Reload Library", Model.LoadAsync, "ReloadLibrary", !Model.IsWorking);
        }
        if (Model.HasConflict)
        {
            var conflict = AddCard(draftFeedback, "Review your draft", "FgAmberBrush");
            conflict.Children.Add(Text("Your changes are still here. Cancel and reopen the preset to use the stored version, or review your draft before saving it again.", "PhoneReading"));
            AddAsyncButton(conflict, "Reload Library", Model.LoadAsync, "ReloadLibrary", !Model.IsWorking);
        }
        if (draft.Issues.Count > 0)
        {
            var issues = Text(string.Join(Environment.NewLine, draft.Issues), "PhoneMeta");
            issues.Foreground = BrushFor("FgAmberBrush");
            // A polite live region lets screen readers announce new issues without interrupting
            // typing.
            AutomationProperties.SetLiveSetting(issues, AutomationLiveSetting.Polite);
            draftFeedback.Children.Add(issues);
        }
        foreach (var note in Model.Notes)
            draftFeedback.Children.Add(Text(note, "PhoneMeta"));
    }

    private void RenderBasics(Panel parent, BuildPreset preset)
    {
        var card = AddCard(parent, "Basics", "WsGoldBrush");
        card.Children.Add(Text("NAME", "FgTertiaryText"));
        // The name goes through Model.EditText, while role and mode below go through Model.Edit.
        AddTextBox(card, "PresetName", "Preset name", preset.Name,
            value => Model.EditText(p => PresetEditing.SetName(p, value)));
        card.Children.Add(Text("CHAMPION", "FgTertiaryText"));
        // The champion button opens the champion picker; focus returns to this button when the
        // picker closes.
        var champion = AddButton(card, ChampionName(preset.ChampionID),
            () => OpenPicker(Surface.Champions, "ChampionSearch", "PickChampion"), "PickChampion",
            automationName: "Champion, " + ChampionName(preset.ChampionID));
        champion.HorizontalAlignment = HorizontalAlignment.Stretch;
        champion.HorizontalContentAlignment = HorizontalAlignment.Left;
        var content = new DockPanel();
        content.Children.Add(ChampionIcon(preset.ChampionID, 20));
        content.Children.Add(Text(ChampionName(preset.ChampionID), "PhoneBody"));
        champion.Content = content;
        card.Children.Add(Text("ROLE", "FgTertiaryText"));
        // The leading null choice stands for no role; RoleTitle supplies its label. The mode list
        // below works the same way.
        AddCombo<string?>(card, "PresetRole", "Role", new string?[] { null }.Concat(PresetEditing.RoleOrder).ToArray(),
            preset.Role, PresetEditing.RoleTitle, role => Model.Edit(p => PresetEditing.SetRole(p, role)));
        card.Children.Add(Text("MODE", "FgTertiaryText"));
        AddCombo<string?>(card, "PresetMode", "Mode", new string?[] { null }.Concat(PresetEditing.QueueOrder).ToArray(),
            preset.Queue, PresetEditing.QueueTitle, queue => Model.Edit(p => PresetEditing.SetQueue(p, queue)));
    }

    private void RenderSpells(Panel parent, BuildPreset preset)
    {
        var slots = Wrap(AddCard(parent, "Summoner spells", "WsTealBrush"));
        // Pairs each key with its slot: D with Spell1ID and F with Spell2ID.
        foreach (var (key, id) in new[] { ("D", preset.Spell1ID), ("F", preset.Spell2ID) })
        {
            var slot = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            slot.Children.Add(GameIcon("spell", id, SpellName(id), 36));
            slot.Children.Add(Text($"{key} · {SpellName(id)}", "PhoneMeta"));
            slots.Children.Add(slot);
        }
        AddButton(slots, "Change", () =>
        {
            // Change copies the current preset into the overlay's working copy and starts on slot
            // D.
            spellSelection = preset;
            spellSlot = 0;
            OpenPicker(Surface.Spells, "SpellSlotD", "ChangeSpells");
        }, "ChangeSpells", automationName: "Change summoner spells");
    }

    /// <summary>
    /// PerkIDs follow a fixed layout: indexes 0–3 are the primary path, 4–5 the secondary picks,
    /// and 6 onward the shards.
    /// </summary>
    private void RenderRunes(Panel parent, BuildPreset preset)
    {
        var card = AddCard(parent, "Runes", "WsVioletBrush");
        var page = preset.Runes;
        AddRuneSummary(card, page.PrimaryStyleID, page.PerkIDs.Take(4));
        card.Children.Add(Divider());
        AddRuneSummary(card, page.SubStyleID, page.PerkIDs.Skip(4).Take(2));
        AddRuneSummary(card, null, page.PerkIDs.Skip(6));
        AddButton(card, "Edit Runes…", () =>
        {
            runeSelection = preset;
            runeNotes = [];
            // A saved page that fails validation opens as a reset default page with a note. Cancel
            // still keeps the saved page, since only Save Runes commits runeSelection.
            if (BundledRuneCatalog.Validate(page).Count != 0)
            {
                runeSelection = PresetEditing.ResetRunes(preset);
                runeNotes = ["The saved page doesn’t fit the current rune catalog. A default page is shown. Cancel keeps the saved page."];
            }
            OpenPicker(Surface.Runes, "PrimaryPath", "EditRunes");
        }, "EditRunes");
    }

    /// <summary>
    /// A null style marks the shard row, which is titled "Shards" and has no path icon.
    /// </summary>
    private void AddRuneSummary(Panel parent, long? style, IEnumerable<long> perks)
    {
        var icons = Wrap(parent);
        var ids = perks.ToArray();
        if (style is { } styleId)
            icons.Children.Add(GameIcon("style", styleId, RuneName(styleId), 24));
        foreach (var perk in ids)
            icons.Children.Add(GameIcon("perk", perk, RuneName(perk), 24));
        var title = style is { } path ? RuneName(path) : "Shards";
        parent.Children.Add(Text($"{title} · {string.Join(" · ", ids.Select(RuneName))}", "PhoneMeta"));
    }

    private void RenderSkills(Panel parent, BuildPreset preset)
    {
        var card = AddCard(parent, "Skill order", "WsTextTertiaryBrush");
        // A preset without a skill order shows only a button that fills in a starting order.
        if (preset.Skills is not { } skills)
        {
            card.Children.Add(Text("No skill order in this preset.", "PhoneReading"));
            AddButton(card, "Add Skill Order",
                () => Model.Edit(p => p with { Skills = PresetEditing.Skills(p) }), "AddSkillOrder");
        }
        else
        {
            card.Children.Add(Text("LEVELS 1–6", "FgTertiaryText"));
            var opening = Wrap(card);
            // Levels are filled in order. With two chosen, slots 0 to 2 are enabled and the rest
            // are disabled, because level <= skills.Opening.Count. Empty slots show "–".
            for (var level = 0; level < PresetSchema.MaxOpeningSkills; level++)
            {
                // A for-loop variable is shared by every iteration, so each menu captures its own
                // copy.
                var slot = level;
                var current = level < skills.Opening.Count ? skills.Opening[level] : "–";
                AddMenu(opening, current,
                    PresetEditing.OpeningSkillKeys.Select<string, (string, Action)>(skill =>
                        (skill, () => Model.Edit(p => PresetEditing.SetOpeningSkill(p, skill, slot)))),
                    level <= skills.Opening.Count, $"Opening-{slot}", $"Level {slot + 1} skill, {current}");
            }
            if (skills.Opening.Count > 0)
                AddButton(card, "Remove Last", () => Model.Edit(PresetEditing.RemoveLastOpeningSkill), "RemoveLastSkill");
            card.Children.Add(Text("MAX ORDER", "FgTertiaryText"));
            var maxOrder = Wrap(card);
            // The number of max-order slots is fixed by the length of DefaultMaxOrder, not by the
            // preset.
            for (var order = 0; order < PresetEditing.DefaultMaxOrder.Count; order++)
            {
                var position = order;
                var current = order < skills.MaxOrder.Count ? skills.MaxOrder[order] : "–";
                AddMenu(maxOrder, current,
                    PresetEditing.DefaultMaxOrder.Select<string, (string, Action)>(skill =>
                        (skill, () => Model.Edit(p => PresetEditing.SetMaxOrder(p, skill, position)))),
                    true, $"Max-{position}", $"Max order {position + 1}, {current}");
            }
            AddButton(card, "Remove Skill Order", () => Model.Edit(PresetEditing.ClearSkills), "RemoveSkillOrder");
        }
        card.Children.Add(Text("Guidance on the phone only.", "PhoneMeta"));
    }

    private void RenderItems(Panel parent, BuildPreset preset)
    {
        var card = AddCard(parent, "Items", "FgAmberBrush");
        // Each group is drawn with its note box, reorder buttons, item rows and add button. The
        // index is copied so that each lambda targets its own group.
        var blocks = PresetEditing.Blocks(preset);
        var status = Model.Catalog.Items;
        for (var blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
        {
            var index = blockIndex;
            var block = blocks[blockIndex];
            var title = PresetEditing.BlockTitle(block.Kind);
            card.Children.Add(Text(title.ToUpperInvariant(), "FgTertiaryText"));
            card.Children.Add(Text("Group note", "PhoneMeta"));
            AddTextBox(card, $"ItemGroupLabel-{index}", title + " group note", block.Label ?? "",
                value => Model.EditText(p => PresetEditing.SetBlockLabel(p, value, index)));
            var actions = Wrap(card);
            AddButton(actions, "Remove Group", () => Model.Edit(p => PresetEditing.RemoveBlock(p, index)),
                $"RemoveItemGroup-{index}", automationName: $"Remove {title} group");
            // Reorder arrows appear only with two or more groups, and the first and last disable
            // the direction they cannot move.
            if (blocks.Count > 1)
            {
                AddButton(actions, "↑", () => Model.Edit(p => PresetEditing.MoveBlock(p, index, -1)),
                    $"GroupUp-{index}", index > 0, automationName: $"Move {title} group up");
                AddButton(actions, "↓", () => Model.Edit(p => PresetEditing.MoveBlock(p, index, 1)),
                    $"GroupDown-{index}", index < blocks.Count - 1, automationName: $"Move {title} group down");
            }
            if (block.Items.Count == 0)
                card.Children.Add(Text("Empty groups are left out when you save.", "PhoneMeta"));
            for (var item = 0; item < block.Items.Count; item++)
                RenderItemRow(card, block, index, item, status);
            // Add Item appears while the group is below PresetSchema.MaxItemsPerBlock, and is
            // enabled only when the catalogue allows item editing.
            if (block.Items.Count < PresetSchema.MaxItemsPerBlock)
                AddButton(card, "Add Item…", () => OpenItemPicker(index, null), $"AddItem-{index}",
                    status.IsItemEditingAvailable, automationName: "Add an item to " + title);
            card.Children.Add(Divider());
        }
        // Adding a group goes through EditItems, and the menu appears only below
        // PresetSchema.MaxItemBlocks.
        if (blocks.Count < PresetSchema.MaxItemBlocks)
        {
            AddMenu(card, "Add Item Group",
                PresetEditing.ItemBlockOrder.Select<string, (string, Action)>(kind =>
                    (PresetEditing.BlockTitle(kind), () => Model.EditItems(p => PresetEditing.AddBlock(p, kind)))),
                id: "AddItemGroup");
        }
        if (Model.ItemNote is { } note)
            card.Children.Add(Text(note, "PhoneReading"));
        RenderItemCatalogStatus(card, status);
        card.Children.Add(Text("Items are guidance on the phone only.", "PhoneMeta"));
    }

    /// <summary>
    /// group is the block index and index is the item index inside it; every button id carries both
    /// so focus finds the right row.
    /// </summary>
    private void RenderItemRow(Panel parent, PresetItemBlock block, int group, int index, PresetItemCatalogStatus status)
    {
        var selection = block.Items[index];
        var name = ItemName(selection.Id);
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 4) };
        row.Children.Add(ItemIcon(selection.Id, 36));
        var label = Text(name, "PhoneBody");
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        parent.Children.Add(row);
        var actions = Wrap(parent);
        // Counts from ×1 to ×9 are offered.
        var counts = Enumerable.Range(1, 9).Select<int, (string, Action)>(count =>
            ($"×{count}", () => Model.Edit(p => PresetEditing.SetCount(p, count, index, group))));
        AddMenu(actions, $"×{selection.Count}", counts, true, $"Count-{group}-{index}", $"{name} count, {selection.Count}");
        AddButton(actions, "↑", () => Model.Edit(p => PresetEditing.MoveItem(p, index, -1, group)),
            $"ItemUp-{group}-{index}", index > 0, automationName: $"Move {name} up");
        AddButton(actions, "↓", () => Model.Edit(p => PresetEditing.MoveItem(p, index, 1, group)),
            $"ItemDown-{group}-{index}", index < block.Items.Count - 1, automationName: $"Move {name} down");
        AddButton(actions, "Change…", () => OpenItemPicker(group, index),
            $"ChangeItem-{group}-{index}", status.IsItemEditingAvailable, automationName: $"Change {name}");
        AddButton(actions, "Remove", () => Model.Edit(p => PresetEditing.RemoveItem(p, index, group)),
            $"RemoveItem-{group}-{index}", automationName: $"Remove {name}");
    }

    /// <summary>
    /// Shows the catalogue's patch and date, a loading line, and any error with a Retry. "saved"
    /// marks a stale snapshot, "downloaded" a current one, and Retry is disabled while a refresh is
    /// in progress.
    /// </summary>
    private void RenderItemCatalogStatus(Panel parent, PresetItemCatalogStatus status)
    {
        if (status.Snapshot is { } snapshot)
        {
            var source = status.IsStale ? "saved" : "downloaded";
            parent.Children.Add(Text($"{snapshot.PatchLabel} · {source} {snapshot.FetchDate.ToLocalTime():d}", "PhoneMeta"));
        }
        if (status.Phase is PresetItemCatalogPhase.Loading or PresetItemCatalogPhase.Refreshing)
            parent.Children.Add(Text("Loading the Data Dragon item catalog…", "PhoneMeta"));
        if (status.LastErrorMessage is { } error)
        {
            // The message depends on whether a saved snapshot can stand in while the download
            // fails.
            var fallback = status.Snapshot is null
                ? "Existing items are kept and the rest of the preset can still be saved."
                : "The saved item catalog is available.";
            parent.Children.Add(Text($"{error} {fallback}", "PhoneMeta"));
            AddAsyncButton(parent, "Retry", Model.RetryItemsAsync, "RetryItems",
                status.Phase != PresetItemCatalogPhase.Refreshing, automationName: "Retry item catalog");
        }
    }

    /// <summary>
    /// Falls back from the catalogue snapshot to the saved names, and finally to "Item #id".
    /// </summary>
    private string ItemName(long id) =>
        Model.Catalog.Items.Snapshot?.Item(id)?.Name
            ?? Model.SavedNames?.ItemNames.GetValueOrDefault(id)
            ?? $"Item #{id}";

    /// <summary>
    /// With no snapshot the patch is null. The "#id" fallback shows even where the item has no
    /// known name.
    /// </summary>
    private Border ItemIcon(long id, int size) =>
        Icon(DDragonAssets.Item(Model.Catalog.Items.Snapshot?.Patch, (int)id), ItemName(id), size, fallback: $"#{id}");

    /// <summary>
    /// Stores picker state, then renders. Because nextFocus is set, Render scrolls to the top,
    /// except for the spell overlay, which keeps the editor position.
    /// </summary>
    private void OpenPicker(Surface picker, string firstFocus, string returnFocus)
    {
        surface = picker;
        nextFocus = firstFocus;
        pickerReturnFocus = returnFocus;
        pickerSearch = "";
        pickerLimit = PickerPageSize;
        editorOffset = PageScroll.VerticalOffset;
        ScheduleRender();
    }

    /// <summary>
    /// Back to the editor. The working copies are dropped, the scroll position recorded by
    /// OpenPicker is restored, and focus goes to the control that opened the picker.
    /// </summary>
    private void ClosePicker()
    {
        surface = Surface.Editor;
        spellSelection = null;
        runeSelection = null;
        restoreEditorOffset = true;
        nextFocus = pickerReturnFocus;
        pickerReturnFocus = null;
        ScheduleRender();
    }

    private void OpenItemPicker(int group, int? position)
    {
        itemGroup = group;
        itemPosition = position;
        // When replacing an item, the current item starts highlighted; when adding, nothing is
        // selected.
        selectedItem = position is { } index && Model.Draft is { } draft
            ? PresetEditing.Blocks(draft.Preset)[group].Items[index].Id
            : null;
        itemFilter = PresetItemFilter.All;
        // Reset so that Choose Item stays disabled until a tile is clicked.
        itemChosen = false;
        pickerError = null;
        // The return id matches the Change or Add Item button that opened the picker.
        OpenPicker(Surface.Items, "ItemSearch",
            position is { } slot ? $"ChangeItem-{group}-{slot}" : $"AddItem-{group}");
    }

    private void RenderChampionPicker(PresetDraft draft)
    {
        var actions = Wrap();
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        AddButton(actions, "Cancel", ClosePicker, "CancelChampion");
        AddHeader("Choose champion", $"For {DisplayName(draft.Preset)}.", actions);
        var catalog = Model.Catalog.Champions;
        var card = AddCard(Page, "Champions", "WsGoldBrush");
        card.Children.Add(Text(catalog.SourceLabel, "PhoneMeta"));
        card.Children.Add(Text("Search champions", "PhoneMeta"));
        var choices = new StackPanel();
        // Search redraws only the choices panel, not the whole page, so the search box keeps focus
        // and caret while typing.
        var search = AddTextBox(card, "ChampionSearch", "Search champions", pickerSearch, query =>
        {
            pickerSearch = query;
            pickerLimit = PickerPageSize;
            RenderChoices();
        });
        search.MaxWidth = 360;
        search.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Null clears the champion, making the preset apply to any champion.
        AddButton(card, "Any champion", () => SelectChampion(null), "AnyChampion");
        card.Children.Add(choices);
        RenderChoices();

        void RenderChoices()
        {
            choices.Children.Clear();
            var results = catalog.Filtered(pickerSearch);
            var tiles = Wrap(choices);
            foreach (var option in results.Take(pickerLimit))
            {
                var id = option.Id;
                AddTile(tiles, option.Name, ChampionIcon(id, 32), draft.Preset.ChampionID == id,
                    () => SelectChampion(id), $"Champion-{id}");
            }
            if (results.Count == 0)
                choices.Children.Add(Text("No champions match this search.", "PhoneMeta"));
            // Show more remembers the first hidden result, raises the limit and focuses that tile.
            // With 60 matches and a limit of 48, results[48] gets focus and the limit becomes 96.
            if (results.Count > pickerLimit)
            {
                AddButton(choices, "Show more champions", () =>
                {
                    var next = results[pickerLimit].Id;
                    pickerLimit += PickerPageSize;
                    RenderChoices();
                    focusTargets[$"Champion-{next}"].Focus();
                }, "MoreChampions");
            }
        }
    }

    /// <summary>
    /// The edit goes to the model first, then the picker closes and focus returns to the champion
    /// button.
    /// </summary>
    private void SelectChampion(long? id)
    {
        Model.Edit(p => PresetEditing.SetChampion(p, id));
        ClosePicker();
    }

    /// <summary>
    /// Drawn on the Overlay above the editor, with page scrolling off. Every change goes to
    /// spellSelection and re-renders, and only Done copies the two ids into the model's draft.
    /// </summary>
    private void RenderSpellPicker()
    {
        if (spellSelection is not { } draft)
            return;
        Overlay.Visibility = Visibility.Visible;
        PageScroll.IsEnabled = false;
        var sheet = new Border
        {
            Background = BrushFor("WsToolbarBrush"),
            BorderBrush = BrushFor("WsHairlineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 12, 12),
        };
        Overlay.Children.Add(sheet);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        sheet.Child = scroll;
        var content = new StackPanel { Margin = new Thickness(22, 17, 16, 16) };
        scroll.Content = content;
        content.Children.Add(Text("Summoner spells", "PhoneCardTitle"));
        content.Children.Add(Text($"For {DisplayName(draft)}. Pick a slot, then its spell.", "PhoneReading"));
        var slots = AddSegments(content);
        AddSegment(slots, "D · " + SpellName(draft.Spell1ID), spellSlot == 0, () => SelectSpellSlot(0), "SpellSlotD");
        AddSegment(slots, "F · " + SpellName(draft.Spell2ID), spellSlot == 1, () => SelectSpellSlot(1), "SpellSlotF");
        var tiles = Wrap(content);
        // current is the spell in the slot being edited, other the spell on the opposite key.
        var current = spellSlot == 0 ? draft.Spell1ID : draft.Spell2ID;
        var other = spellSlot == 0 ? draft.Spell2ID : draft.Spell1ID;
        foreach (var spell in BundledSpellCatalog.All)
        {
            // A spell already on the other key is labelled with that key.
            var label = spell.Id == other ? $"{spell.Name} · on {(spellSlot == 0 ? "F" : "D")}" : spell.Name;
            AddTile(tiles, label, GameIcon("spell", spell.Id, spell.Name, 32), spell.Id == current,
                () => EditSpells(PresetEditing.SetSpell(draft, spell.Id, spellSlot)), $"Spell-{spell.Id}", 94);
        }
        content.Children.Add(Text($"Editing slot {(spellSlot == 0 ? "D" : "F")}. Picking the spell on the other key swaps the slots.", "PhoneMeta"));
        // A validation message is shown under the tiles.
        if (PresetLoadoutCatalog.Shared.ValidateSpells(draft.Spell1ID, draft.Spell2ID, BundledSpellCatalog.ClassicIDs) is { } problem)
            content.Children.Add(Text(problem, "PhoneMeta"));
        var actions = Wrap(content);
        AddButton(actions, "Swap D and F", () => EditSpells(PresetEditing.SwapSpells(draft)), "SwapSpells");
        // Clearing sets the slot to 0, shown as "Unassigned", and is disabled when the slot is
        // already empty.
        AddButton(actions, "Clear slot", () => EditSpells(spellSlot == 0
            ? draft with { Spell1ID = 0 }
            : draft with { Spell2ID = 0 }), "ClearSpell", current != 0);
        AddButton(actions, "Cancel", ClosePicker, "CancelSpells");
        var done = AddButton(actions, "Done", () =>
        {
            // Only the two spell ids are copied into the draft; the rest of the working copy is
            // not used.
            Model.Edit(p => p with { Spell1ID = draft.Spell1ID, Spell2ID = draft.Spell2ID });
            ClosePicker();
        }, "DoneSpells", style: "FgPrimaryButton");
        AddPrimaryGlyph(done, "Done");
    }

    /// <summary>
    /// Replaces the working copy and re-renders the page. The model is not touched until Done.
    /// </summary>
    private void EditSpells(BuildPreset candidate)
    {
        spellSelection = candidate;
        ScheduleRender();
    }

    /// <summary>
    /// Switching slot only changes which key the tiles edit.
    /// </summary>
    private void SelectSpellSlot(int slot)
    {
        spellSlot = slot;
        ScheduleRender();
    }

    /// <summary>
    /// Edits a candidate page held in runeSelection, starting from the draft. Save Runes is enabled
    /// only when the page passes validation, and it sends the page and notes to the model.
    /// </summary>
    private void RenderRunePicker(PresetDraft draft)
    {
        var candidate = runeSelection ?? draft.Preset;
        var page = candidate.Runes;
        var problems = PresetLoadoutCatalog.Shared.ValidateRunes(page);
        var actions = Wrap();
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        AddButton(actions, "Cancel", ClosePicker, "CancelRunes");
        var save = AddButton(actions, "Save Runes", () =>
        {
            Model.EditRunes(page, runeNotes);
            ClosePicker();
        }, "SaveRunes", problems.Count == 0, "FgPrimaryButton");
        AddPrimaryGlyph(save, "Save Runes");
        AddHeader($"Runes · {DisplayName(draft.Preset)}",
            "Pick a path, keystone, minor runes and shards. Gold outline means selected.", actions);
        // Notes from earlier edits are listed first, then the current validation problems.
        foreach (var note in runeNotes.Concat(problems))
            Page.Children.Add(Text(note, "PhoneReading"));

        var columns = Columns(Page, "1.4*,1.4*,1*", 950d);
        var primary = AddCard(columns, "Primary", "WsVioletBrush");
        var secondary = AddCard(columns, "Secondary", "WsTealBrush");
        var shards = AddCard(columns, "Shards", "WsGoldBrush");

        // The primary path excludes nothing; the secondary path list below leaves out the current
        // primary path.
        AddPath(primary, "PrimaryPath", "Primary path", page.PrimaryStyleID, null,
            id => EditRunes(PresetEditing.SetPrimaryStyle(candidate, id)));
        if (BundledRuneCatalog.Style(page.PrimaryStyleID) is { } primaryStyle)
        {
            for (var rowIndex = 0; rowIndex < primaryStyle.Rows.Count; rowIndex++)
            {
                var row = rowIndex;
                primary.Children.Add(Text(row == 0 ? "KEYSTONE" : $"ROW {row}", "FgTertiaryText"));
                // Row 0 is the keystone, and each primary row's selection is PerkIDs[row].
                AddPerks(primary, primaryStyle.Rows[row], perk => page.PerkIDs[row] == perk, $"Primary-{row}",
                    perk => EditRunes(PresetEdit.Unchanged(PresetEditing.SetPrimaryRune(candidate, perk, row))));
            }
        }

        AddPath(secondary, "SecondaryPath", "Secondary path", page.SubStyleID, page.PrimaryStyleID,
            id => EditRunes(PresetEditing.SetSecondaryStyle(candidate, id)));
        secondary.Children.Add(Text("PICK TWO, FROM DIFFERENT ROWS", "FgTertiaryText"));
        if (BundledRuneCatalog.Style(page.SubStyleID) is { } secondaryStyle)
        {
            // The secondary path skips its keystone row; two picks from the remaining rows are
            // toggled on and off.
            foreach (var perks in secondaryStyle.Rows.Skip(1))
                AddPerks(secondary, perks, perk => PresetEditing.IsSecondarySelected(candidate, perk), "Secondary",
                    perk => EditRunes(PresetEdit.Unchanged(PresetEditing.ToggleSecondaryRune(candidate, perk))));
        }

        for (var shardIndex = 0; shardIndex < BundledRuneCatalog.ShardRows.Count; shardIndex++)
        {
            var row = shardIndex;
            shards.Children.Add(Text(PresetEditing.ShardTitle(row).ToUpperInvariant(), "FgTertiaryText"));
            // Shard row n is stored at PerkIDs[6 + n].
            AddPerks(shards, BundledRuneCatalog.ShardRows[row], perk => page.PerkIDs[6 + row] == perk, $"Shard-{row}",
                perk => EditRunes(PresetEdit.Unchanged(PresetEditing.SetShard(candidate, perk, row))));
        }
    }

    /// <summary>
    /// The icon shows the selected path, and the combo box publishes a new path through set.
    /// </summary>
    private void AddPath(Panel parent, string id, string name, long selected, long? excluded, Action<long> set)
    {
        parent.Children.Add(Text("PATH", "FgTertiaryText"));
        var row = new DockPanel();
        row.Children.Add(GameIcon("style", selected, RuneName(selected), 28));
        AddCombo<long>(row, id, name,
            BundledRuneCatalog.Styles.Where(style => style.Id != excluded).Select(style => style.Id).ToArray(),
            selected, BundledRuneCatalog.StyleName, set);
        parent.Children.Add(row);
    }

    /// <summary>
    /// Each perk becomes a tile whose id joins the row key and perk id, such as "Shard-1-{perk
    /// id}", so focus can find it after a rebuild.
    /// </summary>
    private void AddPerks(Panel parent, IReadOnlyList<RunePerk> options, Func<long, bool> selected, string key, Action<long> choose)
    {
        var tiles = Wrap(parent);
        foreach (var perk in options)
            AddTile(tiles, perk.Name, GameIcon("perk", perk.Id, perk.Name, 24), selected(perk.Id),
                () => choose(perk.Id), $"{key}-{perk.Id}", 82);
    }

    /// <summary>
    /// Notes are replaced only when the new edit carries some, so a page-reset note stays until
    /// another edit brings its own notes.
    /// </summary>
    private void EditRunes(PresetEdit edit)
    {
        runeSelection = edit.Preset;
        if (edit.Notes.Count > 0)
            runeNotes = edit.Notes;
        ScheduleRender();
    }

    private void RenderItemPicker(PresetDraft draft)
    {
        var block = PresetEditing.Blocks(draft.Preset)[itemGroup];
        var group = PresetEditing.BlockTitle(block.Kind);
        // The group's label is appended only when it is non-empty.
        var target = block.Label is { Length: > 0 } label ? $"{group} · {label}" : group;
        var actions = Wrap();
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        AddButton(actions, "Cancel", ClosePicker, "CancelItem");
        var choose = AddButton(actions, "Choose Item", ChooseItem, "ChooseItem", style: "FgPrimaryButton");
        AddPrimaryGlyph(choose, "Choose Item");
        AddHeader("Choose item", $"For {DisplayName(draft.Preset)} → {target}", actions);
        var status = Model.Catalog.Items;
        var snapshot = status.Snapshot;

        var columns = Columns(Page, "2.4*,1*", 690d);
        var browse = new StackPanel();
        var side = new StackPanel();
        columns.Children.Add(browse);
        columns.Children.Add(side);
        var tools = Wrap(browse);
        var choices = new StackPanel();
        var selected = AddCard(side, "Selected", "WsGoldBrush", addTitle: false);

        // The grid lays the magnifier over the search box. The left padding leaves it room, and it
        // ignores hit tests so clicks reach the text box.
        var searchBox = new Grid { Width = 230, Margin = new Thickness(0, 0, 8, 6) };
        tools.Children.Add(searchBox);
        var search = AddTextBox(searchBox, "ItemSearch", "Search items", pickerSearch, query =>
        {
            pickerSearch = query;
            pickerLimit = PickerPageSize;
            RenderChoices();
        });
        search.Padding = new Thickness(26, 6, 10, 6);
        search.Margin = new Thickness();
        var glass = FigmaIcon("6ae70", 12);
        glass.Margin = new Thickness(9, 0, 0, 0);
        glass.HorizontalAlignment = HorizontalAlignment.Left;
        glass.IsHitTestVisible = false;
        searchBox.Children.Add(glass);

        var filters = AddSegments(tools);
        // A filter change re-renders the whole page. The search text survives because it lives in
        // pickerSearch.
        foreach (var filter in Enum.GetValues<PresetItemFilter>())
        {
            AddSegment(filters, PresetItemFilters.Label(filter), itemFilter == filter, () =>
            {
                itemFilter = filter;
                pickerLimit = PickerPageSize;
                ScheduleRender();
            }, $"Filter-{filter}");
        }
        browse.Children.Add(choices);
        RenderChoices();
        RenderSelection();

        // Nothing happens without a selection. If the model accepts the item, the picker closes;
        // otherwise it stays open and keeps the model's ItemNote as the error.
        void ChooseItem()
        {
            if (selectedItem is not { } id)
                return;
            if (Model.EditItems(p => PresetEditing.SetItem(p, id, itemGroup, itemPosition)))
            {
                ClosePicker();
                return;
            }
            pickerError = Model.ItemNote;
        }

        void RenderChoices()
        {
            choices.Children.Clear();
            var card = AddCard(choices, itemFilter == PresetItemFilter.All ? "Items" : PresetItemFilters.Label(itemFilter), "FgAmberBrush");
            if (snapshot is null)
            {
                RenderItemCatalogStatus(card, status);
                return;
            }
            var results = snapshot.Filtered(itemFilter, pickerSearch);
            if (results.Count == 0)
                card.Children.Add(Text("No items match these filters.", "PhoneMeta"));
            var tiles = Wrap(card);
            foreach (var item in results.Take(pickerLimit))
            {
                // Items already in this group are disabled, except for the one being replaced.
                var taken = block.Items.Select((entry, index) => (entry, index))
                    .Any(x => x.entry.Id == item.Id && x.index != itemPosition);
                // Clicking updates the selection locally and redraws only the tiles and the
                // Selected card. The clicked tile is focused again because its button was
                // replaced.
                AddTile(tiles, item.Name, ItemIcon(item.Id, 42), selectedItem == item.Id, () =>
                {
                    selectedItem = item.Id;
                    itemChosen = true;
                    pickerError = null;
                    RenderChoices();
                    RenderSelection();
                    focusTargets[$"Item-{item.Id}"].Focus();
                }, $"Item-{item.Id}", enabled: !taken);
            }
            // Same paging as the champion picker: the first newly shown item takes focus.
            if (results.Count > pickerLimit)
            {
                AddButton(card, "Show more items", () =>
                {
                    var next = results[pickerLimit].Id;
                    pickerLimit += PickerPageSize;
                    RenderChoices();
                    focusTargets[$"Item-{next}"].Focus();
                }, "MoreItems");
            }
            RenderItemCatalogStatus(card, status);
        }

        void RenderSelection()
        {
            selected.Children.Clear();
            selected.Children.Add(Text("Selected", "PhoneCardTitle"));
            if (selectedItem is { } id)
            {
                var row = new DockPanel();
                row.Children.Add(ItemIcon(id, 40));
                var details = new StackPanel();
                details.Children.Add(Text(ItemName(id), "PhoneBody"));
                // TotalGold is formatted with N0 in the current culture, so 3000 reads "3,000
                // gold" in English. Without a price, the id is shown.
                var price = snapshot?.Item(id)?.TotalGold is { } gold ? $"{gold:N0} gold" : $"#{id}";
                details.Children.Add(Text($"{group} · {price}", "PhoneMeta"));
                row.Children.Add(details);
                selected.Children.Add(row);
            }
            else
            {
                selected.Children.Add(Text("Choose an item for this group.", "PhoneMeta"));
            }
            if (pickerError is { } error)
                selected.Children.Add(Text(error, "PhoneReading"));
            // Choose Item needs an explicit click and an item that exists in the current snapshot.
            choose.IsEnabled = itemChosen && selectedItem is { } chosen && (snapshot?.Contains(chosen) ?? false);
        }
    }

    private WrapPanel AddSegments(Panel parent)
    {
        var segments = new WrapPanel();
        parent.Children.Add(new Border
        {
            Style = StyleFor("FgSegmentGroup"),
            Child = segments,
            Margin = new Thickness(0, 0, 0, 6),
        });
        return segments;
    }

    /// <summary>
    /// Tag carries the selected state for FgSegmentButton, and the accessible name adds ",
    /// selected".
    /// </summary>
    private void AddSegment(Panel parent, string label, bool selected, Action choose, string id)
    {
        var button = AddButton(parent, label, choose, id, style: "FgSegmentButton",
            automationName: selected ? $"{label}, selected" : label);
        button.Tag = selected;
        button.Margin = new Thickness();
    }

    /// <summary>
    /// A selected tile gets the violet fill, a gold border and a check mark, and its accessible
    /// name says so. The content is 12 pixels narrower than the button to allow for padding.
    /// </summary>
    private void AddTile(Panel parent, string label, FrameworkElement icon, bool selected, Action choose, string id,
        double width = 104, bool enabled = true)
    {
        var button = AddButton(parent, label, choose, id, enabled,
            automationName: selected ? $"{label}, selected" : label);
        button.Width = width;
        button.Padding = new Thickness(4, 5, 4, 4);
        button.MinHeight = 48;
        button.Background = BrushFor(selected ? "FgVioletFillBrush" : "WsIconBgBrush");
        if (selected)
            button.BorderBrush = BrushFor("WsGoldBrush");
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, Width = width - 12 };
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 4);
        content.Children.Add(icon);
        var caption = Text(label, "PhoneMeta");
        caption.TextAlignment = TextAlignment.Center;
        content.Children.Add(caption);
        if (selected)
        {
            var check = FigmaIcon("1f551", 12);
            check.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(check);
        }
        button.Content = content;
    }

    /// <summary>
    /// A blank or whitespace name reads "new preset" in picker headings.
    /// </summary>
    private static string DisplayName(BuildPreset preset) =>
        string.IsNullOrWhiteSpace(preset.Name) ? "new preset" : preset.Name;
}
