// The host's part and no more: builds the stand-in game's stock content and world, loads the
// plug-in as the BepInEx loader does, wakes ObjectDB, ZNetScene and ZoneSystem, and prints what
// the plug-in registered.
using System;
using System.Collections.Generic;
using System.Linq;
using Solrenia.AlriRio;
using UnityEngine;

var game = StockGame.Build();
var tables = new[] { "Hammer", "Cultivator" }.ToDictionary(name => name,
    name => game.objectDB.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
var stockPieces = tables.ToDictionary(table => table.Key, table => table.Value.m_pieces.ToList());
var stockItems = game.objectDB.m_items.ToList();

new GameObject("BepInEx_Manager").AddComponent<AlriRioPlugin>();
game.net.gameObject.SetActive(true);
game.zoneSystem.gameObject.SetActive(true);
game.objectDB.gameObject.SetActive(true);
game.scene.gameObject.SetActive(true);
FrameDriver.Step();

string Costs(Piece.Requirement[] resources) =>
    string.Join(", ", resources.Select(cost => $"{cost.m_amount} {cost.m_resItem.name}"));
foreach (var (table, pieces) in tables)
{
    Console.WriteLine($"{table} table:");
    foreach (var prefab in pieces.m_pieces.Except(stockPieces[table]))
    {
        var piece = prefab.GetComponent<Piece>();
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
foreach (var recipe in game.objectDB.m_recipes)
    Console.WriteLine($"  {recipe.m_item.name} at {recipe.m_craftingStation?.name} level {recipe.m_minStationLevel}: " +
        Costs(recipe.m_resources));
var meat = game.objectDB.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.m_shared;
Console.WriteLine($"Stock CookedMeat now gives {meat.m_food}/{meat.m_foodStamina}/{meat.m_foodEitr}.");
