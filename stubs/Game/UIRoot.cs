// Stands in for the game's UI classes: the UI root, the option window, the galaxy select screen, and a builder that makes the whole UI in code.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The root of the game's UI. <see cref="Create"/> builds it with the windows and controls the game holds.</summary>
public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;

    public UIGame uiGame;
    public UIOptionWindow optionWindow;
    public UIGalaxySelect galaxySelect;

    private static Font font;

    /// <summary>
    /// Builds the UI as a GameObject tree on a 1920x1080 screen, makes it the current root and binds the in-game
    /// UI to <paramref name="data"/> (it can be bound again later with uiGame._Init).
    /// </summary>
    public static UIRoot Create(GameData data)
    {
        font = new Font { name = "Default UI Font" };
        // The game's UI comes from its own scene and prefabs, with many more windows and controls.
        // This stub builds in code only the objects and components named below, and each window
        // gets only the children that are added to it here.
        var root = Box("UI Root", null, 1920, 1080);
        instance = root.gameObject.AddComponent<UIRoot>();
        Box("EventSystem", root, 0, 0).gameObject.AddComponent<EventSystem>();

        var game = instance.uiGame = Window<UIGame>("Game UI", root, 1920, 1080);
        var layer = Box("Windows", game.transform, 1920, 1080);
        game.inserterWindow = InserterWindow(layer);
        game.assemblerWindow = Window<UIAssemblerWindow>("Assembler Window", layer, 580, 420);
        game.assemblerWindow.copyButton = Button("copy-button", game.assemblerWindow.transform, 80, 24, "Text", true);
        game.researchQueue = Window<UIResearchQueue>("Research Queue", layer, 400, 80);
        game.researchQueue.pauseButton = Button("pause-button", game.researchQueue.transform, 60, 60, null, false);
        Painted("icon", game.researchQueue.pauseButton.transform, 40, 40);
        game.buildMenu = Window<UIBuildMenu>("Build Menu", layer, 600, 120);
        game.buildMenu.uxFacilityCheck = Check(game.buildMenu.transform);
        game.starmap = Window<UIStarmap>("Starmap", game.transform, 1920, 1080);
        game.starmap.cursorFunctionButton3 = Button("cursor-function-3", game.starmap.transform, 40, 40, null, false);
        Painted("icon", game.starmap.cursorFunctionButton3.transform, 32, 32).sprite = Icon("locate");
        game.dysonEditor = Window<UIDysonEditor>("Sphere Editor", game.transform, 1920, 1080);
        var orbit = Button("orbit-button", game.dysonEditor.transform, 120, 28, "Text", true);
        Painted("frame", orbit.transform, 120, 28);
        game.dysonEditor.controlPanel.hierarchy.swarmPanel.orbitButtons = new[] { orbit };
        game.globemap = Window<UIGlobemap>("Globe Map", game.transform, 1920, 1080);
        game.planetDetail = Window<UIPlanetDetail>("Planet Detail", game.transform, 320, 600);
        game.planetDetail.typeText = Label("type-text", game.planetDetail.transform, 200, 20, false);
        game.escMenu = Window<UIEscMenu>("Esc Menu", game.transform, 1920, 1080);
        game.techTree = Window<UITechTree>("Tech Tree", game.transform, 1920, 1080);
        game.dashboard = Window<UIDashboard>("Dashboard", game.transform, 1920, 1080);
        game.mechaLab = Window<UIMechaLab>("Mecha Lab", game.transform, 1920, 1080);
        game.zScreen = Window<UIZScreen>("Z Screen", game.transform, 1920, 1080);
        game.screenshotTool = Window<UIScreenshotTool>("Screenshot Tool", game.transform, 1920, 1080);
        game._Init(data);
        game._Open();

        instance.optionWindow = OptionWindow(root);
        var galaxy = instance.galaxySelect = Window<UIGalaxySelect>("Galaxy Select", root, 1920, 1080);
        var sandbox = Box("sandbox-mode", galaxy.transform, 300, 30);
        galaxy.sandboxToggle = Box("sandbox-toggle", sandbox, 24, 24).gameObject.AddComponent<Toggle>();
        Button("tip-button", sandbox, 20, 20, null, false);
        return instance;
    }

    /// <summary>The inserter window: the shell (background, title, close button, drag zone, shadow) that windows are cloned from.</summary>
    private static UIInserterWindow InserterWindow(RectTransform layer)
    {
        var window = Window<UIInserterWindow>("Inserter Window", layer, 580, 320);
        var shadow = Painted("shadow", window.transform, 0, 0);
        Stretch(shadow.rectTransform);
        var frame = Painted("panel-bg", window.transform, 0, 0).rectTransform;
        Stretch(frame);
        Label("title-text", frame, 200, 28, true).text = "Sorter";
        Button("close-btn", frame, 32, 32, null, false);
        var drag = window.gameObject.AddComponent<UIWindowDrag>();
        drag.dragTrigger = Painted("drag-trigger", frame, 580, 40).gameObject;
        drag.screenRect = layer;
        drag.dragTrans = drag.refTrans = (RectTransform)window.transform;
        Box("inserter-content", window.transform, 540, 240);
        return window;
    }

    /// <summary>The option window: the warning filter toolbar, the audio slider and the key entry prefab.</summary>
    private static UIOptionWindow OptionWindow(RectTransform root)
    {
        var window = Window<UIOptionWindow>("Option Window", root, 1200, 800);
        string[] icons = { "warning-all", "warning-power", "warning-storage", "settings" };
        window.buildingWarnButtons = new UIButton[icons.Length];
        for (int i = 0; i < icons.Length; i++)
        {
            var button = window.buildingWarnButtons[i] = Button("warn-button-" + i, window.transform, 28, 28, null, false);
            Painted("image", button.transform, 26, 26).sprite = Icon(icons[i]);
            Painted("frame", button.transform, 28, 28);
        }

        var slider = window.audioVolumeComp = Box("audio-volume", window.transform, 200, 20).gameObject.AddComponent<Slider>();
        Painted("Background", slider.transform, 200, 20);
        slider.fillRect = Painted("Fill", Box("Fill Area", slider.transform, 200, 20), 0, 20).rectTransform;
        var handle = Painted("Handle", Box("Handle Slide Area", slider.transform, 200, 20), 22, 20);
        slider.handleRect = handle.rectTransform;
        slider.targetGraphic = handle;
        Label("Text", handle.transform, 22, 20, false);

        var entry = window.entryPrefab = Box("key-entry", null, 560, 40, false).gameObject.AddComponent<UIKeyEntry>();
        entry.functionText = Label("function-text", entry.transform, 200, 30, true);
        entry.keyText = Label("key-text", entry.transform, 120, 30, false);
        var holder = Box("input-holder", entry.transform, 120, 30);
        entry.inputUIButton = Button("input-button", holder, 120, 30, null, false);
        entry.waitingText = Label("waiting-text", entry.inputUIButton.transform, 112, 30, true);
        entry.setDefaultUIButton = Button("default-button", entry.transform, 80, 30, "Text", true);
        entry.setNoneKeyUIButton = Button("none-button", entry.transform, 80, 30, "Text", true);
        entry.setTheKeyToggle = Box("key-toggle", entry.transform, 24, 24).gameObject.AddComponent<Toggle>();
        var input = entry.setTheKeyInput = Box("key-input", entry.transform, 120, 30).gameObject.AddComponent<InputField>();
        Painted("focus", input.transform, 120, 30);
        input.textComponent = Label("text", input.transform, 120, 30, false);
        entry.conflictText = Label("conflict-text", entry.transform, 200, 20, true);
        return window;
    }

    /// <summary>The build menu's facility checkbox: an outline with a "checked" mark and a "text" label.</summary>
    private static UIButton Check(Transform parent)
    {
        var check = Button("facility-check", parent, 24, 24, null, false);
        Painted("checked", check.transform, 24, 24);
        Label("text", check.transform, 120, 24, true);
        return check;
    }

    private static T Window<T>(string name, Transform parent, float w, float h) where T : ManualBehaviour
    {
        var window = Box(name, parent, w, h, false).gameObject.AddComponent<T>();
        window._Create();
        return window;
    }

    private static RectTransform Box(string name, Transform parent, float w, float h, bool active = true)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        if (parent != null) rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(w, h);
        rect.gameObject.SetActive(active);
        return rect;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = rect.anchoredPosition = Vector2.zero;
    }

    private static Image Painted(string name, Transform parent, float w, float h)
        => Box(name, parent, w, h).gameObject.AddComponent<Image>();

    private static Text Label(string name, Transform parent, float w, float h, bool localized)
    {
        var text = Box(name, parent, w, h).gameObject.AddComponent<Text>();
        text.font = font;
        text.fontSize = 14;
        if (localized) text.gameObject.AddComponent<Localizer>();
        return text;
    }

    /// <summary>A game button: background image, Selectable and UIButton, with an optional caption child.</summary>
    private static UIButton Button(string name, Transform parent, float w, float h, string caption, bool localized)
    {
        var image = Painted(name, parent, w, h);
        var button = image.gameObject.AddComponent<UIButton>();
        button.button = image.gameObject.AddComponent<Button>();
        button.button.targetGraphic = image;
        if (caption != null) Label(caption, image.transform, w, h, localized);
        return button;
    }

    private static Sprite Icon(string name) => new Sprite { name = name, texture = new Texture2D(32, 32), rect = new Rect(0, 0, 32, 32) };
}

public class UIOptionWindow : ManualBehaviour
{
    public UIKeyEntry entryPrefab;
    public UIButton[] buildingWarnButtons;
    public Slider audioVolumeComp;
}

/// <summary>One line of the key settings: the action's name, its key, the record button and the reset/none buttons.</summary>
public class UIKeyEntry : MonoBehaviour
{
    public Text functionText, keyText, waitingText, conflictText;
    public InputField setTheKeyInput;
    public UIButton inputUIButton, setDefaultUIButton, setNoneKeyUIButton;
    public Toggle setTheKeyToggle;
}

public class UIGalaxySelect : ManualBehaviour
{
    public Toggle sandboxToggle;
}
