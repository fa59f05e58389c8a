/*
 * Builds a mining panel and its settings window by cloning the game's inserter window as a shell
 * and adding its own controls. Each Refresh call checks that the UI belongs to the current game
 * data, rebuilds the windows when the UI instance, game data or language changes, applies the open
 * request held in PanelIntent, and pushes planet, progress and deposit data into the main Window.
 * Window binds a small pool of row tiles to the visible slice of a scroll list: collector
 * resources on gas planets, deposits elsewhere. Escape, the close cross and pinning update
 * PanelIntent before windows close, and a drawing failure destroys both windows and resets that
 * intent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AutoMiner;

internal sealed partial class NativePanel : IDisposable {
    /// <summary>
    /// Both sets are kept by reference from the constructor. ToggleOre changes them through
    /// MineralFilter.Toggle, and the same instances are passed to UpdateMain and UpdateDeposits, so
    /// the caller and the panel read one shared selection.
    /// </summary>
    private readonly HashSet<EVeinType> availableTypes;
    private readonly HashSet<EVeinType> selected;
    /// <summary>
    /// Callbacks from the owner: start receives the chosen equipment index (0 to 2), cancel stops a
    /// batch, dense starts or cancels dense placement, navigate is invoked from a deposit row's
    /// locate button, and isNavigating is queried only for rows currently shown.
    /// </summary>
    private readonly Action<int> start;
    private readonly Action cancel;
    private readonly Action dense;
    private readonly Action<PlanetData, DepositRow> navigate;
    private readonly Func<PlanetData, EVeinType, int, bool> isNavigating;
    /// <summary>
    /// game, session and language record which UI instance, game data and language LCID the windows
    /// were built for; Refresh destroys the windows when any of the three differs.
    /// </summary>
    private UIGame game;
    private GameData session;
    private int language;
    /// <summary>
    /// Both windows stay null until first needed and are set back to null by DestroyWindows;
    /// closing only hides them so they can be reopened without rebuilding.
    /// </summary>
    private Window main;
    private Window settings;
    /// <summary>
    /// Holds what the user asked for (main open, settings open, pinned); the windows are opened and
    /// closed to follow it, and assigning default clears every request at once.
    /// </summary>
    private PanelIntent intent;
    /// <summary>
    /// Last busy flag and local-planet presence seen by Refresh; ToggleOre and the settings'
    /// editable flag read them between Refresh calls.
    /// </summary>
    private bool running;
    private bool hasLocalPlanet;

    /// <summary>
    /// Consumes Escape only while the main window is active and in the hierarchy; returning false
    /// leaves the key for the game. PanelIntent.Escape decides which window the key closes.
    /// </summary>
    internal bool TryEscape() {
        if (main == null || !main.active || !main.gameObject.activeInHierarchy) return false;
        switch (intent.Escape()) {
            case PanelIntent.Closed.Settings:
                CloseSettings("Escape");
                return true;
            case PanelIntent.Closed.Main:
                main._Close();
                AutoMinerPlugin.Trace("panel closed by Escape");
                return true;
            default:
                return false;
        }
    }
    /// <summary>
    /// Runs from the pin button; reordering right away puts the main window on top without waiting
    /// for the next Refresh.
    /// </summary>
    private void TogglePin() {
        intent.TogglePin();
        ApplyPinOrder();
    }
    /// <summary>
    /// When pinned, keeps the main window on top of its layer, or just beneath the settings window
    /// when that is open under the same parent. The index checks skip reordering when the order is
    /// already right, so calling this on every Refresh costs nothing once settled.
    /// </summary>
    private void ApplyPinOrder() {
        if (!intent.Pinned || main == null || !main.active) return;
        var top = settings != null && settings.active ? settings.transform : null;
        var layer = main.transform.parent;
        if (top == null) {
            if (main.transform.GetSiblingIndex() != layer.childCount - 1)
                main.transform.SetAsLastSibling();
        } else if (top.parent == layer) {
            // Example: a layer of 5 children with main at index 2 and settings at 4. Moving main
            // last gives main 4 and settings 3; moving settings last then gives main 3 and
            // settings 4, the expected pair.
            if (main.transform.GetSiblingIndex() != layer.childCount - 2
                || top.GetSiblingIndex() != layer.childCount - 1) {
                main.transform.SetAsLastSibling();
                top.SetAsLastSibling();
            }
        }
    }
    /// <summary>
    /// IsOpen reports the request in PanelIntent, not whether the window object is currently
    /// visible.
    /// </summary>
    internal bool IsOpen => intent.Main;
    internal bool Pinned => intent.Pinned;
    /// <summary>
    /// True only while the settings window is open and its recorder is capturing a key;
    /// CaptureInput polls the recorder only in that state, so it never reaches a window that has no
    /// recorder, and otherwise returns false.
    /// </summary>
    internal bool CapturingShortcut => settings != null && settings.active && settings.Recording;
    internal bool CaptureInput(bool allowed) => CapturingShortcut && settings.PollShortcut(allowed);
    /// <summary>
    /// Only stores the sets and callbacks; no Unity objects are created until a Refresh call finds
    /// a usable UI.
    /// </summary>
    internal NativePanel(HashSet<EVeinType> availableTypes, HashSet<EVeinType> selected,
        Action<int> start, Action cancel, Action dense,
        Action<PlanetData, DepositRow> navigate, Func<PlanetData, EVeinType, int, bool> isNavigating) {
        this.availableTypes = availableTypes;
        this.selected = selected;
        this.start = start;
        this.cancel = cancel;
        this.dense = dense;
        this.navigate = navigate;
        this.isNavigating = isNavigating;
    }
    /// <summary>
    /// Drives both windows from the owner's state. It first validates the UI and game data, then
    /// handles the toggle request, and only when the main window is requested builds it lazily and
    /// pushes resources, status and deposits into it before opening it, ensuring settings and
    /// applying pin order.
    /// </summary>
    internal void Refresh(UIGame ui, PlanetData planet, bool toggleRequested, bool ready,
        bool busy, bool replace, string progress, bool solids, bool oil, bool collectors,
        DepositRow[] rows, CollectorCensus census, int maxRows, bool singleBusy, bool denseBusy) {
        // A loaded game that no longer matches the one the windows were built for disposes
        // everything, intent included, so open and pin requests do not carry over to the new game.
        if (session is not null && session != GameMain.data) Dispose();
        // Draws nothing until the UI is initialised and belongs to the current game data; windows
        // already built are left as they are in that case.
        var data = ui != null && ui.inited ? ui.gameData : null;
        if (data is null || data != GameMain.data) return;
        int lcid = Localization.CurrentLanguageLCID;
        // Labels are baked with L when a window is built, so a language change needs a rebuild;
        // intent is kept, so an open panel is rebuilt further down in the same call.
        if (ui != game || data != session || lcid != language) {
            DestroyWindows();
            game = ui; session = data; language = lcid;
        }
        hasLocalPlanet = planet is not null;
        running = busy;
        // A toggle can open the panel only while a local planet is loaded, but can always close an
        // open one. The windows close only when the panel had been open and ToggleMainShortcut
        // returns true; the pin tooltip states that shortcuts keep a pinned window open.
        if (toggleRequested && (hasLocalPlanet || intent.Main)) {
            bool wasOpen = intent.Main;
            if (intent.ToggleMainShortcut() & wasOpen) CloseOwnedWindows("panel shortcut");
        }
        // With no main request nothing is drawn or updated; hidden windows keep their objects for
        // the next open.
        if (!intent.Main) return;
        try {
            // Built once per window; the mineral filter buttons come from the vein catalog
            // restricted to the available types, and ToggleOre receives their clicks.
            if (main == null) {
                main = Window.Build(game, false, CloseAtCross, OpenSettings, start, cancel,
                    TogglePin, dense);
                main.RebuildFilters(MineralFilter.Catalog(LDB.veins?.dataArray, availableTypes),
                    ToggleOre);
            }
            // PrepareResources runs before UpdateMain because it switches between the gas and
            // deposit views, reconciles the gas filter that UpdateGasFilters then reads, and
            // writes the gas mode line that UpdateMain leaves alone on gas planets.
            bool isGas = planet != null && planet.type == EPlanetType.Gas;
            main.PrepareResources(planet, isGas, census, maxRows);
            // Without a local planet, solids and oil are forced false and both type sets are
            // replaced by the empty NoTypes, so counts read 0/0 and no ore button is enabled.
            main.UpdateMain(planet?.displayName ?? L("无已加载的本地星球", "No loaded local planet"),
                hasLocalPlanet, ready, busy, replace, progress,
                hasLocalPlanet & solids, hasLocalPlanet & oil, isGas, collectors,
                hasLocalPlanet ? availableTypes : NoTypes, hasLocalPlanet ? selected : NoTypes,
                singleBusy, denseBusy);
            // Gas planets have no deposit rows; their resource tiles are bound inside
            // PrepareResources instead.
            if (!isGas) main.UpdateDeposits(planet, rows, selected, maxRows, navigate, isNavigating);
            main.RefreshPin(intent.Pinned);
            // Opens only on the first Refresh after a request, so the log note is written once per
            // opening.
            if (!main.active) {
                main.Open();
                AutoMinerPlugin.Note(
                    $"panel opened: planet={(planet != null ? planet.id : 0)}, ready={ready}, {main.Size}");
            }
            // Settings are ensured after the main window is open, and pin order is applied last so
            // it sees both windows in their final state.
            if (intent.Settings) EnsureSettings();
            ApplyPinOrder();
        } catch (Exception ex) {
            DestroyWindows();
            // Resetting intent here also drops the pin and settings requests, not just the main
            // one.
            intent = default;
            AutoMinerPlugin.Warn("Could not draw the AutoMiner window: " + ex);
            AutoMinerPlugin.Notify("采矿面板加载失败，详情见 BepInEx 日志。",
                "Could not open the mining panel. See the BepInEx log.");
        }
    }
    /// <summary>
    /// Ore toggles are ignored while a batch is running, without a local planet, while the main
    /// window is hidden, or while a message box is open, so the selection cannot change under a
    /// running operation.
    /// </summary>
    private void ToggleOre(EVeinType type) {
        if (running || !hasLocalPlanet || main == null || !main.active
            || UIMessageBox.activeCount != 0) return;
        MineralFilter.Toggle(availableTypes, selected, type);
    }
    /// <summary>
    /// Invoked by the gear button. Raising settings to the last sibling puts it above the main
    /// window; when pinned, ApplyPinOrder later keeps that pair at the top.
    /// </summary>
    private void OpenSettings() {
        if (main == null || !main.active) return;
        intent.OpenSettings();
        EnsureSettings();
        settings?.transform.SetAsLastSibling();
    }
    /// <summary>
    /// Builds the settings window once and refreshes it on every call; passing !running makes every
    /// setting read-only while a batch is running.
    /// </summary>
    private void EnsureSettings() {
        try {
            if (settings is null)
                settings = Window.Build(game, true, CloseSettingsAtCross, null, null, null);
            // Runs before the active check so values and the editable state are synced even when
            // the window is already open.
            settings.UpdateSettings(!running);
            if (settings.active) return;
            settings.Open();
            AutoMinerPlugin.Note("settings opened: " + settings.Size);
        } catch (Exception ex) {
            // On failure the half-built window is destroyed and the settings request cleared, so
            // Refresh does not retry the build on every call.
            if (settings != null) settings._Destroy();
            settings = null;
            intent.CloseSettings();
            AutoMinerPlugin.Warn("Could not draw AutoMiner settings: " + ex);
            AutoMinerPlugin.Notify("配置面板加载失败，详情见 BepInEx 日志。",
                "Could not open AutoMiner settings. See the BepInEx log.");
        }
    }
    private void CloseSettingsAtCross() => CloseSettings("close button");
    /// <summary>
    /// Intent is cleared before the window closes, so the next Refresh does not reopen it through
    /// EnsureSettings.
    /// </summary>
    private void CloseSettings(string reason) {
        intent.CloseSettings();
        settings?._Close();
        AutoMinerPlugin.Trace("settings closed by " + reason);
    }
    /// <summary>
    /// The close cross clears the main request and also closes the settings window, which belongs
    /// to the panel.
    /// </summary>
    private void CloseAtCross() {
        intent.CloseMain();
        CloseOwnedWindows("close button");
    }
    /// <summary>
    /// Closes without destroying; both windows are reused the next time the panel opens.
    /// </summary>
    private void CloseOwnedWindows(string reason) {
        settings?._Close();
        main?._Close();
        AutoMinerPlugin.Trace("panel closed by " + reason);
    }
    /// <summary>
    /// After this both fields are null, so the next Refresh with a main request builds fresh
    /// windows.
    /// </summary>
    private void DestroyWindows() {
        if (main != null) main._Destroy();
        if (settings != null) settings._Destroy();
        main = settings = null;
    }
    /// <summary>
    /// Releases the windows and forgets the UI and game data they were tied to, so a later Refresh
    /// starts as if new; the stored sets and callbacks stay.
    /// </summary>
    public void Dispose() {
        DestroyWindows();
        intent = default;
        session = null;
        game = null;
    }
    /// <summary>
    /// Chooses the Chinese or English text through the plugin's language setting.
    /// </summary>
    private static string L(string zh, string en) => AutoMinerPlugin.Local(zh, en);

    /// <summary>
    /// Shared empty set passed to UpdateMain when no planet is loaded; UpdateMain only reads Count
    /// and Contains, so sharing one instance is enough.
    /// </summary>
    private static readonly HashSet<EVeinType> NoTypes = new();
    private sealed partial class Window : ManualBehaviour {
        /// <summary>
        /// Gas view state: gasFilter decides which collectable items are listed, gasChoices holds
        /// one button per resource in census order, gasVisible is the filtered list the tiles show,
        /// and gasTiles is the reusable tile pool.
        /// </summary>
        private readonly CollectorFilter gasFilter = new();
        private readonly List<(int ItemId, UIButton Button, Image Icon)> gasChoices = new();
        private readonly List<CollectorResource> gasVisible = new();
        private readonly List<GasTile> gasTiles = new();
        /// <summary>
        /// The census, planet and factory from the previous PrepareResources call, compared by
        /// reference to detect changes; firstGasRow of -1 forces BindGasTiles to rebind every tile.
        /// </summary>
        private CollectorCensus gasCensus = CollectorCensus.Empty;
        private PlanetData gasPlanet;
        private PlanetFactory gasFactory;
        private RectTransform gasFilters, gasHeader, gasRowsRoot, depositRowsRoot;
        private Text gasSelection;
        private UIButton gasAll;
        private int firstGasRow = -1;
        private float layoutTop;
        private bool showingGas;
        private bool gasSelectionChanged;
        /// <summary>
        /// Left (24) also serves as the height of every list row and tile, so list row n is placed
        /// at n * 24 from the top of the content.
        /// </summary>
        private const float MainWidth = 818, SettingsWidth = 640, Left = 24, Top = 56, IconSize = 28;
        private UIGame game;
        private Font font;
        private RectTransform root, frame, body, filters;
        private Text planet, mode, selection, status, batchCaption, denseCaption;
        private UIButton denseButton;
        private Image denseIcon;
        private ShortcutRecorder recorder;
        private UIButton all, cancel, pin, batchButton;
        /// <summary>
        /// Bit set of usable equipment from UpdateMain: 1 for miners, 2 for oil extraction, 4 for
        /// collectors; indexes 0 to 2 of the toolbar map to these bits.
        /// </summary>
        private int equipmentMask;
        private UIButton foldAll;
        private Text foldAllCaption;
        /// <summary>
        /// Set by fold and sort clicks so the next UpdateDeposits rebuilds the grouped list even
        /// when rows and selection are unchanged.
        /// </summary>
        private bool depositListDirty;
        /// <summary>
        /// Viewport row count of the last applied layout; RebuildFilters sets it to 0 to force a
        /// relayout on the next update.
        /// </summary>
        private int layoutRows;
        /// <summary>
        /// The rows array and planet the list was last built from; rows are compared by reference,
        /// so a new array triggers a rebuild even with the same contents.
        /// </summary>
        private DepositRow[] lastDeposits;
        private PlanetData listPlanet;
        private RectTransform depositSection, depositHeader, depositViewport, depositContent, depositTrack;
        private ScrollRect depositScroll;
        private Scrollbar depositBar;
        private Text depositEmpty;
        private float depositRowWidth;
        /// <summary>
        /// Replaced on every UpdateDeposits call, so row buttons always use the owner's latest
        /// callbacks.
        /// </summary>
        private Action<PlanetData, DepositRow> rowNavigate;
        private Func<PlanetData, EVeinType, int, bool> rowActive;
        private float width, inner;
        private Action<EVeinType> oreToggle;
        /// <summary>
        /// Cell set of one reusable gas resource row; the cells are filled by BindGasTiles.
        /// </summary>
        private sealed class GasTile {
            internal RectTransform Root;
            internal Image Icon;
            internal Text Name, BaseRate, Collectors, Full, Stock, Rate;
        }
        /// <summary>
        /// Toggles the GameObject only when its state differs, so calling this on every update does
        /// not trigger repeated enable or disable work.
        /// </summary>
        private static void SetVisible(Component control, bool visible) {
            if (control.gameObject.activeSelf != visible) control.gameObject.SetActive(visible);
        }
        /// <summary>
        /// Creates the gas toolbar, column header and row container hidden; PrepareResources shows
        /// them only on gas planets. The column x ranges here match those in BuildGasTile so
        /// headings line up with cells.
        /// </summary>
        private void BuildGasList() {
            gasFilters = Box(body, "gas-resource-toolbar", 0, 70, inner, 0);
            gasAll = ButtonAt(gasFilters, "ALL", 0, 0, 44.8f, IconSize,
                () => ToggleGas(0));
            gasAll.tips.tipTitle = L("全选／清空可见资源", "Show or hide all resources");
            gasAll.tips.tipText = L("只改变列表显示，不改变采集。",
                "Changes the list only, not collection.");
            gasSelection = Label(gasFilters, "", 13, Hint, 0, 0, inner, 19);

            // Gas rows live in the same scroll content as deposit rows, so both views share one
            // scroll rect, scrollbar and empty-list label.
            gasRowsRoot = Box(depositContent, "collector-resources", 0, 0, depositRowWidth, 0);
            void GasHeading(string title, float start, float end) =>
                GasCell(gasHeader, title, start, end, 26, Hint, TextAnchor.MiddleRight);
            gasHeader = Box(depositSection, "gas-header", 0, 0, inner, 26);
            GasCell(gasHeader, L("气巨资源", "Gas giant resource"), 8, 195, 26,
                Hint, TextAnchor.MiddleLeft);
            GasHeading(L("基础丰富度 /s", "Base rate /s"), 208, 294);
            GasHeading(L("采集器数量", "Collectors"), 313, 392);
            GasHeading(L("满仓台数", "Full collectors"), 414, 492);
            GasHeading(L("库存 / 容量", "Stored / capacity"), 514, 642);
            GasHeading(L("理论产量 /min", "Theoretical /min"), 657, 742);
            SetVisible(gasFilters, false);
            SetVisible(gasHeader, false);
            SetVisible(gasRowsRoot, false);
        }
        /// <summary>
        /// Updates the gas resource view and switches between the gas and deposit views. Change
        /// detection is layered: a view switch or a different planet or factory object is a
        /// geometry change, a new census object is a census change, and the filter buttons are
        /// rebuilt only when the ordered item ids differ.
        /// </summary>
        internal void PrepareResources(
            PlanetData local, bool isGas, CollectorCensus census, int maxRows) {
            // The first call with isGas false also counts as unchanged, because showingGas starts
            // false.
            bool switchedView = showingGas != isGas;
            if (switchedView) {
                showingGas = isGas;
                SetVisible(filters, !isGas); SetVisible(selection, !isGas);
                SetVisible(depositHeader, !isGas); SetVisible(depositRowsRoot, !isGas);
                SetVisible(gasFilters, isGas); SetVisible(gasHeader, isGas);
                SetVisible(gasRowsRoot, isGas);
                // 同一窗口/同一气巨会复用虚拟化对象；恢复矿物视图时必须
                // 清掉聚合分组及其折叠状态，不能继续显示或复用气巨聚合。
                listPlanet = null; lastDeposits = null; depositList.ResetGroups();
                // Stopping movement and zeroing the content offset keeps scroll state from the
                // other view from carrying over.
                depositScroll.StopMovement();
                depositContent.anchoredPosition = Vector2.zero;
            }
            // Leaving the gas view clears the stored references, so returning to any gas planet
            // later counts as a geometry change and reconciles the filter.
            if (!isGas) { gasPlanet = null; gasFactory = null; gasCensus = CollectorCensus.Empty; return; }
            // Reads local.factory, so this relies on a non-null planet whenever isGas is true,
            // which Refresh gives by deriving isGas from planet.
            bool geometryDirty = switchedView || !ReferenceEquals(local, gasPlanet)
                || !ReferenceEquals(local.factory, gasFactory);
            bool censusDirty = geometryDirty || !ReferenceEquals(census, gasCensus);
            gasPlanet = local; gasFactory = local.factory; gasCensus = census;
            // A census object can be new while listing the same items; then only the counts change
            // and the filter buttons are kept.
            bool choicesChanged = censusDirty && !SameGasChoices(census.Resources);
            // The geometry flag tells Reconcile that this is a new planet or view rather than just
            // a changed resource list.
            if (geometryDirty | choicesChanged)
                gasFilter.Reconcile(census.Resources, geometryDirty);
            // The count is at least 1 so the layout always reserves one filter row, even before
            // any resource exists.
            var grid = new BatchPanelLayout(width, Math.Max(1, gasFilter.AvailableCount), maxRows,
                root.parent is RectTransform parent ? parent.rect.height : 0f);
            // Filter buttons are placed by the same grid that sized the toolbar, so positions and
            // toolbar height agree.
            if (choicesChanged)
                RebuildGasChoices(census.Resources, grid);
            if (switchedView | choicesChanged) {
                gasFilters.sizeDelta = new(inner, grid.FilterHeight);
                Move(gasSelection, grid.FilterHeight - 20);
            }
            // Relayout happens only when the viewport row count or list top moves, for example
            // after the slider setting for list rows changes.
            bool relayout = layoutRows != grid.DepositViewportRows || layoutTop != grid.DepositTop;
            if (relayout)
                ApplyDepositLayout(grid);
            // On gas planets the mode line shows collector counts; UpdateMain leaves the mode line
            // alone on gas planets so this text stays.
            if (censusDirty) TextIs(mode, L(
                    $"采集器：已建 {census.Built} 台 · 待建 {census.Pending} 台　｜　筛选仅影响列表",
                    $"Collectors: {census.Built} built · {census.Pending} pending | Filters only change this list"));
            // The visible list is rebuilt on census, selection or layout changes; plain scrolling
            // skips this block and only rebinds tiles.
            if ((censusDirty || gasSelectionChanged) | relayout) {
                // Any change to what is selectable or selected sends the list back to the top; a
                // census-only or layout change keeps the scroll position.
                bool selectionChanged = geometryDirty | choicesChanged || gasSelectionChanged;
                gasSelectionChanged = false; gasVisible.Clear();
                foreach (var resource in census.Resources)
                    if (gasFilter.Includes(resource.ItemId)) gasVisible.Add(resource);
                int total = gasVisible.Count;
                SetVisible(depositTrack, total > layoutRows);
                depositContent.sizeDelta = new(depositRowWidth, grid.DepositContentHeight(total));
                // The kept offset is clamped between 0 and the content height minus the viewport
                // height, so a list that shrank does not stay scrolled past its last row.
                float nextOffset = selectionChanged ? 0 : depositContent.anchoredPosition.y;
                depositScroll.StopMovement();
                depositContent.anchoredPosition = new(0, Mathf.Clamp(nextOffset, 0,
                    depositContent.sizeDelta.y - grid.DepositViewportHeight));
                while (gasTiles.Count < Math.Min(total, layoutRows + 1)) gasTiles.Add(BuildGasTile());
                // The pool grown just above holds at most layoutRows + 1 tiles: a viewport of n
                // rows can show n + 1 partly visible rows while scrolled between rows. The empty
                // label shows only when no resource is visible, with a different hint when none is
                // collectable at all.
                SetVisible(depositEmpty, total == 0);
                TextIs(depositEmpty, gasFilter.AvailableCount == 0
                    ? L("没有可采集的资源", "No collectable gas resources")
                    : L("在上方选择要查看的资源", "Choose resources to show above"));
                TextIs(gasSelection, L(
                    $"资源种类已选择　{gasFilter.SelectedCount}/{gasFilter.AvailableCount}",
                    $"Resource types selected: {gasFilter.SelectedCount}/{gasFilter.AvailableCount}"));
                // Clearing firstGasRow makes BindGasTiles rebind every tile, since list contents
                // changed even if the first row did not.
                firstGasRow = -1;
            }
            BindGasTiles();
        }
        /// <summary>
        /// Compares item ids in order, so the same resources in a different order count as a change
        /// and rebuild the buttons.
        /// </summary>
        private bool SameGasChoices(CollectorResource[] resources) {
            if (resources.Length != gasChoices.Count) return false;
            for (int i = 0; i < resources.Length; i++)
                if (resources[i].ItemId != gasChoices[i].ItemId) return false;
            return true;
        }
        /// <summary>
        /// Destroys the previous buttons and creates one per resource, at grid seats in census
        /// order. Items without an icon get a text button showing the first two characters of the
        /// name, or of the id when the item is unknown.
        /// </summary>
        private void RebuildGasChoices(CollectorResource[] resources, BatchPanelLayout grid) {
            // Hiding before Destroy removes the button from view at once, because Destroy takes
            // effect later in the frame.
            foreach (var choice in gasChoices) { SetVisible(choice.Button, false); Destroy(choice.Button.gameObject); }
            gasChoices.Clear();
            foreach (var resource in resources) {
                int id = resource.ItemId;
                var item = LDB.items.Select(id);
                string label = item?.name ?? id.ToString();
                // Seat is the current list length, so the nth resource takes grid seat n.
                float x = grid.IconX(gasChoices.Count), y = grid.IconY(gasChoices.Count);
                Image image = null;
                var button = item?.iconSprite != null
                    ? Icon(gasFilters, item.iconSprite, label, x, y, () => ToggleGas(id), out image)
                    : ButtonAt(gasFilters, label[..Math.Min(2, label.Length)], x, y,
                        IconSize, IconSize, () => ToggleGas(id));
                button.tips.tipTitle = label;
                gasChoices.Add((id, button, image));
            }
        }
        /// <summary>
        /// Ignored unless this window is open in gas view and still bound to the current local
        /// planet, so a click cannot alter the filter of a planet the player has left. The ALL
        /// button passes 0.
        /// </summary>
        private void ToggleGas(int id) {
            if (!active || !showingGas
                || !ReferenceEquals(gasPlanet, GameMain.localPlanet)) return;
            // Only a reported change sets the flag that makes the next PrepareResources rebuild
            // the visible list and return to the top.
            if (gasFilter.Toggle(id)) gasSelectionChanged = true;
        }
        /// <summary>
        /// The ALL button is enabled only when something is selectable and highlighted when every
        /// resource is shown; individual icons dim to 0.42 alpha when their resource is hidden.
        /// </summary>
        private void UpdateGasFilters() {
            State(gasAll, gasFilter.AvailableCount > 0, gasFilter.All);
            foreach (var choice in gasChoices) {
                bool on = gasFilter.Includes(choice.ItemId);
                State(choice.Button, true, on);
                if (choice.Icon != null) InkIcon(choice.Icon, on ? 1f : .42f);
            }
        }
        /// <summary>
        /// Builds one 24 px gas row with a faint fill and thin dark top and bottom edges; its cells
        /// use the header's column ranges.
        /// </summary>
        private GasTile BuildGasTile() {
            var row = Box(gasRowsRoot, "gas-resource", 0, 0, depositRowWidth, Left);
            Paint(row, new(1, 1, 1, .09f));
            Paint(Box(row, "top-edge", 0, 0, depositRowWidth, SummaryEdgePx), SummaryEdgeInk);
            Paint(Box(row, "bottom-edge", 0, Left - SummaryEdgePx, depositRowWidth, SummaryEdgePx),
                SummaryEdgeInk);
            var icon = Paint(Box(row, "icon", 8, 3, 18, 18), Color.white);
            icon.preserveAspect = true;
            return new GasTile {
                Root = row, Icon = icon,
                Name = GasCell(row, "", 32, 195, Left, Ink, TextAnchor.MiddleLeft),
                BaseRate = GasCell(row, "", 208, 294, Left, Ink, TextAnchor.MiddleRight),
                Collectors = GasCell(row, "", 313, 392, Left, Ink, TextAnchor.MiddleRight),
                Full = GasCell(row, "", 414, 492, Left, Ink, TextAnchor.MiddleRight),
                Stock = GasCell(row, "", 514, 642, Left, Ink, TextAnchor.MiddleRight),
                Rate = GasCell(row, "", 657, 742, Left, Ink, TextAnchor.MiddleRight),
            };
        }
        /// <summary>
        /// Each cell is clipped by a RectMask2D and its text overflows horizontally instead of
        /// wrapping, so Fit can shrink long values and anything still too wide is cut at the cell
        /// edge.
        /// </summary>
        private Text GasCell(RectTransform parent, string value, float start, float end,
            float h, Color color, TextAnchor alignment = TextAnchor.MiddleRight) {
            float width = end - start;
            var cell = Box(parent, "cell", start, 0, width, h);
            cell.gameObject.AddComponent<RectMask2D>();
            var text = Label(cell, value, 13, color, 0, 0, width, h, alignment);
            text.horizontalOverflow = HorizontalWrapMode.Overflow; Fit(text, value); return text;
        }
        // 游戏 Text 开启 Best Fit 会始终显示最小字号；单元硬裁剪会把
        // 9.3183 和 9.2888 截成 9.31 和 9.28。这里只在确实放不下时缩小，
        // 不为短文本制造字号跳变。
        private static void Fit(Text text, string value) {
            // Restarting at 13 on every call lets a cell that once held a long value return to
            // full size when a shorter one arrives. The size drops one point at a time and stops
            // at 8, where a value can still be clipped. Example: the Collectors cell is 392 - 313
            // = 79 px wide, so a value wider than that shrinks until it fits or reaches 8.
            TextIs(text, value); text.fontSize = 13;
            while (text.fontSize > 8 && text.preferredWidth > text.rectTransform.sizeDelta.x)
                text.fontSize--;
        }
        /// <summary>
        /// Rebinds the pooled gas tiles only when the first visible row changes, which happens
        /// after a scroll past a row boundary or when PrepareResources resets firstGasRow.
        /// </summary>
        private void BindGasTiles() {
            // The first row comes from the content's scroll offset, the visible count and the
            // viewport row count.
            int first = BatchPanelLayout.FirstDepositRow(
                depositContent.anchoredPosition.y, gasVisible.Count, layoutRows);
            if (first == firstGasRow) return; firstGasRow = first;
            for (int slot = 0; slot < gasTiles.Count; slot++) {
                var tile = gasTiles[slot]; int index = first + slot;
                // Slots 0 through layoutRows are usable, which matches the layoutRows + 1 tiles
                // the pool holds; slots past the end of the list are hidden.
                bool visible = slot <= layoutRows && index < gasVisible.Count;
                SetVisible(tile.Root, visible);
                if (!visible) continue;
                var resource = gasVisible[index];
                // Tiles sit at their absolute list position inside the scrolled content, so
                // scrolling moves them without rebinding until the first row changes.
                Move(tile.Root, index * Left);
                var item = LDB.items.Select(resource.ItemId);
                tile.Icon.sprite = item?.iconSprite;
                tile.Icon.enabled = tile.Icon.sprite != null;
                Fit(tile.Name, item?.name ?? resource.ItemId.ToString());
                Fit(tile.BaseRate, resource.BasePerSecond.ToString("0.####"));
                Fit(tile.Collectors, resource.Collectors.ToString("N0"));
                Fit(tile.Full, resource.FullCollectors.ToString("N0"));
                // A collector count above zero in the full column is drawn in the orange overlap
                // color to flag collectors that have filled up.
                tile.Full.color = resource.FullCollectors > 0 ? OverlapInk : Ink;
                Fit(tile.Stock, $"{resource.Stored:N0} / {resource.Capacity:N0}");
                Fit(tile.Rate, resource.TheoreticalPerMinute.ToString("#,0.##"));
            }
        }
        /// <summary>
        /// Only settings windows have a recorder, so main windows report false; NativePanel calls
        /// PollShortcut only after Recording is true.
        /// </summary>
        internal bool Recording => recorder?.Active ?? false;
        internal bool PollShortcut(bool allowed) => recorder.Poll(allowed);
        /// <summary>
        /// Closing the window stops any capture in progress, so keys pressed afterwards are not
        /// taken as a new shortcut.
        /// </summary>
        protected override void _OnClose() => recorder?.Cancel();
        /// <summary>
        /// Text for log lines, reporting the root and frame sizes and the content width.
        /// </summary>
        internal string Size => $"root={root.rect.size}, skin={frame.rect.size}, contentWidth={inner:0}";
        /// <summary>
        /// Creates a main or settings window (config chooses). The inserter window is cloned under
        /// an inactive staging object so the clone never runs as an active inserter window; it is
        /// then stripped down to its background and shadow, given a Window component, built and
        /// initialised. On any failure the clone is destroyed and the exception rethrown.
        /// </summary>
        internal static Window Build(UIGame game, bool config, Action close,
            Action gear, Action<int> start, Action stop,
            Action togglePin = null, Action dense = null) {
            // Every window needs a close action for its cross button; the other callbacks may be
            // null for settings windows.
            if (close is null) throw new ArgumentNullException(nameof(close));
            var model = game.inserterWindow
                ?? throw new InvalidOperationException("Missing inserter window or native window layer.");
            if (model.transform.parent is not RectTransform parent)
                throw new InvalidOperationException("Missing inserter window or native window layer.");
            // Unity does not run Awake or OnEnable on objects created under an inactive parent, so
            // the clone stays dormant while it is stripped.
            var staging = new GameObject("AutoMiner inactive staging", typeof(RectTransform));
            staging.SetActive(false); staging.transform.SetParent(parent, false);
            GameObject child = null;
            try {
                // Moved to the real layer while inactive, so it stays hidden until Open.
                child = Instantiate(model.gameObject, staging.transform, false);
                child.SetActive(false); child.transform.SetParent(parent, false);
                child.name = config ? "AutoMinerSettings" : "AutoMinerWindow";
                // DestroyImmediate removes the inserter logic and localizers at once, before the
                // build code looks up children; Localizer components would otherwise replace the
                // new captions.
                DestroyImmediate(child.GetComponent<UIInserterWindow>());
                foreach (var localizer in child.GetComponentsInChildren<Localizer>(true))
                    DestroyImmediate(localizer);
                // Walks backwards because destroying a child shifts the indexes of those after it.
                for (int i = child.transform.childCount - 1; i >= 0; i--) {
                    var c = child.transform.GetChild(i);
                    if (c.name != "panel-bg" && c.name != "shadow")
                        DestroyImmediate(c.gameObject);
                }
                var panel = child.AddComponent<Window>();
                panel.game = game;
                panel.BuildShell(parent, config, gear, togglePin, close);
                if (config) panel.BuildSettings();
                else panel.BuildMain(start, stop, dense);
                // _Create and _Init run after all controls exist, using the game data of the UI
                // that built the window.
                panel._Create();
                panel._Init(game.gameData);
                return panel;
            } catch {
                // The partly built clone is removed so a failed build leaves nothing in the window
                // layer; the caller decides what to do with the rethrown exception.
                if (child != null) Destroy(child);
                throw;
            } finally {
                // The staging object is removed on success and failure alike; by then the clone
                // has already been moved out of it.
                Destroy(staging);
            }
        }
        /// <summary>
        /// Adapts the cloned frame: finds the native close button and drag zone, sizes and places
        /// the root, sets the font and title, and adds the gear and pin buttons after the title.
        /// Any missing native part throws, which Build passes on to the caller.
        /// </summary>
        private void BuildShell(RectTransform parent, bool config,
            Action gear, Action togglePin, Action close) {
            root = (RectTransform)transform;
            // panel-bg is one of the two children Build kept, so it is looked up again here as the
            // visual frame.
            frame = root.Find("panel-bg") as RectTransform
                ?? throw new InvalidOperationException("Missing native panel-bg.");
            // Prefers the cross inside close-btn and falls back to the first Button anywhere in
            // the frame.
            var cross = frame.Find("close-btn")?.GetComponentInChildren<Button>(true)
                ?? frame.GetComponentInChildren<Button>(true);
            if (cross is null) throw new InvalidOperationException("Missing native close button.");
            // The drag component must exist and have its trigger inside the frame; it is then
            // pointed at this window's root so dragging moves the whole window.
            var drag = GetComponent<UIWindowDrag>();
            if (drag is null || drag.dragTrigger is null || drag.screenRect is null
                || !drag.dragTrigger.transform.IsChildOf(frame))
                throw new InvalidOperationException("The inserter window has no usable native drag zone.");
            drag.dragTrans = root; drag.refTrans = root;
            // Main windows are 818 wide and settings 640; inner is width minus 24 on each side, so
            // 770 and 592.
            width = config ? SettingsWidth : MainWidth;
            inner = width - Left * 2;
            // Centered anchors and pivot; main starts 270 high and is resized by
            // ApplyDepositLayout, settings stay 474.
            root.anchorMin = root.anchorMax = new(.5f, .5f); root.pivot = new(.5f, .5f);
            root.sizeDelta = new(width, config ? 474 : 270);
            // The main window shifts right by the space beside it minus 28, capped at 278.
            // Example: a 1920 wide layer gives (1920 - 818) / 2 - 28 = 523, so 278 is used; a 1000
            // wide layer gives 63.
            float centeredPanelMargin = Mathf.Max(0, (parent.rect.width - width) * .5f
                - IconSize);
            root.anchoredPosition = new(config ? 0
                : Mathf.Min(278, centeredPanelMargin), 0);
            root.gameObject.AddComponent<UIScrollZone>();

            // The title text is reused from the clone; without it the window cannot be labelled,
            // so the build fails.
            var title = frame.Find("title-text")?.GetComponent<Text>()
                ?? throw new InvalidOperationException("Missing native title text.");
            // L returns its first argument under Chinese, so this picks a Chinese UI font with two
            // fallbacks, while other languages keep the title's font.
            font = L("zh", "en") == "zh"
                ? Resources.Load<Font>("UI/Fonts/FZCDXJW") ?? game.planetDetail?.typeText?.font ?? title.font
                : title.font;
            if (font is null) throw new InvalidOperationException("Missing native UI font.");
            title.font = font;
            title.text = L(config ? "行星批量采矿设置" : "行星批量采矿",
                config ? "AutoMiner Settings" : "AutoMiner");
            title.raycastTarget = false; title.alignment = TextAnchor.MiddleLeft;
            title.resizeTextForBestFit = false;
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The title is measured, padded by 4 and clamped between 100 and the width
            // BatchPanelLayout allows once title buttons are reserved; the gear and pin follow 8
            // px after it.
            float titleWidth = Mathf.Clamp(Mathf.Ceil(title.preferredWidth) + 4, 100,
                BatchPanelLayout.MaxTitleWidth(
                    width, 34, gear != null || togglePin != null));
            Place(title.rectTransform, 34, 19, titleWidth, IconSize);
            float titleButtonX = 34 + titleWidth + 8;
            if (cross.TryGetComponent<UIButton>(out var closeButton))
                closeButton.eventReceiver = null;  // 不触发父面板整体淡出。
            // Replacing the cross's listeners drops the inserter's own close handler and routes
            // clicks to this window's close action.
            ResetClick(cross, close);
            cross.gameObject.SetActive(true);
            // The gear uses the icon of the fourth building-warning button in the options window
            // when present; otherwise a 78 px text button is used, and the next button position
            // moves by 33 or 81 px to match.
            if (gear != null) {
                var gearSprite = UIRoot.instance?.optionWindow?.buildingWarnButtons is { } toolbar
                    && toolbar.Length > 3
                    ? toolbar[3]?.transform.Find("image")?.GetComponent<Image>()?.sprite : null;
                string caption = L("设置", "Settings");
                if (gearSprite != null) {
                    var button = BaseButton(frame, null, titleButtonX, 17, 32, 32,
                        gear, pointerOnly: false);
                    var image = button.GetComponent<Image>();
                    image.sprite = gearSprite; image.preserveAspect = true;
                    var transition = Transition(image, new(1, 1, 1, .17f), Color.clear);
                    transition.mouseoverColor = new(1, 1, 1, .67f);
                    transition.pressedColor = new(1, 1, 1, .5f);
                    button.transitions = new[] { transition };
                    button.tips.tipTitle = caption;
                    button.RefreshTransitionsImmediately();
                } else ButtonAt(frame, caption, titleButtonX, 20.5f, 78, 25, gear);
                titleButtonX += gearSprite != null ? 33f : 81f;
            }
            // Only main windows get a pin; its background is cleared and the drawn thumbtack
            // carries the idle and highlighted colors instead.
            if (togglePin is not null) {
                pin = BaseButton(frame, null, titleButtonX, 21, Left, Left, togglePin);
                pin.GetComponent<Image>().color = Color.clear;
                var thumbtack = Box(pin.transform as RectTransform, "thumbtack", 1.5f, 1.5f, 21, 21)
                    .gameObject.AddComponent<PushpinGraphic>();
                thumbtack.raycastTarget = false;
                pin.transitions = new[] { Transition(thumbtack, new(1, 1, 1, .53f), new(1, .78f, .38f, 1)) };
                pin.RefreshTransitionsImmediately();
                pin.tips.corner = 3; pin.tips.delay = .35f;
                pin.tips.tipTitle = L("置顶", "Pin window");
                pin.tips.tipText = L("置顶时快捷键不关主窗，右上角的叉仍可关闭。",
                    "While pinned, shortcuts keep the main window open. The X still closes it.");
            }
            // Content area starting 24 px in and 56 px down; all later controls are placed inside
            // it.
            body = Box(root, "content", Left, Top, inner, 0);
        }
        /// <summary>
        /// Settings windows have no pin, and State returns at once for a null button.
        /// </summary>
        internal void RefreshPin(bool pinned) => State(pin, true, pinned);
        /// <summary>
        /// Opens the window and verifies that the game's open logic kept the size set during the
        /// build; a change of more than 1 px on the root or the frame throws, which Refresh catches
        /// by destroying the windows.
        /// </summary>
        internal void Open() {
            var expected = root.sizeDelta;
            _Open();
            if ((root.rect.size - expected).sqrMagnitude > 1f
                || (frame.rect.size - expected).sqrMagnitude > 1f)
                throw new InvalidOperationException(
                    $"Native window size changed on open; expected {expected}, {Size}.");
            // Last sibling draws this window above others in the layer; ApplyPinOrder may reorder
            // it afterwards.
            transform.SetAsLastSibling();
        }
        /// <summary>
        /// Lays out the main window's controls top to bottom: planet name, equipment toolbar with
        /// batch and dense buttons, mineral filter strip, deposit list, mode line, status and the
        /// stop button. Vertical positions of the later rows are set by RebuildFilters and
        /// ApplyDepositLayout.
        /// </summary>
        private void BuildMain(Action<int> start, Action stop, Action dense) {
            planet = Label(body, "", 16, Ink, 0, 0, inner, Left);
            // The equipment toolbar sits 28 px below the planet name and holds the equipment
            // icons, the batch button and the dense controls.
            var modeRow = Box(body, "equipment-toolbar", 0, IconSize, inner, 36);
            Paint(modeRow, ListInk, true);
            string[] names = { L("大型采矿机", "Advanced Mining Machine"),
                L("原油萃取站", "Oil Extractor"), L("轨道采集器", "Orbital Collector") };
            string[] letters = { L("矿机", "AM"), L("油站", "OE"), L("采集", "OC") };
            // The item array lines up by index with names and letters; an item without an icon
            // falls back to a text button with the short letters.
            ItemProto[] items = { LDB.items.Select(2316), LDB.items.Select(2307),
                CollectorWork.Item };
            for (int i = 0; i < names.Length; i++) {
                int index = i;
                var sprite = items[i]?.iconSprite;
                float x = BatchPanelLayout.EquipmentX(i); Image icon = null;
                var button = sprite != null
                    ? Icon(modeRow, sprite, names[i], x, 4,
                        () => SelectEquipment(index), out icon)
                    : ButtonAt(modeRow, letters[i], x, 4, IconSize, IconSize,
                        () => SelectEquipment(index));
                button.tips.tipTitle = names[i];
                equipmentTiles.Add((button, icon));
            }
            // Availability is checked again at click time, so a click arriving after the mask
            // changed does not start a batch with unusable equipment.
            batchButton = ButtonAt(modeRow, L("批量铺设", "Place batch"),
                115, 4, 92, IconSize,
                () => { if (BatchPanelLayout.EquipmentAvailable(equipmentMask, selectedEquipment))
                    start(selectedEquipment); });
            batchCaption = batchButton.transform.Find("Text")?.GetComponent<Text>()
                ?? batchButton.transform.Find("text")?.GetComponent<Text>();
            // The dense icon is a plain image beside the dense button, hidden when its item has no
            // icon.
            denseIcon = Paint(Box(modeRow, "dense-miner-icon",
                221, 4, IconSize, IconSize), Color.white);
            denseIcon.sprite = LDB.items.Select(2301)?.iconSprite;
            denseIcon.preserveAspect = true;
            denseIcon.enabled = denseIcon.sprite != null;
            // pointerOnly keeps the dense button clickable repeatedly through UIButton's own click
            // event, as the comment in BaseButton explains.
            denseButton = ButtonAt(modeRow, L("密铺当前采矿机", "Dense-place miners"),
                253, 4, 152, IconSize, dense, pointerOnly: true);
            denseCaption = denseButton.transform.Find("Text")?.GetComponent<Text>()
                ?? denseButton.transform.Find("text")?.GetComponent<Text>();
            denseButton.tips.tipTitle = L("密铺当前采矿机", "Dense-place miners");
            denseButton.tips.tipText = L(
                "在机甲最近的固体矿簇补铺小矿机，无需手持，不拆旧。运行中只能点击「取消密铺」取消。",
                "Fill gaps at the nearest solid deposit without holding or dismantling miners. To stop, click Cancel dense placement.");
            // The filter strip starts 70 px into the content; RebuildFilters sizes it from the
            // number of mineral types.
            filters = Box(body, "resource-toolbar", 0, 70, inner, 30);
            all = ButtonAt(filters, "ALL", 0, 0, 44.8f, IconSize,
                () => oreToggle?.Invoke(0));
            // Placed at 0 here; RebuildFilters moves it under the filter strip and
            // ApplyDepositLayout places the other rows.
            selection = Label(body, "", 13, Hint, 0, 0, inner, 19);
            BuildDepositList();
            mode = Label(body, "", 13, Hint, 0, 0, inner, 22);
            status = Label(body, "", 13, Ink, 0, 0, inner - 120, 42, TextAnchor.UpperLeft);
            // The stop button sits at the right end of the status line and is shown only while
            // busy.
            cancel = ButtonAt(body, L("停止批量", "Stop batch"), inner - 110, 0, 110, Left,
                stop);
        }
        /// <summary>
        /// Clicks on unavailable equipment leave the current choice unchanged.
        /// </summary>
        private void SelectEquipment(int index) {
            if (!BatchPanelLayout.EquipmentAvailable(equipmentMask, index)) return;
            selectedEquipment = index;
        }
        /// <summary>
        /// Filter and equipment buttons in display order, with their icon images when an icon was
        /// used; UpdateMain walks them by index.
        /// </summary>
        private readonly List<(EVeinType Type, UIButton Button, Image Icon)> ore = new();
        private readonly List<(UIButton Button, Image Icon)> equipmentTiles = new();
        /// <summary>
        /// Settings sync actions; each gets the editable flag when UpdateSettings runs.
        /// </summary>
        private readonly List<Action<bool>> configSync = new();
        /// <summary>
        /// -1 means no equipment chosen yet; KeepOrChooseEquipment in UpdateMain replaces it.
        /// </summary>
        private int selectedEquipment = -1;
        /// <summary>
        /// Recreates the mineral filter buttons for a new type list. Passing 0 for the parent
        /// height means only the filter geometry of this grid is used.
        /// </summary>
        internal void RebuildFilters(IReadOnlyList<EVeinType> types, Action<EVeinType> toggle) {
            oreToggle = toggle;
            foreach (var item in ore) { item.Button.gameObject.SetActive(false); Destroy(item.Button.gameObject); }
            ore.Clear();
            // Up to 20 rows are assumed here; only the icon seats and filter height are taken from
            // this grid.
            var grid = new BatchPanelLayout(width, types.Count, 20, 0);
            foreach (var type in types) {
                int seat = ore.Count;
                var vein = LDB.veins.Select((int)type);
                var item = vein != null ? LDB.items.Select(vein.MiningItem) : null;
                string label = PanelText.Mineral(type, PanelText.UsesChinese(Localization.CurrentLanguageLCID));
                var sprite = vein?.iconSprite ?? item?.iconSprite;
                float x = grid.IconX(seat), y = grid.IconY(seat);
                Image image = null;
                // Each click passes its own type through the stored toggle; text fallbacks show
                // the first two characters of the mineral name.
                var button = sprite != null
                    ? Icon(filters, sprite, label, x, y, () => toggle(type), out image)
                    : ButtonAt(filters, label[..Math.Min(2, label.Length)], x, y,
                        IconSize, IconSize, () => toggle(type));
                button.tips.tipTitle = label;
                ore.Add((type, button, image));
            }
            // With no types the filter height is 0 and both the strip and the selection counter
            // are hidden.
            filters.gameObject.SetActive(grid.FilterHeight > 0);
            filters.sizeDelta = new(grid.InnerWidth, grid.FilterHeight);
            selection.gameObject.SetActive(grid.FilterHeight > 0);
            // The counter sits 20 px above the bottom of the filter strip, measured from where the
            // strip starts at 70.
            Move(selection, 70 + grid.FilterHeight - 20);
            // Clearing lastDeposits and layoutRows forces the next UpdateDeposits to relayout and
            // rebuild, since the filter height may have moved the list.
            lastDeposits = null; layoutRows = 0;
        }
        /// <summary>
        /// The mineral types the deposit list was last built for, compared with SetEquals to detect
        /// selection changes.
        /// </summary>
        private readonly HashSet<EVeinType> listSelection = new();
        /// <summary>
        /// Pushes per-frame state into the main window's toolbar, filter buttons, status line and
        /// dense controls. All state changes go through State, TextIs and SetVisible, which skip
        /// unchanged values.
        /// </summary>
        internal void UpdateMain(string planetName, bool hasTarget, bool ready, bool busy,
            bool replace, string progress,
            bool solids, bool oil, bool isGas, bool collectors,
            HashSet<EVeinType> availableTypes, HashSet<EVeinType> selected,
            bool singleBusy, bool denseBusy) {
            // Example: a rocky planet with solids and oil gives 1 | 2 = 3; a gas giant with
            // collectors gives 4 and without them 0.
            equipmentMask = isGas
                ? collectors ? 4 : 0
                : (solids ? 1 : 0)
                | (oil ? 2 : 0);
            // Keeps the current choice when it is still usable, otherwise lets BatchPanelLayout
            // pick one.
            selectedEquipment = BatchPanelLayout.KeepOrChooseEquipment(
                selectedEquipment, equipmentMask);
            // Equipment icons show three alphas: 1 when chosen, 0.76 when usable, 0.16 when not;
            // tiles are disabled while busy.
            for (int i = 0; i < equipmentTiles.Count; i++) {
                var tile = equipmentTiles[i]; bool available = BatchPanelLayout.EquipmentAvailable(
                        equipmentMask, i), selectedMode = i == selectedEquipment;
                State(tile.Button, available && !busy, selectedMode);
                if (tile.Icon != null)
                    InkIcon(tile.Icon, selectedMode ? 1 : available ? .76f : .16f);
            }
            // Index 2 is the collector entry, whose batch action is labelled as filling the
            // equator.
            if (batchCaption != null)
                TextIs(batchCaption, selectedEquipment == 2
                    ? L("铺满赤道", "Fill equator")
                    : L("批量铺设", "Place batch"));
            TextIs(planet, planetName ?? "");
            if (!isGas) TextIs(mode, replace
                ? L("重铺 · 须确认拆除符合条件的旧设备", "Replace · eligible equipment may be dismantled after confirmation")
                : L("补铺 · 保留已有设备", "Fill gaps · keep existing equipment"));
            // Status precedence: no planet, not ready, progress text, nothing to place, then
            // ready. The dense message further down can still override it.
            TextIs(status, !hasTarget ? L("等待本地星球加载。", "Waiting for the local planet to load.") :
                !ready ? L("退出全屏界面后可批量铺设。", "Close the fullscreen interface to use batch placement.") :
                !string.IsNullOrEmpty(progress) ? progress : equipmentMask == 0
                    ? L("本星球没有可批量铺设的资源。", "No resources available for this planet.") : L("就绪", "Ready"));

            // miner and source record whether any enabled type needs miners or oil extraction; on
            // gas planets both stay false.
            bool miner = false, source = false;
            // Gas planets show the gas filter instead of the mineral buttons.
            if (isGas) UpdateGasFilters();
            else {
                // The counter reports selected over available types, for example 3/5.
                TextIs(selection, L(
                    $"矿物种类已选择　{selected.Count}/{availableTypes.Count}",
                    $"Mineral types selected: {selected.Count}/{availableTypes.Count}"));
                // ALL is disabled while busy or with no types, and highlighted when every
                // available type is selected.
                State(all, !busy && availableTypes.Count > 0, availableTypes.Count > 0 && selected.Count == availableTypes.Count);
                foreach (var item in ore) {
                    bool available = availableTypes.Contains(item.Type);
                    bool enabled = available && selected.Contains(item.Type);
                    // Oil counts as an extraction target; any other enabled type counts as a miner
                    // target.
                    if (enabled && item.Type == EVeinType.Oil) source = true; else if (enabled) miner = true;
                    State(item.Button, available && !busy, enabled);
                    if (item.Icon != null) InkIcon(item.Icon, enabled ? 1 : available ? .42f : .16f);
                }
            }
            // 气巨严格采集：隐藏只作用于矿机的密铺，而不是显示同一控件。
            SetVisible(denseButton, !isGas);
            // The dense icon follows the dense button's visibility.
            SetVisible(denseIcon, !isGas);
            // While dense placement runs the button stays enabled so it can cancel. Otherwise it
            // needs readiness, no batch or single placement in progress, and solids or some type
            // besides oil. Example: only Oil available with oil true gives 1 > 1, false, so dense
            // is unavailable without solids.
            bool denseAvailable = !isGas && (denseBusy || (ready && !busy && !singleBusy && (solids || availableTypes.Count > (oil ? 1 : 0))));
            // 禁用时只降到0.25。
            InkIcon(denseIcon, denseAvailable ? 1f : .25f);
            // The button is highlighted while dense placement runs, matching its cancel caption.
            State(denseButton, denseAvailable, denseBusy);
            if (denseCaption != null)
                TextIs(denseCaption, denseBusy
                    ? L("取消密铺", "Cancel dense placement")
                    : L("密铺当前采矿机", "Dense-place miners"));
            // Overrides the status set above while dense placement is planning.
            if (denseBusy && ready)
                TextIs(status, L("正在搜索最近矿簇的密铺位置…",
                    "Planning dense placement at the nearest deposit…"));
            // Batch placement needs readiness, no other work, usable chosen equipment and at least
            // one enabled target for it.
            State(batchButton, ready && !busy && !singleBusy &&
                BatchPanelLayout.EquipmentAvailable(equipmentMask, selectedEquipment)
                && BatchPanelLayout.EquipmentHasTargets(selectedEquipment,
                    miner, source), false);
            // The stop button appears only while a batch is running.
            SetVisible(cancel, busy);
        }
        // `Rebuild` allocates and sorts the grouped view. It therefore runs only
        // immediately before a binding pass for layout, mode, filter, planet, epoch or
        // scroll-page changes. The pass binds only the deposit header/display tiles in
        // that exact viewport, while Collapse all/per-group operations perform no scan.
        private const int SummaryEdgePx = 1;
        /// <summary>
        /// Pooled deposit row tiles, at most layoutRows + 1 of them; firstRow of -1 forces a full
        /// rebind.
        /// </summary>
        private readonly List<DepositTile> depositTiles = new();
        private int firstRow = -1;
        /// <summary>
        /// Owns grouping, sorting and fold state; Entries is the flat list the tiles bind to.
        /// </summary>
        private readonly DepositListView depositList = new();
        /// <summary>
        /// Indexed by sort key minus 1, so DepositSort.Total, Covered and Equivalent must have
        /// values 1 to 3 in that order to match the columns.
        /// </summary>
        private readonly (UIButton Button, Text Caption)[] depositSorts = new (UIButton, Text)[3];
        private static readonly Color Ink = new(1, 1, 1, .88f), Hint = new(1, 1, 1, .65f),
            ListInk = new(0, 0, 0, .56f);
        private static readonly Color SummaryEdgeInk = new(0, 0, 0, .36f);
        /// <summary>
        /// Total and covered counts use the green color when a deposit is fully covered; orange
        /// marks overlap and full collectors.
        /// </summary>
        private static readonly Color FullCoverageInk = new Color32(140, 225, 150, 255);
        private static readonly Color OverlapInk = new Color32(255, 177, 103, 255);
        /// <summary>
        /// Button on a summary row that remembers which mineral type the row showed at pointer
        /// down. A click is passed on only if the row still shows that type, so a rebind between
        /// press and release cannot fold a different group.
        /// </summary>
        private sealed class SummaryRowButton : Button {
            internal EVeinType Type;
            private EVeinType pressedType;
            /// <summary>
            /// Recorded before the base handler runs, for the comparison in OnPointerClick.
            /// </summary>
            public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) {
                pressedType = Type;
                base.OnPointerDown(eventData);
            }
            /// <summary>
            /// Reset to None after every click so a later click without a new press is not
            /// accepted.
            /// </summary>
            public override void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) {
                if (pressedType == Type) base.OnPointerClick(eventData);
                pressedType = EVeinType.None;
            }
        }
        /// <summary>
        /// One pooled list row; Item is the entry it currently shows and Bound is false while the
        /// tile is hidden, which the row's buttons check before acting.
        /// </summary>
        private sealed class DepositTile {
            internal RectTransform Root, NameSlot;
            internal SummaryRowButton SummaryHit;
            internal Image Icon, Background;
            internal RectTransform SummaryEdges;
            internal Text Name, Ordinal, Total, Covered, Bindings, FoldCaption, Rate;
            internal MachineBadge Small, Large, Oil;
            internal UIButton Navigate, Fold;
            internal DepositListView.Entry Item;
            internal bool Bound;
        }
        /// <summary>
        /// Machine icon with a small count drawn over its lower right corner.
        /// </summary>
        private sealed class MachineBadge {
            internal RectTransform Root;
            internal Text Count;
        }
        /// <summary>
        /// Builds the deposit section: header with fold-all, sortable column headings, a clamped
        /// vertical scroll rect with a masked viewport, the row containers for both views, a custom
        /// scrollbar and the empty-list label.
        /// </summary>
        private void BuildDepositList() {
            var list = Box(body, "deposit-list", 0, 0, inner, 0);
            depositSection = list;
            Paint(list, new(0, 0, 0, .48f));
            // 14 px narrower than the section so rows leave room for the 9 px scrollbar at the
            // right.
            depositRowWidth = inner - 14;

            var head = Box(list, "ore-header", 0, 0, inner, 26);
            depositHeader = head;
            Label(head, L("矿簇", "Deposit"), 13, Hint, 8, 0, 44, 26);
            // Fold-all only changes DepositListView state and marks the list dirty; the next
            // UpdateDeposits rebuilds the entries.
            foldAll = NativeCompactButton(head, 60, 3, 80, 20,
                L("全部折叠", "Collapse all"), () => {
                    depositList.ToggleAll(); depositListDirty = true;
                }, out foldAllCaption);
            // Shrinks a heading from 12 down to 8 points; a RectMask2D is added only when even 8
            // points overflows, so most headings stay unclipped.
            void SingleLineHeading(string title, float start, float textWidth, TextAnchor alignment) {
                var slot = Box(head, "deposit-header-label", start, 0, textWidth, 26);
                var text = Label(slot, title, 12, Hint, 0, 0, textWidth, 26, alignment);
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                while (text.fontSize > 8 && text.preferredWidth > textWidth) text.fontSize--;
                if (text.preferredWidth > textWidth) slot.gameObject.AddComponent<RectMask2D>();
            }
            // Each sortable column is a right-aligned heading ending 4 px before its 16 px sort
            // button. Example: Nodes starts at 222 with its button at 282, giving a 56 px heading.
            void AddColumn(string title, float start, float sortX, DepositSort key) {
                SingleLineHeading(title, start, sortX - start - 4, TextAnchor.MiddleRight);
                var button = NativeCompactButton(head, sortX, 4,
                    16, 18, "↕",
                    () => { depositList.ToggleSort(key); depositListDirty = true; },
                    out var caption);
                button.tips.tipTitle = title;
                button.tips.tipText = L("只在同矿种内排序；再次点击切换升序和降序。",
                    "Sort within each mineral type. Click again to reverse the order.");
                // The slot index follows the sort key, so the update loop can match buttons to
                // depositList.Sort.
                depositSorts[(int)key - 1] = (button, caption);
            }
            AddColumn(L("矿脉数量", "Nodes"), 222, 282, DepositSort.Total);
            AddColumn(L("已覆盖矿脉数", "Covered veins"), 308,
                388, DepositSort.Covered);
            AddColumn(L("等效开采矿脉数", "Effective mined veins"),
                412, 504, DepositSort.Equivalent);
            SingleLineHeading(L("矿机数量", "Miners"),
                534, 76, TextAnchor.MiddleCenter);
            SingleLineHeading(L("理论产量 /min", "Theoretical /min"), 624, 88, TextAnchor.MiddleRight);

            // The scroll area starts below the 26 px header; ApplyDepositLayout sets its height.
            var scroll = Box(list, "scroll", 0, 26, inner, 0);
            depositScroll = scroll.gameObject.AddComponent<ScrollRect>();
            depositScroll.horizontal = false; depositScroll.vertical = true;
            // Clamped movement without inertia keeps the content offset inside range, which the
            // virtual row binding relies on.
            depositScroll.movementType = ScrollRect.MovementType.Clamped;
            // The wheel step equals the 24 px row height.
            depositScroll.inertia = false; depositScroll.scrollSensitivity = Left;
            // The viewport mask clips tiles that extend beyond the visible rows.
            depositViewport = Box(scroll, "viewport", 0, 0, depositRowWidth, 0);
            Paint(depositViewport, Color.clear, true);
            depositViewport.gameObject.AddComponent<RectMask2D>();
            depositContent = Box(depositViewport, "content", 0, 0, depositRowWidth, 0);
            depositScroll.viewport = depositViewport; depositScroll.content = depositContent;
            // Deposit rows and gas rows are separate containers in the same content, so a view
            // switch only toggles the containers.
            depositRowsRoot = Box(depositContent, "ore-rows", 0, 0, depositRowWidth, 0);
            BuildGasList();

            // The scrollbar sits at the section's right edge; a bottom-to-top direction is used
            // for the vertical list.
            depositTrack = Box(scroll, "scrollbar", inner - 11, 0, 9, 0);
            Paint(depositTrack, new(0, 0, 0, .55f), true);
            var slide = Box(depositTrack, "sliding", 0, 0, 0, 0);
            slide.anchorMin = Vector2.zero; slide.anchorMax = Vector2.one;
            slide.offsetMin = Vector2.zero;
            slide.offsetMax = Vector2.zero;
            var handle = Box(slide, "handle", 0, 0, 0, 0);
            handle.sizeDelta = Vector2.zero;
            var fill = Paint(handle, new(1, 1, 1, .72f), true);
            depositBar = depositTrack.gameObject.AddComponent<Scrollbar>();
            depositBar.direction = Scrollbar.Direction.BottomToTop;
            depositBar.handleRect = handle; depositBar.targetGraphic = fill;
            depositBar.navigation = new() { mode = Navigation.Mode.None };
            depositScroll.verticalScrollbar = depositBar;
            // The empty-list label lives in the viewport, so it stays in place while the content
            // scrolls.
            depositEmpty = Label(depositViewport, "", 13, Hint, 8, 0,
                depositRowWidth - 16, Left);
        }
        /// <summary>
        /// Shows machine badges and the rate for one row. Badges with a count of 0 are hidden, and
        /// a count of 1 shows only the icon.
        /// </summary>
        private static void BindMining(DepositTile tile, DepositMining mining) {
            void Bind(MachineBadge badge, int count) {
                badge.Root.gameObject.SetActive(count > 0);
                TextIs(badge.Count, count > 1 ? count.ToString() : "");
                // Counts of 1000 or more get 9 points and 10000 or more get 8, so they fit the 24
                // px badge label.
                badge.Count.fontSize = count >= 10000 ? 8 : count >= 1000 ? 9 : 10;
            }
            // The small-miner badge moves left to 534 when a large-miner badge is shown, so both
            // fit; otherwise it shares 578 with the others.
            tile.Small.Root.anchoredPosition = new(mining.Large > 0 ? 534 : 578, 0);
            Bind(tile.Small, mining.Small);
            Bind(tile.Large, mining.Large);
            Bind(tile.Oil, mining.Oil);
            double rate = mining.PerMinute;
            // Rates of a million or more get M and of a billion or more get G, with up to two
            // decimals. Example: 2,500,000 becomes 2.5M and 1,234.5 stays 1,234.5.
            string text = rate >= 1e9 ? (rate / 1e9).ToString("0.##") + "G"
                : rate >= 1e6 ? (rate / 1e6).ToString("0.##") + "M" : rate.ToString("#,0.##");
            TextIs(tile.Rate, text);
        }
        /// <summary>
        /// Clones the assembler window's copy button into a small captioned button, or falls back
        /// to a standard text button when that button is unavailable.
        /// </summary>
        private UIButton NativeCompactButton(RectTransform parent, float x, float y, float w,
            float h, string caption, Action action, out Text label) {
            // 此类按钮的游戏按压效果明显偏大；这里取原版式样后固定为可读 13px，
            // 不使用原按钮尺寸/全宽变换，也不改变我们标题的文本保证。
            var model = game.assemblerWindow?.copyButton;
            if (model is null) {
                var fallback = ButtonAt(parent, caption, x, y, w, h, action);
                label = fallback.GetComponentInChildren<Text>(true); return fallback;
            }
            var button = CloneStyledButton(parent, model, x, y, w, h, action);
            label = button.transform.Find("Text")?.GetComponent<Text>()
                ?? Label((RectTransform)button.transform, "", 13, Ink, 0, 0, w, h,
                    TextAnchor.MiddleCenter);
            // Width 16 or less is the sort button size, which gets 11-point text; everything else
            // gets 13.
            label.font = font; label.fontSize = w <= 16 ? 11 : 13; label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(label.rectTransform, 1, 0, w - 2, h);
            TextIs(label, caption);
            return button;
        }
        /// <summary>
        /// Builds a row's locate button by cloning the research pause button and swapping in the
        /// star map cursor icon; if either is missing, a 22 px arrow text button is used.
        /// </summary>
        private UIButton DepositNavigateButton(RectTransform parent, float x, float y, Action action) {
            var model = game.researchQueue?.pauseButton;
            var symbol = game.starmap?.cursorFunctionButton3?.transform.Find("icon")
                ?.GetComponent<Image>()?.sprite;
            if (model is null || symbol is null)
                return ButtonAt(parent, "↗", x, y, 22, 22, action);

            // Clone the ongoing-research pause button and replace only its icon.
            var size = model.transform.GetComponent<RectTransform>().rect.size;
            // A zero-size template is treated as 60 px so the scale below still yields the
            // intended size.
            if (size.x <= 0 || size.y <= 0) size = Vector2.one * 60;
            var holder = Box(parent, "deposit-locate-holder", x, y, size.x, size.y);
            // The holder is scaled by 22/60, so a 60 px clone draws at 22 px, matching the text
            // fallback.
            holder.localScale = Vector3.one * (22f / 60f);
            var button = CloneStyledButton(holder, model, 0, 0, size.x, size.y, action);
            button.name = "deposit-locate";
            var icon = button.transform.Find("icon")?.GetComponent<Image>();
            if (icon != null) icon.sprite = symbol;
            button.tips.delay = .7f; button.tips.corner = 3;
            button.tips.offset = new(18, -20);
            return button;
        }
        /// <summary>
        /// Clones a native button into place and rewires it for this panel. The template is
        /// instantiated under an inactive staging box so it stays dormant until fully reset; the
        /// staging box is destroyed once the clone has moved out.
        /// </summary>
        private static UIButton CloneStyledButton(RectTransform parent, UIButton template,
            float x, float y, float w, float h, Action action) {
            var staging = Box(parent, "native-control-staging", 0, 0, 0, 0);
            staging.gameObject.SetActive(false);
            var button = Instantiate(template, staging, false);
            var rect = (RectTransform)button.transform;
            button.gameObject.SetActive(false);
            // Reparented while still inactive, so the clone is not shown before its localizers,
            // tips and listeners are cleared.
            rect.SetParent(parent, false);
            Destroy(staging.gameObject);
            Place(rect, x, y, w, h);
            foreach (var localizer in button.GetComponentsInChildren<Localizer>(true))
                DestroyImmediate(localizer);
            // Clearing the event receiver and the Button listeners leaves the UIButton click event
            // added below as the only action.
            button.eventReceiver = null;
            button.tips.tipTitle = button.tips.tipText = "";
            button.highlighted = false;
            if (button.button != null) {
                button.button.onClick = new();
                button.button.navigation = new() { mode = Navigation.Mode.None };
                button.button.interactable = true;
            }
            // Like every click path here, the action runs only while the application has focus and
            // no message box is open.
            button.onClick += _ => {
                if (Application.isFocused && UIMessageBox.activeCount == 0) action();
            };
            button.gameObject.SetActive(true);
            return button;
        }
        /// <summary>
        /// Binds pooled tiles to the entries in view. When the first visible row changes every
        /// visible tile is rebound; otherwise only the locate buttons of visible deposit rows
        /// refresh, so the rest of the list costs nothing per frame.
        /// </summary>
        private void BindDepositTiles() {
            var entries = depositList.Entries; int first = BatchPanelLayout.FirstDepositRow(
                depositContent.anchoredPosition.y, entries.Count, layoutRows);
            // page is also true after a rebuild, because UpdateDeposits resets firstRow to -1.
            bool page = firstRow != first;
            firstRow = first;
            for (int slot = 0; slot < depositTiles.Count; slot++) {
                var tile = depositTiles[slot]; int index = first + slot;
                // As in the gas view, slots 0 through layoutRows can show rows, and slots past the
                // end of the list are hidden.
                bool visible = slot <= layoutRows && index < entries.Count;
                if (tile.Root.gameObject.activeSelf != visible)
                    tile.Root.gameObject.SetActive(visible);
                // Hidden tiles are marked unbound so a click reaching them between rebinds is
                // ignored.
                tile.Bound = visible;
                if (!visible) continue;
                // Content is rewritten only on a page change, since entries are replaced only by a
                // rebuild, which also forces a page change.
                if (page) {
                    var item = tile.Item = entries[index];
                    Move(tile.Root, index * Left);
                    var vein = LDB.veins.Select((int)item.Type);
                    tile.Icon.sprite = vein?.iconSprite
                        ?? LDB.items.Select(vein?.MiningItem ?? 0)?.iconSprite;
                    tile.Icon.enabled = tile.Icon.sprite != null;
                    // Deposit rows under a summary shift right by 20 px: icon at 44 instead of 24
                    // and name at 68 instead of 48, with the name narrowed to end at 212.
                    float iconShift = item.IsSummary ? 0 : 20;
                    // 矿种图标也进入展开手柄之后；常态行右移 20px。
                    var iconRect = tile.Icon.rectTransform;
                    iconRect.anchoredPosition = new(Left + iconShift,
                        iconRect.anchoredPosition.y);
                    float nameX = 48 + iconShift;
                    float nameWidth = 212 - nameX;
                    tile.NameSlot.anchoredPosition = new(nameX, 0);
                    tile.NameSlot.sizeDelta = new(nameWidth, Left);
                    ((RectTransform)tile.Name.transform).sizeDelta = new(nameWidth, Left);
                    string label = PanelText.Mineral(item.Type, PanelText.UsesChinese(
                        Localization.CurrentLanguageLCID));
                    // Summary rows show the mineral with its group count, for example "Iron (3
                    // deposits)"; deposit rows show the mineral name alone.
                    TextIs(tile.Name, item.IsSummary
                        ? L($"{label}（{item.GroupCount} 簇）", $"{label} ({item.GroupCount} deposits)")
                        : label);
                    tile.Name.fontSize = 14;
                    // The name restarts at 14 points on every bind and shrinks one point at a time
                    // to 8 to fit the column.
                    while (tile.Name.fontSize > 8 && tile.Name.preferredWidth > nameWidth)
                        tile.Name.fontSize--;
                    // Only summary rows take clicks on the row body, which folds or expands the
                    // group.
                    tile.SummaryHit.Type = item.Type; tile.SummaryHit.enabled = item.IsSummary;
                    tile.Background.raycastTarget = item.IsSummary;
                    tile.Background.color = item.IsSummary
                        ? new(1, 1, 1, .09f) : new(0, 0, 0, .2f);
                    tile.SummaryEdges.gameObject.SetActive(item.IsSummary);
                    tile.Fold.gameObject.SetActive(item.IsSummary);
                    if (item.IsSummary) {
                        TextIs(tile.FoldCaption, item.Collapsed ? "▶" : "▼");
                        tile.Fold.tips.tipTitle = item.Collapsed
                            ? L("展开矿簇", "Expand deposits") : L("收起矿簇", "Collapse deposits");
                    }
                    tile.Navigate.gameObject.SetActive(!item.IsSummary);
                    // Deposit rows show a two-digit ordinal, so 7 becomes "#07"; summary rows show
                    // none.
                    TextIs(tile.Ordinal, item.IsSummary ? "" : "#" + item.Ordinal.ToString("D2"));
                    tile.Total.color = tile.Covered.color = item.FullyCovered
                        ? FullCoverageInk : Ink;
                    tile.Bindings.color = item.HasOverlappingCoverage ? OverlapInk : Ink;
                    TextIs(tile.Total, item.Total.ToString()); TextIs(tile.Covered, item.Covered.ToString());
                    TextIs(tile.Bindings, item.Bindings.ToString());
                    BindMining(tile, item.Mining);
                }
                // Runs on every call for visible deposit rows, even without a page change, because
                // navigation can start or stop at any time.
                if (!tile.Item.IsSummary) {
                    // 只刷新可见定位控件的状态。
                    // `rowActive` 可能访问游戏数据，绝不能每帧遍历全部矿簇。
                    var row = tile.Item.Row;
                    // Asked only for rows in view, so the game data behind rowActive is read for
                    // at most layoutRows + 1 rows.
                    bool active = rowActive?.Invoke(listPlanet, row.Type, row.Group) == true;
                    bool valid = CursorSite.HasPoint(row.Position);
                    State(tile.Navigate, valid, active);
                    string caption = active ? L("取消矿簇导航", "Stop navigation")
                        : L("定位矿簇", "Locate Deposit");
                    // The tooltip is replaced and refreshed only when its caption changes, so an
                    // open tip is not reset every frame.
                    if (tile.Navigate.tips.tipTitle != caption) {
                        tile.Navigate.tips.tipTitle = caption;
                        tile.Navigate.tips.tipText = active
                            ? L("取消定位和自动前往。", "Stop navigation to the deposit.")
                            : L("定位矿簇并自动前往。", "Locate and travel to the deposit.");
                        tile.Navigate.UpdateTip();
                    }
                }
            }
        }
        /// <summary>
        /// Builds one pooled row with all columns: fold button, ordinal, icon, name, three counts,
        /// machine badges, rate and locate button. Each click handler reads tile.Item when clicked,
        /// so rebinding the tile redirects the buttons without rewiring.
        /// </summary>
        private DepositTile CreateDepositTile() {
            var root = Box(depositRowsRoot, "deposit-row", 0, 0, depositRowWidth, Left);
            var tile = new DepositTile { Root = root };
            // Shared by the fold button and the row body; acts only for a bound summary row in an
            // open window, then marks the list for rebuild.
            void ToggleFold() {
                var item = tile.Item;
                if (!active || !tile.Bound || !item.IsSummary) return;
                depositList.ToggleGroup(item.Type);
                depositListDirty = true;
            }
            tile.Background = Paint(root, new(1, 1, 1, .025f));
            tile.SummaryEdges = Box(root, "summary-edges", 0, 0, depositRowWidth, Left);
            Paint(Box(tile.SummaryEdges, "top-edge", 0, 0, depositRowWidth, SummaryEdgePx),
                SummaryEdgeInk);
            Paint(Box(tile.SummaryEdges, "bottom-edge", 0, Left - SummaryEdgePx,
                depositRowWidth, SummaryEdgePx), SummaryEdgeInk);
            tile.SummaryEdges.gameObject.SetActive(false);
            // The row body button stays disabled until BindDepositTiles binds a summary row.
            tile.SummaryHit = root.gameObject.AddComponent<SummaryRowButton>();
            tile.SummaryHit.targetGraphic = tile.Background;
            tile.SummaryHit.transition = Selectable.Transition.None;
            tile.SummaryHit.navigation = new() { mode = Navigation.Mode.None };
            tile.SummaryHit.enabled = false;
            ResetClick(tile.SummaryHit, ToggleFold);
            tile.Ordinal = Label(root, "", 11, Hint, 4, 0, 36, Left, TextAnchor.MiddleRight);
            tile.Icon = Paint(Box(root, "resource", Left, 3, 18, 18), Color.white);
            tile.Icon.preserveAspect = true;
            const float NameColumnWidth = 164;
            tile.NameSlot = Box(root, "deposit-name", 48, 0, NameColumnWidth, Left);
            tile.NameSlot.gameObject.AddComponent<RectMask2D>();
            tile.Name = Label(tile.NameSlot, "", 14, Ink, 0, 0, NameColumnWidth, Left);
            tile.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
            tile.Name.verticalOverflow = VerticalWrapMode.Overflow;
            // Places a 52 px right-aligned number ending at the given x: Total ends at 278,
            // Covered at 384, Bindings at 500, under the headings built in BuildDepositList.
            Text Number(float right) => Label(root, "", 14, Ink, right - 52, 0,
                52, Left, TextAnchor.MiddleRight);
            tile.Total = Number(278); tile.Covered = Number(384); tile.Bindings = Number(500);
            var rate = Box(root, "mining-rate", 624f, 0f, 88f, Left);
            rate.gameObject.AddComponent<RectMask2D>();
            tile.Rate = Label(rate, "", 13, Ink, 0, 0, 88, Left, TextAnchor.MiddleRight);
            tile.Rate.horizontalOverflow = HorizontalWrapMode.Overflow;
            // All three badges start at 578; BindMining moves the small-miner badge when a
            // large-miner badge is shown.
            tile.Small = BuildBadge(root, 578, 2301);
            tile.Large = BuildBadge(root, 578, 2316);
            tile.Oil = BuildBadge(root, 578, 2307);
            tile.Fold = NativeCompactButton(root, 3f, 2f, 18f, 20f, "▼",
                ToggleFold, out tile.FoldCaption);
            // The locate button sits 8 px from the row's right edge, 22 px wide.
            float navigateX = depositRowWidth - 8 - 22;
            tile.Navigate = DepositNavigateButton(root, navigateX, 1f,
                () => {
                    if (active && tile.Bound && !tile.Item.IsSummary && listPlanet != null)
                        rowNavigate?.Invoke(listPlanet, tile.Item.Row);
                });
            return tile;
        }
        /// <summary>
        /// Badge holder 32 px wide with an 18 px icon; the count label overlaps its lower part and
        /// gets a dark outline to stay readable over the icon.
        /// </summary>
        private MachineBadge BuildBadge(RectTransform parent, float x, int proto) {
            var holder = Box(parent, "miner-count", x, 0, 32, Left);
            var icon = Paint(Box(holder, "miner-icon", 0, 2, 18, 18), Color.white);
            icon.sprite = LDB.items.Select(proto)?.iconSprite; icon.preserveAspect = true;
            icon.enabled = icon.sprite != null;
            var text = Label(holder, "", 10, Color.white, 0, 11, Left, 12, TextAnchor.MiddleRight);
            text.gameObject.AddComponent<Outline>().effectColor = new(0, 0, 0, .9f);
            return new MachineBadge { Root = holder, Count = text };
        }
        /// <summary>
        /// Updates the deposit list for the current planet and selection. Grouping runs only when
        /// the planet, selection, fold or sort state, rows array or layout changes; otherwise only
        /// the tile binding runs.
        /// </summary>
        internal void UpdateDeposits(PlanetData local, DepositRow[] rows,
            HashSet<EVeinType> types, int maxRows, Action<PlanetData, DepositRow> navigate,
            Func<PlanetData, EVeinType, int, bool> isNavigating) {
            rowNavigate = navigate;
            rowActive = isNavigating;
            // A different planet object counts as a selection change too, which resets the scroll
            // to the top.
            bool newPlanet = listPlanet != local;
            bool selectionChanged = newPlanet || !listSelection.SetEquals(types);
            // The grid is built from the mineral type count and the parent height, so it matches
            // the filter strip that RebuildFilters sized.
            var grid = new BatchPanelLayout(width, ore.Count, maxRows,
                root.parent is RectTransform parent ? parent.rect.height : 0);
            bool relayout = layoutRows != grid.DepositViewportRows
                || layoutTop != grid.DepositTop;
            if (relayout)
                ApplyDepositLayout(grid);
            // Non-short-circuit ORs evaluate every check, including the reference comparison of
            // the rows array.
            if ((selectionChanged | depositListDirty | !ReferenceEquals(rows, lastDeposits)) | relayout) {
                // Fold state belongs to a planet, so a planet change clears the groups before
                // rebuilding.
                if (newPlanet) depositList.ResetGroups();
                listPlanet = local; lastDeposits = rows; depositListDirty = false;
                listSelection.Clear();
                // With no planet the selection stays empty, so no deposits are listed.
                if (local != null) listSelection.UnionWith(types);
                // 组合缓存/聚合分组只在输入改变时发生；翻页不会重复分组。
                depositList.Rebuild(rows, listSelection);
                // Fold-all and sort buttons are disabled on an empty list; the active sort column
                // shows ▼ or ▲ for its direction and the others show ↕.
                int total = depositList.Entries.Count;
                State(foldAll, total > 0, false);
                TextIs(foldAllCaption, depositList.AllCollapsed
                    ? L("全部展开", "Expand all") : L("全部折叠", "Collapse all"));
                for (int i = 0; i < depositSorts.Length; i++) {
                    bool on = (int)depositList.Sort == i + 1;
                    State(depositSorts[i].Button, total > 0, on);
                    TextIs(depositSorts[i].Caption,
                        on ? depositList.Descending ? "▼" : "▲" : "↕");
                }
                // The scrollbar is shown only when there are more entries than viewport rows.
                SetVisible(depositTrack, total > layoutRows);
                depositContent.sizeDelta = new(depositRowWidth, grid.DepositContentHeight(total));
                // A selection change returns to the top; other rebuilds keep the offset, clamped
                // to the new content height.
                float nextOffset = selectionChanged ? 0 : depositContent.anchoredPosition.y;
                depositScroll.StopMovement();
                depositContent.anchoredPosition = new(0, Mathf.Clamp(nextOffset, 0, depositContent.sizeDelta.y - grid.DepositViewportHeight));
                while (depositTiles.Count < Math.Min(total, layoutRows + 1)) depositTiles.Add(CreateDepositTile());
                // The pool grown just above holds at most layoutRows + 1 tiles; resetting firstRow
                // makes BindDepositTiles rewrite every visible tile with the rebuilt entries.
                firstRow = -1;
                SetVisible(depositEmpty, total == 0);
                // The empty text explains why: no planet yet, no type selected while deposits
                // exist, or no deposit matching the selection.
                TextIs(depositEmpty, local is null ? L("等待读取本地矿簇", "Waiting for local deposits")
                    : types.Count == 0 && rows.Length != 0 ? L("在上方选择矿物种类", "Choose mineral types above")
                    : L("没有匹配的矿簇", "No matching deposits"));
            }
            BindDepositTiles();
        }
        /// <summary>
        /// Applies a new vertical layout from BatchPanelLayout to the list, the mode and status
        /// lines and the window height. Both views share these objects, so the deposit and gas
        /// paths both call it.
        /// </summary>
        private void ApplyDepositLayout(BatchPanelLayout grid) {
            layoutRows = grid.DepositViewportRows; layoutTop = grid.DepositTop;
            Move(depositSection, grid.DepositTop);
            // The section height is the 26 px header plus the viewport.
            depositSection.sizeDelta = new(inner, 26 + grid.DepositViewportHeight);
            ((RectTransform)depositScroll.transform).sizeDelta =
                new(inner, grid.DepositViewportHeight);
            depositViewport.sizeDelta = new(depositRowWidth, grid.DepositViewportHeight);
            depositTrack.sizeDelta = new(9, grid.DepositViewportHeight);
            Move(mode, grid.SummaryTop);
            Move(status, grid.SummaryTop + 26); Move(cancel, grid.SummaryTop + 26);
            ResizeMain(grid.WindowHeight);
        }
        private void ResizeMain(float height) {
            // Skipped when the height is unchanged, so the position is not adjusted on every
            // layout.
            if (root.sizeDelta.y == height) return;
            // 打开时以底边对齐换高，并夹在父层范围内。
            if (active) {
                // With the centered pivot the new y moves by half the height change. Example:
                // growing from 270 to 370 at y 0 gives y -50, so the top edge stays at 135 while
                // the window extends downward.
                float bottom = root.anchoredPosition.y - (height - root.sizeDelta.y) * (1 - root.pivot.y);
                // Clamping applies only when the parent is taller than the window, and keeps the
                // whole window inside the parent.
                if (root.parent is RectTransform panelParent
                    && panelParent.rect.height > height)
                    bottom = Mathf.Clamp(bottom,
                        -panelParent.rect.height * .5f + height * root.pivot.y,
                        panelParent.rect.height * .5f - height * (1 - root.pivot.y));
                // A closed window only changes size; it is not repositioned.
                root.anchoredPosition = new(root.anchoredPosition.x, bottom);
            }
            root.sizeDelta = new(width, height);
        }
        /// <summary>
        /// Creates a top-left anchored text block in the panel font.
        /// </summary>
        private Text Label(RectTransform parent, string text, int size, Color color,
            float x, float y, float w, float h, TextAnchor alignment = TextAnchor.MiddleLeft) {
            var block = Box(parent, "text", x, y, w, h).gameObject.AddComponent<Text>();
            block.font = font; block.text = text; block.fontSize = size;
            block.alignment = alignment; block.color = color;
            // Rich text is off so names are shown literally, and raycasts are off so labels never
            // block clicks on what lies under them.
            block.supportRichText = false; block.raycastTarget = false;
            return block;
        }
        /// <summary>
        /// Text button styled from the Dyson editor's first orbit button when available, or a plain
        /// button otherwise; either way it gets the panel font, 14-point centered text and this
        /// panel's transitions.
        /// </summary>
        private UIButton ButtonAt(RectTransform parent, string caption, float x, float y,
            float w, float h, Action action, bool pointerOnly = false) {
            // Nested null checks fall back to a null template when any part of that editor path is
            // absent.
            var model = game.dysonEditor?.controlPanel?.hierarchy?.swarmPanel?.orbitButtons is { } buttons
                ? buttons.Length > 0 ? buttons[0] : null : null;
            var button = BaseButton(parent, model, x, y, w, h, action, pointerOnly);
            // 仅隐藏装饰框；保留游戏的高亮偏移/漫射、点击、淡入淡出计算。
            button.transform.Find("frame")?.gameObject.SetActive(false);
            var text = button.transform.Find("Text")?.GetComponent<Text>()
                ?? Label((RectTransform)button.transform, "", 14, Ink, 0, 0, w, h,
                    TextAnchor.MiddleCenter);
            // 这个 Text 克隆自原版按钮；移除其上的本地化器。
            foreach (var localizer in text.GetComponents<Localizer>())
                DestroyImmediate(localizer);
            // The caption is inset 2 px on each side.
            Place(text.rectTransform, 2, 0, w - 4, h);
            text.font = font; text.fontSize = 14; text.text = caption;
            text.raycastTarget = false;
            text.resizeTextForBestFit = false;
            text.alignment = TextAnchor.MiddleCenter;
            var background = button.GetComponent<Image>();
            Configure(button, background, text);
            return button;
        }
        /// <summary>
        /// Square icon button cloned from the option window's first building-warning button when
        /// present; every child except the icon image is hidden.
        /// </summary>
        private static UIButton Icon(RectTransform parent, Sprite sprite, string tip,
            float x, float y, Action action, out Image image) {
            var model = UIRoot.instance?.optionWindow?.buildingWarnButtons is { } prefabs
                ? prefabs.Length > 0 ? prefabs[0] : null : null;
            var button = BaseButton(parent, model, x, y, IconSize, IconSize, action);
            var rect = (RectTransform)button.transform;
            image = rect.Find("image")?.GetComponent<Image>()
                ?? Paint(Box(rect, "image", 1, 1, IconSize - 2, IconSize - 2), Color.white);
            // Any decorative children of the template are hidden, leaving the background and the
            // icon.
            for (int i = 0; i < rect.childCount; i++) {
                var child = rect.GetChild(i);
                if (child != image.transform) child.gameObject.SetActive(false);
            }
            Place(image.rectTransform, 1, 1, IconSize - 2, IconSize - 2);
            image.sprite = sprite; image.preserveAspect = true;
            image.raycastTarget = false;
            Configure(button, button.GetComponent<Image>(), null);
            button.tips.tipTitle = tip; button.tips.delay = .35f;
            return button;
        }
        /// <summary>
        /// Common button base: clones the sample or creates an empty button, places it, and makes
        /// sure it has an Image background and a Unity Button wired to this UIButton. The Button's
        /// own transition is off because UIButton's transitions color the graphics.
        /// </summary>
        private static UIButton BaseButton(RectTransform parent, UIButton sample,
            float x, float y, float w, float h, Action action,
            bool pointerOnly = false) {
            // With a sample, Instantiate copies its position, which Place then overrides.
            var button = sample != null ? Instantiate(sample, parent, false)
                : Box(parent, "button", x, y, w, h).gameObject.AddComponent<UIButton>();
            var rect = (RectTransform)button.transform;
            Place(rect, x, y, w, h);
            // Cloned samples keep their Image; new buttons get the dark list background with
            // raycasts on so the button can be clicked.
            var background = rect.GetComponent<Image>() ?? Paint(rect, ListInk, true);
            background.raycastTarget = true;
            var selectable = rect.GetComponent<Button>() ?? rect.gameObject.AddComponent<Button>();
            selectable.targetGraphic = background;
            selectable.transition = Selectable.Transition.None;
            selectable.navigation = new() { mode = Navigation.Mode.None };
            selectable.interactable = true;
            // Links the UIButton to its Unity Button, which State reads to enable and disable the
            // control.
            button.button = selectable;
            button.eventReceiver = null;  // 忽略情境窗/电网包覆等父面板状态。
            button.tips.tipTitle = button.tips.tipText = "";
            button.gameObject.SetActive(true);
            if (pointerOnly) {
                // 复用游戏按钮的高亮曲线、按压缩放和不可用色，但不播放游戏点击声。
                // 不同于侧栏按钮的一次性确认，密铺能重复扫描，必须保持可重复点击。
                selectable.onClick = new();
                button.onClick += _ => {
                    if (Application.isFocused && UIMessageBox.activeCount == 0) action();
                };
            } else ResetClick(selectable, action);
            return button;
        }
        /// <summary>
        /// Icon buttons get one transition on the background; text buttons also recolor the
        /// caption, which darkens while highlighted.
        /// </summary>
        private static void Configure(UIButton button, Image background, Text text) {
            button.transitions = text == null
                ? new[] { Transition(background, new(.1f, .1f, .1f, .68f), new(1, .68f, .39f, .55f)) }
                : new[] { Transition(background, new(.1f, .1f, .1f, .68f),
                    new(.9906f, .5897f, .3691f, .4f)),
                    Transition(text, new(1, 1, 1, .6f), new(.2f, .1f, .1f, .9f)) };
            button.RefreshTransitionsImmediately();
        }
        /// <summary>
        /// Derives hover as 18% toward white, pressed as 28% toward white and disabled as the same
        /// color at 46% alpha; size changes are turned off. Example: the icon background alpha 0.68
        /// becomes 0.3128 when disabled.
        /// </summary>
        private static UIButton.Transition Transition(Graphic target, Color ordinary, Color highlighted)
            => new() { target = target, normalColor = ordinary,
                mouseoverColor = Color.Lerp(ordinary, Color.white, .18f),
                pressedColor = Color.Lerp(ordinary, Color.white, .28f),
                disabledColor = new(ordinary.r, ordinary.g, ordinary.b, ordinary.a * .46f),
                damp = .45f, highlightColorOverride = highlighted,
                mouseoverSize = 1, pressedSize = 1, highlightSizeMultiplier = 1 };
        /// <summary>
        /// Assigns only when the alpha differs, since these icons are updated every frame.
        /// </summary>
        private static void InkIcon(Image image, float alpha) {
            var color = new Color(1, 1, 1, alpha); if (image.color != color) image.color = color;
        }
        /// <summary>
        /// Replaces all listeners; the action runs only while the application has focus and no
        /// message box is open.
        /// </summary>
        private static void ResetClick(Button button, Action action) {
            button.onClick = new();
            button.onClick.AddListener(() => {
                if (Application.isFocused && UIMessageBox.activeCount == 0) action();
            });
        }
        /// <summary>
        /// Skips the transition refresh when neither interactable nor highlight changes; a null
        /// control or one without a Button is ignored.
        /// </summary>
        private static void State(UIButton control, bool enable, bool highlight = false) {
            if (control is null || control.button is null) return;
            if (control.button.interactable == enable && control.highlighted == highlight) return;
            control.button.interactable = enable;
            control.highlighted = highlight;
            control.RefreshTransitionsImmediately();
        }
        private static void TextIs(Text target, string value) {
            if (target.text != value) target.text = value;
        }
        /// <summary>
        /// Positions are measured downward from the parent's top, so y is stored negated.
        /// </summary>
        private static void Move(Component c, float y) {
            var r = (RectTransform)c.transform;
            r.anchoredPosition = new(r.anchoredPosition.x, -y);
        }
        /// <summary>
        /// New boxes take the parent's layer so they render with the rest of the UI.
        /// </summary>
        private static RectTransform Box(RectTransform parent, string name,
            float x, float y, float w, float h) {
            var box = new GameObject(name, typeof(RectTransform))
                { layer = parent.gameObject.layer }.transform as RectTransform;
            box.SetParent(parent, false); Place(box, x, y, w, h); return box;
        }
        /// <summary>
        /// Top-left anchor and pivot make x and y offsets from the parent's top-left corner; scale
        /// is reset because clones may carry a template's scale.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float w, float h) {
            rect.localScale = Vector3.one;
            rect.anchorMin = rect.anchorMax = rect.pivot = new(0, 1);
            rect.anchoredPosition = new(x, -y); rect.sizeDelta = new(w, h);
        }
        /// <summary>
        /// Raycasts are off unless asked for, so painted backgrounds do not block clicks by
        /// default.
        /// </summary>
        private static Image Paint(RectTransform rect, Color color, bool raycast = false) {
            var paint = rect.gameObject.AddComponent<Image>();
            paint.color = color; paint.raycastTarget = raycast; return paint;
        }
    }
}
