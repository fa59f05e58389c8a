// Stands in for the game's own classes: the build action, its tools, previews and the build-condition check.
using System.Collections.Generic;
using UnityEngine;

public enum EBuildCondition { Ok = 0, TooFar, Collide, NeedGround, NotBuildOnLiquid, NeedResource, OutOfArea }
public enum EBlueprintMode { None, Copy, Paste }
public enum EViewMode { Normal, Build, Globe }

public class BuildPreview
{
    public ItemProto item;
    public PrefabDesc desc;
    public Vector3 lpos, lpos2;
    public Quaternion lrot = Quaternion.identity, lrot2 = Quaternion.identity;
    public float tilt;
    public EBuildCondition condition;
    public int objId, coverObjId, inputObjId, outputObjId, paramCount;
    public int[] parameters;
    public BuildPreview input, output;

    public void ResetAll()
    {
        item = null; desc = null; lpos = lpos2 = Vector3.zero; lrot = lrot2 = Quaternion.identity; tilt = 0f;
        condition = EBuildCondition.Ok; objId = coverObjId = inputObjId = outputObjId = paramCount = 0;
        parameters = null; input = output = null;
    }

    public static string GetConditionText(EBuildCondition condition)
    {
        switch (condition)
        {
            case EBuildCondition.Ok: return "";
            case EBuildCondition.TooFar: return "Too far away";
            case EBuildCondition.Collide: return "Collides with an object";
            case EBuildCondition.NeedGround: return "Needs ground support";
            case EBuildCondition.NotBuildOnLiquid: return "Cannot be built on liquid";
            case EBuildCondition.NeedResource: return "No resource in range";
            default: return "Cannot be built here";
        }
    }
}

/// <summary>The engine object showing a preview; cols are its colliders.</summary>
public class BuildPreviewModel : MonoBehaviour
{
    public BuildPreview buildPreview;
    public Collider[] cols;
}

public class BuildModel
{
    public string cursorText = "";
    public int cursorState;
    public GameObject buildPreviewGroup = new GameObject("Build Preview Group");
}

public class BuildTool
{
    public Player player { get; internal set; }
    public PlanetData planet;
    public PlanetFactory factory;
    public bool active;
    public Ray mouseRay;
    public List<BuildPreview> buildPreviews { get; private set; } = new List<BuildPreview>();
    protected StorageComponent tmpPackage;
    protected int tmpInhandId, tmpInhandCount;

    public void _Init(GameData data) { player = data?.mainPlayer; SetFactoryReferences(); }
    public void _Free() => buildPreviews.Clear();
    public void SetFactoryReferences() { planet = player?.planetData; factory = player?.factory; }
    public virtual void UpdateRaycast() { }
}

public class BuildTool_None : BuildTool { }
public class BuildTool_Reform : BuildTool { public int brushType = 7, brushColor; }

public class BuildTool_Dismantle : BuildTool
{
    /// <summary>Adds the belts and sorters joined to the objects already chosen.</summary>
    public void DetermineMorePreviews()
    {
        int count = buildPreviews.Count;
        for (int i = 0; i < count; i++)
            for (int slot = 0; slot < 16 && buildPreviews[i].objId > 0; slot++)
            {
                factory.ReadObjectConn(buildPreviews[i].objId, slot, out _, out int other, out _);
                if (other <= 0 || buildPreviews.Exists(p => p.objId == other)) continue;
                var e = factory.entityPool[other];
                var desc = LDB.models.Select(e.modelIndex)?.prefabDesc;
                if (e.id == other && desc != null && (desc.isBelt || desc.isInserter))
                    buildPreviews.Add(new BuildPreview { objId = other, item = LDB.items.Select(e.protoId), desc = desc });
            }
    }
}

public class BuildTool_Click : BuildTool
{
    public ItemProto handItem;
    public PrefabDesc handPrefabDesc;
    public float yaw;
    public bool cursorValid, waitForConfirm;
    public Vector3 cursorTarget, castGroundPos, castGroundPosSnapped;

    /// <summary>The cursor on the ground (snapped to the grid) and one preview of the hand item there, checked.</summary>
    public override void UpdateRaycast()
    {
        cursorValid = false;
        buildPreviews.Clear();
        if (planet == null || !Physics.Raycast(mouseRay, out var hit, 800f, 1 << 4 | 1 << PlanetPhysics.TerrainLayer | 1 << 13, QueryTriggerInteraction.Collide)) return;
        castGroundPos = hit.point;
        castGroundPosSnapped = cursorTarget = planet.aux.Snap(hit.point, true);
        cursorValid = true;
        if (handItem == null || handPrefabDesc == null) return;
        var rot = Maths.SphericalRotation(cursorTarget, yaw);
        buildPreviews.Add(new BuildPreview { item = handItem, desc = handPrefabDesc, lpos = cursorTarget, lpos2 = cursorTarget, lrot = rot, lrot2 = rot });
        CheckBuildConditions();
    }

    /// <summary>Checks every preview: reach, then what CheckPreview finds. False for no previews.</summary>
    public bool CheckBuildConditions()
    {
        if (buildPreviews.Count == 0) return false;
        float r = player.mecha.buildArea * player.mecha.buildArea;
        bool ok = true;
        for (int i = 0; i < buildPreviews.Count; i++)
        {
            var preview = buildPreviews[i];
            preview.condition = EBuildCondition.Ok;
            preview.coverObjId = 0;
            if ((preview.lpos - player.position).sqrMagnitude > r) preview.condition = EBuildCondition.TooFar;
            else CheckPreview(preview);
            if (preview.condition != EBuildCondition.Ok) ok = false;
        }
        return ok;
    }

    /// <summary>An oil extractor takes the seep within 3 and moves onto it; a vein miner lists the veins in range (after
    /// 2048 station parameters for an advanced one). Then: an enabled collider in the way (an entity or prebuild there is
    /// coverObjId), ground lower than the base (under water: liquid), no resource.</summary>
    public void CheckPreview(BuildPreview p)
    {
        var desc = p.desc;
        if (desc == null || planet == null || factory == null) { p.condition = EBuildCondition.OutOfArea; return; }
        int seep = 0;
        var found = new List<int>();
        if (desc.oilMiner)
        {
            float best = 9f;
            for (int i = 1; i < factory.veinCursor; i++)
            {
                var v = factory.veinPool[i];
                float d = (v.pos.normalized - p.lpos.normalized).sqrMagnitude * planet.realRadius * planet.realRadius;
                if (v.id == i && v.type == EVeinType.Oil && v.amount > 0 && d < best) { best = d; seep = i; }
            }
            if (seep == 0) { p.condition = EBuildCondition.NeedResource; return; }
            found.Add(seep);
            p.lpos = p.lpos2 = planet.aux.Snap(factory.veinPool[seep].pos, true);
        }
        else if (desc.veinMiner)
        {
            var pose = new Pose(p.lpos, p.lrot);
            for (int i = 1; i < factory.veinCursor; i++)
            {
                var v = factory.veinPool[i];
                if (v.id == i && v.amount > 0 && v.type != EVeinType.None && v.type != EVeinType.Oil && MinerComponent.IsTargetVeinInRange(v.pos, pose, desc))
                    found.Add(i);
            }
        }
        if (desc.oilMiner || desc.veinMiner)
        {
            int offset = desc.isVeinCollector ? 2048 : 0;
            p.parameters = new int[offset + found.Count];
            found.CopyTo(p.parameters, offset);
            p.paramCount = p.parameters.Length;
        }
        if (Blocked(p, seep)) { p.condition = EBuildCondition.Collide; return; }
        var raw = planet.data;
        var points = new List<Vector3> { p.lpos };
        foreach (var land in desc.landPoints) points.Add(p.lpos + p.lrot * land);
        foreach (var point in points)
        {
            float ground = raw != null ? raw.QueryModifiedHeight(point) : point.magnitude;
            if (ground >= point.magnitude - 1f) continue;
            p.condition = planet.waterItemId != 0 && ground < planet.realRadius - 1f ? EBuildCondition.NotBuildOnLiquid : EBuildCondition.NeedGround;
            return;
        }
        if ((desc.oilMiner || desc.veinMiner) && found.Count == 0) p.condition = EBuildCondition.NeedResource;
    }

    bool Blocked(BuildPreview p, int seep)
    {
        var physics = planet.physics;
        foreach (var pair in physics.nearColliderLogic.objects)
        {
            if (pair.Value.collider == null || !pair.Value.collider.enabled) continue;
            var c = physics.GetColliderData(pair.Key);
            if (c.idType == 0 || !c.isForBuild && c.objType != EObjectType.Vein || c.objType == EObjectType.Vein && c.objId == seep) continue;
            foreach (var own in p.desc.buildColliders ?? new ColliderData[0])
            {
                Vector3 center = p.lpos + p.lrot * own.pos;
                Quaternion rot = p.lrot * own.q;
                bool touch = c.shape == EColliderShape.Box ? BoxesTouch(center, rot, own.ext, c.pos, c.q, c.ext)
                    : SphereTouches(center, rot, own.ext, c.pos, Mathf.Max(c.radius, c.ext.x));
                if (!touch) continue;
                if (c.objType == EObjectType.Entity) p.coverObjId = c.objId;
                else if (c.objType == EObjectType.Prebuild) p.coverObjId = -c.objId;
                return true;
            }
        }
        return false;
    }

    static bool SphereTouches(Vector3 center, Quaternion rot, Vector3 ext, Vector3 sphere, float radius)
    {
        var local = Quaternion.Inverse(rot) * (sphere - center);
        var closest = new Vector3(Mathf.Clamp(local.x, -ext.x, ext.x), Mathf.Clamp(local.y, -ext.y, ext.y), Mathf.Clamp(local.z, -ext.z, ext.z));
        return (local - closest).sqrMagnitude < radius * radius;
    }

    /// <summary>Separating-axis test of two boxes (centre, rotation, half extents); touching faces do not count.</summary>
    static bool BoxesTouch(Vector3 ca, Quaternion qa, Vector3 ea, Vector3 cb, Quaternion qb, Vector3 eb)
    {
        Vector3[] a = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward }, b = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
        var axes = new List<Vector3>(a);
        axes.AddRange(b);
        foreach (var x in a) foreach (var y in b) axes.Add(Vector3.Cross(x, y));
        var d = cb - ca;
        foreach (var raw in axes)
        {
            if (raw.sqrMagnitude < 1e-8f) continue;
            var axis = raw.normalized;
            float ra = ea.x * Mathf.Abs(Vector3.Dot(a[0], axis)) + ea.y * Mathf.Abs(Vector3.Dot(a[1], axis)) + ea.z * Mathf.Abs(Vector3.Dot(a[2], axis));
            float rb = eb.x * Mathf.Abs(Vector3.Dot(b[0], axis)) + eb.y * Mathf.Abs(Vector3.Dot(b[1], axis)) + eb.z * Mathf.Abs(Vector3.Dot(b[2], axis));
            if (Mathf.Abs(Vector3.Dot(d, axis)) >= ra + rb - 1e-3f) return false;
        }
        return true;
    }
}

public class PlayerAction_Build
{
    public Player player;
    public PlanetFactory factory;
    public BuildModel model = new BuildModel();
    public BuildTool activeTool;
    public BuildTool_None noneTool = new BuildTool_None();
    public BuildTool_Click clickTool = new BuildTool_Click();
    public BuildTool_Reform reformTool = new BuildTool_Reform();
    public EBlueprintMode blueprintMode;
    public List<BuildPreview> templatePreviews = new List<BuildPreview>();

    public PlayerAction_Build(Player player)
    {
        this.player = player;
        foreach (var tool in Tools) tool.player = player;
    }

    BuildTool[] Tools => new BuildTool[] { noneTool, clickTool, reformTool };

    public void SetFactoryReferences()
    {
        factory = player.factory;
        foreach (var tool in Tools) tool.SetFactoryReferences();
    }

    /// <summary>One frame: in build view the click tool holds a buildable hand item (else the none tool); its ray follows the mouse.</summary>
    public void GameTick()
    {
        SetFactoryReferences();
        var item = LDB.items.Select(player.inhandItemId);
        bool buildable = item != null && item.IsEntity && item.CanBuild && item.prefabDesc != null;
        activeTool = UIGame.viewMode != EViewMode.Build ? null : buildable ? clickTool : (BuildTool)noneTool;
        clickTool.handItem = buildable ? item : null;
        clickTool.handPrefabDesc = buildable ? item.prefabDesc : null;
        foreach (var tool in Tools) tool.active = tool == activeTool;
        if (activeTool == null) return;
        if (GameCamera.main != null) activeTool.mouseRay = GameCamera.main.ScreenPointToRay(Input.mousePosition);
        activeTool.UpdateRaycast();
    }

    /// <summary>Removes the entity (or prebuild, negative id) and gives its item back.</summary>
    public bool DoDismantleObject(int objId)
    {
        SetFactoryReferences();
        if (factory == null) return false;
        if (objId > 0)
        {
            if (objId >= factory.entityCursor || factory.entityPool[objId].id != objId) return false;
            int proto = 0;
            factory.DismantleFinally(player, objId, ref proto);
            if (proto > 0) player.TryAddItemToPackage(proto, 1, 0, true);
            return true;
        }
        if (objId == 0 || objId == int.MinValue || -objId >= factory.prebuildCursor || factory.prebuildPool[-objId].id != -objId) return false;
        var p = factory.prebuildPool[-objId];
        if (p.itemRequired == 0) player.TryAddItemToPackage(p.protoId, 1, 0, true);
        factory.RemovePrebuildWithComponents(-objId);
        return true;
    }
}
