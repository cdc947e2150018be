/*
 * Adds a red-tier item with BepInEx, R2API and a Harmony prefix: player hits that land on a head
 * or a weak point get changed before the game applies the damage. Awake runs the setup in order:
 * it reads the config into static settings, registers language tokens and the item, then patches
 * HealthComponent.TakeDamageProcess. The prefix finds the attacker and its Deadeye stack count,
 * then asks HeadshotDetection whether the hit counts. HeadshotLogic decides what changes, and the
 * prefix writes the new crit and damage back into the DamageInfo. Inventory and body-start events
 * keep the tooltip overlays and the pistol shown in the survivor's hand up to date. Per-hurtbox
 * and per-group verdicts are held in weak tables so that dead bodies are not kept alive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Headshot
{
    /// <summary>
    /// BepInEx refuses to load the plugin unless each of these R2API modules is present, because
    /// every dependency is marked HardDependency.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    public class HeadshotPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "examplemodder.headshot";
        public const string PluginName = "Headhunter";
        public const string PluginVersion = "0.6.2";
        /// <summary>
        /// The Harmony instance in PatchDamage is created under this id, which is the same string
        /// as the plugin GUID.
        /// </summary>
        private const string HarmonyId = "examplemodder.headshot";

        /// <summary>
        /// The same name is used to register the item and, later, to find its ItemIndex with
        /// ItemCatalog.FindItemIndex, so the two must stay identical.
        /// </summary>
        private const string ItemDefName = "Deadeye";
        /// <summary>
        /// These four tokens are shared by LanguageAPI.Add, the CustomItem definition and the
        /// tooltip builders; renaming one in a single place separates the item from its text.
        /// </summary>
        private const string NameToken = "ITEM_DEADEYE_NAME";
        private const string DescriptionToken = "ITEM_DEADEYE_DESC";
        private const string LoreToken = "ITEM_DEADEYE_LORE";
        private const string PickupToken = "ITEM_DEADEYE_PICKUP";
        private const string NameText = "Headhunter";
        /// <summary>
        /// The English text for a single stack (count 1, null language). RegisterLanguage uses it
        /// as the base for both the description and the pickup token, and the overlays then repaint
        /// them.
        /// </summary>
        private static readonly string DescriptionText = HeadshotLogic.BuildDescriptionText(1, null);

        // One tooltip overlay builder per language (english + each translation),
        // refreshed with the local player's Deadeye count.
        private static readonly TooltipTextBuilder[] _tooltipBuilders = BuildTooltipBuilders();

        /// <summary>Production overlay source: wraps R2API.LanguageAPI.AddOverlay; the seam
        /// between the value text builder and the shared language tables.</summary>
        private sealed class R2ApiOverlayHost : IOverlayHost
        {
            /// <summary>
            /// The caller's tokens are copied into a new dictionary, so later edits to the caller's
            /// dictionary do not reach the registered overlay. A null language sends the call to
            /// the overload without a language argument; any other value registers the overlay for
            /// that language only.
            /// </summary>
            public IOverlayHandle AddOverlay(IDictionary<string, string> tokens, string language)
            {
                Dictionary<string, string> owned = new Dictionary<string, string>(tokens);
                LanguageAPI.LanguageOverlay handle = language == null
                    ? LanguageAPI.AddOverlay(owned)
                    : LanguageAPI.AddOverlay(owned, language);
                return new R2ApiOverlayHandle(handle);
            }
        }

        /// <summary>
        /// Wraps one LanguageAPI overlay so that builders can remove it through IOverlayHandle
        /// without depending on R2API types.
        /// </summary>
        private sealed class R2ApiOverlayHandle : IOverlayHandle
        {
            private LanguageAPI.LanguageOverlay _overlay;

            public R2ApiOverlayHandle(LanguageAPI.LanguageOverlay overlay) => _overlay = overlay;

            /// <summary>
            /// Remove can be called more than once: the first call removes the overlay and clears
            /// the field, and each later call returns at the null check.
            /// </summary>
            public void Remove()
            {
                if (_overlay == null)
                    return;
                _overlay.Remove();
                _overlay = null;
            }
        }

        /// <summary>
        /// The English builder (null language) comes first and the translations follow in
        /// HeadshotLogic.Translations order. RefreshTooltip depends on this order, because it logs
        /// the first builder's text. This runs from the static field initializer, so the builders
        /// exist before Awake.
        /// </summary>
        private static TooltipTextBuilder[] BuildTooltipBuilders()
        {
            IOverlayHost host = new R2ApiOverlayHost();
            var builders = new List<TooltipTextBuilder>
            {
                new TooltipTextBuilder(host, DescriptionToken, PickupToken, null)
            };
            foreach (string language in HeadshotLogic.Translations)
                builders.Add(new TooltipTextBuilder(host, DescriptionToken, PickupToken, language));
            return builders.ToArray();
        }

        // Bound in BindConfig.
        private static HeadDetectionMode _headDetectionMode = HeadDetectionMode.StrictOrWeakPoint;

        /// <summary>
        /// Records which DamageInfo objects have already received the effect. The prefix passes
        /// IsMarked into DecideHeadHit so that a DamageInfo seen a second time is not boosted
        /// again.
        /// </summary>
        private static readonly HeadshotLogic.AppliedOnceMarker<DamageInfo> _applied =
            new HeadshotLogic.AppliedOnceMarker<DamageInfo>();

        /// <summary>
        /// These entries are read once, in BindConfig and ApplyModelSettings. Their values are
        /// copied into static settings, so a change in the config file takes effect only after a
        /// restart.
        /// </summary>
        private ConfigEntry<bool> _normalMapRedFix;
        private ConfigEntry<int> _pickupOrientation;
        private ConfigEntry<string> _pickupEuler;
        private ConfigEntry<string> _handEuler;
        private ConfigEntry<float> _handScale;
        private ConfigEntry<string> _handPosition;
        private ConfigEntry<string> _handAngles;
        private ConfigEntry<HeadDetectionMode> _detectionMode;
        private ConfigEntry<float> _weakPointRadius;

        // Bound in BindConfig; read by IsWeakPointHit. 0 (or less) = the game's own
        // HurtBox.sniperTargetRadius (1 m), what Railgunner uses; a smaller value stops small
        // whole-body sniper targets (Brass Contraption, Imp chest, Mini Mushrum) from counting
        // on every hit.
        private static float _weakPointRadiusOverride;

        /// <summary>
        /// The Addressables key of the fallback icon texture that LoadPlaceholderIcon loads when no
        /// custom PNG is found.
        /// </summary>
        private const string PlaceholderIconAddress = "eccdfe4bd407fbd4782f1ed96f34ef7f";
        /// <summary>
        /// Passed to Sprite.Create for both icon sources; for example, a 100-pixel-wide image spans
        /// 4 world units.
        /// </summary>
        private const float IconPixelsPerUnit = 25f;

        /// <summary>
        /// Stops a second call from registering the item again. It is set only after ItemAPI.Add
        /// returns true, so a failed attempt leaves it false.
        /// </summary>
        private static bool _itemRegistered;
        private static Sprite _placeholderIcon;
        /// <summary>
        /// A static copy of the plugin logger so the static hooks can log. Each call goes through
        /// ?. and logs nothing while the field is unset.
        /// </summary>
        private static ManualLogSource _logger;

        /// <summary>
        /// LogHitDecision stops writing after this many lines, and nothing in this class resets
        /// _hitLogLines, so only the first 30 hit decisions of a session are logged.
        /// </summary>
        private const int MaxHitLogLines = 30;
        private static int _hitLogLines;

        // Survivor-added helper projectile that must never trigger the Headhunter effect.
        public const string ExcludedInflictorName = "ChamberTourDeForceRound";

        // Per-hurtbox head verdict, tagged with the detection mode it was computed for.
        // Keyed weakly by HurtBox: bodies and their hurtboxes come and go
        // and no cache here may hold them past their lifetime.
        private sealed class HeadVerdict
        {
            /// <summary>
            /// A verdict is reused only if its Mode equals the current _headDetectionMode;
            /// otherwise IsHeadHurtbox recomputes it and replaces the entry.
            /// </summary>
            public HeadDetectionMode Mode;
            public bool IsHead;
        }

        private static readonly ConditionalWeakTable<HurtBox, HeadVerdict> _headCache =
            new ConditionalWeakTable<HurtBox, HeadVerdict>();

        // The Deadeye item's registered id; resolved once by name, cached thereafter.
        private static ItemIndex _deadeyeIndex = ItemIndex.None;

        // Whether a hurtbox group's body has any head hurtbox at all; a pure function of the
        // immutable hurtbox array, so computed once per group. Keyed weakly by the group.
        private static readonly ConditionalWeakTable<HurtBoxGroup, object> _hasHead =
            new ConditionalWeakTable<HurtBoxGroup, object>();

        /// <summary>
        /// Order matters: the logger is set first so ParseEuler can warn, and BindConfig runs
        /// before RegisterItem so the model settings are in place when HeadshotModel builds the
        /// meshes. Language tokens are registered before the first tooltip refresh.
        /// </summary>
        void Awake()
        {
            _logger = Logger;
            Logger.LogInfo($"[{PluginName}] loading (v{PluginVersion})");

            BindConfig();
            RegisterLanguage();
            RegisterItem();
            PatchDamage();

            HeadshotHandDisplay.SetLogger(_logger);
            // Both handlers are removed again in OnDestroy; the Harmony patch stays installed.
            Inventory.onInventoryChangedGlobal += OnInventoryChangedGlobal;
            CharacterBody.onBodyStartGlobal += OnBodyStartGlobal;

            // Paint the tooltip once at startup, before the first player ever opens the item log.
            RefreshTooltip();

            Logger.LogInfo($"[{PluginName}] loaded");
        }

        /// <summary>
        /// Unsubscribes the same two handlers that Awake added and disposes every tooltip builder,
        /// whose overlays were added through R2ApiOverlayHost.
        /// </summary>
        void OnDestroy()
        {
            Inventory.onInventoryChangedGlobal -= OnInventoryChangedGlobal;
            CharacterBody.onBodyStartGlobal -= OnBodyStartGlobal;
            foreach (TooltipTextBuilder builder in _tooltipBuilders)
                builder.Dispose();
        }

        /// <summary>
        /// Each entry is bound and then copied into a static setting in sequence. If any step
        /// throws, the catch logs the error and every later setting keeps its default, because
        /// everything shares one try block. Config.Save writes the file, including defaults for
        /// entries that were newly bound.
        /// </summary>
        private void BindConfig()
        {
            try
            {
                _normalMapRedFix = Config.Bind(
                    "Model", "NormalMapRedFix", false,
                    "Invert the red channel of the Deadeye normal map in memory. OFF = the map "
                    + "as extracted. ON = fixes a tangent-handedness bug (the bake basis is "
                    + "rotated 180 degrees around V). Needs a restart; the model is built once "
                    + "at load time.");
                // Copied before RegisterItem builds the model, which is why the description says
                // it needs a restart.
                HeadshotModel.NormalMapRedFix = _normalMapRedFix.Value;

                _pickupOrientation = Config.Bind(
                    "Model", "PickupOrientation", 0,
                    "How the pistol lies on the ground. 0 = side-on (barrel horizontal, grip "
                    + "down; broad profile is vertical and faces sideways - current default). "
                    + "1 = flat (the broad profile lies flat, facing up). 2 = upright (barrel "
                    + "pointing up, spinning about its own long axis). Needs a restart; the "
                    + "model is built once at load time.");

                _pickupEuler = Config.Bind(
                    "Model", "PickupEuler", "",
                    "Overrides PickupOrientation with explicit Euler angles, 'x,y,z'. Empty = "
                    + "use PickupOrientation. Needs a restart.");

                _handEuler = Config.Bind(
                    "Model", "HandEuler", "",
                    "Euler angles of the pistol in the survivor's hand, 'x,y,z'. Empty = "
                    + "0,-90,0 (standing on its grip, barrel forward). Needs a restart.");

                _handScale = Config.Bind(
                    "Model", "HandScale", 1.05f,
                    "How big the pistol is in the survivor's hand. Needs a restart.");

                _handPosition = Config.Bind(
                    "Model", "HandPosition", "",
                    "Where the pistol sits in the hand bone, 'x,y,z'. Empty = the per-bone "
                    + "default. Needs a restart.");

                _handAngles = Config.Bind(
                    "Model", "HandAngles", "",
                    "How the pistol is turned in the hand bone, 'x,y,z'. Empty = the per-bone "
                    + "default. Needs a restart.");

                _detectionMode = Config.Bind(
                    "Headshot", "DetectionMode", HeadDetectionMode.StrictOrWeakPoint,
                    "Which hits count as a headshot. Legacy = any ancestor bone whose name "
                    + "contains 'head' (v0.6.0 rule). Strict = a 'head' bone among the two "
                    + "nearest bones (not neck/base/root), or an eye-type sniper target under "
                    + "the head; a one-hurtbox body is never a head. StrictOrWeakPoint "
                    + "(default) = Strict, plus any hit within the game's weak-point radius "
                    + "(1 m) of a sniper-target hurtbox, the way Railgunner's scoped shots "
                    + "judge it, or a hit the game itself marked as a weak-point hit. Needs a "
                    + "restart.");
                // From here on, the prefix and the head caches use this value; the config entry
                // itself is not read again.
                _headDetectionMode = _detectionMode.Value;

                _weakPointRadius = Config.Bind(
                    "Headshot", "WeakPointRadius", 0f,
                    "StrictOrWeakPoint only: how close (metres) a hit must land to a weak-point "
                    + "centre. 0 = the game's own radius (HurtBox.sniperTargetRadius, 1 m), as "
                    + "Railgunner uses it. A smaller value (e.g. 0.5) stops small whole-body "
                    + "weak points (Brass Contraption, Imp chest, Mini Mushrum) from counting "
                    + "on every hit. Needs a restart.");
                // Zero or a negative value means EffectiveWeakPointRadius falls back to
                // HurtBox.sniperTargetRadius; any positive value replaces it.
                _weakPointRadiusOverride = _weakPointRadius.Value;

                // Called only after all the Model entries are bound, because it reads each of
                // them.
                ApplyModelSettings();

                Config.Save();
                Logger.LogInfo($"[{PluginName}] config: Model.NormalMapRedFix = {_normalMapRedFix.Value}, "
                    + $"Headshot.DetectionMode = {_headDetectionMode}, "
                    + $"Headshot.WeakPointRadius = {EffectiveWeakPointRadius():0.##} m");
            }
            catch (Exception e)
            {
                Logger.LogError($"[{PluginName}] could not read the config: {e}");
            }
        }

        // Turns the Config strings into model settings. Any unparseable "x,y,z" logs a warning
        // and keeps that setting's default.
        private void ApplyModelSettings()
        {
            // A non-empty PickupEuler takes priority, and PickupOrientation is then ignored. If
            // the string cannot be parsed, the current HeadshotModel.PickupEuler is kept.
            if (_pickupEuler != null && !string.IsNullOrEmpty(_pickupEuler.Value))
            {
                HeadshotModel.PickupEuler = ParseEuler(_pickupEuler.Value, HeadshotModel.PickupEuler);
            }
            else if (_pickupOrientation != null)
            {
                // 0 gives (0, -90, 0) and 2 gives (0, -90, 90). Every other value, including 1 and
                // out-of-range numbers such as 7 or -1, falls to the default case (-90, 0, 180).
                switch (_pickupOrientation.Value)
                {
                    case 0: HeadshotModel.PickupEuler = new Vector3(0f, -90f, 0f); break;
                    case 2: HeadshotModel.PickupEuler = new Vector3(0f, -90f, 90f); break;
                    default: HeadshotModel.PickupEuler = new Vector3(-90f, 0f, 180f); break;
                }
            }

            // If the string is empty, this is skipped and HeadshotModel.HandEuler keeps its
            // current value; a string that cannot be parsed also keeps that value.
            if (_handEuler != null && !string.IsNullOrEmpty(_handEuler.Value))
            {
                HeadshotModel.HandEuler = ParseEuler(_handEuler.Value, HeadshotModel.HandEuler);
            }

            if (_handScale != null)
            {
                // The single config number becomes a uniform scale; for example, 1.05 gives (1.05,
                // 1.05, 1.05).
                float s = _handScale.Value;
                HeadshotModel.HandLocalScale = new Vector3(s, s, s);
            }

            if (_handPosition != null && !string.IsNullOrEmpty(_handPosition.Value))
            {
                // The fallback passed here is Vector3.zero, so a string that cannot be parsed sets
                // the override to zero. An empty string leaves the override untouched.
                HeadshotHandDisplay.PositionOverride = ParseEuler(_handPosition.Value, Vector3.zero);
            }

            if (_handAngles != null && !string.IsNullOrEmpty(_handAngles.Value))
            {
                HeadshotHandDisplay.AnglesOverride = ParseEuler(_handAngles.Value, Vector3.zero);
            }

            Logger.LogInfo(
                $"[{PluginName}] model: pickup euler {HeadshotModel.PickupEuler}, "
                + $"hand euler {HeadshotModel.HandEuler}, "
                + $"hand scale {HeadshotModel.HandLocalScale.x}, "
                + $"hand pos override {HeadshotHandDisplay.PositionOverride}, "
                + $"hand angles override {HeadshotHandDisplay.AnglesOverride}");
        }

        /// <summary>
        /// Splits on commas and requires exactly three parts, each parsed with the invariant
        /// culture. For example, " 1.5, 0 ,-90" gives (1.5, 0, -90) after trimming. "1,2" fails the
        /// count check, and "1,5,0,0" has four parts, so both return the fallback with a warning.
        /// </summary>
        private static Vector3 ParseEuler(string text, Vector3 fallback)
        {
            if (string.IsNullOrEmpty(text))
                return fallback;
            string[] parts = text.Split(',');
            if (parts.Length != 3)
            {
                _logger?.LogWarning($"[{PluginName}] '{text}' is not 'x,y,z'; keeping {fallback}.");
                return fallback;
            }
            float[] v = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                {
                    _logger?.LogWarning($"[{PluginName}] '{text}' is not 'x,y,z'; keeping {fallback}.");
                    return fallback;
                }
            }
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>
        /// Registers English without a language argument and then each translation. The pickup
        /// token gets the same text as the description in every language. A failure logs and stops
        /// the remaining registrations.
        /// </summary>
        private void RegisterLanguage()
        {
            try
            {
                // English first: the fallback for every language.
                LanguageAPI.Add(NameToken, NameText);
                LanguageAPI.Add(DescriptionToken, DescriptionText);
                LanguageAPI.Add(LoreToken, HeadshotLogic.LoreText(null));
                LanguageAPI.Add(PickupToken, DescriptionText);

                foreach (string language in HeadshotLogic.Translations)
                {
                    // The name stays "Headhunter" in every language; descriptions are translated.
                    string description = HeadshotLogic.BuildDescriptionText(1, language);
                    LanguageAPI.Add(NameToken, NameText, language);
                    LanguageAPI.Add(DescriptionToken, description, language);
                    LanguageAPI.Add(PickupToken, description, language);
                    // Lore is not part of the value tooltip.
                    LanguageAPI.Add(LoreToken, HeadshotLogic.LoreText(language), language);
                }

                Logger.LogInfo($"[{PluginName}] language tokens registered");
            }
            catch (Exception e)
            {
                Logger.LogError($"[{PluginName}] language registration failed: {e}");
            }
        }

        // Repaints every tooltip overlay's value slot for the current Deadeye count. Safe
        // to call any time; called at load and on every inventory change.
        private static void RefreshTooltip()
        {
            try
            {
                int count = GetLocalPlayerDeadeyeCount();
                string firstText = null;
                foreach (TooltipTextBuilder builder in _tooltipBuilders)
                {
                    string value = builder.Refresh(count);
                    firstText = firstText ?? value;
                }
                if (!string.IsNullOrEmpty(firstText))
                    _logger?.LogInfo($"[{PluginName}] tooltip now reads '{firstText}' ({count} Deadeye)");
            }
            catch (Exception e)
            {
                _logger?.LogError($"[{PluginName}] tooltip refresh failed: {e}");
            }
        }

        /// <summary>
        /// Returns the effective Deadeye count of the first local user that has a master with an
        /// inventory. It returns 0 if the item index is unresolved, if there is no such user, or if
        /// any exception occurs.
        /// </summary>
        private static int GetLocalPlayerDeadeyeCount()
        {
            try
            {
                ItemIndex deadeye = ResolveDeadeyeIndex();
                if (deadeye == ItemIndex.None)
                    return 0;

                var users = NetworkUser.readOnlyLocalPlayersList;
                if (users == null)
                    return 0;

                foreach (var user in users)
                {
                    if (user == null)
                        continue;
                    CharacterMaster master = user.master;
                    if (master == null || master.inventory == null)
                        continue;
                    // Returning inside the loop means only the first qualifying local user counts;
                    // any further local players are never consulted.
                    return master.inventory.GetItemCountEffective(deadeye);
                }
            }
            catch (Exception)
            {
                // fall through
            }
            return 0;
        }

        // Repaints the tooltip and updates the hand display for the changed inventory.
        private void OnInventoryChangedGlobal(Inventory inventory)
        {
            RefreshTooltip();
            try
            {
                CharacterBody body = HeadshotHandDisplay.Update(inventory);
                if (body != null && HeadshotHandDisplay.HoldsDeadeye(body))
                    StartCoroutine(AttachPistolWhenReady(body));
            }
            catch (Exception e)
            {
                _logger?.LogError($"[{PluginName}] hand display update failed: {e}");
            }
        }

        // The inventory can change before the body's animator exists (late join, rejoin).
        // onBodyStartGlobal is that safety net; each coroutine waits out its own body.
        private void OnBodyStartGlobal(CharacterBody body)
        {
            try
            {
                // A new body is where the models of bodies that are gone get forgotten.
                HeadshotHandDisplay.CleanUp();
                StartCoroutine(AttachPistolWhenReady(body));
            }
            catch (Exception e)
            {
                _logger?.LogError($"[{PluginName}] could not start the hand display coroutine: {e}");
            }
        }

        /// <summary>
        /// Tries at most 120 times, once per frame because of yield return null, which is about two
        /// seconds at 60 fps. It stops early if the body is destroyed, if the body no longer holds
        /// Deadeye, or when Apply reports success.
        /// </summary>
        private System.Collections.IEnumerator AttachPistolWhenReady(CharacterBody body)
        {
            for (int attempt = 0; attempt < 120; attempt++)
            {
                if (body == null)
                    yield break;
                if (!HeadshotHandDisplay.HoldsDeadeye(body))
                    yield break; // deadeye dropped while this coroutine waited
                if (HeadshotHandDisplay.Apply(body))
                    yield break;
                yield return null;
            }
            // The body can be destroyed during the last frame's wait; like the checks above, a
            // body that is gone ends the coroutine quietly, as its name can't be read then.
            if (body != null)
                _logger?.LogWarning($"[{PluginName}] the pistol never made it into the hand of '{body.name}'.");
        }

        /// <summary>
        /// Builds the icon, the pickup model and the hand model, then hands a Tier3 CustomItem to
        /// ItemAPI. Missing assets still allow registration and are only flagged in the log line.
        /// Any exception logs and leaves _itemRegistered false.
        /// </summary>
        private void RegisterItem()
        {
            try
            {
                if (_itemRegistered)
                    return;

                Sprite icon = LoadPlaceholderIcon();
                GameObject pickupModel = HeadshotModel.Build(Logger);
                GameObject handModel = HeadshotModel.BuildHandPrefab(Logger);

                // An empty rule set: the item definition carries no display rules, and the hand
                // pistol is attached by HeadshotHandDisplay instead.
                var displayRules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());

                CustomItem item = new CustomItem(
                    ItemDefName,
                    NameToken,
                    DescriptionToken,
                    LoreToken,
                    PickupToken,
                    icon,
                    pickupModel,
                    ItemTier.Tier3,
                    Array.Empty<ItemTag>(),
                    true,
                    false,
                    null,
                    displayRules,
                    null
                );

                // On failure this returns before setting _itemRegistered, so a later call would
                // try again.
                if (!ItemAPI.Add(item))
                {
                    Logger.LogError($"[{PluginName}] ItemAPI.Add failed for {ItemDefName}.");
                    return;
                }
                _itemRegistered = true;
                Logger.LogInfo($"[{PluginName}] registered red item '{ItemDefName}' (tier {item.ItemDef.tier})" +
                    (icon == null ? " [NO ICON]" : "") +
                    (pickupModel == null ? " [NO PICKUP MODEL]" : "") +
                    (handModel == null ? " [NO HAND MODEL]" : ""));
            }
            catch (Exception e)
            {
                Logger.LogError($"[{PluginName}] item registration failed: {e}");
            }
        }

        /// <summary>
        /// Returns the cached sprite if one exists. Otherwise it tries Headhunter.png first, then
        /// the Addressables texture, and returns null if both fail. Each source is in its own try,
        /// so a failure with the PNG still allows the fallback.
        /// </summary>
        private Sprite LoadPlaceholderIcon()
        {
            if (_placeholderIcon != null)
                return _placeholderIcon;

            // Preferred: a custom icon, embedded or next to the mod dll (Headhunter.png).
            try
            {
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string source = "Headhunter.png (embedded or next to the dll)";
                byte[] bytes = HeadshotModel.ReadBytes(directory, "Headhunter.png");
                if (bytes != null)
                {
                    // The 2×2 size is only a starting point; LoadImage resizes the texture to the
                    // PNG's real dimensions, and its false result (bytes that are not an image)
                    // falls through to the fallback.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(tex, bytes))
                    {
                        // Point filtering and clamped wrapping keep the edges of the pixel art
                        // sharp and stop the borders from bleeding.
                        tex.filterMode = FilterMode.Point;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.name = "texDeadeyeIcon";
                        _placeholderIcon = Sprite.Create(tex,
                            new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f),
                            IconPixelsPerUnit);
                        _placeholderIcon.name = "DeadeyeIcon";
                        Logger.LogInfo($"[{PluginName}] custom icon loaded from '{source}' " +
                            $"({tex.width}x{tex.height})");
                        return _placeholderIcon;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[{PluginName}] custom icon load failed: " + e.Message);
            }

            // Fallback: the game's placeholder-icon (texture2d) Addressable.
            try
            {
                // WaitForCompletion blocks until the asset has loaded, so this runs synchronously
                // during Awake.
                var handle = Addressables.LoadAssetAsync<Texture2D>(PlaceholderIconAddress);
                Texture2D tex = handle.WaitForCompletion();
                if (tex == null)
                {
                    Logger.LogWarning($"[{PluginName}] placeholder icon '{PlaceholderIconAddress}' " +
                        "could not be loaded. Headhunter will show without an icon; place a PNG named " +
                        "'Headhunter.png' next to Headshot.dll to supply your own.");
                    return null;
                }
                _placeholderIcon = Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    IconPixelsPerUnit);
                _placeholderIcon.name = "DeadeyeIcon";
                Logger.LogInfo($"[{PluginName}] placeholder icon loaded ('{PlaceholderIconAddress}')");
                return _placeholderIcon;
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[{PluginName}] placeholder icon load failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up the non-public TakeDamageProcess(DamageInfo) by name and signature through
        /// AccessTools. If it is not found, the method logs and installs nothing. The prefix
        /// returns void, so Harmony always runs the original afterwards, with the DamageInfo fields
        /// as the prefix left them.
        /// </summary>
        private void PatchDamage()
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess",
                    new[] { typeof(DamageInfo) });
                if (target == null)
                {
                    Logger.LogError($"[{PluginName}] HOOK TARGET MISSING: " +
                        "HealthComponent.TakeDamageProcess(DamageInfo)");
                    return;
                }

                var harmony = new Harmony(HarmonyId);
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(HeadshotPlugin), nameof(PrefixTakeDamageProcess)));
                Logger.LogInfo($"[{PluginName}] Harmony patch installed on HealthComponent.TakeDamageProcess");
            }
            catch (Exception e)
            {
                Logger.LogError($"[{PluginName}] could not install Harmony patch: {e}");
            }
        }

        // Detection belongs to HeadshotDetection and per-stack scaling to HeadshotLogic; this
        // wrapper only unboxes the game types, applies the decision, marks and logs.
        private static void PrefixTakeDamageProcess(DamageInfo damageInfo)
        {
            try
            {
                if (damageInfo == null)
                    return;

                // Skip the second half of delayed damage.
                if (damageInfo.delayedDamageSecondHalf)
                    return;

                HurtBox victimHurtbox = damageInfo.inflictedHurtbox;
                if (victimHurtbox == null)
                    return;

                // The survivor's helper projectile must never trigger the effect.
                if (damageInfo.inflictor != null && damageInfo.inflictor.name == ExcludedInflictorName)
                    return;

                // Tries the attacker first and then the inflictor; a hit counts as player-caused
                // only if the resolved body's team is TeamIndex.Player.
                CharacterBody attackerBody = ResolveAttackerBody(damageInfo);
                TeamComponent attackerTeam = attackerBody != null ? attackerBody.teamComponent : null;
                bool playerCaused = attackerTeam != null && attackerTeam.teamIndex == TeamIndex.Player;

                // Stacks are looked up only for player hits, so every other hit returns here
                // before any head or weak-point work is done.
                int stacks = playerCaused ? GetDeadeyeStackCount(attackerBody, damageInfo) : 0;
                if (stacks <= 0)
                    return;

                bool headHurtboxHit = IsHeadHurtbox(victimHurtbox);

                // The game's own weak-point notion, as Railgunner's scoped shots use it: a hit
                // within the sniper-target radius of a sniper-target hurtbox, or one the game
                // flagged as a weak-point hit. Counted only where the detection mode allows it
                // for this body.
                bool weakPointHit = !headHurtboxHit
                    && HeadshotDetection.WeakPointsCount(_headDetectionMode, BodyHasHead(victimHurtbox.hurtBoxGroup))
                    && IsWeakPointHit(damageInfo, victimHurtbox, attackerBody);

                HeadshotLogic.HeadHitDecision decision = HeadshotLogic.DecideHeadHit(
                    playerCaused, headHurtboxHit || weakPointHit, stacks,
                    damageInfo.crit, _applied.IsMarked(damageInfo));

                // ApplyDecision works on local copies passed by ref, and the results are written
                // back into the DamageInfo that the original method reads next.
                bool crit = damageInfo.crit;
                float damage = damageInfo.damage;
                HeadshotLogic.ApplyDecision(decision, ref crit, ref damage);
                damageInfo.crit = crit;
                damageInfo.damage = damage;

                // Only decisions that report MarksApplied record the DamageInfo, which is what
                // IsMarked sees if the same object comes through again.
                if (decision.MarksApplied)
                    _applied.Mark(damageInfo);

                LogHitDecision(victimHurtbox, stacks, decision, weakPointHit);
            }
            catch (Exception e)
            {
                _logger?.LogError($"[{PluginName}] error in TakeDamageProcess prefix: {e}");
            }
        }

        /// <summary>
        /// Increments the counter before logging, so lines are numbered from 1 to MaxHitLogLines,
        /// and returns immediately once the cap is reached.
        /// </summary>
        private static void LogHitDecision(
            HurtBox hurtbox, int stacks, HeadshotLogic.HeadHitDecision decision, bool viaWeakPoint)
        {
            if (_hitLogLines >= MaxHitLogLines)
                return;
            _hitLogLines++;
            _logger?.LogInfo($"[{PluginName}] hit {_hitLogLines}: {decision.LogLabel}"
                + (viaWeakPoint ? " (weak point)" : string.Empty)
                + $" hurtbox='{hurtbox.name}' mode={_headDetectionMode} ({stacks} Deadeye)");
        }

        // The pure rule takes the game's own facts. Whole-body sniper
        // targets (Brass Contraption, Imp, Mini Mushrum) count as weak points too - the mode
        // keeps head-bearing bodies out, and the radius can be shrunk by config to drop them.
        private static bool IsWeakPointHit(DamageInfo damageInfo, HurtBox hurtbox, CharacterBody attackerBody)
        {
            bool viaWeakPointFlag =
                (damageInfo.damageType & DamageType.WeakPointHit) != DamageType.Generic;

            float closestSqr = float.PositiveInfinity;

            // Distance is measured across the line of fire (projected onto the plane
            // perpendicular to the shot direction); with no usable direction, the plain
            // distance is used.
            Vector3 lineOfFire = attackerBody != null
                ? damageInfo.position - attackerBody.aimOrigin
                : Vector3.zero;
            // 0.0001 is a squared length, which means a direction shorter than 1 cm is treated as
            // unusable and the plain distance is used instead.
            bool hasLineOfFire = lineOfFire.sqrMagnitude > 0.0001f;

            HurtBoxGroup group = hurtbox.hurtBoxGroup;
            // If there is no group, only the hit hurtbox itself is measured, and only if it is a
            // sniper target. If no sniper target is found, closestSqr stays at positive infinity.
            HurtBox[] hurtboxes = group != null ? group.hurtBoxes : null;
            if (hurtboxes != null)
            {
                foreach (HurtBox box in hurtboxes)
                {
                    if (box == null || !box.isSniperTarget)
                        continue;
                    Vector3 toTarget = damageInfo.position - box.transform.position;
                    float sqr = (hasLineOfFire
                        ? Vector3.ProjectOnPlane(toTarget, lineOfFire)
                        : toTarget).sqrMagnitude;
                    if (sqr < closestSqr)
                        closestSqr = sqr;
                }
            }
            else if (hurtbox.isSniperTarget)
            {
                // This branch uses the plain distance, with no projection onto the line of fire.
                closestSqr = (damageInfo.position - hurtbox.transform.position).sqrMagnitude;
            }

            var facts = new HeadshotDetection.HitFacts(viaWeakPointFlag, closestSqr, EffectiveWeakPointRadius());
            return HeadshotDetection.IsWeakPointHit(facts);
        }

        /// <summary>
        /// For example, an override of 0.5 gives 0.5 m, while 0 or -1 gives
        /// HurtBox.sniperTargetRadius.
        /// </summary>
        private static float EffectiveWeakPointRadius()
        {
            return _weakPointRadiusOverride > 0f ? _weakPointRadiusOverride : HurtBox.sniperTargetRadius;
        }

        /// <summary>
        /// Uses |= rather than stopping at the first match, so every hurtbox in the group is
        /// checked and ends up cached in _headCache. The result is cached per group once and is not
        /// tagged with the detection mode.
        /// </summary>
        private static bool BodyHasHead(HurtBoxGroup group)
        {
            if (group == null || group.hurtBoxes == null)
                return false;
            if (_hasHead.TryGetValue(group, out object known))
                return (bool)known;
            bool found = false;
            foreach (HurtBox hurtbox in group.hurtBoxes)
                found |= hurtbox != null && IsHeadHurtbox(hurtbox);
            _hasHead.Add(group, found);
            return found;
        }

        // Decision and structure test live in HeadshotDetection. The per-hurtbox
        // hierarchy walk happens here, once per hurtbox per mode, then is cached.
        private static bool IsHeadHurtbox(HurtBox hurtbox)
        {
            if (_headCache.TryGetValue(hurtbox, out HeadVerdict cached)
                && cached.Mode == _headDetectionMode)
                return cached.IsHead;

            Transform transform = hurtbox.transform;
            if (transform == null)
                return false;

            var ancestors = new List<string>();
            // The list runs from the nearest parent up to the root, so index 0 is the bone
            // directly above the hurtbox.
            for (Transform parent = transform.parent; parent != null; parent = parent.parent)
                ancestors.Add(parent.name);

            HurtBoxGroup group = hurtbox.hurtBoxGroup;
            int hurtboxCount = group != null && group.hurtBoxes != null ? group.hurtBoxes.Length : 0;
            bool isMain = group != null && group.mainHurtBox == hurtbox;

            var facts = new HeadshotDetection.HurtboxFacts(
                hurtbox.name,
                ancestors,
                hurtbox.isSniperTarget,
                isMain,
                hurtboxCount);

            bool isHead = HeadshotDetection.IsHead(_headDetectionMode, facts);

            // The old entry is removed first because ConditionalWeakTable.Add throws if the key is
            // already present, which happens when a verdict for another mode exists.
            _headCache.Remove(hurtbox);
            _headCache.Add(hurtbox, new HeadVerdict { Mode = _headDetectionMode, IsHead = isHead });
            return isHead;
        }

        /// <summary>
        /// Tries, in order: the attacker's transform and its parents, then the inflictor's
        /// transform and its parents, then components on the attacker object itself, and finally
        /// the body of the attacker's CharacterMaster. It returns null when nothing matches.
        /// </summary>
        private static CharacterBody ResolveAttackerBody(DamageInfo damageInfo)
        {
            CharacterBody body = FindCharacterBodyInParents(
                damageInfo.attacker != null ? damageInfo.attacker.transform : null);
            if (body != null)
                return body;

            body = FindCharacterBodyInParents(
                damageInfo.inflictor != null ? damageInfo.inflictor.transform : null);
            if (body != null)
                return body;

            if (damageInfo.attacker != null)
            {
                try
                {
                    body = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (body != null)
                        return body;
                }
                catch (Exception)
                {
                    // fall through
                }

                try
                {
                    var master = damageInfo.attacker.GetComponent<CharacterMaster>();
                    if (master != null)
                    {
                        body = master.GetBody();
                        if (body != null)
                            return body;
                    }
                }
                catch (Exception)
                {
                    // fall through
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers a CharacterMaster on the attacker object and otherwise uses the master of a
        /// CharacterBody found there. The inflictor is never consulted here, unlike in
        /// ResolveAttackerBody.
        /// </summary>
        private static CharacterMaster ResolveAttackerMaster(DamageInfo damageInfo)
        {
            if (damageInfo.attacker == null)
                return null;
            try
            {
                var master = damageInfo.attacker.GetComponent<CharacterMaster>();
                if (master != null)
                    return master;
            }
            catch (Exception)
            {
                // fall through
            }
            try
            {
                var body = damageInfo.attacker.GetComponent<CharacterBody>();
                if (body != null && body.master != null)
                    return body.master;
            }
            catch (Exception)
            {
                // fall through
            }
            return null;
        }

        /// <summary>
        /// Checks the given transform itself first and then each parent up to the root, returning
        /// the first CharacterBody it finds.
        /// </summary>
        private static CharacterBody FindCharacterBodyInParents(Transform transform)
        {
            if (transform == null)
                return null;
            for (Transform cursor = transform; cursor != null; cursor = cursor.parent)
            {
                CharacterBody body = cursor.GetComponent<CharacterBody>();
                if (body != null)
                    return body;
            }
            return null;
        }

        /// <summary>
        /// The master's inventory is checked first and the body's inventory second; a zero count in
        /// one still lets the other be checked. An unresolved index, no inventory or any exception
        /// all give 0.
        /// </summary>
        private static int GetDeadeyeStackCount(CharacterBody body, DamageInfo damageInfo)
        {
            try
            {
                ItemIndex deadeye = ResolveDeadeyeIndex();
                if (deadeye == ItemIndex.None)
                    return 0;

                CharacterMaster master = ResolveAttackerMaster(damageInfo);
                if (master != null && master.inventory != null)
                {
                    int stacks = master.inventory.GetItemCountEffective(deadeye);
                    if (stacks > 0)
                        return stacks;
                }

                if (body != null && body.inventory != null)
                {
                    int stacks = body.inventory.GetItemCountEffective(deadeye);
                    if (stacks > 0)
                        return stacks;
                }

                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The lookup is lazy: while the catalog does not know the item, each call returns None and
        /// tries again, and the first successful result is cached and logged once.
        /// </summary>
        private static ItemIndex ResolveDeadeyeIndex()
        {
            if (_deadeyeIndex != ItemIndex.None)
                return _deadeyeIndex;
            try
            {
                ItemIndex found = ItemCatalog.FindItemIndex(ItemDefName);
                if (found != ItemIndex.None)
                {
                    _deadeyeIndex = found;
                    _logger?.LogInfo($"[{PluginName}] {ItemDefName} item index = {found}");
                }
            }
            catch (Exception)
            {
                // catalog not ready yet; retry on a later call
            }
            return _deadeyeIndex;
        }
    }
}
