// Stands in for the game's own classes: the game state, planets with their terrain and grid, markers.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static bool isRunning = true, isPaused, isFullscreenPaused, sandboxToolsEnabled;
    public static GamePrefsData preferences = new GamePrefsData();
    public static GameHistoryData history = new GameHistoryData();
    public static GameStatData statistics = new GameStatData();
    public static GPUInstancingManager gpuiManager = new GPUInstancingManager();
    public static GameScenarioLogic gameScenario = new GameScenarioLogic();
    public static PlanetData localPlanet => data?.localPlanet;
    public static Player mainPlayer => data?.mainPlayer;
}

public static class DSPGame
{
    public static bool IsMenuDemo;
    public static MilkyWayLogic milkyWayLogic;
}

public class MilkyWayLogic { public bool running; }
public class GamePrefsData { public bool instantDismantle; }
public class GameScenarioLogic
{
    public void NotifyOnVeinReformed(int count) { }
}

public class GameHistoryData
{
    public float miningSpeedScale = 1f;
    public void MarkItemBuilt(int itemId, int count) { }
}

public class GameStatData { public ProductionStatistics production = new ProductionStatistics(); }
public class ProductionStatistics { public FactoryProductionStat[] factoryStatPool = { new FactoryProductionStat() }; }
public class FactoryProductionStat { public int[] consumeRegister = new int[12000]; }

/// <summary>Draws nothing; it only hands out model ids.</summary>
public class GPUInstancingManager
{
    public PlanetFactory activeFactory;
    int next;
    public int AddModel(Vector3 pos, Quaternion rot) => ++next;
    public void RemoveModel(int modelId) { }
    public void AlterModel(int modelIndex, int modelId, int objId, Vector3 pos, bool setBuffer) { }
    public void AlterPrebuildModel(int modelIndex, int modelId, int objId, Vector3 pos, Quaternion rot, bool setBuffer) { }
    public void SyncAllGPUBuffer() { }
}

public class GameData
{
    public PlanetData localPlanet;
    public Player mainPlayer;
    public WarningSystem warningSystem = new WarningSystem();
    public bool guideRunning, disableController;

    /// <summary>Makes a loaded planet with its factory the local one.</summary>
    public void ArrivePlanet(PlanetData planet)
    {
        localPlanet = planet;
        GameMain.gpuiManager.activeFactory = planet.factory;
        if (mainPlayer != null) mainPlayer.SetPlanet(planet);
    }

    public Player CreatePlayer(Vector3 position)
    {
        mainPlayer = new Player(this) { position = position };
        if (localPlanet != null) mainPlayer.SetPlanet(localPlanet);
        return mainPlayer;
    }
}

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public class PlanetData
{
    public int id;
    public string displayName;
    public float radius, realRadius;
    public EPlanetType type;
    /// <summary>Nonzero when low ground is under water.</summary>
    public int waterItemId;
    public bool loaded, factoryLoaded;
    public PlanetFactory factory;
    public PlanetRawData data;
    public PlanetAuxData aux;
    public PlanetPhysics physics;
    public int[] gasItems;
    public float[] gasSpeeds;
    public double gasTotalHeat;

    /// <summary>A loaded planet: gas giants are ten times their radius and have no terrain; solids get flat terrain
    /// at realRadius, the terrain sphere collider, and an empty factory.</summary>
    public static PlanetData Create(int id, float radius, EPlanetType type, string name = null)
    {
        var p = new PlanetData { id = id, radius = radius, type = type, displayName = name ?? "Planet " + id };
        p.realRadius = type == EPlanetType.Gas ? radius * 10f : radius;
        if (type != EPlanetType.Gas) p.data = new PlanetRawData(p.realRadius);
        p.aux = new PlanetAuxData(p);
        p.physics = new PlanetPhysics(p);
        p.factory = new PlanetFactory(p);
        p.loaded = p.factoryLoaded = true;
        return p;
    }
}

/// <summary>Terrain as heights on a latitude/longitude grid of about 2 units; heights are in hundredths.</summary>
public class PlanetRawData
{
    public int precision, dataLength, indexMapDataLength, rows, cols;
    public int[] indexMap;
    public ushort[] heightData;
    public byte[] modData;
    public Vector3[] vertices;

    public PlanetRawData(float realRadius)
    {
        rows = precision = Math.Max(8, (int)Math.Round(Math.PI * realRadius / 2));
        cols = rows * 2;
        dataLength = indexMapDataLength = rows * cols;
        indexMap = new int[dataLength];
        heightData = new ushort[dataLength];
        modData = new byte[dataLength];
        vertices = new Vector3[dataLength];
        for (int i = 0; i < dataLength; i++)
        {
            indexMap[i] = i;
            vertices[i] = Direction(i / cols, i % cols);
            heightData[i] = (ushort)Math.Round(realRadius * 100f);
        }
    }

    public Vector3 Direction(int row, int col)
    {
        float lat = ((row + 0.5f) / rows - 0.5f) * Mathf.PI, lon = col * 2f * Mathf.PI / cols;
        return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), -Mathf.Cos(lat) * Mathf.Cos(lon));
    }

    public void Cell(Vector3 dir, out int row, out int col)
    {
        dir = dir.normalized;
        float lat = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)), lon = Mathf.Atan2(dir.x, -dir.z);
        row = Mathf.Clamp(Mathf.RoundToInt((lat / Mathf.PI + 0.5f) * rows - 0.5f), 0, rows - 1);
        col = ((Mathf.RoundToInt(lon * cols / (2f * Mathf.PI)) % cols) + cols) % cols;
    }

    public int IndexOf(Vector3 dir) { Cell(dir, out int r, out int c); return r * cols + c; }

    public float QueryHeight(Vector3 pos) => heightData[IndexOf(pos)] * 0.01f;
    public float QueryModifiedHeight(Vector3 pos) => QueryHeight(pos);

    /// <summary>For building a world: sets the ground height of every vertex within radius of center (on the surface).</summary>
    public void SetHeight(Vector3 center, float radius, float height)
    {
        var up = center.normalized;
        float r = center.magnitude;
        for (int i = 0; i < dataLength; i++)
            if ((vertices[i] - up).magnitude * r <= radius) heightData[i] = (ushort)Math.Round(height * 100f);
    }

    /// <summary>Vertex indexes of a size x size square of the grid around pos.</summary>
    public List<int> Square(Vector3 pos, int size)
    {
        Cell(pos, out int row, out int col);
        var result = new List<int>();
        for (int i = 0; i < size; i++)
            for (int j = 0; j < size; j++)
            {
                int r = row + i - size / 2, c = ((col + j - size / 2) % cols + cols) % cols;
                if (r >= 0 && r < rows) result.Add(r * cols + c);
            }
        return result;
    }
}

public class PlanetAuxData
{
    public PlanetData planet;
    public PlanetGrid mainGrid;
    public PlanetAuxData(PlanetData planet)
    {
        this.planet = planet;
        mainGrid = new PlanetGrid { segment = (int)(planet.radius / 4f + 0.1f) * 4 };
    }

    /// <summary>Onto the nearest grid vertex; on terrain, at the ground height (never below realRadius), else at the same distance.</summary>
    public Vector3 Snap(Vector3 pos, bool onTerrain)
    {
        var raw = planet.data;
        if (raw == null) return onTerrain ? pos.normalized * planet.realRadius : pos;
        var dir = raw.vertices[raw.IndexOf(pos)];
        return dir * (onTerrain ? Mathf.Max(planet.realRadius, raw.QueryModifiedHeight(dir)) : pos.magnitude);
    }

    /// <summary>The size x size grid cells around center: their ground points and indexes; returns how many.</summary>
    public int ReformSnap(Vector3 center, int reformType, int size, int brushType, int brushColor, Vector3[] points, int[] indexes,
        PlatformSystem platform, ref Vector3 snapped)
    {
        var raw = planet.data;
        if (raw == null) return 0;
        snapped = Snap(center, true);
        var cells = raw.Square(center, size);
        int n = Math.Min(cells.Count, Math.Min(points.Length, indexes.Length));
        for (int i = 0; i < n; i++) { points[i] = raw.vertices[cells[i]] * planet.realRadius; indexes[i] = cells[i]; }
        for (int i = n; i < indexes.Length; i++) indexes[i] = -1;
        return n;
    }
}

/// <summary>The equatorial layout grid: longitude groups of five cells per band.</summary>
public class PlanetGrid
{
    public int segment;
    public static int DetermineLongitudeSegmentCount(int latitudeIndex, int segment)
        => Math.Max(1, Mathf.CeilToInt(segment * Mathf.Cos(latitudeIndex * Mathf.PI / 2f / Math.Max(1, segment)) / 5f));

    /// <summary>The unit direction at a longitude (radians) and latitude (radians), snapped to the grid's cells.</summary>
    public Vector3 SnapTo(float longitude, float latitude)
    {
        int mesh = DetermineLongitudeSegmentCount(0, segment) * 5;
        float step = 2f * Mathf.PI / mesh;
        float lon = Mathf.Round(longitude / step) * step;
        return new Vector3(Mathf.Cos(latitude) * Mathf.Sin(lon), Mathf.Sin(latitude), -Mathf.Cos(latitude) * Mathf.Cos(lon));
    }
}

/// <summary>Foundation per terrain vertex; its colour is not kept.</summary>
public class PlatformSystem
{
    public PlanetFactory factory;
    public byte[] reformData;
    public PlatformSystem(PlanetFactory factory) { this.factory = factory; }
    public void EnsureReformData()
    {
        if (reformData == null) reformData = new byte[factory.planet.data?.dataLength ?? 0];
    }
    public void SetReformType(int index, int type) { EnsureReformData(); reformData[index] = (byte)type; }
    public void SetReformColor(int index, int color) { }
}

public static class Maths
{
    /// <summary>Up along pos, forward toward the north pole turned by angle degrees about up.</summary>
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        var up = pos.normalized;
        var north = Vector3.ProjectOnPlane(Vector3.up, up);
        if (north.sqrMagnitude < 1e-8f) north = Vector3.ProjectOnPlane(Vector3.forward, up);
        return Quaternion.LookRotation(north.normalized, up) * Quaternion.AngleAxis(angle, Vector3.up);
    }
}

public struct BuildingParameters
{
    public static BuildingParameters template;
    public float yaw;
}

public static class GameCamera
{
    static Camera assigned;
    /// <summary>The engine's main camera unless the host assigns another.</summary>
    public static Camera main { get => assigned != null ? assigned : Camera.main; set => assigned = value; }
}

public struct WarningData
{
    public int id, factoryId, objectId, signalId, state, astroId, detailId1;
    public Vector3 localPos;
}

/// <summary>Warnings and location markers (signal 519, factory -6); slot 0 is unused.</summary>
public class WarningSystem
{
    public WarningData[] warningPool = new WarningData[64];
    public int warningCursor = 1;

    /// <summary>Adds a location marker; returns its index.</summary>
    public int AddLocationTracking(int astroId, Vector3 localPos, int detailId)
    {
        int id = 1;
        while (id < warningCursor && warningPool[id].id != 0) id++;
        if (id >= warningPool.Length) Array.Resize(ref warningPool, warningPool.Length * 2);
        if (id == warningCursor) warningCursor++;
        warningPool[id] = new WarningData { id = id, factoryId = -6, signalId = 519, state = 1, astroId = astroId, detailId1 = detailId, localPos = localPos };
        return id;
    }

    public void RemoveWarningData(int id)
    {
        if (id > 0 && id < warningCursor) warningPool[id] = default;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RemoveAllLocationTracking()
    {
        for (int i = 1; i < warningCursor; i++)
            if (warningPool[i].id == i && warningPool[i].signalId == 519) warningPool[i] = default;
    }
}
