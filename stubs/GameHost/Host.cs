// Stands in for the game and the BepInEx loader as the plug-in's host: builds a world from a scenario file, loads the plug-in, runs frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    public sealed class Host : IDisposable
    {
        const float Step = 1f / 60f;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Dictionary<string, int> Protos = new Dictionary<string, int>
        {
            ["miner"] = 2301, ["advminer"] = 2316, ["extractor"] = 2307, ["collector"] = 2105, ["belt"] = 2001, ["sorter"] = 2011,
        };
        readonly string baseDir, configFlag;
        readonly List<(string Section, string Key, string Value)> settings = new List<(string, string, string)>();
        readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        readonly List<KeyCode> pulse = new List<KeyCode>();
        string configDir;
        GameData data;
        PlanetData planet;
        GameObject manager, eye;
        MethodInfo lateUpdate;
        Action dispatch;
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        ushort[] heights;
        int tipsSeen;

        public Host(string baseDir, string configDir = null)
        {
            this.baseDir = baseDir ?? ".";
            configFlag = configDir;
            Reset();
            data = GameMain.data = new GameData();
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine("usage: GameHost SCENARIO [--config DIR]"); return 2; }
            int configAt = Array.IndexOf(args, "--config");
            try { Run(args[0], configAt >= 0 && configAt + 1 < args.Length ? args[configAt + 1] : null); return 0; }
            catch (FormatException e) { Console.Error.WriteLine(e.Message); return 2; }
        }

        /// <summary>Runs a scenario file; the plug-in is destroyed at the end.</summary>
        public static void Run(string scenario, string configDir = null)
        {
            using var host = new Host(Path.GetDirectoryName(Path.GetFullPath(scenario)), configDir);
            var lines = File.ReadAllLines(scenario);
            for (int i = 0; i < lines.Length; i++)
            {
                try { host.Execute(lines[i]); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is IndexOutOfRangeException)
                { throw new FormatException($"{Path.GetFileName(scenario)}:{i + 1}: {e.Message}"); }
            }
        }

        public bool Loaded => manager != null;

        /// <summary>One scenario line: a world line, or a step (the first step loads the plug-in).</summary>
        public void Execute(string line)
        {
            if (line.TrimStart().StartsWith("#")) return;
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string verb = words[0].ToLowerInvariant(), rest = line.Trim().Substring(words[0].Length).Trim();
            var opts = new Dictionary<string, string>();
            foreach (var pair in words.Skip(1).Where(w => w.Contains('=')).Select(w => w.Split('=', 2))) opts[pair[0].ToLowerInvariant()] = pair[1];
            var args = words.Skip(1).Where(w => !w.Contains('=')).ToArray();
            switch (verb)
            {
                case "planet": MakePlanet(args, opts); return;
                case "ground": Need(); planet.data?.SetHeight(Surface(N(args, 0), N(args, 1), planet.realRadius), F(opts, "r", 6), planet.realRadius + F(opts, "h", 0)); return;
                case "vein": AddVein(args, opts); return;
                case "gas":
                    Need();
                    planet.gasItems = (planet.gasItems ?? new int[0]).Append(int.Parse(args[0], Inv)).ToArray();
                    planet.gasSpeeds = (planet.gasSpeeds ?? new float[0]).Append(float.Parse(args[1], Inv)).ToArray();
                    return;
                case "entity": AddEntity(args, opts); return;
                case "connect": Connect(int.Parse(args[0], Inv), int.Parse(args[1], Inv)); return;
                case "remove": Remove(args[0].ToLowerInvariant(), int.Parse(args[1], Inv)); return;
                case "player": MakePlayer(args, opts); return;
                case "package": Need(data.mainPlayer).package.AddItem(Proto(args[0]), int.Parse(args[1], Inv)); return;
                case "config":
                    if (Loaded) throw new InvalidOperationException("config must come before the first step");
                    int eq = rest.IndexOf('='), dot = rest.IndexOf('.');
                    if (eq < 0 || dot < 0 || dot > eq) throw new FormatException("config Section.Key = value");
                    settings.Add((rest.Substring(0, dot).Trim(), rest.Substring(dot + 1, eq - dot - 1).Trim(), rest.Substring(eq + 1).Trim()));
                    return;
                case "configdir": configDir = Path.Combine(baseDir, rest); return;
                case "view": UIGame.viewMode = (EViewMode)Enum.Parse(typeof(EViewMode), args[0], true); return;
                case "language": Localization.CurrentLanguageLCID = args[0] == "zh" ? 2052 : 1033; return;
                case "focus": Application.isFocused = args[0] != "off"; return;
            }
            if (!Loaded) Load();
            switch (verb)
            {
                case "frames": for (int n = int.Parse(args[0], Inv); n > 0; n--) Frame(); break;
                case "cursor": Cursor(args); break;
                case "press": pulse.AddRange(Chord(rest)); Frame(); break;
                case "hold": held.UnionWith(Chord(rest)); Frame(); break;
                case "release":
                    if (rest.Length == 0) held.Clear(); else held.ExceptWith(Chord(rest));
                    Frame();
                    break;
                case "click": Click(rest); break;
                case "slide": Slide(float.Parse(args[0], Inv), rest.Substring(args[0].Length).Trim()); break;
                case "scroll": Scroll(float.Parse(args[0], Inv)); break;
                case "answer":
                    if (!UIMessageBox.Answer(int.Parse(args[0], Inv))) Console.WriteLine("[host] no dialog to answer");
                    Frame();
                    break;
                case "print": Print(); break;
                case "track":
                    // The player's own location marker: set at LAT LON through the globe map, or all cleared ("track off").
                    if (args[0] == "off") data.warningSystem.RemoveAllLocationTracking();
                    else UIRoot.instance.uiGame.globemap.SetLocationTracking(planet.id, Surface(N(args, 0), N(args, 1)), 519);
                    Frame();
                    break;
                default: throw new FormatException("unknown command: " + verb);
            }
        }

        // ---- the world ----

        void MakePlanet(string[] args, Dictionary<string, string> opts)
        {
            bool gas = args.Contains("gas");
            var type = gas ? EPlanetType.Gas : args.Contains("ocean") ? EPlanetType.Ocean : EPlanetType.Desert;
            planet = PlanetData.Create(I(opts, "id", 1), F(opts, "radius", gas ? 80 : 200), type, opts.GetValueOrDefault("name"));
            if (type == EPlanetType.Ocean) planet.waterItemId = 1000;
            planet.gasTotalHeat = F(opts, "heat", gas ? 1000000 : 0);
            if (args.Contains("unloaded")) planet.loaded = planet.factoryLoaded = false;
            data.ArrivePlanet(planet);
        }

        void MakePlayer(string[] args, Dictionary<string, string> opts)
        {
            Need();
            var player = data.mainPlayer ?? data.CreatePlayer(Vector3.zero);
            player.position = Surface(N(args, 0), N(args, 1));
            player.mecha.buildArea = F(opts, "reach", player.mecha.buildArea);
            if (opts.ContainsKey("hand")) player.SetHandItems(Proto(opts["hand"]), I(opts, "count", 1));
            if (opts.ContainsKey("sand")) player.SetSandCount(long.Parse(opts["sand"], Inv));
            player.walkSpeed = F(opts, "speed", player.walkSpeed);
            player.sailing = args.Contains("sailing");
        }

        void AddVein(string[] args, Dictionary<string, string> opts)
        {
            Need();
            var type = (EVeinType)Enum.Parse(typeof(EVeinType), args[0], true);
            var dir = Surface(N(args, 1), N(args, 2), 1f);
            var pos = dir * (args.Contains("buried") ? planet.realRadius - 50f : Ground(dir));
            planet.factory.AddVein(type, pos, I(opts, "amount", type == EVeinType.Oil ? 100000 : 1000), I(opts, "group", 0));
        }

        void AddEntity(string[] args, Dictionary<string, string> opts)
        {
            Need();
            var factory = planet.factory;
            int proto = Proto(args[0]);
            var desc = LDB.items.Select(proto)?.prefabDesc ?? throw new ArgumentException("not a building: " + args[0]);
            // Buildings stand on the planet's grid, collectors in orbit.
            var pos = desc.isCollectStation ? Surface(N(args, 1), N(args, 2), planet.realRadius * 1.025f + 0.2f) : planet.aux.Snap(Surface(N(args, 1), N(args, 2)), true);
            var rot = Maths.SphericalRotation(pos, F(opts, "yaw", 0));
            int[] veins = opts.TryGetValue("veins", out var list) ? list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => int.Parse(v, Inv)).ToArray()
                : VeinsInRange(pos, rot, desc);
            if (!args.Contains("prebuild")) { factory.CreateEntity(proto, pos, rot, veins); return; }
            var p = new PrebuildData { protoId = (short)proto, modelIndex = (short)desc.modelIndex, pos = pos, pos2 = pos, rot = rot, rot2 = rot,
                itemRequired = args.Contains("unfunded") ? 1 : 0 };
            int offset = desc.isVeinCollector ? 2048 : 0;
            p.InitParametersArray(veins.Length == 0 ? 0 : offset + veins.Length);
            veins.CopyTo(p.parameters, veins.Length == 0 ? 0 : offset);
            factory.AddPrebuildDataWithComponents(p);
        }

        /// <summary>When a scenario names no veins: those the miner reaches, or the seep under an extractor.</summary>
        int[] VeinsInRange(Vector3 pos, Quaternion rot, PrefabDesc desc)
        {
            var f = planet.factory;
            var pose = new Pose(pos, rot);
            var found = new List<int>();
            for (int i = 1; i < f.veinCursor; i++)
            {
                var v = f.veinPool[i];
                if (v.id == i && (desc.oilMiner ? v.type == EVeinType.Oil : desc.veinMiner && v.type != EVeinType.Oil)
                    && MinerComponent.IsTargetVeinInRange(v.pos, pose, desc)) found.Add(i);
            }
            return found.ToArray();
        }

        void Connect(int a, int b)
        {
            var f = Need().factory;
            int Free(int id) { for (int s = 0; s < 16; s++) { f.ReadObjectConn(id, s, out _, out int other, out _); if (other == 0) return s; } return 15; }
            f.ConnectObjects(a, Free(a), b, Free(b), true);
        }

        void Remove(string kind, int id)
        {
            var f = Need().factory;
            if (kind == "entity" || kind == "prebuild") { int proto = 0; f.DismantleFinally(null, kind == "entity" ? id : -id, ref proto); return; }
            if (kind != "vein" || id <= 0 || id >= f.veinCursor || f.veinPool[id].id != id) throw new ArgumentException("remove vein|entity|prebuild ID");
            planet.physics.RemoveColliderData(f.veinPool[id].colliderId);
            GameMain.gpuiManager.RemoveModel(f.veinPool[id].modelId);
            f.veinPool[id] = default;
        }

        // ---- the loader and the frames ----

        /// <summary>As the game and BepInEx do at start: the UI, the camera, then the [BepInPlugin] class added to a game object; one frame runs.</summary>
        void Load()
        {
            Need(data.mainPlayer);
            UIRoot.Create(data);
            eye = new GameObject("Main Camera") { tag = "MainCamera" };
            GameCamera.main = eye.AddComponent<Camera>();
            Aim(data.mainPlayer.position);
            heights = (ushort[])planet.data?.heightData.Clone();
            // Only the assembly named AutoMiner is loaded, and only its first BaseUnityPlugin type
            // carrying [BepInPlugin] is started. The BepInEx chainloader, by contrast, scans every
            // assembly in its plugins folder and starts each plug-in it finds, ordered by their
            // declared dependencies.
            var type = Assembly.Load(new AssemblyName("AutoMiner")).GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            // The config folder is the --config argument, else the scenario's configdir line, else
            // a fresh temporary folder. In BepInEx, Paths.ConfigPath is the config folder inside
            // its own install. A fresh folder means the plug-in starts from its defaults plus any
            // config lines the scenario wrote.
            configDir = configFlag ?? configDir ?? Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Paths.ConfigPath = configDir;
            string file = Path.Combine(configDir, type.GetCustomAttribute<BepInPlugin>().GUID + ".cfg");
            if (settings.Count > 0) WriteSettings(file);
            Console.WriteLine("[host] config " + file);
            // Only LateUpdate is looked up, so it is the only one of the plug-in's per-frame Unity
            // messages that Frame calls. Unity itself would also call Update, FixedUpdate and
            // OnGUI on the component every frame.
            lateUpdate = type.GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            manager = new GameObject("BepInEx_Manager");
            manager.AddComponent(type);
            // The game is already running when the player first touches a key.
            Frame();
        }

        /// <summary>Appends the settings: the config file keeps the last value of a key it reads, and saves them in its own form.</summary>
        void WriteSettings(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllLines(file, settings.SelectMany(s => new[] { "", "[" + s.Section + "]", s.Key + " = " + s.Value }));
        }

        /// <summary>One frame in the game's order: input, game logic, camera input, UI update, UI events, then the plug-in's LateUpdate.</summary>
        void Frame()
        {
            // Frames take their real time, 60 a second, as in the game: the plug-in's searches run on worker threads meanwhile.
            int wait = (int)(Step * 1000 - clock.ElapsedMilliseconds);
            if (wait > 0) System.Threading.Thread.Sleep(wait);
            clock.Restart();
            // Both counters advance by exactly one frame and 1/60 s per call, however long the
            // frame really took. In Unity they are read-only and advanced by the engine, with
            // unscaledTime following real elapsed time.
            Time.frameCount++;
            Time.unscaledTime += Step;
            Input.SetHeld(held.Concat(pulse).Distinct().ToArray());
            pulse.Clear();
            var game = UIRoot.instance.uiGame;
            bool globe = UIGame.viewMode == EViewMode.Globe;
            if (globe) { game.globemap._Open(); game.planetDetail._Open(); } else { game.globemap._Close(); game.planetDetail._Close(); }
            game.globemap.modeReady = globe;
            game.planetDetail.planet = globe ? planet : null;
            data.mainPlayer.GameTick();
            CameraInput("_rollLeft", KeyCode.Q); CameraInput("_rollRight", KeyCode.E); CameraInput("_rotate", KeyCode.R);
            CameraInput("_moveBackward", KeyCode.S); CameraInput("_buildConfirm", KeyCode.Mouse0);
            game._OnUpdate();
            var events = dispatch;
            dispatch = null;
            events?.Invoke();
            try { lateUpdate?.Invoke(manager.GetComponent(lateUpdate.DeclaringType), null); }
            catch (TargetInvocationException e) { Console.WriteLine("[host] LateUpdate threw " + e.InnerException); }
        }

        /// <summary>Reads a camera or build input as the game's controllers do, and tells when a patch zeroed a held key.</summary>
        static void CameraInput(string name, KeyCode key)
        {
            var value = (VFInput.InputValue)typeof(VFInput).GetProperty(name).GetValue(null);
            if (Input.GetKey(key) && !value.pressing) Console.WriteLine($"[host] frame {Time.frameCount}: {name} suppressed");
        }

        void Cursor(string[] args)
        {
            Vector3 point;
            var f = planet.factory;
            if (args[0] == "vein" || args[0] == "entity" || args[0] == "prebuild")
            {
                int id = int.Parse(args[1], Inv);
                var pos = args[0] == "vein" ? f.veinPool[id].pos : args[0] == "entity" ? f.entityPool[id].pos : f.prebuildPool[id].pos;
                point = pos.normalized * Mathf.Max(pos.magnitude, Ground(pos));
            }
            else if (args.Length >= 3) point = new Vector3(float.Parse(args[0], Inv), float.Parse(args[1], Inv), float.Parse(args[2], Inv));
            else point = Surface(N(args, 0), N(args, 1));
            Aim(point);
        }

        /// <summary>Puts the camera 30 above the point, looking down at it, with the mouse in the middle of the screen.</summary>
        void Aim(Vector3 point)
        {
            var up = point.normalized;
            var north = Vector3.ProjectOnPlane(Vector3.up, up);
            if (north.sqrMagnitude < 1e-6f) north = Vector3.ProjectOnPlane(Vector3.forward, up);
            eye.transform.SetPositionAndRotation(point + up * 30f, Quaternion.LookRotation(-up, north.normalized));
            Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        static KeyCode[] Chord(string text) => text.Split('+').Select(k => k.Trim().ToLowerInvariant() switch
        {
            "alt" => KeyCode.LeftAlt, "ctrl" => KeyCode.LeftControl, "shift" => KeyCode.LeftShift, "esc" => KeyCode.Escape,
            "middlemouse" => KeyCode.Mouse2, var name => (KeyCode)Enum.Parse(typeof(KeyCode), name, true),
        }).ToArray();

        // ---- the plug-in's windows ----

        IEnumerable<Transform> Windows()
        {
            var layer = UIRoot.instance.uiGame.inserterWindow.transform.parent;
            for (int i = 0; i < layer.childCount; i++)
                if (layer.GetChild(i).name.StartsWith("AutoMiner") && layer.GetChild(i).gameObject.activeInHierarchy) yield return layer.GetChild(i);
        }

        static IEnumerable<Transform> Walk(Transform t)
        {
            if (!t.gameObject.activeSelf) yield break;
            yield return t;
            for (int i = 0; i < t.childCount; i++) foreach (var c in Walk(t.GetChild(i))) yield return c;
        }

        /// <summary>A control by its visible label, its tip title or its object name; "LABEL #N" takes the N-th match.</summary>
        GameObject Control(string label)
        {
            int nth = 1, mark = label.LastIndexOf(" #", StringComparison.Ordinal);
            if (mark > 0 && int.TryParse(label.Substring(mark + 2), out nth)) label = label.Substring(0, mark).Trim();
            else nth = 1;
            label = label.Trim('"');
            var all = Windows().SelectMany(Walk).ToList();
            bool Same(string s) => string.Equals(s?.Trim(), label, StringComparison.OrdinalIgnoreCase);
            var found = all.Where(t => Same(t.GetComponent<Text>()?.text) || Same(t.GetComponent<UIButton>()?.tips.tipTitle) || Same(t.name))
                .Select(t => Clickable(t) ?? t.gameObject).ToList();
            if (found.Count == 0)
                found = all.Where(t => t.GetComponent<Text>()?.text?.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0).Select(t => Clickable(t) ?? t.gameObject).ToList();
            if (found.Count < nth) throw new InvalidOperationException("no control labelled " + label);
            return found[nth - 1];
        }

        static GameObject Clickable(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponents<IPointerClickHandler>().Length > 0) return t.gameObject;
            return null;
        }

        /// <summary>A left click on the control: button down on one frame, up and the click on the next, the pointer over the UI.</summary>
        void Click(string label)
        {
            var target = Control(label);
            var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = Input.mousePosition };
            VFInput.onGUI = true;
            held.Add(KeyCode.Mouse0);
            dispatch = () => { foreach (var h in target.GetComponents<IPointerDownHandler>()) h.OnPointerDown(e); };
            Frame();
            held.Remove(KeyCode.Mouse0);
            dispatch = () =>
            {
                foreach (var h in target.GetComponents<IPointerUpHandler>()) h.OnPointerUp(e);
                foreach (var h in target.GetComponents<IPointerClickHandler>()) h.OnPointerClick(e);
            };
            Frame();
            VFInput.onGUI = false;
        }

        /// <summary>Drags the slider that follows the label to a value; a locked slider stays.</summary>
        void Slide(float value, string label)
        {
            var text = Control(label).transform;
            var siblings = text.parent;
            for (int i = text.GetSiblingIndex() + 1; i < siblings.childCount; i++)
                if (siblings.GetChild(i).GetComponent<Slider>() is Slider slider) { if (slider.IsInteractable()) slider.value = value; Frame(); return; }
            throw new InvalidOperationException("no slider after " + label);
        }

        void Scroll(float y)
        {
            var scroll = Windows().SelectMany(w => w.GetComponentsInChildren<ScrollRect>()).FirstOrDefault()
                ?? throw new InvalidOperationException("no scrolling list is open");
            scroll.content.anchoredPosition = new Vector2(scroll.content.anchoredPosition.x, y);
            Frame();
        }

        // ---- printing ----

        void Print()
        {
            var f = planet.factory;
            var player = data.mainPlayer;
            Console.WriteLine($"== frame {Time.frameCount}: planet {planet.id} {planet.type} radius={planet.realRadius:0.#} view={UIGame.viewMode}");
            for (int i = 1; i < f.veinCursor; i++)
                if (f.veinPool[i].id == i)
                    Console.WriteLine($"vein #{i} {f.veinPool[i].type} {At(f.veinPool[i].pos)} amount={f.veinPool[i].amount} group={f.veinPool[i].groupIndex} miners={f.veinPool[i].minerCount}");
            for (int i = 1; i < f.entityCursor; i++)
            {
                var e = f.entityPool[i];
                if (e.id != i) continue;
                var veins = e.minerId > 0 ? f.factorySystem.minerPool[e.minerId].veins : null;
                var links = Enumerable.Range(0, 16).Select(s => { f.ReadObjectConn(i, s, out _, out int o, out _); return o; }).Where(o => o != 0).ToList();
                Console.WriteLine($"entity #{i} {e.protoId} {Name(e.protoId)} {At(e.pos)} yaw={Yaw(e.pos, e.rot):0}" + Ids(" veins", veins) + Ids(" connected", links));
            }
            for (int i = 1; i < f.prebuildCursor; i++)
            {
                var p = f.prebuildPool[i];
                if (p.id != i) continue;
                int offset = LDB.models.Select(p.modelIndex)?.prefabDesc.isVeinCollector == true ? 2048 : 0;
                var veins = p.parameters?.Skip(offset).Take(p.paramCount - offset).Where(v => v > 0);
                Console.WriteLine($"prebuild #{i} {p.protoId} {Name(p.protoId)} {At(p.pos)} yaw={Yaw(p.pos, p.rot):0} {(p.itemRequired > 0 ? "unfunded" : "funded")}" + Ids(" veins", veins));
            }
            foreach (var e in f.dismantled) Console.WriteLine($"dismantled #{e.id} {e.protoId} {Name(e.protoId)} {At(e.pos)}");
            if (heights != null)
            {
                int changed = heights.Where((h, i) => planet.data.heightData[i] != h).Count();
                int paved = f.platformSystem.reformData?.Count(b => b != 0) ?? 0;
                if (changed + paved > 0) Console.WriteLine($"terrain: {changed} cells reshaped, foundation on {paved} cells");
            }
            var marks = data.warningSystem;
            for (int i = 1; i < marks.warningCursor; i++)
                if (marks.warningPool[i].id == i) Console.WriteLine($"marker #{i} signal={marks.warningPool[i].signalId} {At(marks.warningPool[i].localPos)}");
            if (player.orders.currentOrder != null)
                Console.WriteLine($"order: move {At(player.orders.currentOrder.target)}, {player.orders.orderCount} queued");
            var items = player.package.grids.Where(g => g.itemId != 0).GroupBy(g => g.itemId).Select(g => $"{g.Key}x{g.Sum(x => x.count)}");
            Console.WriteLine($"player {At(player.position)} hand={player.inhandItemId}x{player.inhandItemCount} sand={player.sandCount} package: {string.Join(" ", items)}");
            foreach (var box in UIMessageBox.opened) Console.WriteLine($"dialog: {box.title} [{string.Join(" | ", box.buttons)}]");
            foreach (var tip in UIRealtimeTip.recent.Skip(Math.Min(tipsSeen, UIRealtimeTip.recent.Count))) Console.WriteLine("tip: " + tip);
            tipsSeen = UIRealtimeTip.recent.Count;
            foreach (var window in Windows()) Console.WriteLine($"window {window.name}: " + string.Join(" | ", Walk(window).Select(Caption).Where(s => s != null)));
        }

        /// <summary>A visible text, or the tip title of an icon button; [x]/[ ] for a checkbox, * highlighted, (off) disabled.</summary>
        static string Caption(Transform t)
        {
            var text = t.GetComponent<Text>();
            var button = t.GetComponent<UIButton>();
            string caption = !string.IsNullOrWhiteSpace(text?.text) ? text.text.Replace("\n", " / ")
                : button != null && !string.IsNullOrEmpty(button.tips.tipTitle) && t.GetComponentInChildren<Text>() == null ? "[" + button.tips.tipTitle + "]" : null;
            if (caption == null) return null;
            var mark = t.parent?.Find("checked")?.GetComponent<Image>();
            if (mark != null && text != null) caption = (mark.enabled ? "[x] " : "[ ] ") + caption;
            var owner = button ?? t.GetComponentInParent<UIButton>();
            if (owner != null && owner.highlighted) caption = "*" + caption;
            if (owner?.button != null && !owner.button.interactable) caption += " (off)";
            return caption;
        }

        static string Ids(string name, IEnumerable<int> ids) => ids == null || !ids.Any() ? "" : $"{name}={string.Join(",", ids)}";
        static string Name(int proto) => LDB.items.Select(proto)?.name?.Replace(' ', '_');
        static string At(Vector3 p)
        {
            float r = p.magnitude;
            return r < 1e-3f ? "at 0,0 r=0" : $"at {Mathf.Asin(p.y / r) * Mathf.Rad2Deg:0.##},{Mathf.Atan2(p.x, -p.z) * Mathf.Rad2Deg:0.##} r={r:0.#}";
        }

        /// <summary>Degrees the forward axis is turned from north about the local up.</summary>
        static float Yaw(Vector3 pos, Quaternion rot)
        {
            var up = pos.normalized;
            var north = Maths.SphericalRotation(pos, 0) * Vector3.forward;
            var forward = Vector3.ProjectOnPlane(rot * Vector3.forward, up);
            float angle = Mathf.Atan2(Vector3.Dot(Vector3.Cross(north, forward), up), Vector3.Dot(north, forward)) * Mathf.Rad2Deg;
            return (angle + 360f) % 360f;
        }

        // ---- helpers ----

        PlanetData Need() => planet ?? throw new InvalidOperationException("no planet yet");
        static T Need<T>(T value) where T : class => value ?? throw new InvalidOperationException("no player yet");
        float Ground(Vector3 dir) => planet.data?.QueryHeight(dir) ?? planet.realRadius;
        Vector3 Surface(float lat, float lon, float radius = 0f)
        {
            float a = lat * Mathf.Deg2Rad, b = lon * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Cos(a) * Mathf.Sin(b), Mathf.Sin(a), -Mathf.Cos(a) * Mathf.Cos(b));
            return dir * (radius > 0f ? radius : Ground(dir));
        }
        static float N(string[] args, int at) => float.Parse(args[at], Inv);
        static float F(Dictionary<string, string> opts, string key, float fallback) => opts.TryGetValue(key, out var v) ? float.Parse(v, Inv) : fallback;
        static int I(Dictionary<string, string> opts, string key, int fallback) => opts.TryGetValue(key, out var v) ? int.Parse(v, Inv) : fallback;
        static int Proto(string name) => Protos.TryGetValue(name.ToLowerInvariant(), out int id) ? id : int.Parse(name, Inv);

        /// <summary>Clears what an earlier run in this process left in the static game and engine state.</summary>
        static void Reset()
        {
            Input.SetHeld(); Input.SetHeld();
            UIMessageBox.opened.Clear();
            UIRealtimeTip.recent.Clear();
            UIGame.viewMode = EViewMode.Normal;
            Localization.CurrentLanguageLCID = 1033;
            Application.isFocused = true;
            VFInput.onGUI = VFInput.onGUIOperate = VFInput.inputing = false;
        }

        /// <summary>On exit, as the loader does: the plug-in's game object is destroyed (OnDestroy), then the world.</summary>
        public void Dispose()
        {
            if (manager != null) UnityEngine.Object.DestroyImmediate(manager);
            manager = null;
            if (planet != null)
            {
                foreach (var obj in planet.physics.nearColliderLogic.objects.Values) obj.Destroy();
                UnityEngine.Object.DestroyImmediate(planet.physics.terrain);
            }
            if (eye != null) UnityEngine.Object.DestroyImmediate(eye);
            if (UIRoot.instance != null) UnityEngine.Object.DestroyImmediate(UIRoot.instance.gameObject);
            UIRoot.instance = null;
            GameMain.data = null;
            Reset();
        }
    }
}
