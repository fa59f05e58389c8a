// Stands in for the game's own classes: the player (mecha, package, hand, controller, move orders) and storage.
using System;
using UnityEngine;

public class StorageComponent
{
    public struct GRID { public int itemId, count; }
    public int size;
    public GRID[] grids;
    public StorageComponent(int size) { this.size = size; grids = new GRID[size]; }

    static int StackSize(int itemId) => LDB.items.Select(itemId)?.StackSize ?? 50;

    public int GetItemCount(int itemId)
    {
        int n = 0;
        foreach (var g in grids) if (g.itemId == itemId) n += g.count;
        return n;
    }

    /// <summary>Fills stacks of the item, then empty grids; returns how many went in.</summary>
    public int AddItem(int itemId, int count, int inc = 0)
    {
        int left = count, stack = StackSize(itemId);
        for (int pass = 0; pass < 2 && left > 0; pass++)
            for (int i = 0; i < grids.Length && left > 0; i++)
            {
                if (pass == 0 ? grids[i].itemId != itemId : grids[i].itemId != 0) continue;
                int put = Math.Min(left, stack - grids[i].count);
                if (put <= 0) continue;
                grids[i].itemId = itemId; grids[i].count += put; left -= put;
            }
        return count - left;
    }

    /// <summary>Takes up to count of the item from the last grids; count becomes what was taken (no proliferator: inc 0).</summary>
    public void TakeTailItems(ref int itemId, ref int count, out int inc, bool useBan = false)
    {
        int want = count, taken = 0;
        inc = 0;
        for (int i = grids.Length - 1; i >= 0 && taken < want; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int take = Math.Min(want - taken, grids[i].count);
            grids[i].count -= take; taken += take;
            if (grids[i].count == 0) grids[i] = default;
        }
        count = taken;
    }
}

public class Mecha { public float buildArea = 80f; }
public class PlayerGizmo { }
public class PlayerNavigation { public bool navigating; }
public enum ECommand { None, Build, Navigate }

/// <summary>The controller's command state; raycast is the planet's cursor ray cast.</summary>
public struct CommandState
{
    public int stage;
    public ECommand type;
    public bool onPlanet;
    public Vector3 test;
    public RaycastLogic raycast;
}

public class PlayerController
{
    public Player player;
    public PlayerAction_Build actionBuild;
    public CommandState cmd;
    public bool inPickMode;
    public PlayerController(Player player) { this.player = player; actionBuild = new PlayerAction_Build(player); }
}

public class OrderNode
{
    public Vector3 target;
    public bool targetReached;
    public static OrderNode MoveTo(Vector3 target) => new OrderNode { target = target };
}

/// <summary>The player's move orders: the current one and those queued after it.</summary>
public class PlayerOrder
{
    public Player player;
    public OrderNode currentOrder;
    public readonly System.Collections.Generic.List<OrderNode> queue = new System.Collections.Generic.List<OrderNode>();
    public int orderCount => queue.Count;
    public PlayerOrder(Player player) { this.player = player; }

    /// <summary>Reached within 6 units (on the surface) of the target.</summary>
    public void ReachTest(OrderNode order)
    {
        var at = player.position.normalized * order.target.magnitude;
        if ((at - order.target).sqrMagnitude < 36f) order.targetReached = true;
    }
}

public class Player
{
    public GameData gameData;
    public Mecha mecha { get; set; } = new Mecha();
    public PlayerController controller;
    public StorageComponent package = new StorageComponent(80);
    public PlayerOrder orders;
    public PlayerNavigation navigation = new PlayerNavigation();
    public PlayerGizmo gizmo = new PlayerGizmo();
    public PlanetData planetData;
    public Vector3 position;
    public int inhandItemId, inhandItemCount;
    public long sandCount;
    public bool isAlive = true, sailing, combatState;
    /// <summary>Units a frame the mecha walks toward its current order.</summary>
    public float walkSpeed = 1f;

    public Player(GameData data)
    {
        gameData = data;
        orders = new PlayerOrder(this);
        controller = new PlayerController(this);
    }

    public PlanetFactory factory => planetData?.factory;

    public void SetPlanet(PlanetData planet)
    {
        planetData = planet;
        controller.cmd.onPlanet = planet != null;
        controller.cmd.raycast = planet?.physics?.raycastLogic;
        controller.actionBuild.SetFactoryReferences();
    }

    /// <summary>A building picked with none in stock stays in hand with count 0 (it places unfunded prebuilds).</summary>
    public void SetHandItems(int itemId, int count) { inhandItemId = itemId; inhandItemCount = count > 0 ? count : 0; }

    public int UseHandItems(int count, out int inc)
    {
        inc = 0;
        int used = Math.Min(count, inhandItemCount);
        // The item stays chosen when the hand runs dry, as the build hand does: placing goes on from the package.
        inhandItemCount -= used;
        return used;
    }

    /// <summary>Into the package; what doesn't fit is thrown away when throwTrash is set. Returns the count taken.</summary>
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0, bool toHand = false)
    {
        int added = package.AddItem(itemId, count, inc);
        return throwTrash ? count : added;
    }

    public void SetSandCount(long count) => sandCount = count;

    public void Order(OrderNode order, bool queued)
    {
        if (queued && orders.currentOrder != null) orders.queue.Add(order);
        else orders.currentOrder = order;
    }

    public void AbortOrder()
    {
        orders.currentOrder = null;
        orders.queue.Clear();
    }

    /// <summary>One frame: the cursor's raycast and the build tools follow the mouse, and the mecha walks its order on the surface.</summary>
    public void GameTick()
    {
        controller.cmd.raycast?.GameTick();
        controller.actionBuild.GameTick();
        var order = orders.currentOrder;
        if (order == null) return;
        orders.ReachTest(order);
        if (order.targetReached)
        {
            orders.currentOrder = orders.queue.Count > 0 ? orders.queue[0] : null;
            if (orders.queue.Count > 0) orders.queue.RemoveAt(0);
            return;
        }
        float height = position.magnitude;
        var step = Vector3.ProjectOnPlane(order.target - position, position.normalized);
        position = (position + step.normalized * Mathf.Min(walkSpeed, step.magnitude)).normalized * height;
    }
}
