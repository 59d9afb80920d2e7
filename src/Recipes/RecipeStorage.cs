/*
 * Builds the server's recipe table from the mods' addRecipes JSON files and sends it to clients.
 * The nested Loader collects each file's top-level objects as the file is handed over. Once item
 * and NPC types exist, it turns each definition into a Recipe stored in Recipes, optionally also
 * in AutoCrafterRecipes and in one NPC type's list. A key is the recipe's position in Recipes plus
 * one, which GetRecipe reverses. RecipeColony gives a group its NPC type's recipes and sends the
 * group's recipe packets.
 */
using System.Collections.Generic;
using Jobs;
using Newtonsoft.Json.Linq;
using NPC;
using Shared.Networking;
using Welremex;

namespace Recipes
{
    /// <summary>
    /// All recipes by key; recipe keys start at 1.
    /// </summary>
    public class RecipeStorage
    {
        /// <summary>
        /// RemoteVariableTransmission IDs of the recipe packets (Players.SendColonies uses 8).
        /// </summary>
        public const int VariableRecipes = 9, VariableRecipeColony = 10;

        /// <summary>
        /// LoadRecipes appends each recipe with key Count + 1, so Recipes[i] holds key i + 1.
        /// </summary>
        public List<Recipe> Recipes = new List<Recipe>();
        public List<Recipe> AutoCrafterRecipes = new List<Recipe>();
        public Dictionary<NPCType, List<Recipe>> RecipesByNPCType = new Dictionary<NPCType, List<Recipe>>();

        /// <summary>
        /// Key 0 and any key past the end give null; key 3 reads Recipes[2].
        /// </summary>
        public Recipe GetRecipe(RecipeKey key) => key.Index > 0 && key.Index <= Recipes.Count ? Recipes[(int)key.Index - 1] : null;

        [ModLoader.ModManager]
        static class Loader
        {
            /// <summary>
            /// Filled by the addRecipes handler as files arrive, and read later by LoadRecipes.
            /// </summary>
            static readonly List<JObject> definitions = new List<JObject>();

            [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAssemblyLoaded, "welremex.server.registerrecipehandler")]
            static void RegisterJSONFileHandler(string file)
            {
                // Each handled file is parsed from its path, and each child of its root that is a
                // JSON object becomes one definition.
                ModLoader.RegisterJSONFileHandler("addRecipes", (string path, int index, JObject node) => definitions.AddRange(JSONHelper.DeserializeToToken(path).Children<JObject>()));
            }

            /// <summary>
            /// The recipes of the mods' "addRecipes" files, keyed from 1 in file order:
            /// {name, cooldown, requires [{type, amount}], results [{type, amount, chance}], autocrafter, npcType}.
            /// </summary>
            [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.recipeload")]
            [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
            [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
            static void LoadRecipes()
            {
                RecipeStorage storage = ServerManager.RecipeStorage;
                foreach (JObject definition in definitions)
                {
                    // A missing name stays null and a missing cooldown becomes 1.
                    Recipe recipe = new Recipe { Name = definition.GetAsOrDefault("name", (string)null), Cooldown = definition.GetAsOrDefault("cooldown", 1f) };
                    bool typesKnown = true;
                    // With no requires or results array, the recipe gets an empty list.
                    foreach (JToken item in definition["requires"] ?? new JArray())
                    {
                        // The &= still looks up every entry after a failed one, so a single
                        // unknown type marks the whole recipe.
                        typesKnown &= ItemTypes.IndexLookup.TryGetIndex(item.Value<string>("type"), out ushort type);
                        recipe.Requirements.Add(new InventoryItem(type, item.GetAsOrDefault("amount", 1)));
                    }
                    foreach (JToken item in definition["results"] ?? new JArray())
                    {
                        typesKnown &= ItemTypes.IndexLookup.TryGetIndex(item.Value<string>("type"), out ushort type);
                        // Amount defaults to 1 and chance to 1.
                        recipe.Results.Add(new RecipeResult { Type = type, Amount = item.GetAsOrDefault("amount", 1), Chance = item.GetAsOrDefault("chance", 1f) });
                    }
                    if (!typesKnown)
                    {
                        Log.WriteWarning("Recipe {0} names an item type that doesn't exist; skipped", recipe.Name);
                        continue;
                    }
                    // Keys go only to accepted recipes, so skipped ones leave no gap: with three
                    // definitions where the second names an unknown item, the other two get keys 1
                    // and 2.
                    recipe.Key = new RecipeKey((uint)storage.Recipes.Count + 1);
                    storage.Recipes.Add(recipe);
                    // Only a definition with autocrafter set to true joins AutoCrafterRecipes.
                    if (definition.GetAsOrDefault("autocrafter", false))
                        storage.AutoCrafterRecipes.Add(recipe);
                    string npcKey = definition.GetAsOrDefault("npcType", (string)null);
                    NPCType npcType = NPCType.GetByKeyNameOrDefault(npcKey);
                    // A recipe with no npcType, or with an unknown one, stays in Recipes but joins
                    // no NPC type's list; only the unknown one is warned about.
                    if (npcKey != null && !npcType.IsValid)
                        Log.WriteWarning("Recipe {0}: there is no NPC type {1}", recipe.Name, npcKey);
                    else if (npcKey != null)
                    {
                        if (!storage.RecipesByNPCType.TryGetValue(npcType, out List<Recipe> recipes))
                            storage.RecipesByNPCType[npcType] = recipes = new List<Recipe>();
                        recipes.Add(recipe);
                    }
                }
                Log.Write("Loaded {0} recipes", storage.Recipes.Count);
            }
        }

        /// <summary>
        /// Sends every recipe: key, name, cooldown, requirements and results.
        /// </summary>
        public void SendRecipesAndLimits(Players.Player player)
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(VariableRecipes);
                b.WriteVariable(Recipes.Count);
                for (int i = 0; i < Recipes.Count; i++)
                {
                    Recipe recipe = Recipes[i];
                    // Layout per recipe: var key, name (empty for a null name), float cooldown, a
                    // var count of type/amount pairs, then a var count of type/amount/chance
                    // results.
                    b.WriteVariable(recipe.Key.Index);
                    b.Write(recipe.Name ?? "");
                    b.Write(recipe.Cooldown);
                    b.WriteVariable(recipe.Requirements.Count);
                    foreach (InventoryItem item in recipe.Requirements)
                    {
                        b.WriteVariable(item.Type);
                        b.WriteVariable(item.Amount);
                    }
                    b.WriteVariable(recipe.Results.Count);
                    foreach (RecipeResult result in recipe.Results)
                    {
                        b.WriteVariable(result.Type);
                        b.WriteVariable(result.Amount);
                        b.Write(result.Chance);
                    }
                }
                NetworkWrapper.Send(b, player);
            }
        }
    }

    /// <summary>
    /// A colony group's view of the recipes.
    /// </summary>
    public class RecipeColony
    {
        public ColonyGroup Group { get; }

        public RecipeColony(ColonyGroup group)
        {
            Group = group;
        }

        public AvailableRecipesEnumerator GetAvailableRecipes(NPCType npcType)
        {
            // For an NPC type with no recipes, the enumerator gets null.
            ServerManager.RecipeStorage.RecipesByNPCType.TryGetValue(npcType, out List<Recipe> recipes);
            return new AvailableRecipesEnumerator(recipes);
        }

        /// <summary>
        /// Sends the group's recipe state to its owners who have it active.
        /// </summary>
        public void SendUpdate()
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(RecipeStorage.VariableRecipeColony);
                // Only the group's ID follows the variable ID; SendUpdateNull writes 0 in its
                // place.
                b.WriteVariable(Group.ColonyGroupID.Value);
                Group.SendToActiveOwners(b);
            }
        }

        /// <summary>
        /// Tells the player there is no active group's recipe state.
        /// </summary>
        public static void SendUpdateNull(Players.Player player)
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(RecipeStorage.VariableRecipeColony);
                b.WriteVariable(0);
                NetworkWrapper.Send(b, player);
            }
        }
    }
}
