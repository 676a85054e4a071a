/*
 * Replaces the ingredient part of seven named crafting recipes with fixed prefixes and checks
 * whether a recipe table already carries them. Apply keeps each entry's text from the first '/'
 * onward and puts the stored prefix in front of it. HasExpectedRecipes checks that every entry
 * starts with its prefix followed by '/'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoTix {
	internal static class CraftingRecipePolicy {
		private static readonly IReadOnlyDictionary<string, string> IngredientPrefixes = new Dictionary<string, string>(StringComparer.Ordinal) {
			["Big Chest"] = "(BC)130 1 388 70 334 2",
			["Big Stone Chest"] = "(BC)232 1 390 200",
			["Heavy Furnace"] = "(BC)13 2 335 3",
			["Deluxe Scarecrow"] = "(BC)8 1 771 20 386 1",
			["Heavy Tapper"] = "(BC)105 1 709 30 910 1",
			["Worm Bin"] = "388 15 336 1 335 1 771 50",
			["Deluxe Worm Bin"] = "(BC)154 1 Moss 10 709 20"
		};

		public static IReadOnlyDictionary<string, string> ExpectedIngredientPrefixes => IngredientPrefixes;

		public static void Apply(IDictionary<string, string> recipes) {
			foreach (var (name, prefix) in IngredientPrefixes) {
				// A missing or slashless entry throws partway through the loop, after the earlier
				// entries have already been rewritten.
				if (!recipes.TryGetValue(name, out var data))
					throw new InvalidOperationException($"The required crafting recipe '{name}' is missing.");
				var separator = data.IndexOf('/');
				if (separator < 0)
					throw new InvalidOperationException($"The crafting recipe '{name}' has no recipe suffix.");
				// For example, "x y/a/b" becomes the prefix plus "/a/b", so the slash and all
				// later fields survive.
				recipes[name] = prefix + data[separator..];
			}
		}

		public static bool HasExpectedRecipes(IReadOnlyDictionary<string, string> recipes)
			=> IngredientPrefixes.All(pair => recipes.TryGetValue(pair.Key, out var data) && data.StartsWith(pair.Value + "/", StringComparison.Ordinal));
	}
}
