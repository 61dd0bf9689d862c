namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Cycle prevention for recipe links: adding "component → product" must not make
/// the recipe graph cyclic (a product as a descendant of its own recipe).
/// </summary>
public static class RecipeGraph
{
    /// <summary>
    /// True iff linking <paramref name="componentIds"/> under <paramref name="productId"/> would
    /// create a cycle. <paramref name="edges"/> maps productId → its current component ids. A
    /// component equal to the product is an immediate cycle.
    /// </summary>
    public static bool WouldCreateCycle(
        string productId,
        IReadOnlyList<string> componentIds,
        IReadOnlyDictionary<string, IReadOnlyList<string>> edges)
    {
        // A product listed as its own component is caught here before any walk. An empty component
        // list yields false.
        if (componentIds.Any(c => string.Equals(c, productId, StringComparison.Ordinal)))
            return true;

        // From any component, can we reach productId through existing edges?
        foreach (var start in componentIds)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal);
            if (Reaches(start, productId, edges, visited)) return true;
        }
        return false;
    }

    private static bool Reaches(
        string from,
        string target,
        IReadOnlyDictionary<string, IReadOnlyList<string>> edges,
        HashSet<string> visited)
    {
        // Target is tested before the visited mark, so it is found even when reached along a
        // second path.
        if (string.Equals(from, target, StringComparison.Ordinal)) return true;
        // Stops on already-seen nodes, which ends loops in existing edges and skips shared
        // sub-recipes.
        if (!visited.Add(from)) return false;
        // A product absent from edges has no components and is a leaf.
        if (!edges.TryGetValue(from, out var children)) return false;
        foreach (var c in children)
            if (Reaches(c, target, edges, visited)) return true;
        return false;
    }
}
