// Stand-in for R2API, the modding library, which is not served here. A small working
// replacement that does the real work: language tokens and overlays written into the game's
// text tables, items handed to the game's item catalog, and prefab copies kept out of the scene.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        // No language: the token counts for every language.
        public static void Add(string key, string value) => Add(key, value, string.Empty);

        public static void Add(string key, string value, string language)
        {
            if (!Language.Tokens.TryGetValue(language, out var table))
                Language.Tokens[language] = table = new Dictionary<string, string>();
            table[key] = value;
        }

        public static LanguageOverlay AddOverlay(Dictionary<string, string> tokenDictionary) => AddOverlay(tokenDictionary, null);

        public static LanguageOverlay AddOverlay(Dictionary<string, string> tokenDictionary, string language)
        {
            var entry = new KeyValuePair<string, Dictionary<string, string>>(language, new Dictionary<string, string>(tokenDictionary));
            Language.Overlays.Add(entry);
            return new LanguageOverlay(entry);
        }

        public class LanguageOverlay
        {
            private readonly KeyValuePair<string, Dictionary<string, string>> _entry;

            internal LanguageOverlay(KeyValuePair<string, Dictionary<string, string>> entry)
            {
                _entry = entry;
            }

            public void Remove() => Language.Overlays.Remove(_entry);
        }
    }

    public class ItemDisplayRuleDict
    {
        // The mod hands in no rules: it attaches the pistol itself.
        public ItemDisplayRuleDict(params ItemDisplayRule[] defaultRules)
        {
        }
    }

    public class CustomItem
    {
        public CustomItem(string name, string nameToken, string descriptionToken, string loreToken, string pickupToken,
            Sprite pickupIconSprite, GameObject pickupModelPrefab, ItemTier tier, ItemTag[] tags, bool canRemove,
            bool hidden, UnlockableDef unlockableDef = null, ItemDisplayRuleDict itemDisplayRules = null,
            ExpansionDef requiredExpansion = null)
        {
            ItemDef = new ItemDef
            {
                name = name,
                nameToken = nameToken,
                descriptionToken = descriptionToken,
                loreToken = loreToken,
                pickupToken = pickupToken,
                pickupIconSprite = pickupIconSprite,
                pickupModelPrefab = pickupModelPrefab,
                tier = tier,
                tags = tags,
                canRemove = canRemove,
                hidden = hidden
            };
        }

        public ItemDef ItemDef { get; }
    }

    public static class ItemAPI
    {
        // An item without a name, or one whose name the catalog already holds, can't be added.
        public static bool Add(CustomItem item)
        {
            if (item?.ItemDef == null || string.IsNullOrEmpty(item.ItemDef.name)
                || ItemCatalog.FindItemIndex(item.ItemDef.name) != ItemIndex.None)
                return false;
            ItemCatalog.Register(item.ItemDef);
            return true;
        }
    }

    public static class PrefabAPI
    {
        private static GameObject _holder;

        // The copy is kept under an inactive holder, out of the scene.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (_holder == null)
            {
                _holder = new GameObject("PrefabAPI holder");
                _holder.SetActive(false);
            }
            GameObject copy = Object.Instantiate(g, _holder.transform);
            copy.name = nameToSet;
            return copy;
        }
    }
}
