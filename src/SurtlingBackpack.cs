using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solrenia.AlriRio;

// The Surtling Engine Pack: a worn item whose own 4×2 inventory holds the tools'
// Coal and harvests. Contents and charge travel with the item in its custom data.
internal static class SurtlingBackpack
{
    internal const string Id = "solrenia_surtling_engine_pack";
    private const string Name = "Surtling Engine Pack";
    private const string ContentsKey = "solrenia.alririo.surtling.pack.items";
    private const string FuelKey = "solrenia.alririo.surtling.pack.charge";
    /// <summary>
    /// As on the tools, one Coal leaves at most 7 of its 8 pulses as charge.
    /// </summary>
    private const int MaxCharge = 7;
    private static readonly (string Prefab, int Amount)[] Cost =
        [("Bronze", 6), ("LeatherScraps", 8), ("SurtlingCore", 2), ("Coal", 10)];
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Inventory> Loaded = new();
    private static GameObject prefab;

    internal static GameObject Register(ObjectDB db, ZNetScene scene, IModHost host)
    {
        GameObject stock = db.GetItemPrefab("CapeDeerHide");
        GameObject hammer = db.GetItemPrefab("Hammer");
        if (stock == null || hammer == null) return null;
        // Built once and reused, since registration runs from several hooks.
        if (prefab == null)
        {
            prefab = ItemRegistration.CloneItem(stock, Id, out ItemDrop.ItemData.SharedData shared);
            shared.m_name = Name;
            shared.m_description = "A worn surtling furnace that powers the Surtling Chainsaw and Drill. " +
                "Equip it to open it and fill it with Coal; harvests go into it first.";
            shared.m_icons = [Files.PrefabIcon(host, Id, Files.Icon(host, Id))];
            shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            // A pack holds its own contents, so packs never stack.
            shared.m_maxStackSize = 1;
            shared.m_weight = 4f;
        }
        if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
        ItemRegistration.RegisterRecipe(db, prefab, "forge", Cost,
            pieces: hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        return prefab;
    }

    private static bool IsPack(ItemDrop.ItemData item) => item?.m_dropPrefab?.name == Id;

    internal static ItemDrop.ItemData Equipped(Player player)
        => IsPack(player.m_shoulderItem) ? player.m_shoulderItem
            : IsPack(player.m_utilityItem) ? player.m_utilityItem : null;

    /// <summary>
    /// Loaded from the item's custom data when first asked for, and saved back on every change.
    /// </summary>
    internal static Inventory Contents(ItemDrop.ItemData pack)
    {
        if (Loaded.TryGetValue(pack, out Inventory contents)) return contents;
        contents = new Inventory(Name, null, 4, 2);
        if (pack.m_customData.TryGetValue(ContentsKey, out string saved) && saved.Length > 0)
            contents.Load(new ZPackage(saved));
        contents.m_onChanged += () =>
        {
            var package = new ZPackage();
            contents.Save(package);
            pack.m_customData[ContentsKey] = package.GetBase64();
        };
        Loaded.Add(pack, contents);
        return contents;
    }

    internal static int Fuel(ItemDrop.ItemData pack)
        => pack.m_customData.TryGetValue(FuelKey, out string text) && int.TryParse(text, out int charge)
            ? Mathf.Clamp(charge, 0, MaxCharge) : 0;

    internal static void SetFuel(ItemDrop.ItemData pack, int charge)
        => pack.m_customData[FuelKey] = Mathf.Clamp(charge, 0, MaxCharge).ToString();

    /// <summary>
    /// Equipping the pack by hand (not the silent re-equip on load) shows its contents in the
    /// container screen, through a container on the wearer made on demand.
    /// </summary>
    private static void OpenOnEquip(Humanoid __instance, ItemDrop.ItemData __0, bool __1, bool __result)
    {
        if (!__result || !__1 || __instance != Player.m_localPlayer || !IsPack(__0)
            || InventoryGui.instance == null) return;
        Transform holder = __instance.transform.Find(Id);
        Container box = holder == null ? null : holder.GetComponent<Container>();
        if (box == null)
        {
            var root = new GameObject(Id);
            root.transform.SetParent(__instance.transform, false);
            box = root.AddComponent<Container>();
            box.m_name = Name;
            box.m_width = 4;
            box.m_height = 2;
        }
        box.m_inventory = Contents(__0);
        InventoryGui.instance.Show(box);
    }
}
