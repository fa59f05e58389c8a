/*
 * Runs a single in-game route from the player to a chosen deposit by putting a native blue
 * location marker on the globe map and giving the main player a matching move order. Toggle checks
 * the game and UI state, creates the marker and order, and stores both in a Route. Tick and Stop
 * end that route once the order or planet is no longer the player's. A Harmony prefix on
 * WarningSystem.RemoveAllLocationTracking lets the game clear the marker itself without Stop later
 * removing a slot it no longer owns. The static observer field ties that prefix to the one
 * instance that installed it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AutoMiner;

internal sealed class DepositNavigation : IDisposable
{
    private const string ObserverId = "SeldeVia.AutoMiner.DepositNavigation";
    private const int LocationSignalId = 519;
    private const int LocationFactoryId = -6;

    /// <summary>
    /// The one instance whose prefix is installed; BeforeNativeMarkerRemoval reaches the live route
    /// through it, and a second instance cannot install its own prefix while this is set.
    /// </summary>
    private static DepositNavigation observer;

    private Harmony patches;
    /// <summary>
    /// The current route, or null when none runs; Stop clears it before any cleanup so a late
    /// callback sees no route.
    /// </summary>
    private Route route;
    /// <summary>
    /// Set after patching fails once, so ObserveNativeMarkerRemoval never tries again and every
    /// later Toggle is refused.
    /// </summary>
    private bool observerUnavailable;
    private bool disposed;

    /// <summary>
    /// True only while the stored route names the same deposit, the player is still on that planet,
    /// and the player's current order is still the exact node this route issued.
    /// </summary>
    internal bool IsActive(PlanetData planet, EVeinType type, int group)
    {
        var active = route;
        return active != null && active.Matches(planet, type, group) && active.IsLocal && active.OwnsOrder;
    }

    /// <summary>
    /// Returns true only when a new route starts; calling it for the deposit that is already routed
    /// ends that route and returns false, so one call site turns navigation on and off.
    /// </summary>
    internal bool Toggle(PlanetData planet, EVeinType type, int group, Vector3 target)
    {
        if (disposed) return false;
        // Drops a stale route first, so the match test below and the order checks only see a route
        // that still owns its order.
        Tick();

        var current = route;
        if (current != null && current.Matches(planet, type, group))
        {
            Stop(abort: true);
            return false;
        }

        var data = GameMain.data;
        var player = data?.mainPlayer;
        var factory = planet?.factory;
        var uiGame = UIRoot.instance?.uiGame;
        var globemap = uiGame?.globemap;
        var warnings = data?.warningSystem;
        var orders = player?.orders;
        // The target is a planet-local position; `!(targetDistance >= 1f)` also rejects NaN,
        // because every comparison with NaN is false.
        var targetDistance = target.sqrMagnitude;
        // uiGame.Equals(null) and globemap.Equals(null) catch Unity objects that are destroyed but
        // still referenced, which a plain null test misses.
        if (!GameMain.isRunning || GameMain.isPaused || GameMain.isFullscreenPaused || DSPGame.IsMenuDemo ||
            data == null || data.guideRunning || data.disableController ||
            !MatchesLocalPlanet(data, player, planet, factory) || type == EVeinType.None || group <= 0 ||
            !(targetDistance >= 1f) || float.IsInfinity(targetDistance) ||
            uiGame == null || uiGame.Equals(null) || !uiGame.inited || uiGame.gameData != data ||
            globemap == null || globemap.Equals(null) || warnings?.warningPool == null || orders == null || player.gizmo == null)
            return Refuse(
                "当前矿点不可导航，请在本地星球加载完成后重试",
                "Deposit navigation is unavailable. Try again once the local planet is ready.");

        // Any live location marker other than the one this route still owns belongs to the
        // player's own native destination, and this code will not overwrite it.
        if (FindLocation(warnings, current?.OwnedMarkerId ?? 0) != 0)
            return Refuse(
                "请先右键清除原版蓝色目的地指引，再导航到矿点",
                "Right-click the native blue destination indicator to clear it before navigating to a deposit.");

        // Queued orders, a current order not issued by this route, or active flight navigation
        // would all conflict with the new move order.
        if (orders.orderCount != 0 || orders.currentOrder != null && (current == null || !current.OwnsOrder) ||
            (player.navigation?.navigating ?? false))
            return Refuse(
                "请先结束当前移动或航行指令，再导航到矿点",
                "Finish or cancel the current movement or flight command before navigating to a deposit.");

        var order = OrderNode.MoveTo(target);
        // ReachTest only sets targetReached on the probe order here; nothing is queued yet, so
        // refusing leaves the player's orders untouched.
        orders.ReachTest(order);
        if (order.targetReached)
            return Refuse("已在这个矿点附近", "You are already at this deposit.");

        // Without the removal prefix, a marker the game clears could leave MarkerId naming a freed
        // slot, so navigation is refused instead.
        if (!ObserveNativeMarkerRemoval())
            return Refuse(
                "无法安全启用原版目的地指引",
                "The native destination indicator cannot be safely enabled.");

        var detail = LDB.veins.Select((int)type);
        // Uses the vein prototype's signal as the marker icon; a missing prototype or a
        // non-positive signal id falls back to the plain location signal.
        int detailId = detail == null ? LocationSignalId : SignalProtoSet.SignalId(ESignalType.VeinDetail, detail.ID);
        if (detailId <= 0) detailId = LocationSignalId;

        // Ends any route to a different deposit, removing its marker and aborting its order,
        // before the native call creates the new marker.
        Stop(abort: true);
        var selected = new Route(data, player, factory, planet, type, group, orders, order, warnings, detailId, target);
        try
        {
            globemap.SetLocationTracking(planet.id, target, detailId);
            // Passing 0 excludes nothing, because the scan starts at slot 1; the marker just
            // created is the only live location marker, since the check above allowed none other.
            int marker = FindLocation(warnings, otherThan: 0);
            // Confirms that the slot holds the marker for this exact planet, detail icon and
            // position before the route claims it.
            if (!selected.IsNativeMarker(marker))
                return Refuse(
                    "原版矿点指引未能创建",
                    "The native deposit indicator could not be created.");

            selected.MarkerId = marker;
            // The route is stored before the order is issued, so the route already exists while
            // player.Order runs.
            route = selected;
            player.Order(order, false);
            // If player.Order did not make this node the current order, the code falls through to
            // Stop, which removes the new marker.
            if (selected.OwnsOrder)
            {
                AutoMinerPlugin.Trace(
                    $"deposit navigation started: planet={planet.id} type={type} group={group}");
                return true;
            }
        }
        catch (Exception failure)
        {
            AutoMinerPlugin.Warn("Could not start native deposit navigation: " + failure);
        }

        Stop(abort: true);
        return false;
    }

    internal void Tick()
    {
        var active = route;
        if (active == null) return;
        // An order that is no longer ours is left alone (no abort); an order still ours after
        // leaving the planet or entering flight navigation is aborted.
        if (!active.OwnsOrder) Stop(abort: false);
        else if (!active.IsLocal || (active.Player.navigation?.navigating ?? false)) Stop(abort: true);
    }

    /// <summary>
    /// Safe to call twice; the finally block frees the static observer and removes the Harmony
    /// patch even if Stop throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { Stop(abort: true); }
        finally
        {
            if (observer == this) observer = null;
            patches?.UnpatchSelf();
            patches = null;
        }
    }

    private void Stop(bool abort)
    {
        var active = route;
        route = null;
        // When a different save is loaded, the stored warning system and player belong to the old
        // world, so only the route reference is dropped.
        if (active == null || GameMain.data != active.World) return;

        int marker = active.OwnedMarkerId;
        // OwnedMarkerId is 0 when the slot no longer holds this route's marker, so a marker the
        // game cleared or reused is never removed here.
        if (marker != 0) active.Warnings.RemoveWarningData(marker);
        // Aborts only an order this route still owns; with abort false the player's current order
        // is left as it is.
        if (abort && active.OwnsOrder) active.Player.AbortOrder();
        AutoMinerPlugin.Trace(
            $"deposit navigation ended: planet={active.Planet.id} type={active.Type} group={active.Group}");
    }

    /// <summary>
    /// Installs the prefix at most once per instance and reports whether this instance holds it.
    /// </summary>
    private bool ObserveNativeMarkerRemoval()
    {
        if (patches != null) return true;
        // Only one instance can hold the static observer at a time, and a failure recorded earlier
        // is final.
        if (observerUnavailable || observer != null) return false;

        var candidate = new Harmony(ObserverId);
        try
        {
            candidate.Patch(
                AccessTools.Method(typeof(WarningSystem), nameof(WarningSystem.RemoveAllLocationTracking)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DepositNavigation), nameof(BeforeNativeMarkerRemoval))));
            patches = candidate;
            observer = this;
            return true;
        }
        catch (Exception failure)
        {
            observerUnavailable = true;
            AutoMinerPlugin.Warn("Could not observe native blue destination replacement: " + failure);
            return false;
        }
    }

    /// <summary>
    /// Harmony prefix; Harmony fills __instance with the WarningSystem being cleared, and only the
    /// route whose Warnings is that exact object forgets its marker id.
    /// </summary>
    private static void BeforeNativeMarkerRemoval(WarningSystem __instance)
    {
        var active = observer?.route;
        if (active != null && ReferenceEquals(active.Warnings, __instance)) active.MarkerId = 0;
    }

    /// <summary>
    /// Scans the live slots 1 to warningCursor-1 (a slot is live when its id equals its index) and
    /// returns the first location marker other than otherThan, or 0 when none is found.
    /// </summary>
    private static int FindLocation(WarningSystem warnings, int otherThan)
    {
        var pool = warnings.warningPool;
        for (int index = 1; index < warnings.warningCursor && index < pool.Length; index++)
            if (index != otherThan && pool[index].id == index && pool[index].signalId == LocationSignalId)
                return index;
        return 0;
    }

    /// <summary>
    /// Requires the planet to be a loaded, non-gas, local planet whose factory is the given one,
    /// and an alive, grounded main player out of combat who stands on that planet and factory.
    /// </summary>
    private static bool MatchesLocalPlanet(GameData world, Player player, PlanetData planet, PlanetFactory factory) =>
        planet != null && planet.id > 0 && planet.type != EPlanetType.Gas &&
        planet.loaded && planet.factoryLoaded && ReferenceEquals(world.localPlanet, planet) &&
        factory != null && ReferenceEquals(planet.factory, factory) &&
        player != null && player.isAlive && !player.sailing && !player.combatState &&
        player.controller != null && ReferenceEquals(player.planetData, planet) &&
        ReferenceEquals(player.factory, factory);

    /// <summary>
    /// Shows the player a message with the Chinese and English text and returns false, so refusal
    /// paths can end in one return.
    /// </summary>
    private static bool Refuse(string chinese, string english)
    {
        AutoMinerPlugin.Notify(chinese, english);
        return false;
    }

    /// <summary>
    /// Snapshot of the world objects a route was started with; every check compares against them by
    /// reference, so a reload or a player swap makes the route stale.
    /// </summary>
    private sealed class Route
    {
        internal readonly GameData World;
        internal readonly Player Player;
        internal readonly PlanetData Planet;
        internal readonly EVeinType Type;
        internal readonly int Group;
        internal readonly WarningSystem Warnings;
        /// <summary>
        /// The only mutable field: Toggle sets it after confirming the marker, and the removal
        /// prefix sets it to 0.
        /// </summary>
        internal int MarkerId;
        private readonly PlanetFactory factory;
        private readonly PlayerOrder orders;
        private readonly OrderNode order;
        private readonly int detailId;
        private readonly Vector3 target;

        internal Route(
            GameData world,
            Player player,
            PlanetFactory factory,
            PlanetData planet,
            EVeinType type,
            int group,
            PlayerOrder orders,
            OrderNode order,
            WarningSystem warnings,
            int detailId,
            Vector3 target)
        {
            World = world;
            Player = player;
            this.factory = factory;
            Planet = planet;
            Type = type;
            Group = group;
            this.orders = orders;
            this.order = order;
            Warnings = warnings;
            this.detailId = detailId;
            this.target = target;
        }

        internal bool Matches(PlanetData planet, EVeinType type, int group) =>
            ReferenceEquals(Planet, planet) && Type == type && Group == group;

        internal bool IsLocal =>
            ReferenceEquals(GameMain.data, World) && ReferenceEquals(World.mainPlayer, Player) &&
            DepositNavigation.MatchesLocalPlanet(World, Player, Planet, factory);

        /// <summary>
        /// Ownership means the same world and main player and the same PlayerOrder object, whose
        /// current order is the exact OrderNode instance issued in Toggle.
        /// </summary>
        internal bool OwnsOrder =>
            ReferenceEquals(GameMain.data, World) && Player != null && ReferenceEquals(World.mainPlayer, Player) &&
            ReferenceEquals(Player.orders, orders) && ReferenceEquals(orders.currentOrder, order);

        internal int OwnedMarkerId => IsNativeMarker(MarkerId) ? MarkerId : 0;

        internal bool IsNativeMarker(int index)
        {
            var pool = Warnings.warningPool;
            // Bounds match FindLocation's scan, and the warning system must still be the world's
            // current one.
            if (!ReferenceEquals(World.warningSystem, Warnings) || pool == null ||
                index <= 0 || index >= Warnings.warningCursor || index >= pool.Length) return false;

            ref WarningData data = ref pool[index];
            // Vector3.Equals compares components exactly, unlike Unity's approximate ==, so only
            // the marker set at exactly the target position matches.
            return data.id == index &&
                   data.factoryId == LocationFactoryId &&
                   data.objectId == 0 &&
                   data.signalId == LocationSignalId &&
                   data.state > 0 &&
                   data.astroId == Planet.id &&
                   data.detailId1 == detailId &&
                   data.localPos.Equals(target);
        }
    }
}
