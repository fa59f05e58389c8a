// Stands in for the game's own classes: a planet's colliders, kept as data and as engine colliders, and the cursor ray cast.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A shape in local (prefab) or planet space; idType is nonzero while the slot is used.</summary>
public struct ColliderData
{
    public int idType, objId, link;
    public EObjectType objType;
    public EColliderShape shape;
    public Vector3 pos, ext;
    public Quaternion q;
    public float radius;
    public bool isForBuild;

    public ColliderData BindToObject(int objId, int link, EObjectType objType, Vector3 pos, Quaternion rot)
    {
        var c = this;
        c.objId = objId; c.link = link; c.objType = objType;
        c.idType = objId << 4 | (int)objType | 8;
        c.pos = pos + rot * this.pos;
        c.q = rot * this.q;
        return c;
    }
}

public class ColliderContainer
{
    public ColliderData[] colliderPool = new ColliderData[64];
    public int cursor = 1;
    readonly Stack<int> free = new Stack<int>();

    public int Add(ColliderData data)
    {
        int local = free.Count > 0 ? free.Pop() : cursor++;
        if (local >= colliderPool.Length) Array.Resize(ref colliderPool, colliderPool.Length * 2);
        colliderPool[local] = data;
        return local;
    }
    public void Remove(int local) { colliderPool[local] = default; free.Push(local); }
}

/// <summary>The engine collider standing for one shape of the planet.</summary>
public class ColliderObject
{
    public int id;
    public bool live = true;
    public GameObject gameObject;
    public Collider collider;

    public ColliderObject(int id, ColliderData data)
    {
        this.id = id;
        gameObject = new GameObject("collider " + id);
        if (data.shape == EColliderShape.Box) collider = gameObject.AddComponent<BoxCollider>();
        else collider = gameObject.AddComponent<SphereCollider>();
        Sync(data);
    }

    public void Sync(ColliderData data)
    {
        gameObject.layer = data.objType == EObjectType.Vein ? PlanetPhysics.VeinLayer : PlanetPhysics.BuildingLayer;
        gameObject.transform.position = data.pos;
        gameObject.transform.rotation = data.q;
        if (collider is BoxCollider box) box.size = data.ext * 2f;
        else if (collider is SphereCollider sphere) sphere.radius = Mathf.Max(data.radius, data.ext.x);
    }

    public void Destroy() { if (gameObject) UnityEngine.Object.DestroyImmediate(gameObject); }
}

public class NearColliderLogic
{
    public PlanetPhysics physics;
    Dictionary<int, ColliderObject> colliderObjs = new Dictionary<int, ColliderObject>();
    public NearColliderLogic(PlanetPhysics physics) { this.physics = physics; }
    public Dictionary<int, ColliderObject> objects => colliderObjs;

    /// <summary>Puts the ids of entities and prebuilds whose build shapes reach within radius of center into ids; returns how many.</summary>
    public int GetEntitiesInAreaWhenReformNonAlloc(Vector3 center, float radius, ref int[] ids)
    {
        var found = new List<int>();
        foreach (var pair in colliderObjs)
        {
            var c = physics.GetColliderData(pair.Key);
            if (c.idType == 0 || !c.isForBuild || c.objType != EObjectType.Entity && c.objType != EObjectType.Prebuild) continue;
            float reach = radius + c.ext.magnitude + c.radius;
            int id = c.objType == EObjectType.Entity ? c.objId : -c.objId;
            if ((c.pos - center).sqrMagnitude <= reach * reach && !found.Contains(id)) found.Add(id);
        }
        if (ids == null || ids.Length < found.Count) ids = new int[found.Count];
        found.CopyTo(ids);
        return found.Count;
    }

    public bool TryFind(Collider collider, out int id)
    {
        foreach (var pair in colliderObjs)
            if (pair.Value.collider == collider) { id = pair.Key; return true; }
        id = 0;
        return false;
    }
}

/// <summary>Colliders in blocks by direction (id = block &lt;&lt; 20 | slot), each mirrored by an engine collider; plus the terrain sphere.</summary>
public class PlanetPhysics
{
    public const int TerrainLayer = 9, VeinLayer = 14, BuildingLayer = 15, LatitudeBlocks = 16, LongitudeBlocks = 32;
    public PlanetData planet;
    public ColliderContainer[] colChunks = new ColliderContainer[LatitudeBlocks * LongitudeBlocks];
    public NearColliderLogic nearColliderLogic;
    public RaycastLogic raycastLogic;
    public GameObject terrain;

    public PlanetPhysics(PlanetData planet)
    {
        this.planet = planet;
        nearColliderLogic = new NearColliderLogic(this);
        raycastLogic = new RaycastLogic(planet);
        terrain = new GameObject("terrain " + planet.id) { layer = TerrainLayer };
        terrain.AddComponent<SphereCollider>().radius = planet.realRadius;
    }

    public static int HashPhysBlock(Vector3 pos)
    {
        var d = pos.normalized;
        int lat = Mathf.Clamp((int)((Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) / Mathf.PI + 0.5f) * LatitudeBlocks), 0, LatitudeBlocks - 1);
        int lon = Mathf.Clamp((int)((Mathf.Atan2(d.x, -d.z) / Mathf.PI + 1f) * 0.5f * LongitudeBlocks), 0, LongitudeBlocks - 1);
        return lat * LongitudeBlocks + lon;
    }

    public int AddColliderData(ColliderData data)
    {
        int chunk = HashPhysBlock(data.pos);
        var container = colChunks[chunk] ??= new ColliderContainer();
        int id = chunk << 20 | container.Add(data);
        nearColliderLogic.objects[id] = new ColliderObject(id, data);
        return id;
    }

    bool Valid(int id) => id > 0 && (id >> 20) < colChunks.Length && colChunks[id >> 20] != null
        && (id & 1048575) > 0 && (id & 1048575) < colChunks[id >> 20].cursor;

    static ColliderData none;
    public ColliderData GetColliderData(int id) => Valid(id) ? colChunks[id >> 20].colliderPool[id & 1048575] : default;
    public ref ColliderData GetColliderDataRef(int id)
    {
        if (!Valid(id)) { none = default; return ref none; }
        return ref colChunks[id >> 20].colliderPool[id & 1048575];
    }

    public void RemoveColliderData(int id)
    {
        if (!Valid(id)) return;
        colChunks[id >> 20].Remove(id & 1048575);
        if (nearColliderLogic.objects.TryGetValue(id, out var obj)) { obj.Destroy(); nearColliderLogic.objects.Remove(id); }
    }

    /// <summary>Removes the shape and the shapes its link chain leads to.</summary>
    public void RemoveLinkedColliderData(int id)
    {
        for (int steps = 0; id > 0 && steps < 64; steps++)
        {
            int next = GetColliderData(id).link;
            RemoveColliderData(id);
            id = next;
        }
    }

    /// <summary>
    /// This stub leaves the body empty, so nothing is marked or rebuilt; the game's method flags
    /// the planet's colliders for a rebuild. Here the engine colliders change only through
    /// AddColliderData, RemoveColliderData and RefreshColliders.
    /// </summary>
    public void SetPlanetPhysicsColliderDirty() { }

    /// <summary>Brings the engine colliders in line with the shape data.</summary>
    public void RefreshColliders()
    {
        var objects = nearColliderLogic.objects;
        foreach (var id in new List<int>(objects.Keys))
        {
            var data = GetColliderData(id);
            if (data.idType == 0) { objects[id].Destroy(); objects.Remove(id); }
            else objects[id].Sync(data);
        }
        for (int chunk = 0; chunk < colChunks.Length; chunk++)
        {
            var c = colChunks[chunk];
            if (c == null) continue;
            for (int local = 1; local < c.cursor; local++)
                if (c.colliderPool[local].idType != 0 && !objects.ContainsKey(chunk << 20 | local))
                    objects[chunk << 20 | local] = new ColliderObject(chunk << 20 | local, c.colliderPool[local]);
        }
    }
}

/// <summary>What the mouse ray points at: an entity, a prebuild or a vein, and the ground.</summary>
public class RaycastLogic
{
    public PlanetData planet;
    public EntityData castEntity;
    public PrebuildData castPrebuild;
    public VeinData castVein;
    public Vector3 castGroundPos;

    public RaycastLogic(PlanetData planet) { this.planet = planet; }

    public void GameTick()
    {
        castEntity = default; castPrebuild = default; castVein = default;
        var camera = GameCamera.main;
        var factory = planet.factory;
        if (camera == null || factory == null) return;
        var ray = camera.ScreenPointToRay(Input.mousePosition);
        if (Physics.Raycast(ray, out var hit, 800f, 1 << PlanetPhysics.VeinLayer | 1 << PlanetPhysics.BuildingLayer, QueryTriggerInteraction.Collide)
            && planet.physics.nearColliderLogic.TryFind(hit.collider, out int id))
        {
            var c = planet.physics.GetColliderData(id);
            if (c.objType == EObjectType.Entity) castEntity = factory.entityPool[c.objId];
            else if (c.objType == EObjectType.Prebuild) castPrebuild = factory.prebuildPool[c.objId];
            else if (c.objType == EObjectType.Vein) castVein = factory.veinPool[c.objId];
        }
        if (Physics.Raycast(ray, out var ground, 800f, 1 << 4 | 1 << PlanetPhysics.TerrainLayer | 1 << 13, QueryTriggerInteraction.Collide))
            castGroundPos = ground.point;
    }

    public void NotifyObjectRemove(EObjectType type, int id)
    {
        if (type == EObjectType.Entity && castEntity.id == id) castEntity = default;
        if (type == EObjectType.Prebuild && castPrebuild.id == id) castPrebuild = default;
    }
}
