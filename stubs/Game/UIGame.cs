// Stands in for the game's UI classes: the in-game UI and the windows it holds.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The in-game UI: the view mode, the overlay flags and the windows the plug-in reads or clones.</summary>
public class UIGame : ManualBehaviour
{
    public static EViewMode viewMode;

    public bool inZScreen, hideAllUI0, hideAllUI1;
    public UIGlobemap globemap;
    public UIPlanetDetail planetDetail;
    public UIEscMenu escMenu;
    public UITechTree techTree;
    public UIDashboard dashboard;
    public UIDysonEditor dysonEditor;
    public UIStarmap starmap;
    public UIMechaLab mechaLab;
    public UIZScreen zScreen;
    public UIScreenshotTool screenshotTool;
    public UIInserterWindow inserterWindow;
    public UIAssemblerWindow assemblerWindow;
    public UIResearchQueue researchQueue;
    public UIBuildMenu buildMenu;

    public GameData gameData => data as GameData;

    /// <summary>The game's per-frame UI update; the host calls it once a frame, so patches on it run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate() { }
}

public class UIEscMenu : ManualBehaviour { }
public class UITechTree : ManualBehaviour { }
public class UIDashboard : ManualBehaviour { }
public class UIMechaLab : ManualBehaviour { }
public class UIZScreen : ManualBehaviour { }
public class UIScreenshotTool : ManualBehaviour { }
public class UIInserterWindow : ManualBehaviour { }

public class UIAssemblerWindow : ManualBehaviour
{
    public UIButton copyButton;
}

public class UIResearchQueue : ManualBehaviour
{
    public UIButton pauseButton;
}

public class UIBuildMenu : ManualBehaviour
{
    public UIButton uxFacilityCheck;
}

public class UIStarmap : ManualBehaviour
{
    public UIButton cursorFunctionButton3;
}

public class UIPlanetDetail : ManualBehaviour
{
    public PlanetData planet;
    public Text typeText;
}

public class UIDysonEditor : ManualBehaviour
{
    public UIDEControlPanel controlPanel = new UIDEControlPanel();
}

public class UIDEControlPanel
{
    public UIDEHierarchy hierarchy = new UIDEHierarchy();
}

public class UIDEHierarchy
{
    public UIDESwarmPanel swarmPanel = new UIDESwarmPanel();
}

public class UIDESwarmPanel
{
    public UIButton[] orbitButtons;
}

/// <summary>The globe view; it can set the destination marker the mecha's guide points at.</summary>
public class UIGlobemap : ManualBehaviour
{
    public bool modeReady;

    /// <summary>Puts the location marker (signal 519) at a point of a planet, replacing the one already set.</summary>
    public void SetLocationTracking(int astroId, Vector3 localPos, int detailId)
    {
        var warnings = GameMain.data?.warningSystem;
        if (warnings == null) return;
        warnings.RemoveAllLocationTracking();
        warnings.AddLocationTracking(astroId, localPos, detailId);
    }
}
