// Stand-in for the game's own assembly (the RoR2 namespace), which can't be had here. A plain
// stand-in that lets the plug-in's code run: bodies, masters, inventories, hurtboxes, the damage
// path that the mod patches, the item catalog, character models and the text lookup.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier
    }

    public enum ItemTag
    {
        Any,
        Damage,
        Utility,
        Healing
    }

    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster
    }

    [Flags]
    public enum DamageType
    {
        Generic = 0,
        WeakPointHit = 1
    }

    public class ItemDef
    {
        public string name;
        public string nameToken;
        public string descriptionToken;
        public string loreToken;
        public string pickupToken;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public ItemTier tier;
        public ItemTag[] tags;
        public bool canRemove;
        public bool hidden;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class UnlockableDef
    {
    }

    public class ExpansionDef
    {
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> Items = new List<ItemDef>();

        public static ItemIndex FindItemIndex(string name)
        {
            ItemDef found = Items.FirstOrDefault(d => d.name == name);
            return found != null ? found.itemIndex : ItemIndex.None;
        }

        public static ItemDef GetItemDef(ItemIndex index) =>
            index >= 0 && (int)index < Items.Count ? Items[(int)index] : null;

        internal static void Register(ItemDef def)
        {
            def.itemIndex = (ItemIndex)Items.Count;
            Items.Add(def);
        }
    }

    public struct ItemDisplayRule
    {
    }

    // The game's text lookup. Overlays are read before plain tokens, and a language's own
    // entries before those added for every language (null).
    public static class Language
    {
        internal static readonly List<KeyValuePair<string, Dictionary<string, string>>> Overlays =
            new List<KeyValuePair<string, Dictionary<string, string>>>();
        internal static readonly Dictionary<string, Dictionary<string, string>> Tokens =
            new Dictionary<string, Dictionary<string, string>>();

        public static string GetString(string token, string language)
        {
            foreach (string scope in new[] { language, null })
                for (int i = Overlays.Count - 1; i >= 0; i--)
                    if (Overlays[i].Key == scope && Overlays[i].Value.TryGetValue(token, out string text))
                        return text;
            foreach (string scope in new[] { language, string.Empty })
                if (scope != null && Tokens.TryGetValue(scope, out var table) && table.TryGetValue(token, out string text))
                    return text;
            return token;
        }
    }

    public static class LegacyResourcesAPI
    {
        // The game's standard shader is the one its template materials are made on.
        public static AsyncOperationHandle<T> LoadAsync<T>(string path) where T : UnityEngine.Object =>
            new AsyncOperationHandle<T>(path == "Shaders/Deferred/HGStandard"
                ? Addressables.LoadAssetAsync<Material>("RoR2/Base/Crowbar/matCrowbar.mat").WaitForCompletion().shader as T
                : null);
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public DamageType damageType;
        public HurtBox inflictedHurtbox;
        public bool delayedDamageSecondHalf;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        // The method the mod patches; kept out of line so the patch is reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            // Only health falls, by the damage or twice it on a crit, with no floor at zero; the
            // game's method also applies armor, shield, barrier and death.
            health -= damageInfo.crit ? damageInfo.damage * 2f : damageInfo.damage;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public static readonly float sniperTargetRadius = 1f;

        public HurtBoxGroup hurtBoxGroup;
        public bool isSniperTarget;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class Inventory : MonoBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;

        private readonly Dictionary<ItemIndex, int> _counts = new Dictionary<ItemIndex, int>();

        public int GetItemCountEffective(ItemIndex index) => _counts.TryGetValue(index, out int count) ? count : 0;
        public int GetItemCountTotal(ItemIndex index) => GetItemCountEffective(index);

        public void GiveItem(ItemIndex index, int count = 1)
        {
            _counts[index] = Math.Max(0, GetItemCountEffective(index) + count);
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void RemoveItem(ItemIndex index, int count = 1) => GiveItem(index, -count);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        /// <summary>
        /// The body is found as the latest live CharacterBody that names this master; the game's
        /// master instead keeps its body's object and reads the body from it.
        /// </summary>
        public CharacterBody GetBody() => CharacterBody.Instances.LastOrDefault(b => b != null && b.master == this);
    }

    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        internal static readonly List<CharacterBody> Instances = new List<CharacterBody>();

        public string baseNameToken;

        public CharacterMaster master { get; set; }
        public Inventory inventory => master != null ? master.inventory : GetComponent<Inventory>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public bool isPlayerControlled => master != null && master.playerCharacterMasterController != null;
        /// <summary>
        /// Always the body's own position; the game takes the aim origin from an aim-origin
        /// transform when the body has one.
        /// </summary>
        public Vector3 aimOrigin => transform.position;

        private void Awake() => Instances.Add(this);

        private void Start() => onBodyStartGlobal?.Invoke(this);

        private void OnDestroy() => Instances.Remove(this);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        private readonly Dictionary<GameObject, GameObject> _customDisplays = new Dictionary<GameObject, GameObject>();

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
            public bool ignoresMaterialOverrides;
        }

        public void AddCustomDisplayPrefab(GameObject instance, GameObject key) => _customDisplays[key] = instance;

        public void RemoveCustomDisplayPrefab(GameObject key)
        {
            if (_customDisplays.TryGetValue(key, out GameObject instance))
                Destroy(instance);
            _customDisplays.Remove(key);
        }
    }

    // Finds a named bone anywhere under the locator.
    public class ChildLocator : MonoBehaviour
    {
        /// <summary>
        /// This stub searches the hierarchy by object name; the game's ChildLocator only looks
        /// names up in its own list of name and transform pairs.
        /// </summary>
        public Transform FindChild(string childName) => Find(transform, childName);

        private static Transform Find(Transform root, string childName)
        {
            if (root.name == childName)
                return root;
            foreach (Transform child in root.children)
            {
                Transform found = Find(child, childName);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public class ItemDisplay : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public bool canBeEliteRecolored = true;
        public GameObject[] hideOnDeathObjects;
    }

    // A local player; it is listed while it exists.
    public class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> LocalPlayers = new List<NetworkUser>();

        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = LocalPlayers.AsReadOnly();

        public CharacterMaster master;

        private void Awake() => LocalPlayers.Add(this);

        private void OnDestroy() => LocalPlayers.Remove(this);
    }
}
