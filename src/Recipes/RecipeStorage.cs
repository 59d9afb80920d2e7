using System.Collections.Generic;
using Jobs;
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

        public List<Recipe> Recipes = new List<Recipe>();
        public List<Recipe> AutoCrafterRecipes = new List<Recipe>();
        public Dictionary<NPCType, List<Recipe>> RecipesByNPCType = new Dictionary<NPCType, List<Recipe>>();

        public Recipe GetRecipe(RecipeKey key) => key.Index > 0 && key.Index <= Recipes.Count ? Recipes[(int)key.Index - 1] : null;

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
