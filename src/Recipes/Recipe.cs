using System.Collections.Generic;
using Jobs;
using NPC;

namespace Recipes
{
    /// <summary>
    /// Handle of a recipe: its index in RecipeStorage; 0 is no recipe.
    /// </summary>
    public struct RecipeKey
    {
        public uint Index;

        public RecipeKey(uint index)
        {
            Index = index;
        }

        public Recipe Recipe => ServerManager.RecipeStorage.GetRecipe(this);
    }

    /// <summary>
    /// A possible result of a recipe: an item stack with a chance.
    /// </summary>
    public struct RecipeResult
    {
        public ushort Type;
        public int Amount;
        public float Chance;


        public InventoryItem AsItem => new InventoryItem(Type, Amount);
        public ItemTypes.ItemTypeDrops AsDrop => new ItemTypes.ItemTypeDrops(Type, Amount, Chance);

        /// <summary>
        /// One result picked with the chances as weights.
        /// </summary>
        public static RecipeResult GetWeightedRandom(List<RecipeResult> results)
        {
            float sum = 0f;
            for (int i = 0; i < results.Count; i++)
                sum += results[i].Chance;
            float roll = Welremex.Random.NextFloat(0f, sum);
            for (int i = 0; i < results.Count; i++)
            {
                roll -= results[i].Chance;
                if (roll <= 0f || i == results.Count - 1)
                    return results[i];
            }
            return default;
        }
    }

    /// <summary>
    /// Requirements crafted into results in Cooldown seconds.
    /// </summary>
    public class Recipe
    {
        public enum RecipeMatchType
        {
            AllDone,
            FoundMissingRequirements,
            FoundCraftable
        }

        public struct RecipeMatch
        {
            public RecipeMatchType MatchType;
            public Recipe FoundRecipe;
        }

        public RecipeKey Key;
        public string Name;
        public float Cooldown;
        public List<InventoryItem> Requirements = new List<InventoryItem>();
        public List<RecipeResult> Results = new List<RecipeResult>();

        /// <summary>
        /// The first requirement the stockpile lacks; 0 if none.
        /// </summary>
        public ushort FindMissingType(Stockpile stockpile)
        {
            for (int i = 0; i < Requirements.Count; i++)
            {
                if (stockpile.AmountContained(Requirements[i].Type) < Requirements[i].Amount)
                    return Requirements[i].Type;
            }
            return 0;
        }

        /// <summary>
        /// True when the stockpile holds the job config's limit of the first result.
        /// </summary>
        public bool IsAtLimit(Stockpile stockpile, JobConfigManager.Group group)
        {
            return Results.Count > 0 && group.RecipeLimits.TryGetValue(Key.Index, out int limit) && stockpile.AmountContained(Results[0].Type) >= limit;
        }

        public bool IsPossible(Colony colony, NPCInventory inventory, JobConfigManager.Group group)
        {
            return inventory.Contains(Requirements) && !IsAtLimit(colony.ColonyGroup.Stockpile, group);
        }

        /// <summary>
        /// The first recipe under its limit that the stockpile can pay for; else the first one under its limit.
        /// </summary>
        public static RecipeMatch MatchRecipe(AvailableRecipesEnumerator recipes, ColonyGroup colonyGroup, JobConfigManager.Group group)
        {
            Recipe missing = null;
            while (recipes.MoveNext())
            {
                Recipe recipe = recipes.Current;
                if (recipe.IsAtLimit(colonyGroup.Stockpile, group))
                    continue;
                if (recipe.FindMissingType(colonyGroup.Stockpile) == 0)
                    return new RecipeMatch { MatchType = RecipeMatchType.FoundCraftable, FoundRecipe = recipe };
                missing ??= recipe;
            }
            return new RecipeMatch { MatchType = missing == null ? RecipeMatchType.AllDone : RecipeMatchType.FoundMissingRequirements, FoundRecipe = missing };
        }
    }
}
