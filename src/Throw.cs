/*
 * Makes the bucket's primary attack a throw. Setup gives it the throwing animation once, when
 * Create builds the item; ApplyStamina writes the configured stamina cost and runs again whenever
 * that setting changes.
 */
namespace PetBucket;

internal static class Throw
{
    private const string Animation = "throw_bomb";

    public static void Setup(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_attack.m_attackAnimation = Animation;

        ApplyStamina(shared);
    }

    /// <summary>Does nothing for null, which Bucket hands on until Create has run.</summary>
    public static void ApplyStamina(ItemDrop.ItemData.SharedData? shared)
    {
        if (shared != null)
        {
            shared.m_attack.m_attackStamina = Plugin.ThrowStamina.Value;
        }
    }
}
