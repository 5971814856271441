using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// Clones stock items into the mod's own item prefabs and gives them cauldron or forge recipes.
/// </summary>
internal static class ItemRegistration
{
    private static readonly MethodInfo MemberwiseClone =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    private static Transform holder;

    /// <summary>A copy of template named id, held under an inactive object so it never wakes in
    /// the world, with item and shared data of its own and its drop prefab pointing at itself.</summary>
    internal static GameObject CloneItem(GameObject template, string id, out ItemDrop.ItemData.SharedData shared)
    {
        if (holder == null)
        {
            GameObject root = new("AlriRio item prefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            holder = root.transform;
        }
        GameObject clone = Object.Instantiate(template, holder, false);
        clone.name = id;
        ItemDrop drop = clone.GetComponent<ItemDrop>();
        ItemDrop.ItemData stock = template.GetComponent<ItemDrop>().m_itemData;
        // Instantiate copies serialized data already; these copies only guard against a shared
        // instance, which would let a change to the clone alter the stock item.
        if (ReferenceEquals(drop.m_itemData, stock)) drop.m_itemData = Copy(stock);
        if (ReferenceEquals(drop.m_itemData.m_shared, stock.m_shared)) drop.m_itemData.m_shared = Copy(stock.m_shared);
        drop.m_itemData.m_dropPrefab = clone;
        shared = drop.m_itemData.m_shared;
        return clone;
    }

    /// <summary>Rebuilds ObjectDB's lookups by name and hash so they see the items added.</summary>
    internal static void Refresh(ObjectDB db) => db.UpdateRegisters();

    /// <summary>Keeps one recipe for item, made at the station piece named station among pieces
    /// from the stock items of cost. Nothing is registered while the station or a cost item is
    /// missing, so the item never becomes free or craftable by hand.</summary>
    internal static void RegisterRecipe(ObjectDB db, GameObject item, string station, (string, int)[] cost,
        List<GameObject> pieces, int level = 1)
    {
        GameObject stationPiece = pieces?.Find(piece => piece != null && piece.name == station);
        CraftingStation crafting = stationPiece != null ? stationPiece.GetComponent<CraftingStation>() : null;
        if (crafting == null || item == null) return;
        Piece.Requirement[] resources = new Piece.Requirement[cost.Length];
        for (int i = 0; i < cost.Length; i++)
        {
            GameObject part = db.GetItemPrefab(cost[i].Item1);
            if (part == null) return;
            resources[i] = new Piece.Requirement { m_resItem = part.GetComponent<ItemDrop>(), m_amount = cost[i].Item2 };
        }
        ItemDrop drop = item.GetComponent<ItemDrop>();
        Recipe recipe = db.m_recipes.Find(known => known != null && known.m_item == drop);
        if (recipe == null)
        {
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            db.m_recipes.Add(recipe);
        }
        recipe.m_item = drop;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = crafting;
        recipe.m_minStationLevel = level;
        recipe.m_resources = resources;
    }

    private static T Copy<T>(T source) => (T)MemberwiseClone.Invoke(source, null);
}
