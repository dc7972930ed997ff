// The host's part, and no more: start the stand-in world, load the plug-in through the stand-in
// chain loader, spawn a player and a wood chest, open the chest, then act as the player with the
// item ids given on the command line: dotnet run --project example -- Wood Stone
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VanillaChestItemCategory;

StandInWorld.Start();
Chainloader.LoadPlugins(Assembly.Load("VanillaChestItemCategory"));
Player player = StandInWorld.SpawnPlayer(1, Vector3.zero);
foreach (GameObject prefab in ObjectDB.instance.m_items) player.m_knownMaterial.Add(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
// Creator 1 is the ID given to the player spawned above, so this player is the chest's creator.
Container chest = StandInWorld.SpawnChest("piece_chest_wood", new Vector3(2f, 0f, 0f), 1);
chest.Interact(player);
Frame.Run(2);

InventoryGui gui = InventoryGui.instance;
Transform button = gui.m_container.Find("ItemFilter");
// Unity's implicit bool is false for a missing Transform, so an absent button prints false here
// instead of throwing.
Console.WriteLine($"filter button shown: {button && button.gameObject.activeSelf}");
EventSystem.current.Click(button.gameObject);
Frame.Run();
Transform panel = StandInWorld.Canvas.transform.Find("StorageFilterModal/StorageFilterPanel");
string Text(string path) => panel.Find(path).GetComponent<TMP_Text>().text;
Console.WriteLine($"dialog opened: {Text("ItemLists/Available/Heading")}");

var search = panel.Find("Search").GetComponent<TMP_InputField>();
foreach (string id in args)
{
    search.text = id;
    Frame.Run();
    GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
    // An unknown id leaves name null, but label text is never null (the TMP_Text setter stores
    // null as an empty string). So no row matches, and the branch below prints the heading and the
    // empty-list text.
    string name = prefab ? Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : null;
    Button row = panel.Find("ItemLists/Available/ScrollView/Viewport/Content").GetComponentsInChildren<Button>()
        .FirstOrDefault(candidate => candidate.GetComponentInChildren<TMP_Text>().text == name);
    if (!row)
    {
        Console.WriteLine($"search {id}: {Text("ItemLists/Available/Heading")}, {Text("ItemLists/Available/ScrollView/Viewport/Empty")}");
        continue;
    }
    EventSystem.current.Click(row.gameObject, 1);
    EventSystem.current.Click(row.gameObject, 2);
    Console.WriteLine($"search {id}: double-clicked {name}, {Text("ItemLists/ActiveFilters/Heading")}");
}
search.text = "";
// Counting the HUD messages first lets Skip(messages) below read only the ones that Confirm adds.
int messages = MessageHud.instance.m_messages.Count;
EventSystem.current.Click(panel.Find("Actions/Confirm").gameObject);
Frame.Run();
Console.WriteLine("after Confirm: " + (panel.gameObject.activeInHierarchy ? Text("Status") : MessageHud.instance.m_messages.Skip(messages).LastOrDefault().text));
Console.WriteLine("filter stored: " + (StorageFilterCompatibility.TryGetFilter(chest, out StorageFilter filter) ? string.Join(", ", filter.PrefabIds) : "none"));

foreach (GameObject prefab in ObjectDB.instance.m_items)
{
    ItemDrop.ItemData item = player.GetInventory().AddItem(prefab, 1);
    messages = MessageHud.instance.m_messages.Count;
    gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos);
    // Acceptance is judged by this exact ItemData instance no longer being in the player's
    // inventory, not by looking inside the chest.
    bool accepted = !player.GetInventory().ContainsItem(item);
    string message = MessageHud.instance.m_messages.Skip(messages).LastOrDefault().text;
    Console.WriteLine($"{prefab.name}: {(accepted ? "accepted" : "refused")}{(message != null ? " (" + message + ")" : "")}");
}
// Line breaks become " | " so the whole hover text prints on one output line.
Console.WriteLine("hover text: " + chest.GetHoverText().Replace("\n", " | "));
