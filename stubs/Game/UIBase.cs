// Stands in for the game's UI classes: the window base, the button with its transitions and tips, and small UI components.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>A window or UI part whose life the game drives by hand: create, init, open, close, destroy.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool inited, active;
    public object data;

    public void _Create() { }
    public void _Init(object _data) { data = _data; inited = true; }
    public void _Open()
    {
        if (active) return;
        active = true;
        gameObject.SetActive(true);
        _OnOpen();
    }
    public void _Close()
    {
        if (!active) return;
        active = false;
        gameObject.SetActive(false);
        _OnClose();
    }
    public void _Destroy()
    {
        _Close();
        inited = false;
        Destroy(gameObject);
    }
    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
}

/// <summary>Marks a Text whose caption the game translates.</summary>
public class Localizer : MonoBehaviour { }

/// <summary>A game button: a Selectable plus colour transitions, a highlighted state, a tip and a click event.</summary>
public class UIButton : MonoBehaviour, IPointerClickHandler
{
    [Serializable]
    public class Transition
    {
        public Graphic target;
        public Color normalColor, mouseoverColor, pressedColor, disabledColor, highlightColorOverride;
        public float damp, mouseoverSize, pressedSize, highlightSizeMultiplier;
    }

    public struct TipSettings
    {
        public string tipTitle, tipText;
        public float delay;
        public int corner;
        public Vector2 offset;
        public bool topLevel;
    }

    public Button button;
    public Transition[] transitions;
    public TipSettings tips;
    public bool highlighted;
    public int data;
    public GameObject eventReceiver;
    public InputField input;
    public event Action<int> onClick;

    public void Init()
    {
        if (button == null) button = GetComponent<Button>();
        RefreshTransitionsImmediately();
    }

    /// <summary>Puts every transition target in the colour of the current state.</summary>
    public void RefreshTransitionsImmediately()
    {
        if (transitions == null) return;
        bool usable = button == null || button.interactable;
        foreach (var t in transitions)
        {
            if (t?.target == null) continue;
            t.target.color = !usable ? t.disabledColor
                : highlighted && t.highlightColorOverride.a > 0 ? t.highlightColorOverride : t.normalColor;
        }
    }

    /// <summary>Leaves the pointer states: back to the plain look.</summary>
    public void MReset() => RefreshTransitionsImmediately();

    /// <summary>The tip shown while hovered; the stand-in has no hover, so the tip text stays in <see cref="tips"/>.</summary>
    public void UpdateTip() { }

    /// <summary>A click reaches the listeners unless the button is disabled.</summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (!enabled || !gameObject.activeInHierarchy || (button != null && !button.interactable)) return;
        onClick?.Invoke(data);
    }
}

/// <summary>Lets a window be dragged by its trigger.</summary>
public class UIWindowDrag : MonoBehaviour
{
    public GameObject dragTrigger;
    public RectTransform screenRect, dragTrans, refTrans;
}

/// <summary>Marks a window area that takes the mouse wheel.</summary>
public class UIScrollZone : MonoBehaviour { }

/// <summary>The game's cursor; the build checks set its index.</summary>
public static class UICursor
{
    private static int cursorIndex;
    public static void SetCursor(int index) => cursorIndex = index;
}

/// <summary>The item split dialog; while it is open the game takes no other input.</summary>
public static class UIGridSplit
{
    public static bool opened;
}

/// <summary>Set while the pointer is over a UI zone that blocks world input.</summary>
public static class UIBlockZone
{
    public static bool blocked;
}
