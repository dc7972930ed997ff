// Stand-in for the game's player, messages, localization, input and helpers (Player, MessageHud,
// Localization, ZInput, Utils): not the game. The host sets the hovered object, the pointer and
// the buttons; Localization replaces $tokens with English words.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private readonly Inventory m_inventory = new Inventory(8, 4);
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public long m_playerID;
    public GameObject m_hovering;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Shown on the HUD for the local player only.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    public readonly List<(MessageType type, string text)> m_messages = new List<(MessageType, string)>();

    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => m_messages.Add((type, Localization.instance.Localize(text)));
}

public class Localization
{
    private readonly Dictionary<string, string> m_words;
    private string m_language = "English";

    public Localization(Dictionary<string, string> words) => m_words = words;
    public static Localization instance { get; internal set; }
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// <summary>Replaces each $token with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

public static class ZInput
{
    private static readonly Dictionary<string, int> Pressed = new Dictionary<string, int>();
    private static bool s_mouseActive = true;

    public static Vector2 pointerPosition { get; set; }
    public static bool IsMouseActive() => s_mouseActive;
    public static void SetMouseActive(bool active) => s_mouseActive = active;

    /// <summary>Host: the button is down in the next frame.</summary>
    public static void PressButton(string name) => Pressed[name] = Time.frameCount + 1;
    public static bool GetButtonDown(string name) => Pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;

    internal static void Reset()
    {
        Pressed.Clear();
        s_mouseActive = true;
        pointerPosition = Vector2.zero;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }

    /// <summary>The first descendant with the name, depth first.</summary>
    public static Transform FindChild(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name) return child;
            Transform found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }

    /// <summary>Moves the rect back inside the screen where it runs past an edge.</summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
        var corners = new Vector3[4];
        transform.GetWorldCorners(corners);
        float x = Mathf.Max(0f, -corners[0].x) - Mathf.Max(0f, corners[2].x - Screen.width);
        float y = Mathf.Max(0f, -corners[0].y) - Mathf.Max(0f, corners[2].y - Screen.height);
        transform.position += new Vector3(x, y, 0f);
    }
}
