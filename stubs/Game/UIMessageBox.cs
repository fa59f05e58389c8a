// Stands in for the game's UI classes: the message box (answered by the host) and the realtime tip (printed).
using System;
using System.Collections.Generic;

/// <summary>
/// A modal dialog with its buttons. Open boxes stay in <see cref="opened"/> until a button is pressed;
/// the host answers them with <see cref="Answer"/> or <see cref="Press"/>.
/// </summary>
public sealed class UIMessageBox
{
    public delegate void Response();

    public static readonly List<UIMessageBox> opened = new List<UIMessageBox>();
    public static int activeCount => opened.Count;

    public string title, message;
    public int type;
    public string[] buttons;
    private Response[] responses;

    public static UIMessageBox Show(string title, string message, string button1, string button2, int type,
        Response response1, Response response2)
    {
        var box = new UIMessageBox { title = title, message = message, type = type,
            buttons = new[] { button1, button2 }, responses = new[] { response1, response2 } };
        opened.Add(box);
        Console.WriteLine($"[dialog] {title}: {message} [{button1} | {button2}]");
        return box;
    }

    /// <summary>Presses button 1, 2, ...: the box closes, then that button's response runs.</summary>
    public void Press(int button)
    {
        if (button < 1 || button > buttons.Length) throw new ArgumentOutOfRangeException(nameof(button));
        if (!opened.Remove(this)) return;
        Console.WriteLine($"[dialog] {title}: pressed {buttons[button - 1]}");
        responses[button - 1]?.Invoke();
    }

    /// <summary>Presses a button of the topmost open box; false when none is open.</summary>
    public static bool Answer(int button)
    {
        if (opened.Count == 0) return false;
        opened[opened.Count - 1].Press(button);
        return true;
    }
}

/// <summary>The short notice the game shows over the screen; the stand-in prints it and keeps every one in order.</summary>
public static class UIRealtimeTip
{
    public static readonly List<string> recent = new List<string>();

    public static int Popup(string text, bool sound = true, int delay = 0)
    {
        Console.WriteLine("[tip] " + text);
        recent.Add(text);
        return recent.Count;
    }
}
