// Stands in for the game's own classes: the prototype tables (items, veins, models) and their enums.
using System.Collections.Generic;
using UnityEngine;

public enum EVeinType : byte
{
    None = 0, Iron = 1, Copper = 2, Silicium = 3, Titanium = 4, Stone = 5, Coal = 6, Oil = 7, Fireice = 8,
    Diamond = 9, Fractal = 10, Crysrub = 11, Grat = 12, Bamboo = 13, Mag = 14, Max = 15
}
public enum EMinerType { None, Water, Vein, Oil }
public enum EObjectType { Entity = 0, Vein = 1, Prebuild = 2, Vegetable = 3, Enemy = 4 }
public enum EColliderShape { Sphere = 0, Capsule = 1, Box = 2 }
public enum ESignalType { Item = 0, Recipe = 1, Tech = 2, Signal = 3, VeinDetail = 4 }

public class Proto
{
    public int ID;
    public string name;
}

public class ItemProto : Proto
{
    public int ModelIndex, StackSize = 50;
    public bool IsEntity, CanBuild;
    public PrefabDesc prefabDesc;
    public Sprite iconSprite;
}

public class VeinProto : Proto
{
    public int MiningItem, ModelIndex;
    public Sprite iconSprite;
}

public class ModelProto : Proto
{
    public PrefabDesc prefabDesc;
}

/// <summary>What a building is: its shapes (local to its pose), ground points and kind.</summary>
public class PrefabDesc
{
    public int modelIndex;
    public bool veinMiner, oilMiner, isVeinCollector, isCollectStation, isBelt, isInserter;
    public EMinerType minerType;
    public int minerPeriod, stationCollectSpeed, stationMaxItemCount = 5000;
    public long workEnergyPerTick;
    public ColliderData[] buildColliders, colliders;
    public Vector3[] landPoints = new Vector3[0];
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    readonly Dictionary<int, T> byId = new Dictionary<int, T>();
    public ProtoSet(params T[] protos) { dataArray = protos; foreach (var p in protos) byId[p.ID] = p; }
    public T Select(int id) => byId.TryGetValue(id, out var p) ? p : null;
}

/// <summary>The prototype tables with the protos the plug-in uses.</summary>
public static class LDB
{
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<VeinProto> veins;
    public static ProtoSet<ModelProto> models;

    static ColliderData Box(float x, float y, float z) =>
        new ColliderData { shape = EColliderShape.Box, pos = new Vector3(0f, y, 0f), q = Quaternion.identity, ext = new Vector3(x, y, z), isForBuild = true };
    static Vector3[] Corners(float h) => new[] { new Vector3(h, 0f, h), new Vector3(-h, 0f, h), new Vector3(h, 0f, -h), new Vector3(-h, 0f, -h) };

    static LDB()
    {
        // This stub fills the tables with only the buildings, ores and gases listed below, each
        // with a blank icon, where the game loads its full prototype data. Select with any other
        // ID gives null here.
        var models = new List<ModelProto>();
        var items = new List<ItemProto>();
        void Building(int item, int model, string name, PrefabDesc desc)
        {
            desc.modelIndex = model;
            models.Add(new ModelProto { ID = model, name = name, prefabDesc = desc });
            items.Add(new ItemProto { ID = item, name = name, ModelIndex = model, IsEntity = true, CanBuild = true, prefabDesc = desc });
        }
        var small = Box(1.3f, 1.25f, 1.3f);
        Building(2301, 57, "Mining Machine", new PrefabDesc { veinMiner = true, minerType = EMinerType.Vein, minerPeriod = 120,
            buildColliders = new[] { small }, colliders = new[] { small }, landPoints = Corners(1.2f) });
        var large = Box(2.4f, 2f, 2.4f);
        Building(2316, 256, "Advanced Mining Machine", new PrefabDesc { veinMiner = true, isVeinCollector = true,
            minerType = EMinerType.Vein, minerPeriod = 60, buildColliders = new[] { large }, colliders = new[] { large }, landPoints = Corners(2.2f) });
        var oil = Box(2.2f, 2f, 2.2f);
        Building(2307, 58, "Oil Extractor", new PrefabDesc { oilMiner = true, minerType = EMinerType.Oil, minerPeriod = 600,
            buildColliders = new[] { oil }, colliders = new[] { oil }, landPoints = Corners(2f) });
        var orbital = Box(4f, 4f, 4f);
        Building(2105, 117, "Orbital Collector", new PrefabDesc { isCollectStation = true, stationCollectSpeed = 8,
            workEnergyPerTick = 50000, buildColliders = new[] { orbital }, colliders = new[] { orbital } });
        var belt = Box(0.5f, 0.3f, 0.5f);
        Building(2001, 35, "Conveyor Belt", new PrefabDesc { isBelt = true, buildColliders = new[] { belt }, colliders = new[] { belt } });
        var sorter = Box(0.4f, 0.5f, 0.8f);
        Building(2011, 41, "Sorter", new PrefabDesc { isInserter = true, buildColliders = new[] { sorter }, colliders = new[] { sorter } });
        items.Add(new ItemProto { ID = 1131, name = "Foundation", CanBuild = true, StackSize = 1000 });

        var veins = new List<VeinProto>();
        string[] names = { "", "Iron Ore", "Copper Ore", "Silicon Ore", "Titanium Ore", "Stone", "Coal", "Crude Oil", "Fire Ice",
            "Kimberlite Ore", "Fractal Silicon", "Organic Crystal", "Optical Grating Crystal", "Spiniform Stalagmite Crystal", "Unipolar Magnet" };
        for (int type = 1; type < names.Length; type++)
        {
            int product = 1000 + type;
            veins.Add(new VeinProto { ID = type, name = names[type] + " Vein", MiningItem = product, ModelIndex = 500 + type });
            items.Add(new ItemProto { ID = product, name = names[type], StackSize = 100 });
        }
        items.Add(new ItemProto { ID = 1120, name = "Hydrogen", StackSize = 100 });
        items.Add(new ItemProto { ID = 1121, name = "Deuterium", StackSize = 100 });
        // Every item and vein of the game has its icon.
        foreach (var item in items) item.iconSprite = new Sprite { name = item.name, texture = new Texture2D(64, 64), rect = new Rect(0, 0, 64, 64) };
        foreach (var vein in veins) vein.iconSprite = new Sprite { name = vein.name, texture = new Texture2D(64, 64), rect = new Rect(0, 0, 64, 64) };
        LDB.items = new ProtoSet<ItemProto>(items.ToArray());
        LDB.veins = new ProtoSet<VeinProto>(veins.ToArray());
        LDB.models = new ProtoSet<ModelProto>(models.ToArray());
    }
}

public static class SignalProtoSet
{
    public static int SignalId(ESignalType type, int protoId) => (int)type * 20000 + protoId;
}

public static class Localization
{
    /// <summary>1033 English, 2052 Chinese; the host sets it.</summary>
    public static int CurrentLanguageLCID = 1033;
}
