// Stands in for the game's own classes: a planet's factory with its pools of veins, prebuilds, entities and components.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct VeinData
{
    public const float oilSpeedMultiplier = 4E-05f;
    public int id, amount, productId, colliderId, minerCount, hashAddress, modelId;
    public short groupIndex, modelIndex;
    public EVeinType type;
    public Vector3 pos;
}

public struct EntityData
{
    public int id, colliderId, minerId, modelId, stationId, inserterId;
    public short protoId, modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public float tilt;
}

public struct PrebuildData
{
    public int id, itemRequired, filterId, paramCount, colliderId, modelId, ruinId;
    public short protoId, modelIndex;
    public bool isDestroyed;
    public Vector3 pos, pos2;
    public Quaternion rot, rot2;
    public float tilt;
    public int[] parameters;
    public void InitParametersArray(int count) { parameters = new int[count]; paramCount = count; }
}

public struct MinerComponent
{
    public int id, entityId, veinCount, insertTarget, period, speed, time, productId;
    public EMinerType type;
    public int[] veins;
    public float costFrac;

    /// <summary>Whether a vein lies in the mining area of a miner at pose: behind a Mining Machine in a cone 7.75 long
    /// and 2 high; for an Advanced Mining Machine within 10 of a point 10 behind it, 6.25 across and 7.75 along.</summary>
    public static bool IsTargetVeinInRange(Vector3 vposL, Pose pose, PrefabDesc desc)
    {
        Vector3 up = pose.up, forward = pose.forward;
        if (desc.oilMiner) return (vposL - pose.position).sqrMagnitude <= 9f;
        if (desc.isVeinCollector)
        {
            var rel = vposL - (pose.position - forward * 10f);
            return rel.sqrMagnitude <= 100f && Mathf.Abs(Vector3.Dot(rel, pose.right)) <= 6.25f && Mathf.Abs(Vector3.Dot(rel, forward)) <= 7.75f;
        }
        var relative = vposL - (pose.position - forward * 1.2f);
        float vertical = Vector3.Dot(relative, up);
        var radial = relative - vertical * up;
        float length = radial.magnitude;
        return Mathf.Abs(vertical) <= 2f && length > 1E-05f && length <= 7.75f && Vector3.Dot(radial / length, -forward) >= 0.73f;
    }
}

public struct InserterComponent { public int id, entityId, pickTarget, insertTarget; }
public struct StationStore { public int itemId, count, max, localOrder, remoteOrder; }
public struct SlotData { public int beltId; }

public class StationComponent
{
    public int id, entityId, minerId, workDroneCount, workShipCount;
    public bool isVeinCollector, isStellar, isCollector;
    public StationStore[] storage;
    public SlotData[] slots = new SlotData[12];
    public int[] collectionIds;
    public float[] collectionPerTick;
}

public class FactorySystem
{
    public PlanetFactory factory;
    public MinerComponent[] minerPool = new MinerComponent[16];
    public int minerCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[16];
    public int inserterCursor = 1;
    public FactorySystem(PlanetFactory factory) { this.factory = factory; }

    public int NewMinerComponent(int entityId, PrefabDesc desc, int[] veins)
    {
        int id = minerCursor++;
        if (id >= minerPool.Length) Array.Resize(ref minerPool, minerPool.Length * 2);
        int product = veins.Length > 0 ? factory.veinPool[veins[0]].productId : 0;
        minerPool[id] = new MinerComponent { id = id, entityId = entityId, type = desc.minerType, veins = veins, veinCount = veins.Length,
            period = desc.minerPeriod * 10000, speed = 10000, productId = product };
        return id;
    }

    public int NewInserterComponent(int entityId)
    {
        int id = inserterCursor++;
        if (id >= inserterPool.Length) Array.Resize(ref inserterPool, inserterPool.Length * 2);
        inserterPool[id] = new InserterComponent { id = id, entityId = entityId };
        return id;
    }

    /// <summary>Gives what the miner holds back to the player; the stand-in's miners never run, so they hold nothing.</summary>
    public void TakeBackItems_Miner(Player player, int minerId) { }
}

public class PlanetTransport
{
    public StationComponent[] stationPool = new StationComponent[16];
    public int stationCursor = 1;
    public double collectorsWorkCost;

    public int NewStation(StationComponent station)
    {
        int id = stationCursor++;
        if (id >= stationPool.Length) Array.Resize(ref stationPool, stationPool.Length * 2);
        station.id = id;
        stationPool[id] = station;
        return id;
    }
}

/// <summary>Buckets by direction; an address is bucket &lt;&lt; 22 | index and an entry is the type bit | id.</summary>
public class HashSystem
{
    public const int BucketSize = 512, Buckets = PlanetPhysics.LatitudeBlocks * PlanetPhysics.LongitudeBlocks;
    public int[] bucketOffsets = new int[Buckets + 1];
    public int[] hashPool = new int[Buckets * BucketSize];
    public HashSystem() { for (int b = 0; b <= Buckets; b++) bucketOffsets[b] = b * BucketSize; }

    static int Flag(EObjectType type) => type == EObjectType.Vein ? 1 << 29 : type == EObjectType.Prebuild ? 1 << 27 : 1 << 28;

    public int AddObjectToBucket(int id, Vector3 pos, EObjectType type)
    {
        int bucket = PlanetPhysics.HashPhysBlock(pos);
        for (int i = 0; i < BucketSize; i++)
            if (hashPool[bucketOffsets[bucket] + i] == 0) { hashPool[bucketOffsets[bucket] + i] = Flag(type) | id; return bucket << 22 | i; }
        return 0;
    }

    public int UpdateObjectHashAddress(int address, int id, Vector3 pos, EObjectType type)
    {
        int slot = bucketOffsets[address >> 22] + (address & 4194303);
        if (hashPool[slot] == (Flag(type) | id)) hashPool[slot] = 0;
        return AddObjectToBucket(id, pos, type);
    }
}

public class DFGBaseComponent { public int id, enemyId; }
public struct EnemyData { public int id; public Vector3 pos; }

public class ObjectPool<T> where T : class
{
    public T[] buffer = new T[8];
    public int cursor = 1;
    public T this[int index] => buffer[index];
}

public class EnemySystem { public ObjectPool<DFGBaseComponent> bases = new ObjectPool<DFGBaseComponent>(); }

public class PlanetFactory
{
    public PlanetData planet;
    public int index;
    public VeinData[] veinPool = new VeinData[64];
    public int veinCursor = 1;
    public EntityData[] entityPool = new EntityData[64];
    public int entityCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[64];
    public int prebuildCursor = 1;
    /// <summary>16 connection slots per entity: the other object's id (entity positive, prebuild negative).</summary>
    public int[] entityConnPool = new int[64 * 16];
    int[] connSlot = new int[64 * 16];
    bool[] connOutput = new bool[64 * 16];
    public FactorySystem factorySystem;
    public PlanetTransport transport = new PlanetTransport();
    public PlatformSystem platformSystem;
    public HashSystem hashSystemStatic = new HashSystem();
    public EnemySystem enemySystem = new EnemySystem();
    public EnemyData[] enemyPool = new EnemyData[8];
    /// <summary>Entities removed by dismantling, in order.</summary>
    public readonly List<EntityData> dismantled = new List<EntityData>();

    public static event Action<PlanetFactory, int, int> onFactoryBuildEntity;

    public PlanetFactory(PlanetData planet)
    {
        this.planet = planet;
        factorySystem = new FactorySystem(this);
        platformSystem = new PlatformSystem(this);
        if (planet.data != null) platformSystem.EnsureReformData();
    }

    PlanetPhysics physics => planet.physics;

    /// <summary>For building a world: a vein with its collider 0.4 above it; group 0 joins a vein of the type within 10, else starts a group.</summary>
    public int AddVein(EVeinType type, Vector3 pos, int amount, int group = 0)
    {
        int maxGroup = 0;
        for (int i = 1; i < veinCursor; i++)
        {
            maxGroup = Math.Max(maxGroup, veinPool[i].groupIndex);
            if (group <= 0 && veinPool[i].id == i && veinPool[i].type == type && (veinPool[i].pos - pos).sqrMagnitude <= 100f) group = veinPool[i].groupIndex;
        }
        if (group <= 0) group = maxGroup + 1;
        int id = veinCursor++;
        if (id >= veinPool.Length) Array.Resize(ref veinPool, veinPool.Length * 2);
        var proto = LDB.veins.Select((int)type);
        var shape = new[] { new ColliderData { shape = EColliderShape.Sphere, radius = type == EVeinType.Oil ? 1.5f : 1f, q = Quaternion.identity } };
        veinPool[id] = new VeinData
        {
            id = id, type = type, pos = pos, amount = amount, groupIndex = (short)group, productId = proto?.MiningItem ?? 0,
            modelIndex = (short)(proto?.ModelIndex ?? 0), modelId = GameMain.gpuiManager.AddModel(pos, Quaternion.identity),
            colliderId = AddColliders(shape, id, EObjectType.Vein, pos + pos.normalized * 0.4f, Quaternion.identity),
            hashAddress = hashSystemStatic.AddObjectToBucket(id, pos, EObjectType.Vein),
        };
        return id;
    }

    /// <summary>For building a world: a built entity of the item at the pose (a miner mines the given veins).</summary>
    public int CreateEntity(int protoId, Vector3 pos, Quaternion rot, params int[] veins)
    {
        var item = LDB.items.Select(protoId);
        if (item?.prefabDesc == null) return 0;
        var data = new PrebuildData { protoId = (short)protoId, modelIndex = (short)item.prefabDesc.modelIndex, pos = pos, pos2 = pos, rot = rot, rot2 = rot };
        int offset = item.prefabDesc.isVeinCollector ? 2048 : 0;
        data.InitParametersArray(offset + veins.Length);
        veins.CopyTo(data.parameters, offset);
        int id = AddPrebuildDataWithComponents(data);
        int entity = 0;
        Action<PlanetFactory, int, int> capture = (f, e, p) => { if (f == this && p == id) entity = e; };
        onFactoryBuildEntity += capture;
        try { BuildFinally(null, id, true, true); } finally { onFactoryBuildEntity -= capture; }
        return entity;
    }

    /// <summary>For building a world: joins two entities' slots.</summary>
    public void ConnectObjects(int a, int slotA, int b, int slotB, bool aOutputs)
    {
        SetConn(a, slotA, b, slotB, aOutputs);
        SetConn(b, slotB, a, slotA, !aOutputs);
    }

    void SetConn(int id, int slot, int other, int otherSlot, bool output)
    {
        if (id <= 0 || id * 16 + slot >= entityConnPool.Length) return;
        entityConnPool[id * 16 + slot] = other; connSlot[id * 16 + slot] = otherSlot; connOutput[id * 16 + slot] = output;
    }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        int at = objId * 16 + slot;
        bool ok = objId > 0 && slot >= 0 && slot < 16 && at < entityConnPool.Length;
        isOutput = ok && connOutput[at];
        otherObjId = ok ? entityConnPool[at] : 0;
        otherSlot = ok ? connSlot[at] : 0;
    }

    int AddColliders(ColliderData[] shapes, int objId, EObjectType type, Vector3 pos, Quaternion rot)
    {
        int head = 0;
        foreach (var shape in shapes ?? new ColliderData[0]) head = physics.AddColliderData(shape.BindToObject(objId, head, type, pos, rot));
        return head;
    }

    /// <summary>Stores the prebuild with its colliders and model; returns its id, or 0 for an unknown model.</summary>
    public int AddPrebuildDataWithComponents(PrebuildData data)
    {
        var desc = LDB.models.Select(data.modelIndex)?.prefabDesc;
        if (desc == null) return 0;
        int id = prebuildCursor++;
        if (id >= prebuildPool.Length) Array.Resize(ref prebuildPool, prebuildPool.Length * 2);
        data.id = id;
        data.isDestroyed = false;
        data.colliderId = AddColliders(desc.colliders, id, EObjectType.Prebuild, data.pos, data.rot);
        data.modelId = GameMain.gpuiManager.AddModel(data.pos, data.rot);
        prebuildPool[id] = data;
        return id;
    }

    public void RemovePrebuildWithComponents(int id)
    {
        if (id <= 0 || id >= prebuildCursor || prebuildPool[id].id != id) return;
        physics.RemoveLinkedColliderData(prebuildPool[id].colliderId);
        GameMain.gpuiManager.RemoveModel(prebuildPool[id].modelId);
        prebuildPool[id] = default;
        physics.raycastLogic.NotifyObjectRemove(EObjectType.Prebuild, id);
    }

    /// <summary>Turns a funded prebuild into an entity with its miner (the veins of its parameters), station or sorter.</summary>
    public void BuildFinally(Player player, int prebuildId, bool autoRefresh, bool flag)
    {
        if (prebuildId <= 0 || prebuildId >= prebuildCursor) return;
        var p = prebuildPool[prebuildId];
        var desc = LDB.models.Select(p.modelIndex)?.prefabDesc;
        if (p.id != prebuildId || p.isDestroyed || p.itemRequired > 0 || desc == null) return;
        RemovePrebuildWithComponents(prebuildId);
        int id = entityCursor++;
        if (id >= entityPool.Length)
        {
            Array.Resize(ref entityPool, entityPool.Length * 2);
            Array.Resize(ref entityConnPool, entityPool.Length * 16);
            Array.Resize(ref connSlot, entityPool.Length * 16);
            Array.Resize(ref connOutput, entityPool.Length * 16);
        }
        var e = new EntityData { id = id, protoId = p.protoId, modelIndex = p.modelIndex, pos = p.pos, rot = p.rot, tilt = p.tilt };
        e.colliderId = AddColliders(desc.colliders, id, EObjectType.Entity, p.pos, p.rot);
        e.modelId = GameMain.gpuiManager.AddModel(p.pos, p.rot);
        if (desc.veinMiner || desc.oilMiner)
        {
            var veins = new List<int>();
            for (int i = desc.isVeinCollector ? 2048 : 0; p.parameters != null && i < p.paramCount && i < p.parameters.Length; i++)
                if (p.parameters[i] > 0 && p.parameters[i] < veinCursor) { veins.Add(p.parameters[i]); veinPool[p.parameters[i]].minerCount++; }
            e.minerId = factorySystem.NewMinerComponent(id, desc, veins.ToArray());
        }
        if (desc.isVeinCollector)
        {
            int product = factorySystem.minerPool[e.minerId].productId;
            e.stationId = transport.NewStation(new StationComponent { entityId = id, minerId = e.minerId, isVeinCollector = true,
                storage = new[] { new StationStore { itemId = product, max = desc.stationMaxItemCount } } });
        }
        if (desc.isCollectStation)
        {
            var gases = planet.gasItems ?? new int[0];
            var station = new StationComponent { entityId = id, isCollector = true, isStellar = true, collectionIds = (int[])gases.Clone(),
                collectionPerTick = new float[gases.Length], storage = new StationStore[gases.Length] };
            for (int i = 0; i < gases.Length; i++)
            {
                station.storage[i] = new StationStore { itemId = gases[i], max = desc.stationMaxItemCount };
                station.collectionPerTick[i] = (planet.gasSpeeds != null && i < planet.gasSpeeds.Length ? planet.gasSpeeds[i] : 0f) * desc.stationCollectSpeed / 60f;
            }
            e.stationId = transport.NewStation(station);
            transport.collectorsWorkCost += desc.workEnergyPerTick * 60.0;
        }
        if (desc.isInserter) e.inserterId = factorySystem.NewInserterComponent(id);
        entityPool[id] = e;
        onFactoryBuildEntity?.Invoke(this, id, prebuildId);
    }

    /// <summary>Removes an entity (or a prebuild, for a negative id) with its components; gives nothing back.</summary>
    public void DismantleFinally(Player player, int objId, ref int protoId)
    {
        if (objId < 0)
        {
            protoId = objId > int.MinValue && -objId < prebuildCursor ? prebuildPool[-objId].protoId : 0;
            RemovePrebuildWithComponents(-objId);
            return;
        }
        if (objId <= 0 || objId >= entityCursor || entityPool[objId].id != objId) { protoId = 0; return; }
        var e = entityPool[objId];
        protoId = e.protoId;
        physics.RemoveLinkedColliderData(e.colliderId);
        GameMain.gpuiManager.RemoveModel(e.modelId);
        if (e.minerId > 0)
        {
            ref var m = ref factorySystem.minerPool[e.minerId];
            for (int i = 0; m.veins != null && i < m.veinCount; i++) veinPool[m.veins[i]].minerCount--;
            m = default;
        }
        if (e.stationId > 0)
        {
            if (transport.stationPool[e.stationId].isCollector) transport.collectorsWorkCost -= (LDB.models.Select(e.modelIndex)?.prefabDesc.workEnergyPerTick ?? 0) * 60.0;
            transport.stationPool[e.stationId] = null;
        }
        if (e.inserterId > 0) factorySystem.inserterPool[e.inserterId] = default;
        for (int slot = 0; slot < 16; slot++)
        {
            int other = entityConnPool[objId * 16 + slot];
            if (other > 0) SetConn(other, connSlot[objId * 16 + slot], 0, 0, false);
            SetConn(objId, slot, 0, 0, false);
        }
        dismantled.Add(e);
        entityPool[objId] = default;
        physics.raycastLogic.NotifyObjectRemove(EObjectType.Entity, objId);
    }

    /// <summary>Soil to raise (first) and soil gained by lowering (second) the given ground points to realRadius: 10 per unit of height.</summary>
    public void ComputeFlattenTerrainReform(Vector3[] points, Vector3 center, float radius, int pointsCount,
        ref int costSandCount, ref int getSandCount, float fade = 3f, float fade2 = 1f)
    {
        var raw = planet.data;
        if (raw == null) return;
        for (int i = 0; i < pointsCount && i < points.Length; i++)
        {
            float diff = planet.realRadius - raw.QueryModifiedHeight(points[i]);
            if (diff > 0f) costSandCount += Mathf.RoundToInt(diff * 10f);
            else getSandCount += Mathf.RoundToInt(-diff * 10f);
        }
    }

    /// <summary>Levels the size x size grid square around center to realRadius; veins lying on the old ground rise with it
    /// unless they are to be buried.</summary>
    public void FlattenTerrainReform(Vector3 center, float radius, int reformSize, bool veinBuried, bool keepPlants, out int planters, float fade = 3f)
    {
        planters = 0;
        var raw = planet.data;
        if (raw == null) return;
        var cells = new Dictionary<int, float>();
        foreach (int i in raw.Square(center, reformSize)) cells[i] = raw.heightData[i] * 0.01f;
        foreach (int i in cells.Keys) { raw.heightData[i] = (ushort)Mathf.RoundToInt(planet.realRadius * 100f); raw.modData[i] = 3; }
        for (int v = 1; v < veinCursor; v++)
        {
            ref var vein = ref veinPool[v];
            if (vein.id != v || veinBuried || !cells.TryGetValue(raw.IndexOf(vein.pos), out float old) || vein.pos.magnitude < old - 1f) continue;
            var up = vein.pos.normalized;
            vein.pos = up * planet.realRadius;
            physics.GetColliderDataRef(vein.colliderId).pos = vein.pos + up * 0.4f;
            vein.hashAddress = hashSystemStatic.UpdateObjectHashAddress(vein.hashAddress, v, vein.pos, EObjectType.Vein);
        }
        physics.SetPlanetPhysicsColliderDirty();
        physics.RefreshColliders();
    }
}
