// The host's part and no more: builds the stand-in game's stock content and world, loads the
// plug-in as the BepInEx loader does, wakes ObjectDB, ZNetScene and ZoneSystem, and prints what
// the plug-in registered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Solrenia.AlriRio;
using UnityEngine;

var game = StockGame.Build();
// Each value is the live build-piece table of the named tool prefab, so pieces the plug-in adds
// later can be seen through this dictionary.
var tables = new[] { "Hammer", "Cultivator" }.ToDictionary(name => name,
    name => game.objectDB.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
// Copies each table's piece list before the plug-in loads, so the loops below print only the
// prefabs that are missing from this copy.
var stockPieces = tables.ToDictionary(table => table.Key, table => table.Value.m_pieces.ToList());
// These copies also seed the second ObjectDB and ZNetScene that are woken near the end.
var stockItems = game.objectDB.m_items.ToList();
var stockScene = game.scene.m_prefabs.ToList();
// Every public field of every component of the stock prefabs that the mod clones, to compare later.
string[] cloned = { "Cart", "Karve", "wood_pole", "piece_cauldron", "sapling_carrot", "Pickable_Carrot", "CarrotSeeds", "Carrot", "CrossbowArbalest", "CapeDeerHide" };
// Strings and value types print as themselves. An engine object met below the top level prints
// only its name and is not followed. Lists recurse element by element. Any other object lists its
// public instance fields down to depth 4, and past that it prints as three dots.
string Show(object value, int depth) => value switch
{
    null or string or ValueType => $"{value}",
    UnityEngine.Object o when depth > 0 => o.name,
    System.Collections.IEnumerable list => "[" + string.Join(",", list.Cast<object>().Select(v => Show(v, depth + 1))) + "]",
    _ when depth < 4 => "{" + string.Join(",", value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => Show(f.GetValue(value), depth + 1))) + "}",
    _ => "...",
};
// Gives one line per component of each named prefab and its children, inactive ones included, with
// its active flag, local position, enabled flag and field dump; the whole text is compared again
// at the end.
string Looks() => string.Join("\n", cloned.SelectMany(name => game.prefabs.Find(name).GetComponentsInChildren<Component>(true).Select(c =>
    $"{c.name} {c.gameObject.activeSelf} {c.transform.localPosition} {(c as Renderer)?.enabled}{(c as Behaviour)?.enabled} {Show(c, 0)}")));
var stockLooks = Looks();

new GameObject("BepInEx_Manager").AddComponent<AlriRioPlugin>();
game.net.gameObject.SetActive(true);
game.zoneSystem.gameObject.SetActive(true);
game.objectDB.gameObject.SetActive(true);
game.scene.gameObject.SetActive(true);
// One frame step sends Start to every active behaviour that has not started yet, then FixedUpdate
// and Update, then advances the coroutines.
FrameDriver.Step();

string Costs(Piece.Requirement[] resources) =>
    string.Join(", ", resources.Select(cost => $"{cost.m_amount} {cost.m_resItem.name}"));
foreach (var (table, pieces) in tables)
{
    Console.WriteLine($"{table} table:");
    foreach (var prefab in pieces.m_pieces.Except(stockPieces[table]))
    {
        var piece = prefab.GetComponent<Piece>();
        // A piece whose name does not resolve to this same prefab in the scene is marked [not in
        // scene].
        Console.WriteLine($"  {prefab.name}: {piece.m_name} ({piece.m_category}) at " +
            $"{(piece.m_craftingStation ? piece.m_craftingStation.name : "no station")}, costs {Costs(piece.m_resources)}" +
            $"{(ZNetScene.instance.GetPrefab(prefab.name) == prefab ? "" : " [not in scene]")}");
    }
}
Console.WriteLine("Items:");
foreach (var item in game.objectDB.m_items.Except(stockItems))
{
    var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
    Console.WriteLine($"  {item.name}: {shared.m_name}" + (shared.m_food > 0
        ? $", food {shared.m_food}/{shared.m_foodStamina}/{shared.m_foodEitr} for {shared.m_foodBurnTime} s" : ""));
}
Console.WriteLine("Recipes:");
// Every recipe prints here, stock ones included, not only the added ones.
foreach (var recipe in game.objectDB.m_recipes)
    Console.WriteLine($"  {recipe.m_item.name} at {recipe.m_craftingStation?.name} level {recipe.m_minStationLevel}: " +
        Costs(recipe.m_resources));
var meat = game.objectDB.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.m_shared;
Console.WriteLine($"Stock CookedMeat now gives {meat.m_food}/{meat.m_foodStamina}/{meat.m_foodEitr}.");

// A world load wakes the databases again: a new ObjectDB from the stock lists, which copies the
// other one, then a new scene from the stock prefabs.
int[] Counts() => [tables["Hammer"].m_pieces.Count, tables["Cultivator"].m_pieces.Count, ObjectDB.instance.m_items.Count,
    ObjectDB.instance.m_recipes.Count, ZNetScene.instance.m_prefabs.Count];
T Wake<T>(Action<T> fill) where T : Component
{
    // The component is added while its object is inactive, so fill sets its fields before the
    // object is switched on.
    var go = new GameObject(typeof(T).Name);
    go.SetActive(false);
    fill(go.AddComponent<T>());
    go.SetActive(true);
    return go.GetComponent<T>();
}
var before = Counts();
// The new ObjectDB starts from fresh copies of the stock lists and then copies from the first one.
// If the counts are the same afterwards, nothing was added a second time.
Wake<ObjectDB>(db => { db.m_items = stockItems.ToList(); db.m_terrainOps = game.objectDB.m_terrainOps.ToList(); }).CopyOtherDB(game.objectDB);
Wake<ZNetScene>(scene => scene.m_prefabs = stockScene.ToList());
var after = Counts();
meat = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.m_shared;
Console.WriteLine($"Woken again (Hammer, Cultivator, items, recipes, scene prefabs): {string.Join("/", before)} -> " +
    $"{string.Join("/", after)}, CookedMeat {meat.m_food}/{meat.m_foodStamina}: {(before.SequenceEqual(after) ? "nothing doubled" : "DOUBLED")}.");
Console.WriteLine($"Stock prefabs {string.Join(", ", cloned)}: {(Looks() == stockLooks ? "unchanged by the clones" : "CHANGED by the clones")}.");
