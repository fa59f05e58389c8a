/*
 * Holds the state and text behind a mod's in-game panel, runs a planet-wide batch that queues
 * miners on visible deposits, draws a pushpin icon, and reads and records keyboard shortcuts.
 * PanelIntent tracks which panels are open, and PanelMessage carries every status line in Chinese
 * and English, picked per call from a locale id. PlanetBatch is polled through Tick once per
 * frame. It first scans the factory's vein pool into BatchTargets, which splits oil from solid
 * veins and groups the solid ones into deposits. It then hands one deposit or well at a time to
 * OreWork or BulkOil and tallies the results. ShortcutInput matches chords with exact modifier
 * sets, and ShortcutRecorder uses it to capture a new chord, rejecting duplicates among its
 * entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using AutoMiner.Planning;

namespace AutoMiner
{
/// <summary>
/// Panel open state. Settings and Pinned can only become true while Main is true, and CloseMain
/// clears all three, so a closed main panel never leaves settings open or a pin set.
/// </summary>
internal struct PanelIntent
    {
        internal enum Closed { None, Settings, Main }

        internal bool Main { get; private set; }

        internal bool Settings { get; private set; }

        internal bool Pinned { get; private set; }

        /// <summary>
        /// Returns false and changes nothing while pinned. Otherwise it flips the main panel, and
        /// closing through CloseMain also drops settings and the pin.
        /// </summary>
        internal bool ToggleMainShortcut()
        { if (Pinned) { return false; }  if (Main) { CloseMain(); } else { Main = true; }  return true; }

        internal void CloseMain()
        { Main = false; Settings = false; Pinned = false; }

        internal void OpenSettings()
        { if (Main) { Settings = true; } }

        internal void CloseSettings()
        { Settings = false; }

        internal void TogglePin()
        { if (Main) { Pinned = !Pinned; } }

        /// <summary>
        /// Escape peels off one layer per press: settings first, then the main panel unless pinned.
        /// A pinned main panel with settings closed reports None, the same as when nothing is open.
        /// </summary>
        internal Closed Escape()
        {
            if (!Main) { return Closed.None; }
            if (Settings) { CloseSettings(); return Closed.Settings; }
            if (Pinned) { return Closed.None; }
            CloseMain();
            return Closed.Main;
        }
    }
    internal static class PanelText
    {
        /// <summary>
        /// Masks the low 10 bits of the LCID, the primary language id, and compares them with 4.
        /// For example, 2052 (0x0804) gives 4, so it counts as Chinese, while 1033 (0x0409) gives
        /// 9.
        /// </summary>
        internal static bool UsesChinese(int lcid) { return (lcid & 1023) == 4; }

        internal static string Mineral(EVeinType type, bool chinese)
        {
            switch (type)
            {
                case EVeinType.Iron: return chinese ? "铁矿脉" : "Iron Ore";
                case EVeinType.Copper: return chinese ? "铜矿脉" : "Copper Ore";
                case EVeinType.Silicium: return chinese ? "硅石矿脉" : "Silicon Ore";
                case EVeinType.Titanium: return chinese ? "钛石矿脉" : "Titanium Ore";
                case EVeinType.Stone: return chinese ? "石矿脉" : "Stone";
                case EVeinType.Coal: return chinese ? "煤矿脉" : "Coal";
                case EVeinType.Oil: return chinese ? "原油涌泉" : "Crude Oil Seep";
                case EVeinType.Fireice: return chinese ? "可燃冰矿脉" : "Fire Ice";
                case EVeinType.Diamond: return chinese ? "金伯利矿脉" : "Kimberlite Ore";
                case EVeinType.Fractal: return chinese ? "分形硅石矿脉" : "Fractal Silicon";
                case EVeinType.Crysrub: return chinese ? "有机晶体矿脉" : "Organic Crystal";
                case EVeinType.Grat: return chinese ? "光栅石矿脉" : "Optical Grating Crystal";
                case EVeinType.Bamboo: return chinese ? "刺笋结晶矿脉" : "Spiniform Stalagmite Crystal";
                case EVeinType.Mag: return chinese ? "单极磁石矿脉" : "Unipolar Magnet";
                // Unlisted vein types still get a label, built from the enum's numeric value.
                default: return chinese ? string.Format("矿物 {0}", (int)type) : string.Format("Mineral {0}", (int)type);
            }
        }
    }
    /// <summary>
    /// Both strings are stored so the language can be chosen when the text is shown, rather than
    /// when it is built.
    /// </summary>
    internal readonly struct PanelMessage
    {
        internal readonly string Chinese;
        internal readonly string English;
        internal PanelMessage(string chinese, string english)
        { Chinese = chinese; English = english; }
        internal string At(int lcid) { return PanelText.UsesChinese(lcid) ? Chinese : English; }
    }
    /// <summary>
    /// One clustered solid deposit. Seeds holds the vein ids of its members, and BuildClusters
    /// always sets Group to -1.
    /// </summary>
    internal sealed class BatchDeposit
    {
        internal readonly int Group;
        internal readonly EVeinType Type;
        internal readonly List<int> Seeds = new List<int>();
        internal BatchDeposit(int group, EVeinType type) { Group = group; Type = type; }
    }
    internal sealed class BatchTargets
    {
        internal readonly List<BatchDeposit> Deposits = new List<BatchDeposit>();
        internal readonly List<int> Wells = new List<int>();
        internal readonly List<VeinData> Solid = new List<VeinData>();

        /// <summary>
        /// True when the set holds a usable type of the requested kind: with solid true that is any
        /// type but None and Oil, and with solid false only Oil.
        /// </summary>
        internal static bool HasSelection(HashSet<EVeinType> types, bool solid)
        {
            foreach (EVeinType type in types)
            { if (type != EVeinType.None && (type == EVeinType.Oil) != solid) { return true; } }
            return false;
        }

        /// <summary>
        /// Drops veins with a non-positive id or type None, and, when a filter is given, types
        /// outside it. A null filter accepts every type. Oil goes to Wells as an id only, while
        /// solid veins keep their full data for clustering.
        /// </summary>
        internal void Add(VeinData vein, HashSet<EVeinType> filter = null)
        {
            if (vein.id <= 0 || vein.type == EVeinType.None) { return; }
            if (filter != null && !filter.Contains(vein.type)) { return; }
            if (vein.type == EVeinType.Oil) { Wells.Add(vein.id); return; }
            Solid.Add(vein);
        }

        /// <summary>
        /// Groups solid veins of the same type that lie near each other, using union-find. Calling
        /// it again rebuilds Deposits from the current Solid list.
        /// </summary>
        internal void BuildClusters()
        {
            Deposits.Clear();
            const float NodeRange = 24f;
            int[] parent = new int[Solid.Count];
            for (int i = 0; i < parent.Length; i++) { parent[i] = i; }
            Func<int, int> find = null;
            find = i =>
            {
                // Path halving: each visited node is pointed at its grandparent, which keeps later
                // finds short.
                while (parent[i] != i)
                { parent[i] = parent[parent[i]]; i = parent[i]; }
                return i;
            };
            Action<int, int> union = (a, b) =>
            {
                int aRoot = find(a), bRoot = find(b);
                if (aRoot != bRoot) { parent[bRoot] = aRoot; }
            };
            for (int i = 0; i < Solid.Count; i++)
            {
                // Positions are projected onto a sphere of radius 200, so only direction counts,
                // not height. Two veins join when their projections are at most 24 apart (squared
                // 576). Joins chain, so A–B and B–C land in one deposit even if A and C are
                // farther apart.
                Vector3 anchor = Solid[i].pos.normalized * 200f;
                for (int j = i + 1; j < Solid.Count; j++)
                {
                    // Different vein types never share a deposit, even when they overlap.
                    if (Solid[j].type != Solid[i].type) { continue; }
                    if ((Solid[j].pos.normalized * 200f - anchor).sqrMagnitude <= NodeRange * NodeRange) { union(i, j); }
                }
            }
            Dictionary<int, BatchDeposit> byRoot = new Dictionary<int, BatchDeposit>();
            for (int i = 0; i < Solid.Count; i++)
            {
                int root = find(i);
                if (!byRoot.TryGetValue(root, out BatchDeposit deposit))
                {
                    // Deposits are created in order of each group's first vein in Solid, so their
                    // order follows the scan order.
                    deposit = new BatchDeposit(-1, Solid[i].type);
                    byRoot.Add(root, deposit); Deposits.Add(deposit);
                }
                deposit.Seeds.Add(Solid[i].id);
            }
        }
    }
    internal sealed class PlanetBatch : IDisposable
    {
        private readonly Player player; private readonly PlanetData planet; private readonly PlanetFactory factory;
        private readonly ItemProto item; private readonly bool large; private readonly PlacementRules rules; private readonly Func<bool> allowed; private readonly HashSet<EVeinType> filter = new HashSet<EVeinType>();
        private readonly BatchTargets targets = new BatchTargets();
        /// <summary>
        /// The scan starts at index 1, so pool slot 0 is never read.
        /// </summary>
        private int scanEnd, scan = 1, index, placed, existing, blocked, noStock, gapClusters, gapNodes, stalledFrames;
        private bool clustered, stopped; private OreWork ore;
        internal PlanetData Planet { get { return planet; } }
        internal PanelMessage Progress { get; private set; }

        internal PlanetBatch(Player player, PlanetData planet, ItemProto item, bool large, bool replace, IReadOnlyCollection<EVeinType> types, Func<bool> allowed)
        {
            this.player = player; this.planet = planet; this.item = item; this.large = large; this.allowed = allowed;
            rules = PlacementRules.ForPlanet(replace);
            if (types != null) { foreach (EVeinType type in types) { filter.Add(type); } }
            // The scan range is fixed here. Veins added to the pool after construction are not
            // visited.
            factory = planet.factory; scanEnd = Math.Min(factory.veinCursor, factory.veinPool.Length);
            Progress = new PanelMessage("正在读取当前星球的矿脉…", "Reading deposits on this planet…");
        }

        internal bool SameWorld()
        { return GameMain.localPlanet == planet && planet.factory == factory && GameMain.mainPlayer == player && player.factory == factory; }

        private bool Current()
        { return !stopped && allowed() && GameMain.localPlanet == planet && planet.factory == factory && GameMain.mainPlayer == player && player.factory == factory; }

        /// <summary>
        /// Returns true once the batch is finished or stopped, and false while more frames are
        /// needed.
        /// </summary>
        internal bool Tick()
        {
            if (!Current())
            {
                // When only the gate fails but the planet, factory and player are unchanged, it
                // waits up to 300 consecutive frames before stopping. Any frame that passes the
                // checks resets the count.
                if (SameWorld() && ++stalledFrames < 300) { return false; }
                Stop(); return true;
            }
            stalledFrames = 0;
            if (scan < scanEnd)
            {
                // Reads at most 512 pool slots per frame. For example, 1,300 slots take three
                // frames: 512, 512, then 276.
                int limit = Math.Min(scan + 512, scanEnd);
                while (scan < limit)
                {
                    if (WorldOps.TryVein(factory, scan, out VeinData vein) && WorldOps.Visible(planet, vein)) { targets.Add(vein, filter); }
                    scan++;
                }
                if (scan < scanEnd) { return false; }
                // Clustering runs once, in the same frame the scan finishes, and placement can
                // then begin in that frame.
                if (!clustered) { targets.BuildClusters(); clustered = true; }
                UpdateProgress(false, false);
            }
            // In large mode only solid deposits are worked and the collected wells are ignored.
            // Otherwise it is the reverse.
            int total = large ? targets.Deposits.Count : targets.Wells.Count;
            if (index >= total) { UpdateProgress(true, false); return true; }
            if (large)
            {
                // A deposit's OreWork can span many frames. It is kept in ore until its Tick
                // reports done, and only then is the next deposit started.
                if (ore == null)
                {
                    ore = OreWork.StartBatch(player, planet, item, targets.Deposits[index], targets.Solid, rules,
                        Current, out BatchResult failure);
                    if (ore == null) { return Record(failure); }
                }
                if (!ore.Tick()) { return false; }
                BatchResult outcome = ore.BatchOutcome;
                // Finished deposits that still have uncovered nodes are counted into the gap
                // totals shown in the progress text.
                if ((outcome == BatchResult.Placed || outcome == BatchResult.Existing) && ore.Uncovered.Count > 0)
                { gapClusters++; gapNodes += ore.Uncovered.Count; }
                ore.Dispose(); ore = null; return Record(outcome);
            }
            // Each oil well is queued in a single call, so one well is handled per frame.
            return Record(BulkOil.Queue(player, planet, item, targets.Wells[index], rules, Current));
        }

        /// <summary>
        /// Interrupted stops the whole batch without moving the index. Any other outcome advances
        /// to the next target, and results outside the four counted ones still advance.
        /// </summary>
        private bool Record(BatchResult outcome)
        {
            int nodes = large && targets.Deposits.Count > index ? targets.Deposits[index].Seeds.Count : 0;
            // The holes field logs the total number of collected wells, not a per-task value.
            AutoMinerPlugin.Note(string.Format("planet batch task {0}/{1}: {2}, nodes={3}, holes={4}", index + 1, large ? targets.Deposits.Count : targets.Wells.Count, outcome, nodes, targets.Wells.Count));
            if (outcome == BatchResult.Interrupted) { Stop(); return true; }
            if (outcome == BatchResult.Placed) { placed++; }
            else if (outcome == BatchResult.Existing) { existing++; }
            else if (outcome == BatchResult.Blocked) { blocked++; }
            else if (outcome == BatchResult.NoStock) { noStock++; }
            index++; bool complete = index >= (large ? targets.Deposits.Count : targets.Wells.Count);
            UpdateProgress(complete, false); return complete;
        }

        private void UpdateProgress(bool complete, bool cancelled)
        {
            int total = large ? targets.Deposits.Count : targets.Wells.Count;
            PanelMessage title = cancelled ? new PanelMessage("已停止", "Stopped") : complete ? new PanelMessage("已完成", "Finished") : (large ? new PanelMessage("正在铺设固体矿", "Queuing solid deposits") : new PanelMessage("正在铺设油井", "Queuing oil seeps"));
            string zh = gapClusters > 0 ? string.Format(" · 未满覆盖 {0} 簇/{1} 点", gapClusters, gapNodes) : "";
            string en = gapClusters > 0 ? string.Format(" · {0} cluster(s) short by {1} node(s)", gapClusters, gapNodes) : "";
            Progress = new PanelMessage(string.Format("{0} {1}/{2} · 已排 {3} · 已有 {4} · 受阻 {5} · 缺料 {6}{7}", title.Chinese, index, total, placed, existing, blocked, noStock, zh), string.Format("{0} {1}/{2} · Queued {3} · Existing {4} · Blocked {5} · No stock {6}{7}", title.English, index, total, placed, existing, blocked, noStock, en));
        }

        /// <summary>
        /// Idempotent: a second call does nothing, so the Stopped text and disposal happen once.
        /// </summary>
        internal void Stop()
        { if (stopped) { return; } stopped = true; UpdateProgress(false, true); Dispose(); }
        /// <summary>
        /// Releases the OreWork that is running, if any.
        /// </summary>
        public void Dispose() { ore?.Dispose(); ore = null; }
    }
    /// <summary>
    /// UI graphic that draws a pushpin from solid triangles in the graphic's color.
    /// </summary>
    internal sealed class PushpinGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = rectTransform.rect;
            Vector2 center = rect.center;
            // Coordinates are fractions of the shorter side around the rect's center, so the pin
            // keeps its shape in a rect of any aspect ratio.
            float size = Mathf.Min(rect.width, rect.height);
            // Three overlapping quads form the head and shaft; a triangle
            // below them forms the needle.
            void Quad(float left, float bottom, float right, float top)
            {
                int first = mesh.currentVertCount;
                Vertex(left, bottom); Vertex(left, top); Vertex(right, top); Vertex(right, bottom);
                mesh.AddTriangle(first, first + 1, first + 2);
                mesh.AddTriangle(first, first + 2, first + 3);
            }
            void Vertex(float x, float y)
            {
                mesh.AddVert(center + size * new Vector2(x, y), color, Vector4.zero);
            }
            // Top to bottom: a wide head cap, a narrower body, and a wider collar, each
            // overlapping the next slightly.
            Quad(-0.30f, 0.23f, 0.30f, 0.36f);
            Quad(-0.15f, -0.01f, 0.15f, 0.25f);
            Quad(-0.25f, -0.13f, 0.25f, 0.01f);
            int tip = mesh.currentVertCount;
            Vertex(-0.055f, -0.12f); Vertex(0f, -0.42f); Vertex(0.055f, -0.12f);
            // The order left, right, tip matches the clockwise winding the quads use.
            mesh.AddTriangle(tip, tip + 2, tip + 1);
        }
    }

    internal static class ShortcutInput
    {
        internal static readonly KeyboardShortcut PlaceDefault = new KeyboardShortcut(KeyCode.Q, KeyCode.LeftAlt);

        internal static readonly KeyboardShortcut RotateDefault = new KeyboardShortcut(KeyCode.R, KeyCode.LeftAlt);

        internal static readonly KeyboardShortcut PanelDefault = new KeyboardShortcut(KeyCode.Q, KeyCode.LeftControl);

        internal static readonly KeyboardShortcut FormerPanelDefault = new KeyboardShortcut(KeyCode.S, KeyCode.LeftControl);

        private static readonly KeyCode[] KeyboardKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        /// <summary>
        /// Moves the panel shortcut from the former Ctrl+S to Ctrl+Q only when it is still exactly
        /// the former chord and neither the placement nor the rotation shortcut already uses
        /// Ctrl+Q.
        /// </summary>
        internal static KeyboardShortcut MigratePanelDefault(
            KeyboardShortcut binding,
            KeyboardShortcut placement,
            KeyboardShortcut rotation)
        {
            if (!SameChord(binding, FormerPanelDefault)
                || SameChord(placement, PanelDefault)
                || SameChord(rotation, PanelDefault))
            { return binding; }
            return PanelDefault;
        }

        // Upgrade old single-key defaults but preserve any
        // intentionally chosen chord.
        internal static KeyboardShortcut MigrateDefault(KeyboardShortcut existing, KeyCode oldKey, KeyboardShortcut replacement)
        {
            if (existing.MainKey != oldKey) { return existing; }
            // The loop returns on the first modifier, so any chord with a modifier is kept as it
            // is.
            foreach (KeyCode _ in existing.Modifiers) { return existing; }
            return replacement;
        }

        /// <summary>
        /// Fires only on the frame the main key goes down, with the modifiers held. Held instead
        /// accepts the main key while it is held down.
        /// </summary>
        internal static bool Down(KeyboardShortcut shortcut)
        { return Matches(shortcut, Pressed, IsHeld); }

        internal static bool Held(KeyboardShortcut shortcut)
        { return Matches(shortcut, IsHeld, IsHeld); }

        /// <summary>
        /// Mouse2 goes through the mouse-button API, and every other key code through the key API.
        /// </summary>
        internal static bool Pressed(KeyCode key)
        {
            if (key == KeyCode.Mouse2) { return Input.GetMouseButtonDown(2); }
            return Input.GetKeyDown(key);
        }

        internal static bool IsHeld(KeyCode key)
        {
            if (key == KeyCode.Mouse2) { return Input.GetMouseButton(2); }
            return Input.GetKey(key);
        }

        internal static bool IsMouse(KeyCode key)
        { return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6; }

        internal static bool IsBindableMouse(KeyCode key)
        { return key >= KeyCode.Mouse2 && key <= KeyCode.Mouse6; }

        /// <summary>
        /// Bindable mouse buttons 2–6 are checked every call. The full keyboard list is scanned
        /// only when anyKeyDown is set, and the first match in enum order wins.
        /// </summary>
        internal static KeyCode CaptureKey(bool anyKeyDown, Func<KeyCode, bool> pressed)
        {
            for (KeyCode key = KeyCode.Mouse2; key <= KeyCode.Mouse6; key++)
            { if (pressed(key)) { return key; } }
            if (anyKeyDown)
            {
                foreach (KeyCode key in KeyboardKeys)
                {
                    if (!IsMouse(key) && IsRecordable(key) && pressed(key)) { return key; }
                }
            }
            return KeyCode.None;
        }

        /// <summary>
        /// Left and right mouse buttons, Escape, AltGr, the right command and Windows keys,
        /// joystick buttons and the bare modifier keys cannot be a main key.
        /// </summary>
        internal static bool IsRecordable(KeyCode key)
        {
            if (IsMouse(key)) { return IsBindableMouse(key); }
            if (key == KeyCode.None || key == KeyCode.Escape || key == KeyCode.AltGr
                || (key >= KeyCode.RightCommand && key <= KeyCode.RightWindows)
                || key >= KeyCode.JoystickButton0)
            { return false; }
            return Family(key) == 0;
        }

        /// <summary>
        /// Left and right modifiers are folded to their left forms and always added in the order
        /// Ctrl, Alt, Shift.
        /// </summary>
        internal static KeyboardShortcut FromPress(KeyCode main, Func<KeyCode, bool> held)
        {
            List<KeyCode> modifiers = new List<KeyCode>(3);
            if (held(KeyCode.LeftControl) || held(KeyCode.RightControl)) { modifiers.Add(KeyCode.LeftControl); }
            if (held(KeyCode.LeftAlt) || held(KeyCode.RightAlt)) { modifiers.Add(KeyCode.LeftAlt); }
            if (held(KeyCode.LeftShift) || held(KeyCode.RightShift)) { modifiers.Add(KeyCode.LeftShift); }
            return new KeyboardShortcut(main, modifiers.ToArray());
        }

        /// <summary>
        /// Compares modifiers as sets after folding left and right, so RightControl+Q equals
        /// LeftControl+Q. A chord whose main key is None never matches anything, itself included.
        /// </summary>
        internal static bool SameChord(KeyboardShortcut first, KeyboardShortcut second)
        {
            if (first.MainKey == KeyCode.None || first.MainKey != second.MainKey) { return false; }
            HashSet<KeyCode> a = new HashSet<KeyCode>(), b = new HashSet<KeyCode>();
            foreach (KeyCode modifier in first.Modifiers) { a.Add(Canonical(modifier)); }
            foreach (KeyCode modifier in second.Modifiers) { b.Add(Canonical(modifier)); }
            return a.SetEquals(b);
        }

        private static KeyCode Canonical(KeyCode key)
        {
            if (Family(key) == 1) { return KeyCode.LeftAlt; }
            if (Family(key) == 2) { return KeyCode.LeftControl; }
            return Family(key) == 4 ? KeyCode.LeftShift : key;
        }

        /// <summary>
        /// Builds a bitmask of the modifier families the chord needs (Alt 1, Ctrl 2, Shift 4) and
        /// requires the held families to match it exactly. So Ctrl+Q does not fire while
        /// Ctrl+Shift+Q is held.
        /// </summary>
        internal static bool Matches(KeyboardShortcut shortcut, Func<KeyCode, bool> trigger, Func<KeyCode, bool> held)
        {
            if (shortcut.MainKey == KeyCode.None || !trigger(shortcut.MainKey)) { return false; }
            int required = Family(shortcut.MainKey);
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                int family = Family(modifier);
                required |= family;
                // A non-modifier key in the modifier list must be held by itself, since it adds
                // nothing to the family mask.
                if (family == 0 && !held(modifier)) { return false; }
            }
            int actual = 0;
            if (held(KeyCode.LeftAlt) || held(KeyCode.RightAlt)) { actual |= 1; }
            if (held(KeyCode.LeftControl) || held(KeyCode.RightControl)) { actual |= 2; }
            if (held(KeyCode.LeftShift) || held(KeyCode.RightShift)) { actual |= 4; }
            return required == actual;
        }

        /// <summary>
        /// Bit values per modifier family. Any other key returns 0.
        /// </summary>
        private static int Family(KeyCode key)
        {
            if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt) { return 1; }
            if (key == KeyCode.LeftControl || key == KeyCode.RightControl) { return 2; }
            return key == KeyCode.LeftShift || key == KeyCode.RightShift ? 4 : 0;
        }
    }

    /// <summary>
    /// Captures a new chord for one of its config entries, using an EventSystem selection on the
    /// focus object to hold keyboard focus while recording.
    /// </summary>
    internal sealed class ShortcutRecorder
    {
        private readonly GameObject focus;
        private readonly ConfigEntry<KeyboardShortcut>[] entries;
        private ConfigEntry<KeyboardShortcut> recording;
        private KeyboardShortcut? next;
        private int started;
        internal bool Active { get { return recording != null; } }
        internal string Message { get; private set; }
        internal string Display { get { return next.HasValue ? AutoMinerPlugin.FormatKey(next.Value) : L("按新快捷键…", "Press a shortcut…"); } }
        internal bool IsRecording(ConfigEntry<KeyboardShortcut> entry) { return recording == entry; }
        internal ShortcutRecorder(GameObject focus, params ConfigEntry<KeyboardShortcut>[] entries)
        { this.focus = focus; this.entries = entries; }
        /// <summary>
        /// Stores the current frame so the click that started recording is not taken as input.
        /// Without an EventSystem it only sets an error message.
        /// </summary>
        internal void Begin(ConfigEntry<KeyboardShortcut> entry) { Cancel(); EventSystem events = EventSystem.current; if (events == null) { Message = L("无法录入：游戏输入未就绪。", "Cannot record: game input is not ready."); return; } recording = entry; started = Time.frameCount; events.SetSelectedGameObject(focus); }
        /// <summary>
        /// Clears the selection only when the focus object still holds it, so another control's
        /// selection is left alone.
        /// </summary>
        internal void Cancel() { recording = null; next = null; Message = null; EventSystem events = EventSystem.current; if (events != null && events.currentSelectedGameObject == focus) { events.SetSelectedGameObject(null); } }
        internal void Set(ConfigEntry<KeyboardShortcut> entry, KeyboardShortcut shortcut) { Cancel(); TryApply(entry, shortcut); }
        /// <summary>
        /// Returns true whenever a recording was active this frame, including the frame it gets
        /// cancelled, and false only when idle.
        /// </summary>
        internal bool Poll(bool allowed)
        {
            if (!Active) { return false; }
            EventSystem events = EventSystem.current;
            if (!allowed || events == null) { Cancel(); return true; }
            // Skips the start frame, whose input began the recording.
            if (Time.frameCount == started) { return true; }
            if (events.currentSelectedGameObject != focus)
            {
                // A bindable mouse press can clear the recorder's focused
                // object; restore focus so that press is still captured.
                if (events.currentSelectedGameObject == null
                    && ShortcutInput.CaptureKey(false, ShortcutInput.Pressed) != KeyCode.None)
                { events.SetSelectedGameObject(focus); }
                else { Cancel(); return true; }
            }
            // Escape is passed to VFInput.UseEscape before cancelling, so the same press does not
            // also close the panel.
            if (Input.GetKeyDown(KeyCode.Escape)) { VFInput.UseEscape(); Cancel(); return true; }
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) { Cancel(); return true; }
            // The chord is applied when its main key is released, not when it is pressed. Until
            // then, new presses are ignored.
            if (next.HasValue)
            {
                KeyboardShortcut chord = next.Value;
                if (!ShortcutInput.IsHeld(chord.MainKey))
                {
                    // On a conflict the warning message stays and the pending chord is cleared, so
                    // the user can press another chord without starting over.
                    if (TryApply(recording, chord)) { Cancel(); } else { next = null; }
                }
                return true;
            }
            KeyCode key = ShortcutInput.CaptureKey(Input.anyKeyDown, ShortcutInput.Pressed);
            if (key != KeyCode.None) { next = ShortcutInput.FromPress(key, ShortcutInput.IsHeld); Message = null; }
            return true;
        }
        /// <summary>
        /// Rejects a chord another entry already uses, with left and right modifiers treated alike.
        /// The entry being set is skipped, so binding it again to its current chord succeeds.
        /// </summary>
        private bool TryApply(ConfigEntry<KeyboardShortcut> entry, KeyboardShortcut chord)
        {
            foreach (ConfigEntry<KeyboardShortcut> existing in entries)
            {
                if (existing != entry && ShortcutInput.SameChord(existing.Value, chord))
                { Message = L("该组合已分配给 AutoMiner 的另一项操作。", "That shortcut is already used by another AutoMiner action."); return false; }
            }
            entry.Value = chord; return true;
        }
        private static string L(string zh, string en) { return AutoMinerPlugin.Local(zh, en); }
    }
}
