/*
 * Lays small square foundation patches under miners. At load it binds whichever
 * FlattenTerrainReform overload the game has, then uses ReformSnap and ComputeFlattenTerrainReform
 * to count cells and net soil. Estimate stores its result in LastCells and LastSand, which
 * Shortfall reads later, so Estimate must run first. TryLay repeats the checks, then flattens,
 * charges soil, paints cells and takes the items.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace AutoMiner;

/// <summary>Small native-semantic square flattens for the miner bodies requested by the UI.</summary>
internal static class FoundationWork
{
    private delegate void CurrentFlatten(
        PlanetFactory factory, Vector3 center, float radius, int size, bool bury,
        bool keepPlants, out int planters, float fade);

    private delegate void LegacyFlatten(
        PlanetFactory factory, Vector3 center, float radius, int size, bool bury, float fade);

    /// <summary>
    /// Null when neither overload is found; TryLay then fails with "terrain-api".
    /// </summary>
    private static readonly Action<PlanetFactory, Vector3, float, int> Flatten = BindFlatten();
    private static bool warned;

    internal static bool FlattenAvailable => Flatten != null;

    /// <summary>
    /// Tries the overload with keepPlants and an out planter count first, then the shorter one;
    /// each delegate is bound as an open instance method whose first argument is the factory, with
    /// bury and keepPlants fixed to false and fade to 3.
    /// </summary>
    private static Action<PlanetFactory, Vector3, float, int> BindFlatten()
    {
        var type = typeof(PlanetFactory);
        var current = type.GetMethod(
            nameof(PlanetFactory.FlattenTerrainReform),
            new[] { typeof(Vector3), typeof(float), typeof(int), typeof(bool), typeof(bool), typeof(int).MakeByRefType(), typeof(float) });
        if (current?.ReturnType == typeof(void))
        {
            var invoke = (CurrentFlatten)Delegate.CreateDelegate(typeof(CurrentFlatten), current);
            return (factory, center, radius, size) =>
                invoke(factory, center, radius, size, false, false, out _, 3f);
        }

        var old = type.GetMethod(
            nameof(PlanetFactory.FlattenTerrainReform),
            new[] { typeof(Vector3), typeof(float), typeof(int), typeof(bool), typeof(float) });
        if (old?.ReturnType != typeof(void)) return null;
        var converted = (LegacyFlatten)Delegate.CreateDelegate(typeof(LegacyFlatten), old);
        return (factory, center, radius, size) => converted(factory, center, radius, size, false, 3f);
    }

    /// <summary>
    /// Finds the widest horizontal reach of the building's land points, or, if that is almost zero,
    /// of its colliders (centre offset plus horizontal half-extent), and turns it into a square
    /// side in 4-metre cells.
    /// </summary>
    internal static int BrushFor(PrefabDesc desc)
    {
        float extent = 0f;
        foreach (var point in desc?.landPoints ?? Array.Empty<Vector3>())
            extent = Mathf.Max(extent, new Vector2(point.x, point.z).magnitude);

        if (extent <= 0.01f)
        {
            var supports = desc?.buildColliders ?? Array.Empty<ColliderData>();
            foreach (var support in supports)
                extent = Mathf.Max(extent, new Vector2(support.pos.x, support.pos.z).magnitude +
                    new Vector2(support.ext.x, support.ext.z).magnitude);
        }

        const float CellMetres = 4f;
        // Extent 5 gives ceil(10/4)+1 = 4; zero extent or a null desc gives 1, clamped up to 3.
        return Mathf.Clamp(Mathf.CeilToInt(extent * 2f / CellMetres) + 1, 3, 8);
    }

    /// <summary>Cost recorded by the last successful estimate.</summary>
    internal static int LastCells { get; private set; }
    internal static int LastSand { get; private set; }

    internal static void ResetWarn() => warned = false;
    /// <summary>
    /// Returns true once, then false until ResetWarn, so a warning is shown only once per reset.
    /// </summary>
    internal static bool TakeWarn()
    {
        if (warned) return false;
        warned = true;
        return true;
    }

    /// <summary>
    /// Reads the cost stored by the last successful Estimate; soil is checked before items, and the
    /// in-hand stack counts toward the item stock.
    /// </summary>
    internal static bool Shortfall(Player player, out string zh, out string en)
    {
        zh = en = null;
        if (player == null) return false;

        int cells = LastCells;
        int sand = LastSand;
        int stock = Stock(player);
        if (sand > player.sandCount)
        {
            zh = $"沙土不足：这个位置需要 {sand}，当前只有 {player.sandCount}。补足沙土后再试。";
            en = $"Not enough soil: this site needs {sand}, you have {player.sandCount}.";
            return true;
        }
        if (cells > stock)
        {
            zh = $"地基不足：这个位置需要 {cells} 个地基，当前只有 {stock} 个。补足地基后再试。";
            en = $"Not enough foundation items: this site needs {cells}, you have {stock}.";
            return true;
        }
        return false;
    }

    internal static bool Estimate(Player player, PlanetData planet, Vector3 center, int size, out int cells, out int sand)
    {
        cells = sand = 0;
        var factory = planet?.factory;
        var aux = planet?.aux;
        var platform = factory?.platformSystem;
        if (aux == null || platform == null || platform.reformData == null) return false;

        var style = FoundationStyle.Read(player);
        int type = style.Type;
        int color = style.Color;
        // Sizes are clamped to 3 to 10, so the largest square is 10 by 10, which is MaximumCells.
        size = Mathf.Clamp(size, 3, 10);
        const int MaximumCells = 100;
        var vertices = new Vector3[size * size];
        var reformed = new int[size * size];
        var snapped = new Vector3();
        cells = aux.ReformSnap(center, 0, size, type, color, vertices, reformed, platform, ref snapped);
        if (cells <= 0 || cells > MaximumCells) return false;

        int replanted = 0;
        int retained = 0;
        factory.ComputeFlattenTerrainReform(vertices, snapped, 0.990946f * size, cells, ref replanted, ref retained, 3f, 1f);
        // Sand is replanted minus the retained amount, floored at 0; a negative result means a net
        // soil gain, and LastSand stores such a result as 0.
        sand = replanted - Math.Max(0, retained);
        LastCells = cells;
        LastSand = Math.Max(0, sand);
        return true;
    }

    /// <summary>
    /// Same cost as Estimate, and it also records that cost for Shortfall.
    /// </summary>
    internal static bool Affordable(Player player, PlanetData planet, Vector3 center, int size, out int cells, out int sand)
    {
        if (!Estimate(player, planet, center, size, out cells, out sand)) return false;
        return Stock(player) >= cells && sand <= player.sandCount;
    }

    /// <summary>
    /// Same calculation as Estimate, but it also needs a player and enough items, and it leaves
    /// LastCells and LastSand unchanged.
    /// </summary>
    internal static bool CanLay(Player player, PlanetData planet, Vector3 center, int size, out int cells, out int sand)
    {
        cells = sand = 0;
        var factory = planet?.factory;
        var aux = planet?.aux;
        var platform = factory?.platformSystem;
        if (player == null || aux == null || platform == null || platform.reformData == null) return false;

        var style = FoundationStyle.Read(player);
        int type = style.Type;
        int color = style.Color;
        size = Mathf.Clamp(size, 3, 10);
        const int MaximumCells = 100;
        var vertices = new Vector3[size * size];
        var reformed = new int[size * size];
        var snapped = new Vector3();
        cells = aux.ReformSnap(center, 0, size, type, color, vertices, reformed, platform, ref snapped);
        if (cells <= 0 || cells > MaximumCells || Stock(player) < cells) return false;

        int replanted = 0;
        int retained = 0;
        factory.ComputeFlattenTerrainReform(vertices, snapped, 0.990946f * size, cells, ref replanted, ref retained, 3f, 1f);
        sand = replanted - Math.Max(0, retained);
        return player.sandCount - sand >= 0L;
    }

    /// <summary>
    /// On failure, failure holds a short code ("terrain-api", "world", "area", "items" or "sand")
    /// and nothing in the world is changed.
    /// </summary>
    internal static bool TryLay(
        Player player, PlanetData planet, Vector3 center, int size, out string failure)
    {
        failure = null;
        if (Flatten == null) { failure = "terrain-api"; return false; }
        var factory = planet?.factory;
        var aux = planet?.aux;
        var platform = factory?.platformSystem;
        if (player == null || aux == null || platform == null || factory.planet != planet) { failure = "world"; return false; }
        size = Mathf.Clamp(size, 3, 10);
        var style = FoundationStyle.Read(player);
        int type = style.Type;
        int color = style.Color;

        // Unlike Estimate and CanLay, which give up when reformData is missing, this path creates
        // it before snapping.
        platform.EnsureReformData();
        const int MaximumCells = 100;
        var vertices = new Vector3[size * size];
        var reformed = new int[size * size];
        var snapped = new Vector3();
        int cells = aux.ReformSnap(center, 0, size, type, color, vertices, reformed, platform, ref snapped);
        if (cells <= 0 || cells > MaximumCells) { failure = "area"; return false; }

        if (Stock(player) < cells) { failure = "items"; return false; }

        int replanted = 0;
        int retained = 0;
        factory.ComputeFlattenTerrainReform(vertices, snapped, 0.990946f * size, cells, ref replanted, ref retained, 3f, 1f);
        int sand = replanted - Math.Max(0, retained);
        if (sand > player.sandCount) { failure = "sand"; return false; }

        // Flattens with the same snapped centre and radius used for the cost, so the soil charged
        // matches the terrain change.
        Flatten(factory, snapped, 0.990946f * size, size);
        if (sand != 0) player.SetSandCount(player.sandCount - sand);
        // Reformed slots below 0 are skipped; every other cell gets the brush type and color.
        for (int i = 0; i < size * size; i++)
        {
            int model = reformed[i];
            if (model < 0) continue;
            platform.SetReformType(model, type);
            platform.SetReformColor(model, color);
        }
        Pay(player, factory, cells);

        // Refreshes the colliders once the terrain has changed.
        planet.physics?.RefreshColliders();
        AutoMinerPlugin.Trace($"foundation brush used: type={type}, color={color}, cells={cells}, sand={sand}");
        return true;
    }

    internal const int ItemId = 1131;
    /// <summary>
    /// Counts the foundation item in the backpack plus the in-hand stack when that stack holds the
    /// same item.
    /// </summary>
    internal static int Stock(Player player) =>
        player.package.GetItemCount(ItemId) + (player.inhandItemId == ItemId ? player.inhandItemCount : 0);

    /// <summary>
    /// Takes the in-hand stack first, then the rest from the backpack tail; cells 10 with 4 in hand
    /// uses 4 from hand and asks the package for 6. The statistic and history record all cells.
    /// </summary>
    private static void Pay(Player player, PlanetFactory factory, int cells)
    {
        int left = cells;
        int inc = 0;
        if (player.inhandItemId == ItemId && player.inhandItemCount > 0)
        {
            int hand = Math.Min(left, player.inhandItemCount);
            player.UseHandItems(hand, out inc);
            left -= hand;
        }

        int type = ItemId;
        if (left > 0) player.package.TakeTailItems(ref type, ref left, out inc, false);

        var stats = GameMain.statistics?.production?.factoryStatPool;
        if (stats != null && factory.index >= 0 && factory.index < stats.Length)
            stats[factory.index].consumeRegister[ItemId] += cells;
        GameMain.history?.MarkItemBuilt(ItemId, cells);
    }
}
