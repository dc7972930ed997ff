/*
 * Lets supported chests carry an item filter and enforces it on every way items enter or leave
 * them. Harmony prefixes on the Inventory add, can-add and move methods, on inventory-grid drops
 * and on the container open and stack RPCs pass through Admission. Admission maps an inventory
 * back to its registered Container, reads the stored StorageFilter and checks both acceptance and
 * whether the container may currently be changed. Two thread-static counters scope the checks:
 * Loading switches admission off while an inventory is being loaded, and Manual marks player UI
 * actions so that refusals show a message and the manual-block setting applies. A transpiler lets
 * empty filtered chests count as StackAll destinations, and a hover postfix appends the filter's
 * item names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using GUIFramework;

namespace VanillaChestItemCategory
{
    /// <summary>
    /// Declared as a soft dependency, so the plugin also loads when that other plugin is absent.
    /// </summary>
    [BepInPlugin(Guid, "ChestItemFilter", Version)]
    [BepInDependency("mironia.valheim.vanillainventoryplus", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "mironia.valheim.vanillachestitemcategory";
        public const string Version = "1.0.0";
        /// <summary>
        /// The checks read these entries' Value on each call, so a changed setting applies from the
        /// next check on.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, ShowFilterButton, FilterRadiusIntegrationEnabled, ShowUndiscoveredItems, BlockManualInvalidItems;
        internal static ManualLogSource Log;
        private Harmony harmony;
        
        void Awake()
        {
            Log = Logger; Enabled = Config.Bind("General", "Enabled", true, "Enable storage item filters on this peer."); ShowFilterButton = Config.Bind("Interface", "ShowFilterButton", true, "Show the filter button for supported storage."); FilterRadiusIntegrationEnabled=Config.Bind("Compatibility", "FilterRadiusIntegrationEnabled", true, "Enable destination priorities and empty filtered chests in supported nearby sorters. Admission remains enforced."); ShowUndiscoveredItems = Config.Bind("Interface", "ShowUndiscoveredItems", false, "Show undiscovered inventory items. Does not reveal internal objects."); BlockManualInvalidItems=Config.Bind("Compatibility", "BlockManualInvalidItems", true, "Reject incompatible manual drops. Disable only for a conflicting inventory UI. Automatic admission stays enabled.");
            // PatchAll applies every HarmonyPatch class in this assembly, and the theme is loaded
            // before any of them can run.
            UiTheme.Load(); harmony=new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly); Logger.LogInfo("ChestItemFilter " + Version + " loaded. Install on all participating peers and server.");
        }
        /// <summary>
        /// OnDestroy disposes the UI and persistence helpers and then unpatches, which returns the
        /// game methods to their unpatched behaviour.
        /// </summary>
        void LateUpdate() { StorageFilterUi.Tick(); HudHoverFilterIcon.Flush(); } void OnDestroy() { StorageFilterUi.Dispose(); HudHoverFilterIcon.Dispose(); StorageFilterPersistence.Dispose(); harmony?.UnpatchSelf(); }
    }
    /// <summary>
    /// An immutable filter: an on/off flag, a format version and an ordered list of distinct prefab
    /// ids, whose first entry ranks highest.
    /// </summary>
    public sealed class StorageFilter
    {
        /// <summary>
        /// The payload limit is 64*1024 = 65536 characters of newline-joined ids.
        /// </summary>
        public const int CurrentVersion=2; public const int MaximumPayloadLength=64*1024; private readonly HashSet<string> allowed;
        public bool Enabled { get; } public int Version { get; } public IReadOnlyList<string> PrefabIds { get; }
        public StorageFilter(bool enabled,string itemA,string itemB,int version=CurrentVersion):this(enabled,new[]{itemA,itemB},version){}
        /// <summary>
        /// Null and empty ids are dropped and duplicates removed in ordinal order of first
        /// appearance, so ["A","","A","B"] becomes ["A","B"]. The set mirrors the list for
        /// constant-time lookups.
        /// </summary>
        public StorageFilter(bool enabled,IEnumerable<string> ids,int version=CurrentVersion){Enabled=enabled;Version=version;PrefabIds=Array.AsReadOnly(ids.Where(id=>!string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToArray());allowed=new HashSet<string>(PrefabIds,StringComparer.Ordinal);}
        /// <summary>
        /// A disabled filter accepts everything. An enabled one accepts only under version 1 or 2,
        /// so any other version rejects every item, as does an enabled filter with no ids.
        /// </summary>
        public bool Accepts(string prefabId)=>!Enabled||((Version==1||Version==CurrentVersion)&&!string.IsNullOrEmpty(prefabId)&&allowed.Contains(prefabId));
        /// <summary>
        /// Gives 2 when disabled, int.MaxValue when rejected, 0 for the first listed id and 1 for
        /// any other accepted id. PrefabIds[0] is read only after Accepts succeeded on an enabled
        /// filter, which means the list is not empty.
        /// </summary>
        public int Priority(string prefabId)=>!Enabled?2:!Accepts(prefabId)?int.MaxValue:string.Equals(PrefabIds[0],prefabId,StringComparison.Ordinal)?0:1;
        /// <summary>
        /// A single invalid id fails the whole set, while duplicates are skipped. The length counts
        /// each id plus one separator after the first, exactly as if joined by '\n': "A","BC" gives
        /// 1 + (2+1) = 4.
        /// </summary>
        public static bool TryNormalize(IEnumerable<string> values,out string[] ids){ids=Array.Empty<string>();if(values==null)return false;var r=new List<string>();var seen=new HashSet<string>(StringComparer.Ordinal);int length=0;foreach(string id in values){if(!ValidId(id))return false;if(!seen.Add(id))continue;length+=id.Length+(r.Count==0?0:1);if(length>MaximumPayloadLength)return false;r.Add(id);}ids=r.ToArray();return true;}
        /// <summary>
        /// A null payload or one over the limit fails, and a zero-length payload gives no ids.
        /// Otherwise each line must pass TryNormalize, so "A\n\nB" fails on its blank line.
        /// </summary>
        public static bool TryDecode(string payload,out string[] ids){ids=Array.Empty<string>();return payload!=null&&payload.Length<=MaximumPayloadLength&&(payload.Length==0||TryNormalize(payload.Split('\n'),out ids));}
        /// <summary>
        /// Control characters are banned, which also keeps '\n' usable as the separator. "(Clone)"
        /// is Unity's suffix for instantiated objects, so ids must be bare prefab names.
        /// </summary>
        public static bool ValidId(string value)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=256&&value==value.Trim()&&!value.Any(char.IsControl)&&!value.Contains("(Clone)");
    }
    public static class CatalogRules
    {
        /// <summary>
        /// Requires discovery or the show setting, an icon, a positive stack size and a non-blank
        /// shared name, and excludes the "None" and "Customization" types.
        /// </summary>
        public static bool Visible(bool discovered,bool showUndiscovered,bool hasIcon,string itemType,int maxStack,string sharedName)=>(discovered||showUndiscovered)&&hasIcon&&maxStack>0&&!string.IsNullOrWhiteSpace(sharedName)&&itemType!="None"&&itemType!="Customization";
        public static string Category(string type)
        {
            // Any item type not listed here falls into "equipment".
            switch(type){case "Material":return"materials";case "Consumable":case "Fish":return"food";case "Tool":case "Torch":return"tools";case "Misc":case "Trophy":return"other";default:return"equipment";}
        }
        /// <summary>
        /// "all" matches every category. The search is trimmed and matched case-insensitively as a
        /// substring of the id or the name, and a blank search matches everything.
        /// </summary>
        public static bool Matches(string id,string name,string category,string selectedCategory,string search)=>(selectedCategory=="all"||category==selectedCategory)&&(string.IsNullOrWhiteSpace(search)||id.IndexOf(search.Trim(),StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf(search.Trim(),StringComparison.OrdinalIgnoreCase)>=0);
        /// <summary>
        /// False for an item whose name did not localize: blank, unchanged from its shared name, or
        /// still holding a $ token.
        /// </summary>
        public static bool PlayerFacing(string id,string sharedName,string localizedName)=>!string.IsNullOrWhiteSpace(localizedName)&&localizedName!=sharedName&&localizedName.IndexOf('$')<0;
    }
    public static class StorageFilterCore
    {
        /// <summary>
        /// Prefab names that may carry a filter. More can be added at run time through
        /// RegisterContainerPrefab.
        /// </summary>
        static readonly HashSet<string> Supported=new HashSet<string>(StringComparer.Ordinal){
            "piece_chest_wood","piece_chest","piece_chest_blackmetal","piece_chest_private","piece_chest_barrel"
        };
        public static void RegisterContainerPrefab(string prefabId)
        {
            // Uses the same id rules as filter entries, so a name with "(Clone)" or outer
            // whitespace throws. Adding a name twice changes nothing.
            if(!StorageFilter.ValidId(prefabId))throw new ArgumentException("Invalid prefab ID","prefabId");
            Supported.Add(prefabId);
        }
        /// <summary>
        /// Containers under a Ship, Vagon or TombStone are excluded. The rest also need a valid
        /// ZNetView, a listed prefab name and an inventory.
        /// </summary>
        public static bool IsSupported(Container container)=>container && !container.GetComponentInParent<Ship>() && !container.GetComponentInParent<Vagon>() && !container.GetComponentInParent<TombStone>() && container.GetComponent<ZNetView>() is { } view && view && view.IsValid() && Supported.Contains(Utils.GetPrefabName(container.gameObject)) && container.GetInventory() != null;
        /// <summary>
        /// Gives null when the item or its drop prefab is missing, and an enabled filter rejects
        /// null.
        /// </summary>
        public static string PrefabId(ItemDrop.ItemData item)=>item?.m_dropPrefab ? item.m_dropPrefab.name : null;
        /// <summary>
        /// True when the plugin is off or the container has no enabled filter. The short-circuit
        /// means filter is always set before Accepts is called.
        /// </summary>
        public static bool CanAcceptItem(Container container,ItemDrop.ItemData item){StorageFilter filter;return !(Plugin.Enabled.Value&&TryGetFilter(container,out filter))||filter.Accepts(PrefabId(item));}
        /// <summary>
        /// Returns true only for a supported container whose stored filter is enabled. For a
        /// supported container with a disabled filter, the out value is still that read filter.
        /// </summary>
        public static bool TryGetFilter(Container container,out StorageFilter filter){filter=null;if(!IsSupported(container))return false;filter = StorageFilterPersistence.Read(container.GetComponent<ZNetView>().GetZDO());return filter.Enabled;}
        /// <summary>
        /// Writes go through the persistence request path; ClearFilter sends an empty id list.
        /// </summary>
        public static bool SetFilter(Container container,IEnumerable<string> prefabIds)=>StorageFilterPersistence.Request(container,prefabIds);
        public static void ClearFilter(Container container)=>SetFilter(container,Array.Empty<string>());
    }
    static class Admission
    {
        /// <summary>
        /// These are counters rather than flags so nested calls stay balanced. Being thread-static,
        /// they only affect the thread that raised them.
        /// </summary>
        [ThreadStatic] internal static int Loading, Manual;
        internal static bool Allows(Inventory inventory,MethodBase method,object[] args)
        {
            // Items pass during loads, with the plugin off, for inventories with no registered
            // container, and for containers without an enabled filter.
            if(Loading>0||!Plugin.Enabled.Value||!StorageFilterPersistence.Containers.TryGetValue(inventory,out var container)||!StorageFilterCore.TryGetFilter(container,out _))return true;
            // Only AddItem is refused when the container may not be changed, and this check runs
            // ahead of the manual-block setting.
            if(method.Name=="AddItem" && !StorageFilterPersistence.CanMutate(container))return false;
            if(Manual>0&&!Plugin.BlockManualInvalidItems.Value)return true;
            ItemDrop.ItemData item=args.OfType<ItemDrop.ItemData>().FirstOrDefault();
            // Finds the item in the call's arguments: an ItemData directly, or else a prefab
            // GameObject, a prefab name, or an int hash (only when the first parameter is named
            // prefabHash). Item data that lacks a drop prefab is cloned before the prefab is
            // attached, so the prefab's own data stays unchanged.
            if(item==null){GameObject prefab=args.OfType<GameObject>().FirstOrDefault();if(!prefab&&args.Length>0&&args[0] is string name&&ObjectDB.instance)prefab=ObjectDB.instance.GetItemPrefab(name);if(!prefab&&args.Length>0&&args[0] is int hash&&ObjectDB.instance&&method.GetParameters()[0].Name=="prefabHash")prefab=ObjectDB.instance.GetItemPrefab(hash);item=prefab?prefab.GetComponent<ItemDrop>()?.m_itemData:null;if(item!=null&&!item.m_dropPrefab){item=item.Clone();item.m_dropPrefab=prefab;}}
            // Items already in this inventory pass, so restacking inside a filtered chest is not
            // blocked.
            if(item!=null&&inventory.ContainsItem(item))return true;
            // Only manual actions show the rejection message; automatic transfers fail silently.
            bool allowed=StorageFilterCore.CanAcceptItem(container,item);if(!allowed&&Manual>0)StorageFilterUi.RejectedMessage();return allowed;
        }
        /// <summary>
        /// A drop into a different inventory can be a swap. The dragged item must fit the
        /// destination, and a different-type item already in the target slot must fit the source.
        /// For example, dropping a sword onto wood inside a filtered chest is refused when the
        /// sword's source is a chest whose filter rejects wood.
        /// </summary>
        internal static bool AllowsDrop(Inventory destination,Inventory source,ItemDrop.ItemData item,Vector2i position)
        {
            if(!Plugin.Enabled.Value)return true;
            var targetItem=destination.GetItemAt(position.x,position.y);
            if(destination==source)return true;
            if(!FitsDestination(destination,item)||(targetItem!=null&&!targetItem.IsSameType(item)&&!FitsDestination(source,targetItem))){StorageFilterUi.RejectedMessage();return false;}
            return true;
        }
        /// <summary>
        /// Checks only presence and whether each filtered side may be changed, not filter
        /// acceptance. The default amount of int.MaxValue serves the whole-stack overload.
        /// </summary>
        internal static bool AllowsMove(Inventory destination,Inventory source,ItemDrop.ItemData item,int amount=int.MaxValue)
        {
            if(!Plugin.Enabled.Value||Loading>0)return true;
            if(source==null||destination==null)return false;
            bool sourceFiltered=StorageFilterPersistence.Containers.TryGetValue(source,out var sourceContainer)&&StorageFilterCore.TryGetFilter(sourceContainer,out _);
            bool destinationFiltered=StorageFilterPersistence.Containers.TryGetValue(destination,out var destinationContainer)&&StorageFilterCore.TryGetFilter(destinationContainer,out _);
            // Moves between two unfiltered inventories always pass. Otherwise the amount must be
            // positive, the item must be in the source, and each filtered side must be changeable.
            return !sourceFiltered&&!destinationFiltered||amount>0&&item!=null&&source.ContainsItem(item)&&(!sourceFiltered||StorageFilterPersistence.CanMutate(sourceContainer))&&(!destinationFiltered||StorageFilterPersistence.CanMutate(destinationContainer));
        }
        internal static bool FitsDestination(Inventory inventory,ItemDrop.ItemData candidate)
        {
            // An inventory with no registered container always fits. Otherwise a filtered
            // container must be changeable, and when manual blocking is on its filter must accept
            // the candidate.
            return !StorageFilterPersistence.Containers.TryGetValue(inventory,out var container)|| ((!StorageFilterCore.TryGetFilter(container,out _) || StorageFilterPersistence.CanMutate(container)) && (!Plugin.BlockManualInvalidItems.Value || StorageFilterCore.CanAcceptItem(container,candidate)));
        }
    }
    /// <summary>
    /// Every container is registered, but only supported ones get a binding.
    /// </summary>
    [HarmonyPatch(typeof(Container),"Awake")] static class ContainerRegisterPatch{static void Postfix(Container __instance){StorageFilterPersistence.Register(__instance); if(StorageFilterCore.IsSupported(__instance))__instance.gameObject.AddComponent<StorageFilterBinding>().Container=__instance;}}
    /// <summary>
    /// Unregisters when the GameObject itself is destroyed, in addition to the OnDestroyed prefix.
    /// </summary>
    sealed class StorageFilterBinding:MonoBehaviour{internal Container Container;void OnDestroy()=>StorageFilterPersistence.Unregister(Container);}
    /// <summary>
    /// OnDestroyed unregisters the container. The class that follows gates the open and stack RPCs
    /// of filtered containers.
    /// </summary>
    [HarmonyPatch(typeof(Container),"OnDestroyed")] static class ContainerDestroyedPatch{static void Prefix(Container __instance)=>StorageFilterPersistence.Unregister(__instance);}    [HarmonyPatch] static class TransferRequestPatch{
        static IEnumerable<MethodBase> TargetMethods()=>new[]{AccessTools.Method(typeof(Container),"RPC_RequestOpen"),AccessTools.Method(typeof(Container),"RPC_RequestStack")};
        static bool Prefix(Container __instance,long __0,long __1,MethodBase __originalMethod)
        {
            if(!Plugin.Enabled.Value||!StorageFilterCore.TryGetFilter(__instance,out _))return true;
            var view=__instance.GetComponent<ZNetView>();
            // Non-owners run the original method. The owner refuses when AuthorizeTransfer fails
            // for the two RPC arguments.
            if(!view.IsOwner()||StorageFilterPersistence.AuthorizeTransfer(__instance,__0,__1))return true;
            // A refusal answers caller __0 with a false response on the matching response RPC and
            // skips the original method.
            view.InvokeRPC(__0,__originalMethod.Name=="RPC_RequestOpen"?"RPC_OpenResponse":"RPC_StackResponse",false);return false;
        }
    }    [HarmonyPatch] static class BooleanAdmissionPatch
    {
        /// <summary>
        /// Covers every bool-returning AddItem and CanAddItem overload. High priority runs this
        /// prefix ahead of normal-priority prefixes.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()=>AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m=>(m.Name=="AddItem"||m.Name=="CanAddItem")&&m.ReturnType==typeof(bool));
        [HarmonyPriority(Priority.High)] static bool Prefix(Inventory __instance,MethodBase __originalMethod,object[] __args,ref bool __result){if(Admission.Allows(__instance,__originalMethod,__args))return true;__result=false;return false;}
    }
    [HarmonyPatch] static class ItemAdmissionPatch
    {
        static IEnumerable<MethodBase> TargetMethods()=>AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m=>m.Name=="AddItem"&&m.ReturnType==typeof(ItemDrop.ItemData));
        /// <summary>
        /// A refusal returns null, which is how the ItemData-returning overloads report that no
        /// item was added.
        /// </summary>
        static bool Prefix(Inventory __instance,MethodBase __originalMethod,object[] __args,ref ItemDrop.ItemData __result){if(Admission.Allows(__instance,__originalMethod,__args))return true;__result=null;return false;}
    }
    [HarmonyPatch] static class WholeMovePatch
    {
        static IEnumerable<MethodBase> TargetMethods()=>AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m=>m.Name=="MoveItemToThis"&&m.ReturnType==typeof(void));
        /// <summary>
        /// Returning false skips the whole-stack move without any result value.
        /// </summary>
        static bool Prefix(Inventory __instance,Inventory __0,ItemDrop.ItemData __1)=>Admission.AllowsMove(__instance,__0,__1);
    }
    [HarmonyPatch] static class AmountMovePatch
    {
        static IEnumerable<MethodBase> TargetMethods()=>AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m=>m.Name=="MoveItemToThis"&&m.ReturnType==typeof(bool));
        /// <summary>
        /// __2 is the requested amount, so a zero amount is refused when either side is filtered.
        /// </summary>
        static bool Prefix(Inventory __instance,Inventory __0,ItemDrop.ItemData __1,int __2,ref bool __result){if(Admission.AllowsMove(__instance,__0,__1,__2))return true;__result=false;return false;}
    }
    [HarmonyPatch] static class LoadPatch
    {
        static IEnumerable<MethodBase> TargetMethods()=>AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m=>m.Name=="Load"||m.Name=="LoadOld");
        /// <summary>
        /// __state records that the prefix ran, so the finalizer only decrements a counter this
        /// call raised.
        /// </summary>
        static void Prefix(out bool __state){Admission.Loading++;__state=true;}
        /// <summary>
        /// Finalizers also run when the load throws, so Loading cannot stay raised. Returning the
        /// exception unchanged lets it propagate.
        /// </summary>
        static Exception Finalizer(Exception __exception,bool __state){if(__state)Admission.Loading--;return __exception;}
    }
    [HarmonyPatch(typeof(InventoryGui),"OnSelectedItem")] static class ManualSelectionPatch
    {
        /// <summary>
        /// Marks the whole selection handling as a manual action, balanced by the finalizer below.
        /// </summary>
        static void Prefix(out bool __state){Admission.Manual++;__state=true;}
        static Exception Finalizer(Exception __exception,bool __state){if(__state)Admission.Manual--;return __exception;}
    }
    [HarmonyPatch(typeof(InventoryGrid),"DropItem")] static class DropPatch
    {
        [HarmonyPriority(Priority.High)] static bool Prefix(Inventory ___m_inventory,Inventory __0,ItemDrop.ItemData __1,Vector2i __3,ref bool __result,out bool __state)
        {__state=false;if(__1==null||!Admission.AllowsDrop(___m_inventory,__0,__1,__3)){__result=false;return false;}Admission.Manual++;__state=true;return true;}
        static Exception Finalizer(Exception __exception,bool __state){if(__state)Admission.Manual--;return __exception;}
    }
    [HarmonyPatch(typeof(InventoryGui),"Update")] static class ModalInputPatch
    {
        /// <summary>
        /// While the filter window is open, the inventory's own Update is skipped on every frame.
        /// Escape or gamepad B closes only the filter window.
        /// </summary>
        static bool Prefix(){if(!StorageFilterUi.IsOpen)return true;if(Input.GetKeyDown(KeyCode.Escape)||ZInput.GetButtonDown("JoyButtonB"))StorageFilterUi.Close();return false;}
    }
    [HarmonyPatch(typeof(InventoryGui),"Hide")] static class CloseUiPatch
    {
        /// <summary>
        /// Hiding the inventory always closes the filter window too.
        /// </summary>
        static void Prefix()=>StorageFilterUi.Close();
    }
    /// <summary>
    /// Public entry points for other plugins; they call the core methods with the same rules.
    /// </summary>
    public static class StorageFilterCompatibility
    {
        public static bool CanAcceptItem(Container container,ItemDrop.ItemData item)=>StorageFilterCore.CanAcceptItem(container,item);
        public static bool TryGetFilter(Container container,out StorageFilter filter)=>StorageFilterCore.TryGetFilter(container,out filter);
        public static bool SetFilter(Container container,IEnumerable<string> ids)=>StorageFilterCore.SetFilter(container,ids);
        public static void ClearFilter(Container container)=>StorageFilterCore.ClearFilter(container);
        internal static bool ContainsItemOrFilter(Inventory inventory,string sharedName)
        {
            // With integration on, an empty chest whose filter lists an item with this shared name
            // counts as already holding it, which makes it a StackAll destination.
            if(Plugin.Enabled.Value&&Plugin.FilterRadiusIntegrationEnabled.Value&&StorageFilterPersistence.Containers.TryGetValue(inventory,out var container)&&StorageFilterCore.TryGetFilter(container,out var filter))
                foreach(string id in filter.PrefabIds)
                {
                    GameObject prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(id):null;
                    var item=prefab?prefab.GetComponent<ItemDrop>():null;
                    if(item&&item.m_itemData.m_shared.m_name==sharedName)return true;
                }
            // Falls back to the game's own check when the plugin or integration is off, or the
            // chest has no enabled filter.
            return inventory.ContainsItemByName(sharedName);
        }
    }
    [HarmonyPatch(typeof(Inventory),"StackAll")] static class StackAllDestinationPatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The replacement is static and takes (Inventory, string), which matches the stack of
            // the original instance call, so only the opcode and operand change.
            MethodInfo original=AccessTools.Method(typeof(Inventory),"ContainsItemByName"),replacement=AccessTools.Method(typeof(StorageFilterCompatibility),"ContainsItemOrFilter");int found=0;
            foreach(var instruction in instructions){if(instruction.Calls(original)){instruction.opcode=OpCodes.Call;instruction.operand=replacement;found++;}yield return instruction;}
            // Exactly one call site must be replaced. Any other count throws, so Harmony fails
            // this patch instead of rewriting unexpected code.
            if(found!=1)throw new InvalidOperationException("Inventory.StackAll destination check changed; refusing an unsafe patch.");
        }
    }
    static class StorageFilterHover
    {
        /// <summary>
        /// Keeps the last filter description, and separately the last hover text combined with it.
        /// </summary>
        sealed class Entry{internal StorageFilter Filter;internal string Language,Text,BaseText,CombinedFilter,Combined;internal ObjectDB Database;internal int ItemCount;}
        /// <summary>
        /// ConditionalWeakTable does not keep containers alive, so entries go away once their
        /// container is collected.
        /// </summary>
        static readonly ConditionalWeakTable<Container,Entry> Cache=new ConditionalWeakTable<Container,Entry>();
        static readonly ConditionalWeakTable<Container,Entry>.CreateValueCallback NewEntry=_=>new Entry();
        internal static string Describe(Container container)
        {
            // No suffix is produced when the plugin is off, the filter is disabled or absent, or
            // it lists no ids.
            if(!Plugin.Enabled.Value||!StorageFilterCore.TryGetFilter(container,out var filter)||filter.PrefabIds.Count==0)return null;
            var language=Localization.instance?.GetSelectedLanguage();
            var db=ObjectDB.instance;int itemCount=db?db.m_items.Count:0;
            var cached=Cache.GetValue(container,NewEntry);
            // StorageFilter does not overload ==, so the comparison is by reference. A newly read
            // filter object rebuilds the text even when its ids are unchanged, as does a change of
            // language, ObjectDB instance or item count.
            if(cached.Filter==filter&&cached.Language==language&&cached.Database==db&&cached.ItemCount==itemCount)return cached.Text;
            cached.Text=string.Format(Texts.Get("hoverfilter"),string.Join(", ",filter.PrefabIds.Select(ItemCatalog.DisplayName)));cached.Filter=filter;cached.Language=language;cached.Database=db;cached.ItemCount=itemCount;return cached.Text;
        }
        internal static string Append(Container container,string original)
        {
            string suffix=Describe(container);if(suffix==null)return original;
            var cached=Cache.GetValue(container,NewEntry);
            if(cached.BaseText==original&&cached.CombinedFilter==suffix&&cached.Combined!=null)return cached.Combined;
            // With no original text the suffix stands alone; otherwise it goes on its own line
            // below the original.
            cached.BaseText=original;cached.CombinedFilter=suffix;cached.Combined=string.IsNullOrEmpty(original)?suffix:original+"\n"+suffix;return cached.Combined;
        }
    }
    [HarmonyPatch(typeof(Container),"GetHoverText")] static class FilterHoverPatch {
        /// <summary>
        /// Runs after the game builds the hover text and replaces it with the combined text.
        /// </summary>
        static void Postfix(Container __instance,ref string __result){__result=StorageFilterHover.Append(__instance,__result);}
    }
} // End namespace VanillaChestItemCategory
