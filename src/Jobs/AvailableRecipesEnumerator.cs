/*
 * Starts at -1, so Current is valid only after MoveNext returns true. A null list yields nothing.
 */
using System.Collections.Generic;
using Recipes;

namespace Jobs
{
    // Walks the recipes a job's NPC type may craft.
    public struct AvailableRecipesEnumerator
    {
        readonly List<Recipe> recipes;
        int index;

        public AvailableRecipesEnumerator(List<Recipe> recipes)
        {
            this.recipes = recipes;
            index = -1;
        }

        public Recipe Current { get { return recipes[index]; } }

        public bool MoveNext()
        {
            return recipes != null && ++index < recipes.Count;
        }
    }
}
