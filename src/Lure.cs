/*
 * Tells the content display which food the holding player has chosen, as the stable hash of its
 * prefab name: the key under which FoodLooks and ObjectDB find the food.
 */
namespace PetBucket;

internal static class Lure
{
    /// <summary>0 when no food is chosen, which leaves the bucket empty.</summary>
    public static int LureOf(Player player)
    {
        return Feed.GetSelected(player)?.GetStableHashCode() ?? 0;
    }
}
