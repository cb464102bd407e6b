// Stand-in for the game; the patched methods are shaped like the game's.
using UnityEngine;

namespace RoR2
{
    public class ItemDef;

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef ExecuteLowHealthElite = new(); // Old Guillotine
        }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemDef, int> itemCounts = new();

        public void GiveItem(ItemDef itemDef, int count = 1) => itemCounts[itemDef] = GetItemCount(itemDef) + count;

        public int GetItemCount(ItemDef itemDef) => itemCounts.GetValueOrDefault(itemDef);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory = new();
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;

        // 13% an item, hyperbolically.
        public float executeEliteHealthFraction => 1 - 1 / (1 + 0.13f * (master ? master.inventory.GetItemCount(RoR2Content.Items.ExecuteLowHealthElite) : 0));
    }

    public class DamageInfo
    {
        public CharacterBody attacker;
        public float damage;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 1;

        public bool isInFrozenState { get; set; }

        public struct HealthBarValues
        {
            public float cullFraction;
        }

        public HealthBarValues GetHealthBarValues() => new() { cullFraction = isInFrozenState ? 0.3f : 0 };

        /// <summary>
        /// This only subtracts damage and applies the frozen execute, while the game's method also
        /// handles armor, shields, death and much more.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            health -= damageInfo.damage;
            // Unused locals (warning silenced in Stubs.csproj) get slots in release: attacker is local 1, the fraction 56.
            int a;
            CharacterBody attacker = damageInfo.attacker;
            int b, c, d, e, f, g, h, i, j, k, l, m, n, o, p, q, r, s, t, u, v, w, x, y, z, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, aa, ab, ac;
            float executeFraction = float.NegativeInfinity;
            if (isInFrozenState && executeFraction < 0.3f)
            {
                executeFraction = 0.3f;
            }
            health = health > executeFraction ? health : 0;
        }
    }
}

namespace RoR2.UI
{
    public class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
        public CharacterBody viewerBody;
        public float executeMarker;

        public void Update() => UpdateBarInfos();

        void UpdateBarInfos()
        {
            int a;
            HealthComponent.HealthBarValues victimInfo = source.GetHealthBarValues();
            int b, c, d; // as in TakeDamage: cullFraction is local 5
            float cullFraction = victimInfo.cullFraction;
            executeMarker = cullFraction;
        }
    }
}
