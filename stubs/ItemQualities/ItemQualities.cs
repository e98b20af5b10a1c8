// Stand-in for ItemQualities: quality tiers of an item group, counted per inventory. The host gives
// quality stacks by tier (ItemQualityGroup.GiveItem, stand-in only); they count among the item's stacks.
using System.Runtime.CompilerServices;
using RoR2;

namespace ItemQualities
{
    public enum QualityTier { None = -1, Uncommon, Rare, Epic, Legendary }

    public struct ItemQualityCounts
    {
        public int UncommonCount;
        public int RareCount;
        public int EpicCount;
        public int LegendaryCount;

        public QualityTier HighestQuality =>
            LegendaryCount > 0 ? QualityTier.Legendary : EpicCount > 0 ? QualityTier.Epic
            : RareCount > 0 ? QualityTier.Rare : UncommonCount > 0 ? QualityTier.Uncommon : QualityTier.None;
    }

    public class ItemQualityGroup
    {
        private readonly ConditionalWeakTable<Inventory, int[]> counts = new ConditionalWeakTable<Inventory, int[]>();
        public ItemDef BaseItem { get; }
        public ItemQualityGroup(ItemDef baseItem) { BaseItem = baseItem; }

        internal int[] CountsOf(Inventory inventory) => counts.GetValue(inventory, _ => new int[4]);

        // Stand-in only: gives stacks of one tier, which are stacks of the base item too.
        public void GiveItem(Inventory inventory, QualityTier tier, int count = 1)
        {
            CountsOf(inventory)[(int)tier] += count;
            inventory.GiveItem(BaseItem, count);
        }
    }

    public static class ItemQualitiesContent
    {
        public static class ItemQualityGroups
        {
            public static readonly ItemQualityGroup JumpDamageStrike = new ItemQualityGroup(DLC3Content.Items.JumpDamageStrike);
        }
    }
}

namespace ItemQualities.Utilities.Extensions
{
    public static class InventoryExtensions
    {
        public static ItemQualityCounts GetItemCountsEffective(this Inventory inventory, ItemQualityGroup group)
        {
            int[] counts = group.CountsOf(inventory);
            return new ItemQualityCounts
            {
                UncommonCount = counts[0], RareCount = counts[1], EpicCount = counts[2], LegendaryCount = counts[3]
            };
        }
    }
}
