// Stand-in for the game's GUI (InventoryGui, InventoryGrid, Hud, BuildUi, UITooltip, the skills
// and texts dialogs, the menus' settings prefab): not the game. The objects a scene would hold are
// made by StandInWorld. The methods the plug-in patches are not inlined.
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Models a chest's inventory screen, hover label and tooltips in a reduced form. Show points the
/// container grid at the chest's inventory and the player grid at the local player's, and Hide
/// releases the chest and clears that binding. DropItem moves an item onto a free or same-kind slot
/// and swaps positions within one inventory. Across two inventories, DropItem removes both items,
/// re-adds them crosswise, and restores both if either add fails. Every UITooltip shares one static
/// display and current owner, shown on hover, or on gamepad focus while the mouse is inactive.
/// InventoryGui, Hud and Menu clear their static instance only when the destroyed object is the one
/// held.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public InventoryGrid m_playerGrid, m_containerGrid;
    private SkillsDialog m_skillsDialog;
    private TextsDialog m_textsDialog;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen(Container container) => m_currentContainer == container;

    internal void SetDialogs(SkillsDialog skills, TextsDialog texts)
    {
        m_skillsDialog = skills;
        m_textsDialog = texts;
    }

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        m_containerName.text = Localization.instance.Localize(container.m_name);
        m_containerGrid.m_inventory = container.GetInventory();
        m_playerGrid.m_inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        m_container.gameObject.SetActive(true);
    }

    /// <summary>Closes the inventory; the chest shown is no longer in use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_visible = false;
        m_currentContainer = null;
        m_containerGrid.m_inventory = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Escape or pad B closes the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_visible && (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))) Hide();
    }

    /// <summary>The player's own move of an item from one grid to the other inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !m_currentContainer) return;
        Inventory other = grid == m_containerGrid ? Player.m_localPlayer.GetInventory() : m_currentContainer.GetInventory();
        other.MoveItemToThis(grid.m_inventory, item);
    }
}

public class InventoryGrid : MonoBehaviour
{
    internal Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>A drag and drop onto a slot of this grid: a move, or a swap with another kind there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        if (target == null || target.IsSameType(item)) return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        Vector2i back = item.m_gridPos;
        if (fromInventory == m_inventory)
        {
            item.m_gridPos = pos;
            target.m_gridPos = back;
            return true;
        }
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(target);
        if (m_inventory.AddItem(item, item.m_stack, pos.x, pos.y) && fromInventory.AddItem(target, target.m_stack, back.x, back.y)) return true;
        m_inventory.RemoveItem(m_inventory.GetItemAt(pos.x, pos.y));
        fromInventory.Restore(item, back);
        m_inventory.Restore(target, pos);
        return false;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    private BuildUi m_buildUi;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void SetBuildUi(BuildUi buildUi) => m_buildUi = buildUi;
    private void Update() => UpdateCrosshair(Player.m_localPlayer, 0f);

    /// <summary>Writes the hovered object's hover text into the hover label.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player ? player.GetHoverObject() : null;
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

public class BuildUi : MonoBehaviour
{
    public GuiInputField m_searchField;
}

/// <summary>
/// A tooltip shows while its object is hovered, or selected without a mouse. All tooltips share
/// one display made from their prefab, with Topic and Text children.
/// </summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private static UITooltip m_current;
    private static GameObject m_tooltip;
    public GameObject m_tooltipPrefab, m_gamepadFocusObject;
    private string m_topic = "", m_text = "";
    private bool m_hovered;

    public string Topic => m_topic;
    public string Text => m_text;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
        if (m_current == this && m_tooltip) UpdateTextElements();
    }

    public void OnPointerEnter(PointerEventData eventData) => m_hovered = true;
    public void OnPointerExit(PointerEventData eventData) => m_hovered = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        bool focused = !ZInput.IsMouseActive() && m_gamepadFocusObject && EventSystem.current && EventSystem.current.currentSelectedGameObject == m_gamepadFocusObject;
        if ((m_hovered || focused) && m_current != this) Show();
        else if (!m_hovered && !focused && m_current == this) HideTooltip();
    }

    private void OnDisable()
    {
        m_hovered = false;
        if (m_current == this) HideTooltip();
    }

    private void Show()
    {
        if (!m_tooltipPrefab) return;
        if (!m_tooltip || m_tooltip.name != m_tooltipPrefab.name + "(Clone)")
        {
            if (m_tooltip) Destroy(m_tooltip);
            m_tooltip = Instantiate(m_tooltipPrefab, GetComponentInParent<Canvas>().transform);
        }
        m_current = this;
        m_tooltip.SetActive(true);
        UpdateTextElements();
    }

    private static void HideTooltip()
    {
        m_current = null;
        if (m_tooltip) m_tooltip.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextElements()
    {
        Utils.FindChild(m_tooltip.transform, "Topic").GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        Utils.FindChild(m_tooltip.transform, "Text").GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }
}

public class SkillsDialog : MonoBehaviour { }
public class TextsDialog : MonoBehaviour { }

public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    public GameObject m_settingsPrefab;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}

/// <summary>The start screen; the stand-in world is in game, so none is made.</summary>
public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public GameObject m_settingsPrefab;

    private void Awake() => m_instance = this;
}

namespace Valheim.SettingsGui
{
    public class GameplaySettings : MonoBehaviour
    {
        public Toggle m_showKeyHints;
    }
}

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField { }
}
