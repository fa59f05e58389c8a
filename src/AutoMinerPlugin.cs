/*
 * Runs a game plugin that places mining equipment, either at one site under the cursor or across
 * the whole local planet. Awake binds and migrates the config entries, builds the batch panel and
 * installs Harmony patches on camera input and the UI update. Each LateUpdate ticks deposit
 * navigation, then the batch panel and planet batch, then at most one of these: a dense panel
 * search, the single-site ore search held in job, an immediate oil placement, or an extractor
 * rotation. While job or planetBatch is set, no new placement or batch starts. Confirmation
 * dialogs only store an action in confirmedBatch, which runs on a later frame once every message
 * box has closed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AutoMiner.Planning;

namespace AutoMiner
{
    /// <summary>
    /// Static members reach the live plugin through instance, so every static accessor below yields
    /// null or false before Awake and after OnDestroy.
    /// </summary>
    [BepInPlugin(Guid, "AutoMiner", Version)]
    [BepInProcess("DSPGAME.exe")]
    public sealed class AutoMinerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Ticked at the start of every LateUpdate, toggled from deposit rows in the panel, and
        /// disposed in OnDestroy.
        /// </summary>
        readonly DepositNavigation navigation = new DepositNavigation();
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
        /// installed here.
        /// </summary>
        public const string Guid = "SeldeVia.dsp.AutoMiner";
        public const string Version = "0.3.0";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object.
        /// </summary>
        static AutoMinerPlugin instance;
        ConfigEntry<KeyboardShortcut> place;
        ConfigEntry<KeyboardShortcut> turn, openPanel;
        ConfigEntry<bool> details, allowOutsideRange, replaceExisting, replacePlanet;
        ConfigEntry<bool> layFoundation, denseSmall, restoreBuried;
        ConfigEntry<int> smallMinimum, maxDepositRows;
        Harmony patches;
        /// <summary>
        /// The running ore search, either single-site or dense. A non-null value blocks new
        /// placements, planet batches and dense starts until Stop disposes it.
        /// </summary>
        OreWork job;
        /// <summary>
        /// Together with the next three fields, this snapshots the planet, factory, world and
        /// player at the moment a dense panel search started. A non-null densePanelPlanet marks job
        /// as a dense search, and SameDenseWorld compares the snapshot with live game state every
        /// frame.
        /// </summary>
        PlanetData densePanelPlanet;
        PlanetFactory densePanelFactory;
        GameData densePanelWorld;
        Player densePanelPlayer;
        NativePanel panel;
        /// <summary>
        /// Planet-wide run. While it is non-null, LateUpdate skips the placement and rotation
        /// shortcuts.
        /// </summary>
        PlanetBatch planetBatch;
        /// <summary>
        /// Factory that the current depositRows and collectorCensus were read from. A different
        /// factory on the same planet counts as a changed world.
        /// </summary>
        PlanetFactory censusFactory;
        /// <summary>
        /// censusPlanet pairs with censusFactory. panelPlanet is the displayable planet from the
        /// last panel update. summaryPlanet is the planet that batchSummary belongs to, so an old
        /// summary is not shown on another planet.
        /// </summary>
        PlanetData panelPlanet, summaryPlanet, censusPlanet;
        UIGame sampledPanelUi;
        /// <summary>
        /// Throttled sample of whether a fullscreen overlay blocks the batch controls. It is
        /// resampled only when Due says so.
        /// </summary>
        BatchScreenSample batchScreen;
        /// <summary>
        /// panelReplace is the replacePlanet value seen at the last panel refresh; StartPlanetBatch
        /// refuses if the live setting no longer matches. censusSolid and censusOil record whether
        /// visible solid or oil veins were found.
        /// </summary>
        bool panelReplace, censusSolid, censusOil;
        /// <summary>
        /// Earliest frame at which an unforced census may run again on an unchanged planet and
        /// factory.
        /// </summary>
        int nextCensusFrame;
        PanelMessage batchSummary;
        /// <summary>
        /// Shown by the panel only while censusPlanet and censusFactory match the displayed planet;
        /// otherwise an empty array is passed.
        /// </summary>
        DepositRow[] depositRows = Array.Empty<DepositRow>();
        CollectorCensus collectorCensus = CollectorCensus.Empty;
        /// <summary>
        /// scannedTypes is rebuilt on each census from visible veins plus deposit rows. censusTypes
        /// is the reconciled list of types offered by the filter.
        /// </summary>
        readonly HashSet<EVeinType> censusTypes = new HashSet<EVeinType>(), scannedTypes = new HashSet<EVeinType>();
        /// <summary>
        /// Vein types the user has selected. A batch copies it at start, so later edits do not
        /// affect a running batch.
        /// </summary>
        readonly HashSet<EVeinType> solidFilter = new HashSet<EVeinType>();
        /// <summary>
        /// Deferred action set from a message box response. UpdatePlanetBatch runs and clears it on
        /// the first frame with no message box open.
        /// </summary>
        Action confirmedBatch;
        internal static ConfigEntry<KeyboardShortcut> PanelKeyEntry => instance?.openPanel;
        internal static ConfigEntry<KeyboardShortcut> PlaceKeyEntry => instance?.place;
        internal static ConfigEntry<KeyboardShortcut> RotateKeyEntry => instance?.turn;
        /// <summary>
        /// True only when the plugin exists, the entry is bound and its value is true.
        /// </summary>
        internal static bool ReplacementEnabled => instance?.replaceExisting?.Value == true;
        internal static ConfigEntry<bool> FoundationEnabledEntry => instance?.layFoundation;
        internal static ConfigEntry<bool> AllowOutsideRangeEntry => instance?.allowOutsideRange;
        internal static ConfigEntry<bool> ReplaceExistingEntry => instance?.replaceExisting;
        internal static ConfigEntry<bool> PlanetReplaceEntry => instance?.replacePlanet;
        internal static ConfigEntry<bool> SearchLogEntry => instance?.details;
        internal static ConfigEntry<int> SmallMinimumEntry => instance?.smallMinimum;
        internal static ConfigEntry<int> MaxDepositRowsEntry => instance?.maxDepositRows;
        internal static ConfigEntry<bool> DenseSmallEntry => instance?.denseSmall;
        internal static ConfigEntry<bool> RestoreBuriedEntry => instance?.restoreBuried;
        /// <summary>
        /// Builds a display string such as "Ctrl+Mouse 4": LeftControl becomes Ctrl, and Mouse3 is
        /// numbered Mouse3 − Mouse0 + 1 = 4.
        /// </summary>
        internal static string FormatKey(KeyboardShortcut value)
        {
            // An unset main key short-circuits to the localized "not set" text and ignores any
            // modifiers.
            if (value.MainKey == KeyCode.None) return Local("未设置", "Not set");
            var parts = new List<string>();
            // Left and right variants collapse to one name; any other modifier key is shown by its
            // enum name.
            foreach (var modifier in value.Modifiers)
                parts.Add(modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl ? "Ctrl"
                    : modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt ? "Alt"
                    : modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift ? "Shift" : modifier.ToString());
            // Mouse2 gets its own label, Mouse3 to Mouse6 are numbered from one, and every other
            // key, including Mouse0 and Mouse1, falls back to its enum name.
            parts.Add(value.MainKey == KeyCode.Mouse2 ? Local("鼠标中键", "Middle mouse")
                : value.MainKey >= KeyCode.Mouse3 && value.MainKey <= KeyCode.Mouse6 ? Local($"鼠标键 {(int)value.MainKey - (int)KeyCode.Mouse0 + 1}", $"Mouse {(int)value.MainKey - (int)KeyCode.Mouse0 + 1}")
                : value.MainKey.ToString());
            return string.Join("+", parts);
        }
        internal static bool FoundationEnabled => instance?.layFoundation?.Value == true;
        /// <summary>
        /// Binds entries in a fixed order. Each of the three one-time migrations is guarded by its
        /// own bool entry, which is set to true afterwards, so it runs at most once per config
        /// file.
        /// </summary>
        void Awake()
        {
            instance = this;
            place = Config.Bind("Keys", "Place", ShortcutInput.PlaceDefault, "手持采矿设备时自动铺设，默认 Alt+Q。 / Place the held mining equipment. Default: Alt+Q.");
            turn = Config.Bind("Keys", "RotateExtractor", ShortcutInput.RotateDefault, "旋转光标所指未接线的萃取站（实体、绿模、白模），无需手持；默认 Alt+R。 / Rotate the disconnected extractor under the cursor, built or planned, without holding one. Default: Alt+R.");
            openPanel = Config.Bind("Keys", "OpenPanel", ShortcutInput.PanelDefault, "开关批量采矿面板，默认 Ctrl+Q。置顶时此键不关闭。 / Toggle the batch mining window (default Ctrl+Q). Does not close it when pinned.");
            // On first run the panel shortcut is passed through MigratePanelDefault together with
            // the current place and rotate shortcuts.
            var openPanelMigrated = Config.Bind("Keys", "CtrlQDefaultMigrated", false, "记录旧版 Ctrl+S 默认值是否已迁移。 / Tracks migration from the old Ctrl+S panel default.");
            if (!openPanelMigrated.Value)
            {
                openPanel.Value = ShortcutInput.MigratePanelDefault(openPanel.Value, place.Value, turn.Value);
                openPanelMigrated.Value = true;
            }
            // Rewrites the place and rotate shortcuts with MigrateDefault, passing Q and R
            // respectively along with their new defaults.
            var migrated = Config.Bind("Keys", "ShortcutSchemaMigrated", false, "旧版默认热键已迁移，请保持原值。 / Tracks migration of old default shortcuts; leave unchanged.");
            if (!migrated.Value)
            {
                place.Value = ShortcutInput.MigrateDefault(place.Value, KeyCode.Q, ShortcutInput.PlaceDefault);
                turn.Value = ShortcutInput.MigrateDefault(turn.Value, KeyCode.R, ShortcutInput.RotateDefault);
                migrated.Value = true;
            }
            // The place shortcut is migrated away from Mouse2 only when neither the rotate key nor
            // the panel key already uses the new place chord, so no two actions end up sharing it.
            // The flag is set either way.
            var alternateMigrated = Config.Bind("Keys", "AltQDefaultMigrated", false, "记录旧版鼠标中键默认值是否已迁移。 / Tracks the migration from the old middle-mouse placement default.");
            if (!alternateMigrated.Value)
            {
                if (!ShortcutInput.SameChord(turn.Value, ShortcutInput.PlaceDefault)
                    && !ShortcutInput.SameChord(openPanel.Value, ShortcutInput.PlaceDefault))
                    place.Value = ShortcutInput.MigrateDefault(place.Value, KeyCode.Mouse2, ShortcutInput.PlaceDefault);
                alternateMigrated.Value = true;
            }
            details = Config.Bind("Diagnostics", "SearchLog", false, "记录搜索耗时和原版校验结果。 / Log search timings and native build checks.");
            // AcceptableValueRange limits the stored value to the PlacementRules minimum and
            // maximum.
            smallMinimum = Config.Bind("Placement", "SmallMinerMinimumVeins", PlacementRules.DefaultSmallMinimum,
                new ConfigDescription("自动铺设时每台小矿机至少要绑定的本群矿点数。 / Minimum target nodes required per automatically placed Mining Machine.", new AcceptableValueRange<int>(PlacementRules.MinSmallMinimum, PlacementRules.MaxSmallMinimum)));
            maxDepositRows = Config.Bind("Panel", "MaxDepositRows", BatchPanelLayout.DefaultDepositRows,
                new ConfigDescription("设置批量面板矿簇列表的固定行数容量；不足留空，超出时滚动。 / Fixed row capacity of the deposit list; unused space stays blank and extra rows scroll.", new AcceptableValueRange<int>(BatchPanelLayout.MinDepositRows, BatchPanelLayout.MaxDepositRows)));
            denseSmall = Config.Bind("Placement", "DenseSmallMiners", false,
                "为单点小矿机搜索更多位置并尝试局部重排；会花更久。 / Search more poses and repack ordinary miners when targeting one deposit; takes longer.");
            restoreBuried = Config.Bind("Placement", "RestoreBuriedVeins", true,
                "单点铺矿时恢复目标矿簇中符合条件的掩埋固体矿脉，不主动掩埋矿点。 / Restore eligible buried solid veins in the selected deposit without burying any veins.");
            allowOutsideRange = Config.Bind("Placement", "AllowOutsideBuildRange", true, "允许单点自动铺设在机甲范围外排已供料绿模；不改变无人机、拆除或旋转的范围。 / Let single-site placement queue funded prebuilds outside mecha range without changing drone, dismantle, or rotation range.");
            replaceExisting = Config.Bind("Placement", "ReplaceExistingMiners", false, "仅单点铺设大小矿机：关闭时只补铺；开启后可拆目标群的已建矿机，可能连带拆近端传送带。 / Single-site solid miners: append when off; rebuild the target deposit and allow vanilla removal of related belts when on.");
            layFoundation = Config.Bind("Placement", "LayFoundationForBuried", true,
                "缺少地面支撑时，沿用原版地形改造工具的样式和颜色先铺地基。消耗地基和沙土，不掩埋矿脉。 / Lay foundation using the vanilla terrain tool's style and color when ground support is missing. Consumes foundation and soil without burying veins.");
            replacePlanet = Config.Bind("PlanetBatch", "ReplaceExisting", false, "全星铺设是否允许拆旧重铺，默认关闭。开启后每次重铺需确认，保留接线、在途物流和其他受保护设备。 / Allow confirmed demolition during planet-wide placement. Off by default; connected facilities and active logistics are protected.");
            // The panel receives the filter sets and callbacks for batch start, batch cancel, the
            // dense toggle, deposit navigation and the navigation state query. It must exist
            // before LateUpdate, which dereferences panel without a null check.
            panel = new NativePanel(censusTypes, solidFilter, StartPlanetBatch, CancelPlanetBatch, ToggleDensePanel, ToggleDepositNavigation, navigation.IsActive);
            // A missing flatten signature only logs a warning; the rest of the plugin still loads.
            if (!FoundationWork.FlattenAvailable)
                Logger.LogWarning("Unrecognized terrain reform signature; automatic foundation is unavailable.");
            patches = new Harmony(Guid);
            // Failure here is logged, and NativeReach.Available later gates every placement path,
            // so the plugin keeps running without the validator.
            try { NativeReach.Prepare(); }
            catch (Exception e) { Logger.LogWarning("Could not prepare the original mining validator: " + e); }
            try
            {
                // The same SuppressRoll postfix is attached to all three camera getters. Each
                // missing getter is logged and skipped instead of aborting the others.
                var method = AccessTools.Method(typeof(AutoMinerPlugin), nameof(SuppressRoll));
                foreach (var getter in new[] { "_rollLeft", "_rollRight", "_rotate" })
                {
                    var property = AccessTools.PropertyGetter(typeof(VFInput), getter);
                    if (property != null) patches.Patch(property, postfix: new HarmonyMethod(method));
                    else Logger.LogWarning("Missing camera input: " + getter);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Camera input filter unavailable: " + e.Message);
            }
            try
            {
                // Patched only if the getter exists. SuppressBackward zeroes it while the panel
                // chord is held.
                var backward = AccessTools.PropertyGetter(typeof(VFInput), "_moveBackward");
                var suppressBackward = AccessTools.Method(typeof(AutoMinerPlugin), nameof(SuppressBackward));
                if (backward != null) patches.Patch(backward, postfix: new HarmonyMethod(suppressBackward));
            }
            catch (Exception e)
            {
                Logger.LogWarning("Panel movement input filter unavailable: " + e.Message);
            }
            try
            {
                // A prefix on the UI update lets HandlePanelEscape consume Escape for the panel
                // before the game handles it.
                var update = AccessTools.Method(typeof(UIGame), "_OnUpdate");
                if (update == null) Logger.LogWarning("Missing UI update; panel Escape handling is unavailable.");
                else patches.Patch(update, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(AutoMinerPlugin), nameof(HandlePanelEscape))));
            }
            catch(Exception e)
            {
                Logger.LogWarning("Panel Escape handling unavailable: "+e.Message);
            }
            // The build tag is the first 8 hex digits of the assembly module's version id, written
            // in "N" format.
            Logger.LogInfo($"AutoMiner {Version} ready; build={typeof(AutoMinerPlugin).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8)}; panel={openPanel.Value}, placement={place.Value}, extractor rotation={turn.Value}, small-miner minimum={smallMinimum.Value}, placement validator={(NativeReach.Available ? "private-original" : "unavailable")}, remote queue={allowOutsideRange.Value && NativeReach.Available}, planet-wide range={NativeReach.Available}, replace existing miners={replaceExisting.Value}.");
        }
        /// <summary>
        /// Stops the search first, then disposes the batch, panel and navigation, and finally
        /// removes the patches so the static patch handlers stop being called.
        /// </summary>
        void OnDestroy()
        {
            Stop();
            planetBatch?.Dispose();
            planetBatch = null;
            panel?.Dispose();
            navigation.Dispose();
            patches?.UnpatchSelf();
            if (instance == this) instance = null;
        }
        /// <summary>
        /// Sets per-frame priority. Shortcut capture and the batch panel come first. A dense search
        /// then owns the frame. After that a running job, and finally new placement or rotation
        /// requests, are handled.
        /// </summary>
        void LateUpdate()
        {
            try
            {
                navigation.Tick();
                // CaptureInput runs only while the panel is capturing a shortcut, because of the
                // short-circuit, and it reports whether this frame's input was consumed.
                bool capturedPanel = panel.CapturingShortcut && panel.CaptureInput(PanelControlsAvailable(UIRoot.instance?.uiGame));
                // Returns true when the panel shortcut fired this frame. That press is then not
                // also treated as a placement key.
                bool batchBusy = UpdatePlanetBatch(capturedPanel);
                // During a dense search neither the placement nor the rotation shortcut is read;
                // TickDensePanel alone decides whether to continue.
                if (densePanelPlanet != null)
                {
                    TickDensePanel(capturedPanel);
                    return;
                }
                if (batchBusy || capturedPanel || planetBatch != null) return;
                bool place = ShortcutInput.Down(this.place.Value);
                bool turn = ShortcutInput.Down(this.turn.Value);
                // With nothing running and no place press, the only possible action is rotating a
                // hovered extractor.
                if (job == null && !place)
                {
                    if (turn) TryTurn();
                    return;
                }
                // Escape cancels only a running search; without a job it is left to the game.
                if (job != null && Input.GetKeyDown(KeyCode.Escape)) { CancelSearch("escape"); return; }
                // Losing the build-ready world or pointer stops and disposes any running job
                // rather than pausing it.
                if (!Ready(out Player player, out PlanetData planet))
                {
                    if (job != null) Trace($"miner search stopped: input or world unavailable, view={UIGame.viewMode}, focused={Application.isFocused}, onGUI={VFInput.onGUI}, operatingUI={VFInput.onGUIOperate}");
                    Stop();
                    return;
                }
                if (job != null)
                {
                    // A repeated place press re-reads the cursor. Only a request that resolves to
                    // a different deposit cancels the search, and the new search is not started in
                    // the same frame.
                    if (place && job.Current)
                    {
                        if (ForPlacement(player, out BuildTool_Click active)
                            && TryReadPlacementRequest(player, planet, active, LDB.items.Select(player.inhandItemId), out CursorSite cursor, out Vector3 aim, out float yaw)
                            && job.PointsToAnotherDeposit(cursor, aim))
                        {
                            CancelSearch("different deposit requested");
                            return;
                        }
                        Trace("miner search retained: repeated placement request (same or unresolved deposit)");
                    }
                    else if (VFInput._buildConfirm.pressing || VFInput._buildConfirm.onUp)
                    {
                        CancelSearch("manual build confirmation");
                        return;
                    }
                    // Tick returns true when the search is finished, and the job is then disposed.
                    if (job.Tick()) Stop();
                    return;
                }
                // Held or released mouse buttons block starting a new placement this frame.
                if (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0) || Input.GetMouseButton(1)) return;
                if (place && ForPlacement(player, out BuildTool_Click tool))
                {
                    var item = LDB.items.Select(player.inhandItemId);
                    // Uses the click tool's prefab only when the tool is holding the same item;
                    // otherwise the item's own prefab is used.
                    PrefabDesc prefab = tool?.handItem?.ID == item?.ID ? tool.handPrefabDesc ?? item?.prefabDesc : item?.prefabDesc;
                    // Item 2307 must have an oil-miner prefab. Any other item must be a vein
                    // miner, and must be a vein collector exactly when its id is 2316.
                    if (item == null || !item.IsEntity || !item.CanBuild || prefab == null || (item.ID == 2307 ? !prefab.oilMiner : !prefab.veinMiner || prefab.isVeinCollector != (item.ID == 2316))) return;
                    if (!NativeReach.Available)
                    {
                        Notify("建造校验器未初始化，未铺设设备。请查看 BepInEx 日志。",
                            "The build validator did not initialize. No equipment was queued. See the BepInEx log.");
                        return;
                    }
                    if (!TryReadPlacementRequest(player, planet, tool, item, out CursorSite lockedCursor, out Vector3 lockedPivot, out float lockedYaw)) return;
                    // Single-site rules take replaceExisting and denseSmall from config, unlike
                    // the dense panel path, which forces them to false and true.
                    var rules = new PlacementRules(SmallMinimumEntry.Value, allowOutsideRange.Value, replaceExisting.Value, false, denseSmall.Value, restoreBuried.Value);
                    // The foundation warning is reset per request, so each placement can warn
                    // once.
                    FoundationWork.ResetWarn();
                    // Oil extractors are placed immediately in this frame. Solid miners start a
                    // search job that is ticked on later frames.
                    if (item.ID == 2307) OilWork.Place(player, planet, tool, item, prefab, rules, lockedPivot, lockedYaw, lockedCursor);
                    else
                    {
                        job = OreWork.Start(
                        player, planet, tool, item, prefab, rules, lockedCursor,
                        lockedPivot);
                        if (job != null) Notify("正在搜索矿机位置。同矿簇重复按键不会重算，Esc 取消。",
                            "Searching for miner sites. Repeating the same request keeps the search; Esc cancels.");
                    }
                    return;
                }
                if (turn) TryTurn();
            }
            catch (Exception exception)
            {
                Stop();
                CancelPlanetBatch();
                Logger.LogError(exception);
                Notify("AutoMiner 操作中止，请查看 BepInEx 日志并确认现场。",
                    "AutoMiner stopped. Check the site and BepInEx log.");
            }
        }
        void CancelSearch(string reason)
        {
            Trace("miner search cancelled: " + reason);
            Stop();
            Notify("已取消矿机搜索，未改动现场。", "Search cancelled. Nothing was changed.");
        }
        /// <summary>
        /// The field is cleared before Dispose runs, so nothing reached during disposal sees a
        /// half-disposed job. The dense snapshot is cleared too, which ends dense mode.
        /// </summary>
        void Stop()
        {
            var old = job;
            job = null;
            densePanelPlanet = null;
            densePanelFactory = null;
            densePanelWorld = null;
            densePanelPlayer = null;
            old?.Dispose();
        }
        /// <summary>
        /// All five values must still match the snapshot. A reload, a planet change, a rebuilt
        /// factory or a new player object ends the dense search.
        /// </summary>
        bool SameDenseWorld() => GameMain.data == densePanelWorld && GameMain.localPlanet == densePanelPlanet && densePanelPlanet != null
            && densePanelPlanet.factory == densePanelFactory && GameMain.mainPlayer == densePanelPlayer;
        void TickDensePanel(bool capturingShortcut)
        {
            if (!SameDenseWorld()) { Trace("dense panel search ended: save, planet, factory or player changed"); Stop(); return; }
            // Ticking pauses while a shortcut is being captured or text is being typed, and also
            // while job.Current is false.
            if (!capturingShortcut && !VFInput.inputing && job.Current && job.Tick()) Stop();
        }
        /// <summary>
        /// The same button starts and cancels dense mode. Starting is ignored without a message
        /// while any job or batch is running.
        /// </summary>
        void ToggleDensePanel()
        {
            if (densePanelPlanet != null) { CancelSearch("dense panel button"); return; }
            if (job != null || planetBatch != null) return;
            // Requires a solid-planet batch context on the planet the panel shows, a ready player
            // and a valid mecha position.
            if (!BatchContext(UIRoot.instance?.uiGame, false, out Player player, out PlanetData planet)
                || planet != panelPlanet || !DensePlayerReady(player, planet) || !CursorSite.HasPoint(player.position))
            {
                Notify("请在本地固体星球地表使用密铺。", "Use dense placement on the surface of a local solid planet.");
                return;
            }
            // Item 2301 must be a buildable entity with a vein-miner prefab, and the validator
            // must be available.
            var item = LDB.items.Select(2301);
            if (item?.prefabDesc is null || !item.IsEntity || !item.CanBuild || !item.prefabDesc.veinMiner || !NativeReach.Available)
            {
                Notify("当前无法铺设小矿机。", "Mining Machines cannot be placed right now.");
                return;
            }
            var factory = planet.factory;
            var world = GameMain.data;
            var rules = new PlacementRules(SmallMinimumEntry.Value, allowOutsideRange.Value, false, false, true, restoreBuried.Value);
            FoundationWork.ResetWarn();
            // The lambda is handed to the job as a liveness test. It closes over the world and
            // factory captured here, so a reload or factory change makes it false.
            job = OreWork.StartNearestDense(player, planet, item, rules, () =>
                GameMain.data == world && planet.factory == factory && DensePlayerReady(player, planet)
                && BatchWorld(player, planet) && BatchCanOperate(UIRoot.instance?.uiGame));
            // A null job means nothing to plan; no dense state is recorded, so dense mode does not
            // turn on.
            if (job == null) return;
            densePanelPlanet = planet;
            densePanelFactory = factory;
            densePanelWorld = world;
            densePanelPlayer = player;
            Note($"dense panel search started: planet={planet.id}, nearest to mecha");
            Notify("正在密铺最近的矿簇。只能点击「取消密铺」取消。",
                "Planning dense placement at the nearest deposit. Click Cancel dense placement to stop.");
        }
        /// <summary>
        /// Rejects sailing, combat, pick mode, navigation commands and any blueprint mode; the
        /// player must stand on this planet.
        /// </summary>
        static bool DensePlayerReady(Player player, PlanetData planet) =>
            player.planetData == planet && !player.sailing && !player.combatState
            && player.controller != null && !player.controller.inPickMode && player.controller.cmd.type != ECommand.Navigate
            && player.controller.actionBuild is { blueprintMode: EBlueprintMode.None };

        /// <summary>
        /// Globe view is accepted even when VFInput.readyToBuild is false, so placement can start
        /// from the planet map.
        /// </summary>
        static bool Ready(out Player player, out PlanetData planet) =>
            LocalGround(out player, out planet) && (VFInput.readyToBuild || UIGame.viewMode == EViewMode.Globe) && PointerAvailable;
        /// <summary>
        /// Any UI focus, text input, grid split, blocking zone or open message box makes the
        /// pointer unavailable.
        /// </summary>
        static bool PointerAvailable => !VFInput.onGUI && !VFInput.onGUIOperate
            && !VFInput.inputing && VFInput.inScreen
            && Application.isFocused && !UIGridSplit.opened && !UIBlockZone.blocked && UIMessageBox.activeCount == 0;
        /// <summary>
        /// The strict check used for cursor-driven work. It requires a loaded factory on a non-gas
        /// local planet, a build model, a near-collider physics layer, and no guide, pause or
        /// fullscreen GUI.
        /// </summary>
        static bool LocalGround(out Player player, out PlanetData planet)
        {
            player = GameMain.mainPlayer;
            planet = GameMain.localPlanet;
            return GameMain.isRunning && !GameMain.isPaused && !GameMain.isFullscreenPaused
                && !DSPGame.IsMenuDemo && !VFInput.inFullscreenGUI && !VFInput.inCombatScreenGUI
                && !VFInput.inScreenshotMode
                && player?.controller?.actionBuild?.model != null && player.controller.cmd.onPlanet
                && !player.controller.inPickMode && player.controller.cmd.type != ECommand.Navigate && player.isAlive && !player.sailing && !player.combatState
                && planet != null && planet == player.planetData
                && planet.type != EPlanetType.Gas && planet.loaded && planet.factoryLoaded
                && planet.factory != null && player.factory == planet.factory
                && planet.physics?.nearColliderLogic != null && GameMain.data != null
                && !GameMain.data.guideRunning;
        }
        /// <summary>
        /// A looser world check used by batches and collectors. It has no pointer, build-model or
        /// planet-type conditions, so it also holds on gas giants.
        /// </summary>
        static bool BatchWorld(Player player, PlanetData planet)
        {
            return GameMain.isRunning && !GameMain.isPaused && !GameMain.isFullscreenPaused && !DSPGame.IsMenuDemo
                && planet != null && GameMain.localPlanet == planet && planet.loaded && planet.factoryLoaded
                && planet.factory != null && GameMain.mainPlayer == player && player != null && player.isAlive
                && player.factory == planet.factory && GameMain.data != null && !GameMain.data.guideRunning;
        }
        /// <summary>
        /// Globe view counts only when the map is active and ready, and its detail panel shows this
        /// planet.
        /// </summary>
        static bool GlobeReady(UIGame game, PlanetData planet)
        {
            return UIGame.viewMode == EViewMode.Globe && game != null && game.globemap is { active: true, modeReady: true }
                && game.planetDetail is { } detail && detail.planet == planet;
        }
        /// <summary>
        /// Returns true, meaning blocked, when the UI is missing, inactive, not initialised or
        /// bound to other game data, as well as when any fullscreen window is open.
        /// </summary>
        static bool BatchOverlayOpen(UIGame game)
        {
            return game == null || !game.active || !game.inited || game.gameData != GameMain.data
                || GameMain.isPaused || GameMain.isFullscreenPaused || game.escMenu?.active == true
                || game.techTree?.active == true || game.dashboard?.active == true || game.dysonEditor?.active == true
                || game.starmap?.active == true || game.mechaLab?.active == true || game.inZScreen || game.zScreen?.active == true
                || game.screenshotTool?.active == true || DSPGame.milkyWayLogic?.running == true;
        }
        static bool BatchCanOperate(UIGame game)
        {
            return Application.isFocused && UIMessageBox.activeCount == 0 && !UIGridSplit.opened && !BatchOverlayOpen(game);
        }
        /// <summary>
        /// collector must equal whether the planet is a gas giant. Solid-planet contexts also need
        /// a build model and near-collider physics.
        /// </summary>
        static bool BatchContext(UIGame game, bool collector, out Player player, out PlanetData planet)
        {
            player = GameMain.mainPlayer;
            planet = GameMain.localPlanet;
            var build = player?.controller?.actionBuild;
            return BatchCanOperate(game) && BatchWorld(player, planet) && (planet.type == EPlanetType.Gas) == collector
                && build != null && (collector || (build.model != null && planet.physics?.nearColliderLogic != null));
        }
        /// <summary>
        /// Null unless the local planet and its factory are fully loaded; the panel then shows no
        /// planet.
        /// </summary>
        static PlanetData PanelDisplayPlanet()
        {
            var planet = GameMain.localPlanet;
            return planet != null && planet.loaded && planet.factoryLoaded && planet.factory != null ? planet : null;
        }
        static bool PanelControlsAvailable(UIGame game)
        {
            return GameMain.isRunning && !DSPGame.IsMenuDemo && game != null && game.inited && game.active && game.gameData == GameMain.data
                && !game.inZScreen && !game.hideAllUI0 && !game.hideAllUI1 && game.starmap?.active != true
                && !VFInput.inFullscreenGUI && !VFInput.inCombatScreenGUI && !VFInput.inScreenshotMode
                && !UIGridSplit.opened && Application.isFocused && UIMessageBox.activeCount == 0;
        }
        /// <summary>
        /// Also false while the panel captures a shortcut, so capturing a chord never triggers the
        /// actions bound to it.
        /// </summary>
        static bool PanelInputAllowed => Application.isFocused && !VFInput.inputing && !UIGridSplit.opened
            && UIMessageBox.activeCount == 0 && instance?.panel?.CapturingShortcut != true;
        /// <summary>
        /// Runs every frame even when the panel is closed, because it drives the planet batch and
        /// deferred confirmations. It returns whether the panel shortcut was pressed.
        /// </summary>
        bool UpdatePlanetBatch(bool capturingShortcut)
        {
            var game = UIRoot.instance?.uiGame;
            var planet = PanelDisplayPlanet();
            // A changed world cancels the batch before any tick.
            if (planetBatch != null && !planetBatch.SameWorld()) CancelPlanetBatch();
            // The action is cleared before it runs, so it runs exactly once and may store a new
            // confirmation.
            if (confirmedBatch != null && UIMessageBox.activeCount == 0)
            {
                var action = confirmedBatch;
                confirmedBatch = null;
                action();
            }
            // The batch advances only while operation is allowed. Tick returns true on completion,
            // and the batch is then finished into a summary.
            if (planetBatch != null && BatchCanOperate(game) && planetBatch.Tick()) FinishPlanetBatch();
            var shortcut = openPanel.Value;
            // The press counts only if a planet was displayable last frame or the panel is open.
            // It is ignored when the panel is pinned, while capturing, and for mouse chords
            // pressed over the GUI.
            bool pressed = (panelPlanet != null || panel.IsOpen) && !panel.Pinned
                && !capturingShortcut && PanelInputAllowed
                && (!ShortcutInput.IsMouse(shortcut.MainKey) || (!VFInput.onGUI && !VFInput.onGUIOperate))
                && ShortcutInput.Down(shortcut) && PanelControlsAvailable(game);
            if (panel.IsOpen || pressed)
            {
                float now = Time.unscaledTime;
                // The overlay sample is refreshed when Due allows it, and is forced on a press, a
                // different UI object or a planet change.
                if (batchScreen.Due(now, pressed || sampledPanelUi != game || panelPlanet != planet))
                {
                    sampledPanelUi = game;
                    batchScreen.Set(now, BatchOverlayOpen(game));
                }
                // Opening the panel forces a fresh census. While open, the census refreshes on its
                // own throttle.
                if (planet != null) Census(planet, force: pressed && !panel.IsOpen);
            }
            panelPlanet = planet;
            panelReplace = replacePlanet.Value;
            // Deposit and collector data are passed only while they match the displayed planet and
            // factory.
            bool censusCurrent = planet != null && planet == censusPlanet && planet.factory == censusFactory;
            panel.Refresh(game, planet, pressed,
                planet != null && !batchScreen.Blocked, planetBatch != null, panelReplace,
                (planetBatch?.Progress ?? (planet == summaryPlanet ? batchSummary : default)).At(Localization.CurrentLanguageLCID),
                censusSolid, censusOil, CollectorWork.CanCollect(planet),
                censusCurrent ? depositRows : Array.Empty<DepositRow>(), censusCurrent ? collectorCensus : CollectorCensus.Empty,
                maxDepositRows.Value, job != null, densePanelPlanet != null);
            return pressed;
        }
        /// <summary>
        /// Throttled to once per 180 frames unless forced or the world changed. For example, a
        /// census at frame 1000 blocks unforced ones until frame 1180.
        /// </summary>
        void Census(PlanetData planet, bool force = false)
        {
            if (planet == null) return;
            bool worldChanged = planet != censusPlanet || planet.factory != censusFactory;
            if (!worldChanged && !force && Time.frameCount < nextCensusFrame) return;
            nextCensusFrame = Time.frameCount + 180;
            censusPlanet = planet; scannedTypes.Clear();
            var factory = censusFactory = planet.factory;
            bool gaseous = planet.type == EPlanetType.Gas;
            float miningSpeed = GameMain.history?.miningSpeedScale ?? 1f;
            // Gas giants get a collector census and no deposit rows; solid planets get the
            // reverse.
            collectorCensus = gaseous ? CollectorCensus.Read(planet, miningSpeed, CollectorWork.IsCollector) : CollectorCensus.Empty;
            depositRows = !gaseous && factory != null
                ? DepositCensus.Read(factory, miningSpeed)
                : Array.Empty<DepositRow>();
            if (!gaseous)
            {
                // Vein ids start at 1, and the scan stops at the smaller of veinCursor and the
                // pool length.
                int count = factory?.veinPool == null ? 0 : Math.Min(factory.veinCursor, factory.veinPool.Length);
                for (int id = 1; id < count; id++)
                    if (WorldOps.TryVein(factory, id, out var vein) && WorldOps.Visible(planet, vein)) scannedTypes.Add(vein.type);
            }
            censusOil = scannedTypes.Contains(EVeinType.Oil);
            // Solid means at least one visible type other than oil. {Oil} gives 1 > 1, false;
            // {Oil, Iron} gives 2 > 1, true; {Iron} gives 1 > 0, true.
            censusSolid = scannedTypes.Count > (censusOil ? 1 : 0);
            // Deposit row types are added after both flags are set, so they affect only filter
            // reconciliation.
            foreach (var row in depositRows) scannedTypes.Add(row.Type);
            MineralFilter.Reconcile(censusTypes, solidFilter, scannedTypes, worldChanged);
        }
        /// <summary>
        /// Ignored unless the planet is local, shown by the panel and still has the census factory.
        /// </summary>
        void ToggleDepositNavigation(PlanetData planet, DepositRow row)
        {
            if (planet == null || planet != GameMain.localPlanet || planet != panelPlanet || planet.factory != censusFactory) return;
            // An active navigation is toggled off directly with the row as given.
            if (navigation.IsActive(planet, row.Type, row.Group)) { navigation.Toggle(planet, row.Type, row.Group, row.Position); return; }
            // Starting navigation re-reads the census and uses the fresh row with the same type
            // and group, so the stored position is current.
            Census(planet, force: true);
            foreach (var current in depositRows)
            {
                if (current.Type != row.Type || current.Group != row.Group) continue;
                if (navigation.Toggle(planet, current.Type, current.Group, current.Position))
                    Note($"deposit navigation started: planet={planet.id}, type={current.Type}, group={current.Group}");
                return;
            }
            Notify("这处矿簇已不可用。", "This deposit is no longer available.");
        }
        void StartPlanetBatch(int mode) => StartPlanetBatch(mode, false);
        /// <summary>
        /// approvedReplacement is true only when called again from the replacement confirmation.
        /// </summary>
        void StartPlanetBatch(int mode, bool approvedReplacement)
        {
            Note($"batch click: mode={mode}, view={UIGame.viewMode}, batch={planetBatch != null}, job={job != null}, box={UIMessageBox.activeCount}, focused={Application.isFocused}, panel={panelPlanet?.id ?? 0}");
            if (planetBatch != null || job != null)
            {
                Refuse("已有铺设任务，请等当前任务结束。", "Another placement task is already running.");
                return;
            }
            var game = UIRoot.instance?.uiGame;
            if (BatchOverlayOpen(game))
            {
                Refuse("请退出全屏界面后再批量铺设。", "Close the fullscreen interface before batch placement.");
                return;
            }
            // An open message box or grid split drops the click without a tip.
            if (UIMessageBox.activeCount != 0 || UIGridSplit.opened) return;
            if (!Application.isFocused)
            {
                Refuse("请先让游戏窗口获得焦点。", "Focus the game window first.");
                return;
            }
            FoundationWork.ResetWarn();
            // Mode 2 is orbital collectors, mode 0 is solid ore, and any other mode is oil.
            if (mode == 2)
            {
                if (!BatchContext(game, true, out Player player, out PlanetData planet))
                {
                    Refuse("请靠近本地气态巨星，等待星球加载后再试。", "Approach the local gas giant and let it load before trying again.");
                    return;
                }
                if (planet != panelPlanet)
                {
                    Refuse("面板目标已变化，请重新打开批量面板。", "The panel target changed; reopen the batch window.");
                    return;
                }
                var plan = CollectorWork.Analyze(planet);
                // These statuses end here with a tip; any other status proceeds to placement.
                switch (plan.Status)
                {
                    case CollectorWork.Status.NotGas:
                        Refuse("当前星球不是可采集的气态巨星。", "This planet is not a harvestable gas giant.");
                        return;
                    case CollectorWork.Status.NoPower:
                        Notify("气巨能量不足，采集器无法工作。", "The gas giant cannot power a collector.");
                        return;
                    case CollectorWork.Status.TooMany:
                        Notify($"已有 {plan.Existing} 台轨道采集器，超过 {CollectorWork.Target} 台，未改动。", $"This gas giant already has {plan.Existing} collectors (more than {CollectorWork.Target}); nothing changed.");
                        return;
                    case CollectorWork.Status.TooSmall:
                        Notify($"星球太小，赤道上放不下 {CollectorWork.Target} 台轨道采集器。", $"The planet is too small for {CollectorWork.Target} collectors on the equator.");
                        return;
                    case CollectorWork.Status.Done:
                        Notify($"该气巨已按格点铺满 {CollectorWork.Target} 台轨道采集器。", $"All {CollectorWork.Target} orbital collectors are already on the grid.");
                        return;
                }
                // Collectors are placed at once when nothing needs dismantling; otherwise the user
                // confirms first.
                if (plan.Dismantle.Count == 0) RunCollectors(player, planet, plan);
                else ShowReplan(player, planet, plan);
                return;
            }
            bool ore = mode == 0;
            if (!BatchContext(game, false, out Player currentPlayer, out PlanetData currentPlanet))
            {
                Refuse("本地行星或工厂尚未就绪。", "The local planet or its factory is not ready.");
                return;
            }
            // The panel and live replacement setting must match, so a batch never runs with a mode
            // the panel did not show.
            if (currentPlanet != panelPlanet || panelReplace != replacePlanet.Value)
            {
                Refuse("面板状态已变化，请重新打开批量面板。", "The panel state changed; reopen the batch panel.");
                return;
            }
            var item = LDB.items.Select(ore ? 2316 : 2307);
            // A forced census guarantees the solid and oil flags describe the current factory.
            Census(currentPlanet, force: true);
            if (ore ? !censusSolid : !censusOil)
            {
                Notify(ore ? "本星球没有可铺设的固体矿脉。" : "本星球没有可铺设的原油井。",
                    ore ? "This planet has no solid deposits to mine." : "This planet has no oil seeps.");
                return;
            }
            if (!BatchTargets.HasSelection(solidFilter, ore))
            {
                if (ore) Refuse("请先选择一种固体矿脉。", "Select at least one solid deposit type first.");
                else Refuse("筛选里没有勾选原油，未开始油井批量。", "Oil is not selected in the vein filter.");
                return;
            }
            if (item?.prefabDesc is null || !item.CanBuild || !item.IsEntity || (ore ? !item.prefabDesc.isVeinCollector || !item.prefabDesc.veinMiner : !item.prefabDesc.oilMiner))
            {
                Notify("当前无法建造对应采矿设备。", "The selected mining equipment cannot be built.");
                return;
            }
            if (!NativeReach.Available)
            {
                Notify("建造校验器未初始化，未开始全星铺设。请查看 BepInEx 日志。",
                    "The build validator did not initialize. Planet-wide placement did not start. See the BepInEx log.");
                return;
            }
            bool replace = panelReplace;
            // Replacement requires confirmation. The filter is copied now so the deferred action
            // can detect later changes.
            if (replace && !approvedReplacement)
            {
                var chosen = new HashSet<EVeinType>(solidFilter);
                string scope = ore ? Local("已选固体矿脉", "selected solid deposits") : Local("原油井", "oil seeps");
                UIMessageBox.Show(Local("确认批量拆旧", "Confirm batch replacement"),
                    Local($"将在「{currentPlanet.displayName}」重铺{scope}，可能拆除符合条件的现有设备。已完成的操作不可撤销。",
                        $"Replace equipment at {scope} on {currentPlanet.displayName}? Eligible equipment may be dismantled. Completed changes cannot be undone."),
                    Local("取消", "Cancel"), Local("确认重铺", "Replace"), 1, null, new UIMessageBox.Response(() =>
                    {
                        // Runs from UpdatePlanetBatch after the box closes. It rechecks the
                        // setting, player, panel planet and filter, then restarts with approval.
                        confirmedBatch = delegate
                        {
                            if (replacePlanet.Value && GameMain.mainPlayer == currentPlayer && panelPlanet == currentPlanet
                                && chosen.SetEquals(solidFilter)) StartPlanetBatch(mode, true);
                            else Refuse("批量目标或设置已变化，未执行重铺。", "The target or settings changed; nothing was replaced.");
                        };
                    }));
                return;
            }
            // Clears the previous summary so the panel shows only the new batch's progress.
            batchSummary = default;
            Note($"planet batch started: planet={currentPlanet.id}, view={UIGame.viewMode}, mode={mode}, replace={replace}");
            // The filter is copied into a list, and the lambda lets the batch test whether the
            // world is still the same.
            planetBatch = new PlanetBatch(currentPlayer, currentPlanet, item, ore, replace,
                new List<EVeinType>(solidFilter), () => BatchWorld(currentPlayer, currentPlanet));
        }
        /// <summary>
        /// The Rebuild response only stores a deferred action; ConfirmReplan runs on a later frame
        /// once the box has closed.
        /// </summary>
        void ShowReplan(Player player, PlanetData planet, CollectorWork.Plan plan)
        {
            UIMessageBox.Show(Local("重新对齐轨道采集器", "Realign orbital collectors"),
                Local($"该气巨现有 {plan.Existing} 台轨道采集器，其中 {plan.Dismantle.Count} 台不在格点上。\n是否拆掉这些不在格点的采集器，并补铺到 {CollectorWork.Target} 台？\n拆除的设备会退回背包，库存不足的部分会排白模。",
                    $"This gas giant has {plan.Existing} collector(s); {plan.Dismantle.Count} are off-grid.\nDismantle the off-grid ones and rebuild to {CollectorWork.Target}?\nRefunds return to the mech; missing stock becomes unfunded prebuilds."),
                Local("返回", "Go back"), Local("确认重铺", "Rebuild"), 1, null, new UIMessageBox.Response(
                    () => confirmedBatch = delegate { ConfirmReplan(player, planet); }));
        }
        /// <summary>
        /// Re-analyses the planet instead of reusing the plan shown in the dialog, so the work
        /// matches the current collectors.
        /// </summary>
        void ConfirmReplan(Player player, PlanetData planet)
        {
            if (!BatchContext(UIRoot.instance?.uiGame, true, out var currentPlayer, out var currentPlanet)
                || currentPlayer != player || currentPlanet != planet)
            {
                Notify("星球或玩家状态已变化，未执行重铺。", "The planet or player changed; nothing was rebuilt.");
                return;
            }
            RunCollectors(player, planet, CollectorWork.Analyze(planet));
        }
        void RunCollectors(Player player, PlanetData planet, CollectorWork.Plan plan)
        {
            // Also reached from the confirmation path, so the world and plan are checked again
            // here.
            if (!BatchWorld(player, planet) || plan.IsDone || plan.Missing.Count == 0)
            {
                Notify("没有需要补铺的轨道采集器。", "No orbital collector needs to be queued.");
                return;
            }
            var (built, dismantled, prebuilt) = CollectorWork.Execute(player, planet, plan);
            Census(planet, force: true);
            Note($"collectors: planet={planet.id}, view={UIGame.viewMode}, existing={plan.Existing}, kept={plan.Kept}, built={built}, dismantled={dismantled}, unfunded={prebuilt}, missing={plan.Missing.Count}, aligned={plan.Aligned}");
            // Example: 30 kept, 5 built and 5 unfunded give a total of 40.
            int total = plan.Kept + built + prebuilt;
            string stock = prebuilt > 0 ? $" 其中 {prebuilt} 台为白模（待补料）。" : "";
            string stockEn = prebuilt > 0 ? $" {prebuilt} unfunded prebuild(s)." : "";
            // The denominator is the target when aligned; otherwise it is kept plus missing.
            Notify($"已铺设轨道采集器：新建 {built} 台，拆除 {dismantled} 台，当前 {total}/{(plan.Aligned ? CollectorWork.Target : plan.Kept + plan.Missing.Count)} 台。{stock}",
                $"Orbital collectors: {built} built, {dismantled} dismantled, {total} on the equator.{stockEn}");
        }
        /// <summary>
        /// Stops the batch and still records its progress as the displayed summary.
        /// </summary>
        void CancelPlanetBatch()
        {
            if (planetBatch == null) return;
            planetBatch.Stop();
            FinishPlanetBatch();
        }
        /// <summary>
        /// The progress is read before Dispose so the summary survives. The planet is remembered so
        /// the summary is shown only there.
        /// </summary>
        void FinishPlanetBatch()
        {
            var old = planetBatch;
            planetBatch = null;
            batchSummary = old.Progress;
            summaryPlanet = old.Planet;
            old.Dispose();
            Note($"planet batch ended: planet={old.Planet.id}, {batchSummary.At(Localization.CurrentLanguageLCID)}");
        }
        /// <summary>
        /// Requires a placement tool in hand, no blueprint, command stage 0 and at most one
        /// template preview.
        /// </summary>
        static bool ForPlacement(Player player, out BuildTool_Click click)
        {
            var build = player.controller.actionBuild;
            click = build.activeTool as BuildTool_Click;
            if (!WorldOps.IsTool(player.inhandItemId) || build.blueprintMode != EBlueprintMode.None
                || player.controller.cmd.stage != 0 || (build.templatePreviews != null && build.templatePreviews.Count > 1))
                return false;
            // A click tool counts only when it is the controller's click tool and is not waiting
            // for confirmation.
            if (click != null) return click == build.clickTool && !click.waitForConfirm;
            // With no active tool, placement is allowed only from globe view on a solid-planet
            // batch context.
            return build.activeTool == null && UIGame.viewMode == EViewMode.Globe
                && BatchContext(UIRoot.instance?.uiGame, false, out _, out _);
        }
        /// <summary>
        /// Globe view additionally requires the map to show this planet. Build view requires stage
        /// 0 and no pending click confirmation.
        /// </summary>
        static bool TurnContext(out Player player, out PlanetData planet)
        {
            if (!LocalGround(out player, out planet) || !PointerAvailable) return false;
            var build = player.controller.actionBuild;
            if (!TurnViewAllowed(UIGame.viewMode, build.blueprintMode)
                || (UIGame.viewMode == EViewMode.Globe && !GlobeReady(UIRoot.instance.uiGame, planet))) return false;
            return UIGame.viewMode != EViewMode.Build
                || (player.controller.cmd.stage == 0 && (!(build.activeTool is BuildTool_Click c) || !c.waitForConfirm));
        }
        internal static bool TurnViewAllowed(EViewMode view, EBlueprintMode blueprint)
        {
            return blueprint == EBlueprintMode.None
                && (view == EViewMode.Normal || view == EViewMode.Build || view == EViewMode.Globe);
        }
        static void TryTurn()
        {
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || !TurnContext(out var player, out var planet))
            {
                Trace($"oil rotation ignored: input or view={UIGame.viewMode} unavailable");
                return;
            }
            // Refreshes the raycast so the extractor is read from the current mouse position.
            int oil = HoveredExtractor(player, planet, true);
            if (oil == 0) { Trace($"oil rotation: no extractor under cursor, view={UIGame.viewMode}"); return; }
            OilWork.Turn(player, planet, oil);
        }
        /// <summary>
        /// Produces the cursor site, aim point and yaw. It returns false when no pointer hit or
        /// snapped pivot exists.
        /// </summary>
        static bool TryReadPlacementRequest(Player player, PlanetData planet, BuildTool_Click click, ItemProto item,
            out CursorSite cursor, out Vector3 aim, out float yaw)
        {
            cursor = null; aim = default; yaw = 0;
            if (item == null) return false;
            var prefab = click?.handItem?.ID == item.ID ? click.handPrefabDesc ?? item.prefabDesc : item.prefabDesc;
            if (prefab == null) return false;
            cursor = click != null ? CursorSite.Capture(click, planet, item, prefab) : null;
            if (!TryPlacementPointer(player, planet, click, out aim, out var pivot)) return false;
            // Without a click tool the yaw comes from the global building template.
            yaw = click != null ? click.yaw : BuildingParameters.template.yaw;
            // A captured cursor that disagrees with the pivot or yaw is dropped. Solid miners then
            // get a site rebuilt from the pivot and yaw.
            if (cursor != null && !cursor.Matches(pivot, yaw)) cursor = null;
            if (cursor == null && WorldOps.IsSolidMiner(item.ID)) cursor = CursorSite.FromPivot(pivot, Maths.SphericalRotation(pivot, yaw), yaw);
            return true;
        }
        /// <summary>
        /// Prefers the click tool's valid cursor target; otherwise it raycasts and snaps the hit
        /// itself.
        /// </summary>
        static bool TryPlacementPointer(Player player, PlanetData planet, BuildTool_Click click,
            out Vector3 aim, out Vector3 pivot)
        {
            pivot = aim = default;
            if (!RefreshPointer(player, planet, click, out var mouseRay)) return false;
            if (click != null && click.cursorValid && CursorSite.HasPoint(click.cursorTarget))
            {
                pivot = click.cursorTarget;
                aim = CursorSite.HasPoint(click.castGroundPos) ? click.castGroundPos : pivot;
                return true;
            }
            // Layers 4, 9 and 13; hits against trigger colliders count too.
            const int terrainOrWater = (1 << 4) | (1 << 9) | (1 << 13);
            if (!Physics.Raycast(mouseRay, out RaycastHit hit, 800f, terrainOrWater, QueryTriggerInteraction.Collide)
                || !CursorSite.HasPoint(hit.point)) return false;
            // The second argument to Snap is false only for layer-13 hits.
            aim = hit.point; pivot = planet.aux.Snap(aim, hit.collider.gameObject.layer != 13);
            return CursorSite.HasPoint(pivot);
        }
        static bool RefreshPointer(Player player, PlanetData planet, BuildTool_Click click, out Ray mouseRay)
        {
            mouseRay = default;
            var camera = GameCamera.main;
            var raycast = player.controller.cmd.raycast;
            if (camera == null || raycast == null || raycast.planet != planet || planet.aux == null) return false;
            // The raycast is ticked before the ray is built, and the active tool, or the idle tool
            // if active, gets the ray so its cast data is current.
            raycast.GameTick(); mouseRay = camera.ScreenPointToRay(Input.mousePosition);
            if (click != null) { click.mouseRay = mouseRay; click.UpdateRaycast(); }
            else
            {
                var tool = player.controller.actionBuild.noneTool;
                if (tool.active) { tool.mouseRay = mouseRay; tool.UpdateRaycast(); }
            }
            return true;
        }
        /// <summary>
        /// Returns 0 when no raycast for this planet exists. The id comes from
        /// OilWork.HoveredObject using the cast entity and prebuild.
        /// </summary>
        static int HoveredExtractor(Player player, PlanetData planet, bool refresh = false)
        {
            var raycast = player.controller.cmd.raycast ?? planet.physics?.raycastLogic;
            if (raycast == null || raycast.planet != planet) return 0;
            if (refresh)
            {
                // A refresh is skipped when no main camera exists, returning 0 instead of ticking
                // the raycast.
                if (UnityEngine.Camera.main == null) return 0;
                raycast.GameTick();
            }
            return OilWork.HoveredObject(
                raycast.castEntity.id, raycast.castEntity.protoId,
                raycast.castPrebuild.id, raycast.castPrebuild.protoId);
        }
        /// <summary>
        /// One postfix serves three getters; __originalMethod tells roll-left apart from the
        /// others, which all use R. Zeroing __result stops the camera from reacting.
        /// </summary>
        static void SuppressRoll(System.Reflection.MethodBase __originalMethod, ref VFInput.InputValue __result)
        {
            var plugin = instance;
            if (plugin == null) return;
            bool rollLeft = __originalMethod.Name == "get__rollLeft";
            var panelShortcut = plugin.openPanel.Value;
            // Holding the default Q panel chord suppresses roll-left only when the game has no
            // override at slot 16 and the panel could open.
            if (rollLeft && panelShortcut.MainKey == KeyCode.Q && ShortcutInput.Held(panelShortcut)
                && ShortcutInput.SameChord(panelShortcut, ShortcutInput.PanelDefault)
                && VFInput.override_keys is { Length: > 16 } && VFInput.override_keys[16].IsNull()
                && PanelInputAllowed && PanelDisplayPlanet() != null
                && PanelControlsAvailable(UIRoot.instance?.uiGame))
            {
                __result = default;
                return;
            }
            var key = rollLeft ? KeyCode.Q : KeyCode.R;
            var shortcut = rollLeft ? plugin.place.Value : plugin.turn.Value;
            // Q suppresses roll-left only when the place shortcut's main key is Q and placement is
            // possible. R suppresses the other getters only when an extractor is hovered.
            if (shortcut.MainKey != key || !ShortcutInput.Held(shortcut)) return;
            if (rollLeft)
            {
                if (Ready(out var player, out _) && ForPlacement(player, out _))
                    __result = default;
            }
            else if (TurnContext(out var player, out var planet) && HoveredExtractor(player, planet) != 0)
            {
                __result = default;
            }
        }
        /// <summary>
        /// Zeroes backward movement only when the panel key uses S, the former default chord is
        /// held, the game has no override at slot 2, and the panel could open.
        /// </summary>
        static void SuppressBackward(ref VFInput.InputValue __result)
        {
            var plugin = instance;
            if (plugin != null && plugin.openPanel.Value.MainKey == KeyCode.S
                && PanelInputAllowed
                && VFInput.override_keys is { Length: > 2 } && VFInput.override_keys[2].IsNull()
                && ShortcutInput.Held(plugin.openPanel.Value) && PanelDisplayPlanet() != null
                && PanelControlsAvailable(UIRoot.instance?.uiGame)
                && ShortcutInput.Held(ShortcutInput.FormerPanelDefault))
                __result = default;
        }
        /// <summary>
        /// Escape is consumed only when the panel handles it, so the game does not also process it.
        /// </summary>
        static void HandlePanelEscape(UIGame __instance)
        {
            var panel = instance?.panel;
            if (panel == null || panel.CapturingShortcut || !VFInput.escape || VFInput.inputing
                || !PanelControlsAvailable(__instance)) return;
            if (panel.TryEscape()) VFInput.UseEscape();
        }
        /// <summary>
        /// Chooses the Chinese text when PanelText.UsesChinese accepts the current language id, and
        /// the English text otherwise.
        /// </summary>
        internal static string Local(string chinese, string english)
        {
            var language = Localization.CurrentLanguageLCID;
            return PanelText.UsesChinese(language) ? chinese : english;
        }
        internal static void Notify(string chinese, string english) => UIRealtimeTip.Popup(Local(chinese, english), true, 0);
        internal static void Note(string message) => instance?.Logger.LogInfo(message);
        /// <summary>
        /// Logged only when the diagnostic SearchLog option is on.
        /// </summary>
        internal static void Trace(string message) { if (instance?.details?.Value == true) instance.Logger.LogInfo(message); }
        internal static void Warn(string message) => instance?.Logger.LogWarning(message);
        /// <summary>
        /// Logs the English text so refusals appear in the log whatever the UI language.
        /// </summary>
        internal static void Refuse(string zh, string en) { Note("batch refused: " + en); Notify(zh, en); }
    }
}
