/*
 * Adds a stone-pot cooking station cloned from the cauldron, plus a table of cooked meals whose
 * recipes are registered with "piece_cauldron" as the station name. Apply installs a Harmony
 * prefix that makes the pot report zero extensions, so it never counts as upgraded. Register
 * builds the pot once inside a hidden, persistent holder, then adds it to the piece list and the
 * scene. RegisterMeals builds each meal prefab once from a template item, adds any missing ones to
 * the ObjectDB and scene, refreshes the registry only if something was added, and then registers
 * every recipe. Dish entries and the pot field cache the built objects, so repeated calls reuse
 * them instead of cloning again.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Solrenia.AlriRio {
    internal static class PrimitiveCooking {
        internal const string PotId = "solrenia_stone_pot";
        private const string Oats = "solrenia_crop_oats";
        private const string Radish = "solrenia_crop_radish";
        private const string Cabbage = "solrenia_crop_cabbage";
        private const string Peas = "solrenia_crop_peas";
        private const string Leek = "solrenia_crop_leek";
        /// <summary>
        /// Each entry gives the id, display name, description, health, stamina, burn time, a broth
        /// colour and a garnish colour for the generated art, and the ingredient cost as (item id,
        /// amount) pairs. The crop constants are this mod's item ids; the other strings are item
        /// prefab names resolved by recipe registration. Entries without an initializer keep the
        /// constructor's StationLevel of 1.
        /// </summary>
        private static readonly Dish[] Dishes = { new Dish("solrenia_crop_oats_meal", "Honey Oat Porridge", "Warm oats sweetened with honey.", 36f, 36f, 1050f, new Color(0.65f, 0.47f, 0.24f), new Color(0.87f, 0.64f, 0.24f), new[] {
                    (Oats, 2),
                    ("Honey", 1)
                }), new Dish("solrenia_crop_radish_meal", "Roasted Radishes", "Tender radishes roasted with dandelion greens.", 36f, 36f, 900f, new Color(0.5f, 0.27f, 0.29f), new Color(0.81f, 0.34f, 0.36f), new[] {
                    (Radish, 2),
                    ("Dandelion", 1)
                }), new Dish("solrenia_crop_cabbage_meal", "Cabbage and Mushroom Soup", "Cabbage leaves and red mushrooms in a light broth.", 37f, 37f, 1100f, new Color(0.57f, 0.55f, 0.32f), new Color(0.76f, 0.28f, 0.23f), new[] {
                    (Cabbage, 2),
                    ("Mushroom", 1)
                }), new Dish("solrenia_crop_peas_meal", "Pea Soup", "Thick green pea soup with woodland mushrooms.", 39f, 39f, 1200f, new Color(0.4f, 0.5f, 0.24f), new Color(0.67f, 0.34f, 0.25f), new[] {
                    (Peas, 2),
                    ("Mushroom", 1)
                }), new Dish("solrenia_crop_leek_meal", "Leek Broth", "A light leek broth seasoned with thistle.", 38f, 38f, 1200f, new Color(0.48f, 0.59f, 0.4f), new Color(0.57f, 0.55f, 0.74f), new[] {
                    (Leek, 2),
                    ("Thistle", 1)
                }), new Dish("solrenia_meal_berry_oats", "Raspberry Oat Porridge", "Honeyed porridge with tart raspberries.", 39f, 39f, 1100f, new Color(0.67f, 0.53f, 0.32f), new Color(0.74f, 0.2f, 0.28f), new[] {
                    (Oats, 1),
                    ("Raspberry", 2),
                    ("Honey", 1)
                }), new Dish("solrenia_meal_radish_hash", "Radish and Mushroom Hash", "Chopped radishes and mushrooms thickened with oats.", 37f, 37f, 1100f, new Color(0.57f, 0.34f, 0.28f), new Color(0.83f, 0.48f, 0.39f), new[] {
                    (Radish, 1),
                    (Oats, 1),
                    ("Mushroom", 1)
                }), new Dish("solrenia_meal_neck_cabbage", "Neck and Cabbage Supper", "Grilled neck tail served with cabbage and peppery radish.", 42f, 29f, 1100f, new Color(0.48f, 0.44f, 0.27f), new Color(0.71f, 0.42f, 0.3f), new[] {
                    (Cabbage, 1),
                    (Radish, 1),
                    ("NeckTailGrilled", 1)
                }), new Dish("solrenia_meal_boar_cabbage", "Boar and Cabbage Stew", "Boar meat and cabbage stewed with dandelion greens.", 45f, 26f, 1200f, new Color(0.47f, 0.3f, 0.18f), new Color(0.64f, 0.65f, 0.3f), new[] {
                    (Cabbage, 2),
                    ("RawMeat", 1),
                    ("Dandelion", 1)
                }), new Dish("solrenia_meal_hunters_gruel", "Hunter's Oat Stew", "Venison, oats, and radishes in a hearty stew.", 39f, 39f, 1200f, new Color(0.54f, 0.4f, 0.24f), new Color(0.76f, 0.36f, 0.37f), new[] {
                    (Oats, 1),
                    (Radish, 1),
                    ("DeerMeat", 1)
                }), new Dish("solrenia_meal_pea_leek", "Pea and Leek Soup", "Sweet carrots simmered with peas and leeks.", 41f, 41f, 1250f, new Color(0.43f, 0.51f, 0.26f), new Color(0.84f, 0.46f, 0.19f), new[] {
                    (Peas, 1),
                    (Leek, 1),
                    ("Carrot", 1)
                }), new Dish("solrenia_meal_blueberry_oats", "Blueberry and Oat Breakfast", "A bowl of oats, peas, and tart forest blueberries.", 25f, 49f, 1200f, new Color(0.48f, 0.37f, 0.49f), new Color(0.34f, 0.43f, 0.68f), new[] {
                    (Peas, 1),
                    (Oats, 1),
                    ("Blueberries", 2)
                }), new Dish("solrenia_meal_forest_pottage", "Forest Pottage", "Leeks, cabbage, and woodland mushrooms cooked down together.", 41f, 41f, 1250f, new Color(0.46f, 0.58f, 0.35f), new Color(0.81f, 0.42f, 0.31f), new[] {
                    (Leek, 1),
                    (Cabbage, 1),
                    ("Mushroom", 2)
                }), new Dish("solrenia_meal_venison_peas", "Venison and Pea Hotpot", "Venison and peas with peppery radishes and a pinch of thistle.", 49f, 27f, 1300f, new Color(0.42f, 0.27f, 0.2f), new Color(0.66f, 0.68f, 0.34f), new[] {
                    ("DeerMeat", 1),
                    (Peas, 1),
                    (Radish, 1),
                    ("Thistle", 1)
                }), new Dish("solrenia_meal_leek_roots", "Leek and Root Stew", "Leeks, radishes, and carrots simmered with red mushrooms.", 32f, 46f, 1250f, new Color(0.59f, 0.52f, 0.3f), new Color(0.81f, 0.46f, 0.26f), new[] {
                    (Leek, 1),
                    (Radish, 1),
                    ("Carrot", 1),
                    ("Mushroom", 1)
                }), new Dish("solrenia_meal_sausage_leek", "Sausage and Leek Stew", "Smoked sausage with chopped leeks and turnip.", 70f, 22f, 1500f, new Color(0.51f, 0.34f, 0.19f), new Color(0.61f, 0.29f, 0.17f), new[] {
                    ("Sausages", 1),
                    (Leek, 2),
                    ("Turnip", 1)
                }) {
                    // The object initializer runs after the constructor, so it replaces the
                    // default level of 1. That level is passed to RegisterRecipe, and because it
                    // is not 1, BuildMeal adds the upgraded-Cauldron hint to the description.
                    StationLevel = 2
                }, new Dish("solrenia_meal_lox_barley_pie", "Lox and Barley Pie", "Lox and peas under a browned barley crust.", 94f, 25f, 1800f, new Color(0.61f, 0.37f, 0.19f), new Color(0.85f, 0.58f, 0.32f), new[] {
                    ("LoxMeat", 1),
                    ("BarleyFlour", 3),
                    (Peas, 2)
                }) {
                    StationLevel = 4
                }, new Dish("solrenia_meal_hare_cabbage", "Hare and Cabbage Roast", "Roast hare with cabbage and golden Mistlands mushrooms.", 106f, 28f, 1800f, new Color(0.47f, 0.37f, 0.25f), new Color(0.63f, 0.33f, 0.19f), new[] {
                    ("HareMeat", 1),
                    (Cabbage, 2),
                    ("MushroomJotunPuffs", 2)
                }) {
                    StationLevel = 5
                }, new Dish("solrenia_meal_neck_sausage", "Neck Sausage", "Neck tail sausage with oats and dandelion. While active, swimming uses 15% less stamina.", 40f, 31f, 1300f, new Color(0.46f, 0.35f, 0.21f), new Color(0.79f, 0.47f, 0.25f), new[] {
                    ("NeckTail", 2),
                    (Oats, 1),
                    ("Dandelion", 1)
                }), new Dish("solrenia_meal_deer_sausage", "Deer Sausage", "Venison sausage seasoned with thistle. While active, sprinting uses 10% less stamina.", 50f, 29f, 1450f, new Color(0.43f, 0.3f, 0.2f), new Color(0.59f, 0.29f, 0.21f), new[] {
                    ("DeerMeat", 2),
                    (Peas, 1),
                    ("Thistle", 1)
                }) };
        /// <summary>
        /// Null until the first Register call that finds a cauldron prefab; after that, later calls
        /// reuse this one clone.
        /// </summary>
        private static GameObject pot;
        internal static void Apply(Harmony harmony) {
            EarlyFoodPerks.Apply(harmony);
            // GetExtentionCount is patched with a prefix, so CapPotLevel runs before the original
            // on every crafting station.
            harmony.Patch(AccessTools.Method(typeof(CraftingStation), "GetExtentionCount"), new HarmonyMethod(typeof(PrimitiveCooking), nameof(CapPotLevel)));
        }
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, and the caller receives
        /// __result. For the pot, the result is forced to 0 no matter which extensions are nearby.
        /// Every other station returns true and runs the original unchanged.
        /// </summary>
        private static bool CapPotLevel(CraftingStation __instance, ref int __result) {
            if (Utils.GetPrefabName(__instance.gameObject) != PotId) {
                return true;
            }
            __result = 0;
            return false;
        }
        private static GameObject BuildMeal(GameObject template, Dish dish) {
            // CloneItem produces the new prefab under the dish id and hands back its item data,
            // which is then overwritten with the dish's own values.
            GameObject meal = ItemRegistration.CloneItem(template, dish.Id, out var data);
            data.m_name = dish.Name;
            // Only a StationLevel of exactly 1 gets the Stone Pot or Cauldron hint; levels 2, 4
            // and 5 get the upgraded-Cauldron text.
            data.m_description = dish.Description + (dish.StationLevel == 1 ? "\nCook at a Stone Pot or Cauldron." : "\nCook at an upgraded Cauldron.");
            data.m_food = dish.Health;
            data.m_foodStamina = dish.Stamina;
            // Eitr, regen, stack size and weight are the same for every dish; only health, stamina
            // and burn time come from the table.
            data.m_foodEitr = 0f;
            data.m_foodBurnTime = dish.Duration;
            data.m_foodRegen = 1f;
            data.m_maxStackSize = 20;
            data.m_weight = 0.22f;
            // Every renderer inherited from the template is switched off, including those on
            // inactive children, so only the art built by EarlyCropArt is visible. The sprite it
            // returns becomes the item's only icon.
            foreach (Renderer renderer in meal.GetComponentsInChildren<Renderer>(true)) {
                renderer.enabled = false;
            }
            Sprite icon = EarlyCropArt.BuildMeal(meal.transform, dish.Id, dish.Broth, dish.Garnish);
            data.m_icons = new[] { icon };
            return meal;
        }
        internal static void RegisterMeals(ObjectDB db, ZNetScene scene, List<GameObject> stations, GameObject template, IModHost host) {
            // Runs on every call, before any meal prefab is built or added.
            EarlyCookedNutrition.Apply(db);
            bool added = false;
            foreach (Dish dish in Dishes) {
                // Each prefab is built once and stored on its Dish, so later calls skip cloning
                // and reuse the same object.
                if (dish.Prefab is null) {
                    dish.Prefab = BuildMeal(template, dish);
                }
                // The Contains check keeps repeat calls with the same database from adding
                // duplicate entries.
                if (!db.m_items.Contains(dish.Prefab)) {
                    db.m_items.Add(dish.Prefab);
                    added = true;
                }
                // The prefab is registered again whenever the scene has nothing under this id, or
                // has a different object under it.
                if (scene.GetPrefab(dish.Id) != dish.Prefab) {
                    host.AddPrefabs(scene, dish.Prefab);
                }
            }
            // Refresh runs only when at least one prefab was newly added to m_items.
            if (added) {
                ItemRegistration.Refresh(db);
            }
            // This second pass runs on every call, even when nothing was added, and only after the
            // first loop has given every Dish a prefab.
            foreach (Dish dish in Dishes) {
                ItemRegistration.RegisterRecipe(db, dish.Prefab, "piece_cauldron", dish.Cost, stations, dish.StationLevel);
            }
        }
        internal static void Register(ObjectDB db, ZNetScene scene, List<GameObject> pieces, IModHost host) {
            // The result of GetItemPrefab is used without a null check, so each requested id must
            // already exist in the database. m_recover is set to true on every requirement.
            Piece.Requirement Requirement(string id, int amount) {
                Piece.Requirement requirement = new Piece.Requirement();
                requirement.m_resItem = db.GetItemPrefab(id).GetComponent<ItemDrop>();
                requirement.m_amount = amount;
                requirement.m_recover = true;
                return requirement;
            }
            GameObject cauldron = scene.GetPrefab("piece_cauldron");
            // With no cauldron in the scene, nothing is registered and pot stays null, so a later
            // call can still build it.
            if (cauldron == null) {
                return;
            }
            if (pot == null) {
                // The holder is created inactive, so the clone instantiated under it stays
                // inactive in the hierarchy. DontDestroyOnLoad keeps the holder and the cached pot
                // alive across scene loads.
                GameObject holder = new GameObject("Gunnr cooking prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                pot = UnityEngine.Object.Instantiate(cauldron, holder.transform, false);
                // The name must equal PotId, because CapPotLevel identifies the pot by its prefab
                // name.
                pot.name = PotId;
                CraftingStation station = pot.GetComponent<CraftingStation>();
                Piece piece = pot.GetComponent<Piece>();
                piece.m_name = "Stone Pot";
                piece.m_description = "Place over a lit campfire to cook level-one Cauldron recipes.";
                piece.m_icon = Files.PrefabIcon(host, PotId, piece.m_icon);
                // The workbench is looked up in the pieces list and null entries are skipped; if
                // no workbench is found, m_craftingStation is left null.
                piece.m_craftingStation = pieces.FirstOrDefault(entry => entry != null && entry.name == "piece_workbench")?.GetComponent<CraftingStation>();
                piece.m_resources = new[] {
                        Requirement("Stone", 12),
                        Requirement("Wood", 4)
                    };
                // Unlike the crafting defaults inherited from the cauldron, the pot needs no roof
                // but does need a fire.
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = true;
                // Only MeshRenderers are disabled to hide the cauldron model, and StonePotArt then
                // builds the pot's visuals under the same transform.
                foreach (MeshRenderer meshRenderer in pot.GetComponentsInChildren<MeshRenderer>(true)) {
                    meshRenderer.enabled = false;
                }
                StonePotArt.Build(db, pot.transform);
            }
            // Both checks make Register repeatable: the pot is added to the list only once, and it
            // is re-added to the scene only when that id is missing or maps to another object.
            if (!pieces.Contains(pot)) {
                pieces.Add(pot);
            }
            if (scene.GetPrefab(PotId) != pot) {
                host.AddPrefabs(scene, pot);
            }
        }
        /// <summary>
        /// All recipe and appearance values are readonly. StationLevel can be changed by an
        /// initializer, and Prefab is filled in later by RegisterMeals.
        /// </summary>
        private sealed class Dish {
            internal readonly string Id;
            internal readonly string Name;
            internal readonly string Description;
            internal readonly float Health;
            internal readonly float Stamina;
            internal readonly float Duration;
            internal readonly Color Broth;
            internal readonly Color Garnish;
            internal readonly (string, int)[] Cost;
            internal int StationLevel;
            internal GameObject Prefab;
            /// <summary>
            /// Because the cost is a params array, pairs could also be passed inline. StationLevel
            /// defaults to 1 here, and Prefab starts out null.
            /// </summary>
            public Dish(string id, string name, string description, float health, float stamina, float duration, Color broth, Color garnish, params (string, int)[] cost) {
                Id = id;
                Name = name;
                Description = description;
                Health = health;
                Stamina = stamina;
                Duration = duration;
                Broth = broth;
                Garnish = garnish;
                Cost = cost;
                StationLevel = 1;
            }
        }
    }
}
