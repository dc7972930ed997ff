// Stand-in for the game's scene: not the game. Start makes the objects a scene would hold (canvas,
// event system, item database, inventory window, HUD, tooltip prefab, settings prefab) so that the
// example, the tests and a caller start the same world; SpawnPlayer and SpawnChest add the rest.
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;

public static class StandInWorld
{
    private static readonly (string id, string token, string word, ItemDrop.ItemData.ItemType type, int stack)[] Items =
    {
        ("Wood", "item_wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50),
        ("Stone", "item_stone", "Stone", ItemDrop.ItemData.ItemType.Material, 50),
        ("Resin", "item_resin", "Resin", ItemDrop.ItemData.ItemType.Material, 50),
        ("Raspberry", "item_raspberries", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50),
        ("Coins", "item_coins", "Coins", ItemDrop.ItemData.ItemType.Misc, 999),
        ("TrophyBoar", "item_trophy_boar", "Boar trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("Hammer", "item_hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1),
        ("Torch", "item_torch", "Torch", ItemDrop.ItemData.ItemType.Torch, 1),
        ("AxeStone", "item_axe_stone", "Stone axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1),
        ("ArmorLeatherChest", "item_chest_leather", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 1),
        ("BeardNone", "customization_beard_none", "No beard", ItemDrop.ItemData.ItemType.Customization, 1),
        ("TestCube", "item_testcube", null, ItemDrop.ItemData.ItemType.Misc, 1)
    };

    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["piece_chest_wood"] = "Chest", ["piece_chest"] = "Reinforced chest", ["piece_chest_blackmetal"] = "Black metal chest",
        ["piece_chest_private"] = "Personal chest", ["piece_chest_barrel"] = "Barrel", ["inventory_takeall"] = "Take all",
        ["msg_inuse"] = "Someone else is using this"
    };

    private static readonly Dictionary<string, GameObject> ChestPrefabs = new Dictionary<string, GameObject>();
    private static GameObject s_prefabs;
    private static TMP_FontAsset s_font;

    public static Canvas Canvas { get; private set; }

    /// <summary>Destroys every object, then makes a new world, with this process as its first peer.</summary>
    public static void Start()
    {
        foreach (GameObject root in GameObject.s_roots.ToArray()) Object.Destroy(root);
        ChestPrefabs.Clear();
        Input.Reset();
        ZInput.Reset();
        ZNet.Reset();
        Player.m_localPlayer = null;
        Time.unscaledTimeAsDouble = 0d;
        foreach ((string _, string token, string word, ItemDrop.ItemData.ItemType _, int _) in Items)
            if (word != null) Words[token] = word;
        Localization.instance = new Localization(Words);
        s_prefabs = new GameObject("Prefabs");
        s_prefabs.SetActive(false);
        s_font = new TMP_FontAsset { name = "Font" };
        var database = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach ((string id, string token, string _, ItemDrop.ItemData.ItemType type, int stack) in Items)
        {
            ItemDrop item = Node(id, s_prefabs.transform).gameObject.AddComponent<ItemDrop>();
            item.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$" + token, m_itemType = type, m_maxStackSize = stack, m_icons = new[] { Blank(id) } };
            database.m_items.Add(item.gameObject);
        }
        Canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        var screen = (RectTransform)Canvas.transform;
        screen.sizeDelta = new Vector2(Screen.width, Screen.height);
        screen.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f);
        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("MessageHud", typeof(MessageHud));
        MakeInventoryGui();
        MakeHud();
        var menu = new GameObject("Menu").AddComponent<Menu>();
        menu.m_settingsPrefab = MakeSettings();
    }

    public static Player SpawnPlayer(long playerID, Vector3 position, bool local = true)
    {
        var gameObject = new GameObject("Player", typeof(ZNetView));
        gameObject.transform.position = position;
        var player = gameObject.AddComponent<Player>();
        player.m_playerID = playerID;
        if (local) Player.m_localPlayer = player;
        return player;
    }

    /// <summary>A chest made from the named piece prefab, built by the given player.</summary>
    public static Container SpawnChest(string prefab, Vector3 position, long creator = 0, Transform parent = null)
    {
        if (!ChestPrefabs.TryGetValue(prefab, out GameObject source))
        {
            source = new GameObject(prefab, typeof(ZNetView), typeof(Piece));
            source.transform.SetParent(s_prefabs.transform, false);
            var container = source.AddComponent<Container>();
            container.m_name = "$" + prefab;
            if (prefab == "piece_chest_private") container.m_privacy = Container.PrivacySetting.Private;
            ChestPrefabs[prefab] = source;
        }
        source.GetComponent<Piece>().SetCreator(creator);
        GameObject chest = Object.Instantiate(source, parent);
        chest.transform.position = position;
        return chest.GetComponent<Container>();
    }

    private static void MakeInventoryGui()
    {
        RectTransform root = Node("Inventory_screen", Canvas.transform);
        Stretch(root);
        var gui = root.gameObject.AddComponent<InventoryGui>();
        gui.m_playerGrid = Node("PlayerGrid", root).gameObject.AddComponent<InventoryGrid>();
        gui.m_container = Node("Container", root);
        gui.m_container.gameObject.SetActive(false);
        gui.m_container.sizeDelta = new Vector2(570f, 420f);
        gui.m_container.anchoredPosition = new Vector2(0f, 200f);
        Stretch(Node("Bkg", gui.m_container)).gameObject.AddComponent<Image>().sprite = Blank("Bkg");
        gui.m_containerName = Text(gui.m_container, "container_name", "", 24f, TextAlignmentOptions.Center);
        RectTransform nameRect = gui.m_containerName.rectTransform;
        nameRect.anchorMin = nameRect.anchorMax = new Vector2(.5f, 1f);
        nameRect.sizeDelta = new Vector2(400f, 40f);
        nameRect.anchoredPosition = new Vector2(0f, -30f);
        RectTransform takeAll = Node("TakeAll", gui.m_container);
        takeAll.sizeDelta = new Vector2(160f, 40f);
        takeAll.gameObject.AddComponent<Image>().sprite = Blank("Button");
        gui.m_takeAllButton = takeAll.gameObject.AddComponent<Button>();
        gui.m_takeAllButton.targetGraphic = takeAll.GetComponent<Image>();
        var tooltip = takeAll.gameObject.AddComponent<UITooltip>();
        tooltip.m_tooltipPrefab = MakeTooltipPrefab();
        tooltip.Set("", "$inventory_takeall");
        Text(takeAll, "Text", "$inventory_takeall", 20f, TextAlignmentOptions.Center);
        RectTransform scroll = Node("ContainerScroll", gui.m_container);
        scroll.gameObject.AddComponent<Scrollbar>().handleRect = Node("Handle", scroll);
        scroll.GetComponent<Scrollbar>().targetGraphic = scroll.GetChild(0).gameObject.AddComponent<Image>();
        gui.m_containerGrid = Node("ContainerGrid", gui.m_container).gameObject.AddComponent<InventoryGrid>();
        var skills = Node("SkillsDialog", root).gameObject.AddComponent<SkillsDialog>();
        skills.gameObject.SetActive(false);
        Text(skills.transform, "Title", "$skills", 32f, TextAlignmentOptions.Center).fontStyle = FontStyles.Bold;
        Text(skills.transform, "Text", "", 18f, TextAlignmentOptions.TopLeft);
        var texts = Node("TextsDialog", root).gameObject.AddComponent<TextsDialog>();
        texts.gameObject.SetActive(false);
        Text(texts.transform, "Topic", "$texts", 28f, TextAlignmentOptions.Center);
        gui.SetDialogs(skills, texts);
    }

    private static GameObject MakeTooltipPrefab()
    {
        RectTransform display = Node("InventoryTooltip", s_prefabs.transform);
        RectTransform panel = Node("Bkg", display);
        panel.sizeDelta = new Vector2(300f, 120f);
        panel.gameObject.AddComponent<Image>().sprite = Blank("Tooltip");
        Text(panel, "Topic", "", 22f, TextAlignmentOptions.Top);
        Text(panel, "Text", "", 18f, TextAlignmentOptions.Center);
        return display.gameObject;
    }

    private static void MakeHud()
    {
        RectTransform root = Node("hud", Canvas.transform);
        Stretch(root);
        var hud = root.gameObject.AddComponent<Hud>();
        hud.m_hoverName = Text(root, "HoverName", "", 20f, TextAlignmentOptions.Center);
        hud.m_hoverName.rectTransform.sizeDelta = new Vector2(600f, 120f);
        var buildUi = Node("BuildHud", root).gameObject.AddComponent<BuildUi>();
        RectTransform field = Node("SearchField", buildUi.transform);
        field.sizeDelta = new Vector2(300f, 36f);
        buildUi.m_searchField = field.gameObject.AddComponent<GuiInputField>();
        buildUi.m_searchField.textViewport = Node("Text Area", field);
        Stretch(buildUi.m_searchField.textViewport).offsetMin = new Vector2(10f, 6f);
        buildUi.m_searchField.textViewport.offsetMax = new Vector2(-10f, -6f);
        buildUi.m_searchField.textComponent = Text(buildUi.m_searchField.textViewport, "Text", "", 18f, TextAlignmentOptions.MidlineLeft);
        buildUi.m_searchField.placeholder = Text(buildUi.m_searchField.textViewport, "Placeholder", "$search", 18f, TextAlignmentOptions.MidlineLeft);
        ((TMP_Text)buildUi.m_searchField.placeholder).fontStyle = FontStyles.Italic;
        buildUi.m_searchField.customCaretColor = true;
        buildUi.m_searchField.caretColor = new Color(1f, .8f, .4f);
        buildUi.m_searchField.caretWidth = 2;
        hud.SetBuildUi(buildUi);
    }

    private static GameObject MakeSettings()
    {
        RectTransform settings = Node("Settings", s_prefabs.transform);
        var gameplay = Node("Gameplay", settings).gameObject.AddComponent<GameplaySettings>();
        RectTransform hints = Node("KeyHints", gameplay.transform);
        var frame = hints.gameObject.AddComponent<Image>();
        frame.sprite = Blank("Checkbox");
        gameplay.m_showKeyHints = hints.gameObject.AddComponent<Toggle>();
        gameplay.m_showKeyHints.targetGraphic = frame;
        gameplay.m_showKeyHints.transition = Selectable.Transition.SpriteSwap;
        Text(hints, "Label", "$settings_keyhints", 18f, TextAlignmentOptions.MidlineLeft).color = new Color(1f, .9f, .7f);
        return settings.gameObject;
    }

    private static RectTransform Node(string name, Transform parent)
    {
        var node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent, false);
        return (RectTransform)node.transform;
    }

    private static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    private static TMP_Text Text(Transform parent, string name, string token, float size, TextAlignmentOptions alignment)
    {
        var text = Node(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = s_font;
        text.fontSize = size;
        text.alignment = alignment;
        text.text = Localization.instance.Localize(token);
        return text;
    }

    /// <summary>A blank placeholder sprite: there is no art.</summary>
    private static Sprite Blank(string name) => Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0f, 0f, 1f, 1f), new Vector2(.5f, .5f));
}
