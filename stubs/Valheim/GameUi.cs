// Stand-in for Valheim's game, input and UI singletons: Game (drop scaling), Localization ($KEY_ names),
// MessageHud (keeps what it shows in m_shown), Chat, Menu, Console, TextInput, InventoryGui, Hud (open states a
// test can set), GameCamera (follows the local player's eye and aim) and ZInput (buttons a test presses).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_resourceRate = 1f;

    private void Awake() => instance = this;

    public int ScaleDrops(GameObject drop, int amount) => Mathf.RoundToInt(amount * m_resourceRate);
}

public partial class Localization
{
    private static Localization s_instance;
    private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string> {
        ["Use"] = "E", ["Attack"] = "Mouse 1", ["Block"] = "Mouse 2", ["SecondaryAttack"] = "Mouse 3",
        ["AltPlace"] = "Left Shift", ["Run"] = "Left Shift", ["Jump"] = "Space" };

    public static Localization instance => s_instance ??= new Localization();

    // "$KEY_Use" becomes the bound key's name, "E"; other text is kept as it is.
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$KEY_(\w+)",
        match => s_keys.TryGetValue(match.Groups[1].Value, out string key) ? key : match.Groups[1].Value);
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<(MessageType Type, string Text, int Amount)> m_shown = new List<(MessageType, string, int)>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add((type, Localization.instance.Localize(text), amount));
        if (m_shown.Count > 100) m_shown.RemoveAt(0);
    }
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public partial class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class Console { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class InventoryGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class Hud { public static bool s_inRadial; public static bool InRadial() => s_inRadial; }

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Vector3 eye = player.GetEyePoint();
        transform.SetPositionAndRotation(eye, Quaternion.LookRotation(player.GetAimDir(eye)));
    }
}

// A button pressed in frame N reads as down through frame N+1 (the first stepped frame after the press).
public static partial class ZInput
{
    private static readonly Dictionary<string, (bool held, int changed)> s_buttons = new Dictionary<string, (bool, int)>();

    public static void SetButton(string name, bool down)
    {
        if (GetButton(name) != down) s_buttons[name] = (down, Time.frameCount);
    }

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var button) && button.held;
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var button) && button.held && Time.frameCount - button.changed <= 1;
}
