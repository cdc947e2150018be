using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace Headshot
{
/// <summary>
/// Points the pistol so it is parallel to the forearm.
///
/// The pistol's axis runs from the wrist bone to the hand bone. Aligning it with the forearm means
/// pointing the barrel the same way as the arm, which lays the pistol flat along the arm instead of
/// sticking out at an angle. Along that axis the barrel can be turned to any side, so the second axis
/// is the world up vector projected on the plane across the barrel.
/// </summary>
public sealed class HeadshotArmPose : MonoBehaviour
{
    // The bone the pistol is attached to; its parent is the wrist that starts the forearm.
    public Transform HandBone { get; set; }

    /// <summary>
    /// LateUpdate runs after the animator has posed the bones for the frame, so the rotation set
    /// here is the one that gets rendered.
    /// </summary>
    private void LateUpdate()
    {
        Transform hand = HandBone;
        if (hand == null || hand.parent == null) return;

        // The axis of the pistol: from the wrist to the hand, which is the direction of the forearm
        Vector3 aim = hand.position - hand.parent.position;
        // When the hand sits on the wrist the direction is undefined; the pistol then keeps last
        // frame's rotation.
        if (aim.sqrMagnitude < 0.000001f) return;
        aim.Normalize();

        // The second axis is turned towards the world up vector and kept on the plane perpendicular
        // to the barrel, so the pistol stays straight along the forearm and does not rotate around it.
        Vector3 side = Vector3.ProjectOnPlane(Vector3.up, aim);
        // When the forearm points straight up or down, world up lies along the barrel and projects
        // to nothing. The hand's own right axis then gives the second axis.
        if (side.sqrMagnitude < 0.000001f) side = Vector3.ProjectOnPlane(hand.right, aim);
        // If both projections vanish, LookRotation would get a zero up vector, so the rotation is
        // left unchanged.
        if (side.sqrMagnitude < 0.000001f) return;

        // LookRotation puts the local forward axis along the forearm and the local up axis towards
        // the side vector.
        transform.rotation = Quaternion.LookRotation(aim, side.normalized);
    }
}

/// <summary>
/// Decides which hits land in the head.
///
/// The facts are what the game already knows about a hurtbox - its name, the names of its ancestors
/// from the nearest one up, whether it is the sniper target, whether the game calls it the main
/// hurtbox and how many hurtboxes are in its group. Keeping the decision on plain values lets it be
/// tested on its own, without a game object or a loaded build.
/// </summary>
public static class HeadshotDetection
{
    /// <summary>
    /// These are plain values, so the head decision can be made from names and flags alone.
    /// </summary>
    public readonly struct HurtboxFacts
    {
        public HurtboxFacts(string name, IReadOnlyList<string> ancestorsNearestFirst, bool isSniperTarget, bool isMain, int groupSize)
        {
            Name = name;
            // A null ancestor list is treated as empty, so the detectors never have to check
            // Ancestors for null.
            Ancestors = ancestorsNearestFirst ?? Array.Empty<string>();
            IsSniperTarget = isSniperTarget;
            IsMain = isMain;
            GroupSize = groupSize;
        }

        public string Name { get; }
        public IReadOnlyList<string> Ancestors { get; }
        public bool IsSniperTarget { get; }
        public bool IsMain { get; }
        public int GroupSize { get; }
    }

    /// <summary>
    /// StrictOrWeakPoint decides the hurtbox itself exactly as Strict does. Its weak point
    /// extension is applied in IsHeadOrWeakPointHit.
    /// </summary>
    public static bool IsHead(HeadDetectionMode mode, in HurtboxFacts facts)
    {
        switch (mode)
        {
            case HeadDetectionMode.Strict: return IsHeadStrict(facts);
            case HeadDetectionMode.StrictOrWeakPoint: return IsHeadStrict(facts);
            // Any other value, including one that is not declared in the enum, falls back to the
            // legacy test.
            default: return IsHeadLegacy(facts);
        }
    }

    /// <summary>
    /// The original test: any ancestor with "head" in its name.
    /// </summary>
    public static bool IsHeadLegacy(in HurtboxFacts facts)
    {
        // This is a plain substring match with no tokenizing, so names such as "HeadBase" or
        // "forehead" also count.
        foreach (string ancestor in facts.Ancestors)
            if (!string.IsNullOrEmpty(ancestor) && ancestor.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    /// <summary>
    /// Whether the hurtbox is the head: a head bone among its nearest ancestors, or anywhere above it
    /// when the hurtbox is the sniper target. A hurtbox alone in its group is never the head.
    /// </summary>
    public static bool IsHeadStrict(in HurtboxFacts facts)
    {
        // Only a group of exactly one is ruled out; a lone hurtbox is the whole body, not a head.
        if (facts.GroupSize == 1) return false;
        IReadOnlyList<string> ancestors = facts.Ancestors;
        int count = ancestors.Count;
        for (int i = 0; i < count; i++)
        {
            // The loop goes on past a non-head ancestor, so a head bone higher up can still match
            // for the sniper target.
            if (!IsHeadBoneName(ancestors[i])) continue;
            // With StrictMaxDepth 2, only the nearest ancestor (i = 0) or its parent (i = 1)
            // counts. A head bone three levels up counts only on the sniper target.
            if (i < StrictMaxDepth || facts.IsSniperTarget) return true;
        }
        return false;
    }

    /// <summary>
    /// Ancestor depth below which a head bone still counts as the head itself instead of a part of it.
    /// </summary>
    public const int StrictMaxDepth = 2;

    /// <summary>
    /// Radius of the sniper target when a hit supplies none.
    /// </summary>
    public const float DefaultSniperTargetRadius = 1f;

    /// <summary>
    /// The detection used when the config names none or an unknown one.
    /// </summary>
    public const HeadDetectionMode DefaultMode = HeadDetectionMode.StrictOrWeakPoint;

    /// <summary>
    /// Tokens that keep a name from being the head itself: a neck bone, a base and a root bone.
    /// </summary>
    public static readonly string[] DenyTokens = new[]
    {
        "neck", "base", "root"
    };

    /// <summary>
    /// Whether a bone name is a head bone: it holds the token "head" and none of the deny tokens.
    /// </summary>
    public static bool IsHeadBoneName(string name)
    {
        // A null or empty name has no tokens and is never a head.
        if (string.IsNullOrEmpty(name)) return false;
        bool hasHead = false;
        foreach (string token in Tokenize(name))
        {
            // A deny token ends the check at once, even if "head" came earlier. "HeadBase" gives
            // "head" and then "base", so it is false.
            if (token == "head") hasHead = true;
            else if (Array.IndexOf(DenyTokens, token) >= 0) return false;
        }
        return hasHead;
    }

    public static bool IsWeakPointHit(in HitFacts hit)
    {
        // A weak point damage type counts on its own, without any distance.
        if (hit.WeakPointDamageType) return true;
        float minSqrDistance = hit.MinSqrDistanceToSniperTarget;
        float radius = hit.SniperTargetRadius;
        // Distances are squared, so the radius is squared too. With radius 1, a hit at squared
        // distance 0.81 (distance 0.9) counts and one at 1.21 does not. A NaN or negative
        // distance, or a radius of zero or less, never counts.
        return !float.IsNaN(minSqrDistance) && minSqrDistance >= 0f && radius > 0f && minSqrDistance <= radius * radius;
    }

    /// <summary>
    /// Whether a detection accepts a weak point at all: only StrictOrWeakPoint, on a body
    /// with no declared head. Everything else keeps the strict and legacy decisions unchanged.
    /// </summary>
    public static bool WeakPointsCount(HeadDetectionMode mode, bool bodyHasHead)
    {
        // A body that declares a head has to be hit on that head; a weak point on it does not
        // count.
        return mode == HeadDetectionMode.StrictOrWeakPoint && !bodyHasHead;
    }

    /// <summary>
    /// Whether the hurtbox is the head, either by declaration or, on a body that declares none,
    /// because its weak point was hit.
    /// </summary>
    public static bool IsHeadOrWeakPointHit(HeadDetectionMode mode, in HurtboxFacts facts, in HitFacts hit, bool bodyHasHead = false)
    {
        // The hurtbox test comes first, so a head hurtbox counts whatever the hit facts are.
        if (IsHead(mode, facts)) return true;
        return WeakPointsCount(mode, bodyHasHead) && IsWeakPointHit(hit);
    }

    /// <summary>
    /// Facts about a hit that are not part of a hurtbox: how the damage was delivered and how far
    /// from the centre of the sniper target it landed, squared.
    /// </summary>
    public readonly struct HitFacts
    {
        /// <summary>
        /// Callers that pass no radius get DefaultSniperTargetRadius.
        /// </summary>
        public HitFacts(bool weakPointDamageType, float minSqrDistanceToSniperTarget, float sniperTargetRadius = DefaultSniperTargetRadius)
        {
            WeakPointDamageType = weakPointDamageType;
            MinSqrDistanceToSniperTarget = minSqrDistanceToSniperTarget;
            SniperTargetRadius = sniperTargetRadius;
        }

        public bool WeakPointDamageType { get; }
        public float MinSqrDistanceToSniperTarget { get; }
        public float SniperTargetRadius { get; }
    }

    /// <summary>
    /// Reads the detection mode from config text; an unknown word gives the default.
    /// </summary>
    public static HeadDetectionMode ParseMode(string text)
    {
        // Enum.TryParse also accepts numbers such as "7". IsDefined turns away numbers that name
        // no mode, so they get the default like an unknown word.
        if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse(text.Trim(), true, out HeadDetectionMode mode) && Enum.IsDefined(typeof(HeadDetectionMode), mode)) return mode;
        return DefaultMode;
    }

    /// <summary>
    /// Splits a name at letter case steps and separators, so a deny token cannot hide inside a word.
    /// </summary>
    public static List<string> Tokenize(string name)
    {
        // Tokens come back lowercased, so the comparisons against "head" and the deny tokens are
        // exact.
        var tokens = new List<string>();
        var current = new StringBuilder();
        char previous = '\0';
        foreach (char letter in name)
        {
            bool part = char.IsLetter(letter);
            // Digits and punctuation split words. A split on case happens only where an upper
            // letter follows a lower one, so "HEADbase" stays the single token "headbase".
            // "Neck1_Head" gives "neck" and "head".
            if (!part || (char.IsUpper(letter) && char.IsLower(previous)))
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
            }
            // Separators are dropped and never become part of a token.
            if (part) current.Append(char.ToLowerInvariant(letter));
            previous = letter;
        }
        // This flushes the last word, since the loop only emits a token when it meets a separator
        // or a case step.
        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }
}

/// <summary>
/// Holds the Deadeye pistol in the hand of every player body that has the item, and takes it off
/// again when the item is gone.
///
/// The hand is looked up through the Child Locator: the right hand first, then the left hand, then
/// a plain hand bone. On the right hand the pistol is pointed along the forearm by
/// <see cref="HeadshotArmPose" />, unless the angles are overridden.
/// </summary>
public static class HeadshotHandDisplay
{
    /// <summary>
    /// Where the pistol sits on a bone and how it is turned, in the bone's local space.
    /// </summary>
    public struct Placement
    {
        public Vector3 Position;
        public Vector3 Angles;
    }

    public static Vector3? PositionOverride { get; set; }
    public static Vector3? AnglesOverride { get; set; }

    /// <summary>
    /// Bones the pistol can be attached to, in order of preference.
    /// </summary>
    private static readonly string[] PreferredBones = { "HandR", "HandL", "Hand" };

    /// <summary>
    /// Where the pistol goes on each bone: local position and local Euler angles in degrees.
    /// </summary>
    private static readonly Dictionary<string, Placement> Placements = new Dictionary<string, Placement>
    {
        ["HandR"] = new Placement { Position = new Vector3(0f, 0.15f, 0f), Angles = Vector3.zero },
        ["HandL"] = new Placement { Position = new Vector3(0.100f, 0f, 0f), Angles = new Vector3(0f, 0f, 180f) },
        ["Hand"] = new Placement { Position = new Vector3(-0.0689f, 0.1308f, 0.1029f), Angles = new Vector3(277.1490f, 27.8580f, 151.1600f) }
    };

    /// <summary>
    /// Pistols currently attached, so a body is not given two and a removed one is taken off once.
    /// </summary>
    private static readonly HashSet<CharacterModel> Attached = new HashSet<CharacterModel>();

    /// <summary>
    /// Bodies that were reported as unable to hold the pistol, so the report is not repeated.
    /// </summary>
    private static readonly HashSet<string> ReportedBodies = new HashSet<string>();

    /// <summary>
    /// Resolved once the item has been found in the catalog, so it is not looked up on every body.
    /// </summary>
    private static bool _deadeyeIndexResolved;
    /// <summary>
    /// None stays the answer until the catalog knows the item. DeadeyeIndex retries on each call
    /// until then.
    /// </summary>
    private static ItemIndex _deadeyeIndex = ItemIndex.None;

    private static ManualLogSource _logger;

    /// <summary>
    /// Sets where the log entries go.
    /// </summary>
    public static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Attaches or removes the pistol on the body that the inventory belongs to, and returns that
    /// body (or null) so the caller can log what happened.
    ///
    /// The check goes through the body's master, because Deadeye is held in the master's inventory
    /// (see <see cref="HoldsDeadeye" />).
    /// </summary>
    public static CharacterBody Update(Inventory inventory)
    {
        if (inventory == null) return null;
        CharacterBody body = FindBody(inventory);
        if (body == null)
        {
            // The count is read here only for the warning, so items on an inventory with no body
            // are not lost silently.
            int lost = DeadeyeCount(inventory);
            if (lost > 0) LogWarning($"display update: inventory has {lost} Deadeye but no CharacterBody was found (object '{inventory.name}')");
            return null;
        }
        CharacterMaster master = body.master;
        int inStack = DeadeyeCount(inventory);
        CharacterModel known = FindModel(body);
        // Only bodies that hold the item, or that still wear a pistol, are logged, which keeps
        // unrelated inventory changes out of the log.
        if (inStack > 0 || (known != null && Attached.Contains(known)))
        {
            bool player = master != null && master.playerCharacterMasterController != null;
            LogInfo($"display update: body '{body.name}', item count {inStack}, " +
                $"player master {player}, body flag {body.isPlayerControlled}, " +
                $"model {(known != null ? "ready" : "missing")}");
        }
        // Apply runs even when nothing was logged, so a pistol is removed once the stack reaches
        // zero.
        Apply(body);
        return body;
    }

    /// <summary>
    /// Attaches the pistol to the body, or takes it off, so that it is held exactly while a
    /// player's body has Deadeye. Returns whether the pistol is attached afterwards.
    /// </summary>
    public static bool Apply(CharacterBody body)
    {
        if (body == null) return false;
        CharacterModel model = FindModel(body);
        if (model == null) return false;

        CharacterMaster master = body.master;
        bool player = master != null && master.playerCharacterMasterController != null;
        // Bodies named in SkipsHandDisplay get no pistol.
        bool skipped = HeadshotLogic.SkipsHandDisplay(body.name, body.baseNameToken);
        // All three must hold: a player master, a body not on the skip list, and the item in the
        // master's inventory.
        bool shouldHave = player && !skipped && HoldsDeadeye(body);
        bool has = Attached.Contains(model);

        if (shouldHave && !has)
        {
            // The model is recorded only after a successful attach, so a failed one is tried again
            // on the next update.
            if (Attach(model))
            {
                Attached.Add(model);
                return true;
            }
            return false;
        }

        if (!shouldHave && has)
        {
            // Detach and forgetting go together, so a model is never detached twice.
            Detach(model);
            Attached.Remove(model);
            return false;
        }

        // Nothing changed, so the result is the current state.
        return has;
    }

    /// <summary>
    /// Forgets models that have been destroyed, so the list does not grow with the scene.
    /// </summary>
    public static void CleanUp()
    {
        if (Attached.Count == 0) return;
        List<CharacterModel> gone = null;
        foreach (CharacterModel model in Attached)
        {
            // Unity's overloaded equality makes a destroyed model compare equal to null even while
            // it is still in the set.
            if (model == null)
            {
                // The removals are collected first because a HashSet cannot be changed while it is
                // being enumerated.
                gone ??= new List<CharacterModel>();
                gone.Add(model);
            }
        }
        if (gone == null) return;
        foreach (CharacterModel model in gone)
            Attached.Remove(model);
    }

    /// <summary>
    /// The body an inventory belongs to: through the master on the same object, or a body among
    /// the object's parents.
    /// </summary>
    private static CharacterBody FindBody(Inventory inventory)
    {
        try
        {
            CharacterMaster master = inventory.GetComponent<CharacterMaster>();
            if (master != null)
            {
                // The master's body is preferred; the parent search is for an inventory that sits
                // on the body itself.
                CharacterBody masterBody = master.GetBody();
                if (masterBody != null) return masterBody;
            }
            return inventory.GetComponentInParent<CharacterBody>();
        }
        catch (Exception e)
        {
            LogWarning($"could not find the body of an inventory: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The model the pistol is attached to: the CharacterModel on the body's model transform, or
    /// else any in the body's children.
    /// </summary>
    private static CharacterModel FindModel(CharacterBody body)
    {
        try
        {
            ModelLocator locator = body.modelLocator;
            if (locator != null && locator.modelTransform != null)
            {
                CharacterModel onModel = locator.modelTransform.GetComponent<CharacterModel>();
                if (onModel != null) return onModel;
            }
            // Passing true includes inactive children in the search.
            return body.GetComponentInChildren<CharacterModel>(true);
        }
        catch (Exception e)
        {
            LogWarning($"could not find the model of a body: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Whether the body has the Deadeye item, from its master's inventory, or its own when it has
    /// no master.
    /// </summary>
    public static bool HoldsDeadeye(CharacterBody body)
    {
        if (body == null) return false;
        ItemIndex index = DeadeyeIndex();
        if (index == ItemIndex.None) return false;

        CharacterMaster master = body.master;
        // The master's inventory is the one Deadeye is held in; a body with no master falls back
        // to its own.
        Inventory inventory = master != null ? master.inventory : body.inventory;
        if (inventory == null) return false;

        try
        {
            return inventory.GetItemCountTotal(index) > 0;
        }
        catch (Exception e)
        {
            LogWarning($"could not read the item count: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The stack size of the Deadeye inventory during a display update; zero when the inventory or
    /// the item is unavailable.
    /// </summary>
    private static int DeadeyeCount(Inventory inventory)
    {
        if (inventory == null) return 0;
        ItemIndex index = DeadeyeIndex();
        if (index == ItemIndex.None) return 0;
        try
        {
            return inventory.GetItemCountTotal(index);
        }
        catch (Exception e)
        {
            LogWarning($"could not read the inventory count during display update: {e.Message}");
            return 0;
        }
    }

    /// <summary>
    /// The item of this mod, found once it exists in the catalog.
    /// </summary>
    private static ItemIndex DeadeyeIndex()
    {
        // Only a found index is cached. A lookup made before the catalog is ready, or one that
        // throws, is repeated on the next call.
        if (!_deadeyeIndexResolved)
        {
            try
            {
                ItemIndex found = ItemCatalog.FindItemIndex("Deadeye");
                if (found != ItemIndex.None)
                {
                    _deadeyeIndex = found;
                    _deadeyeIndexResolved = true;
                }
            }
            catch (Exception e)
            {
                LogWarning($"could not look the item up: {e.Message}");
            }
        }
        return _deadeyeIndex;
    }

    /// <summary>
    /// Instantiates the pistol on the first usable hand bone and registers it on the model as a
    /// display. A body with no hand bone reports it.
    /// </summary>
    private static bool Attach(CharacterModel model)
    {
        GameObject pistol = HeadshotModel.HandPrefab;
        if (pistol == null)
        {
            LogWarning("hand prefab is unavailable (not built or destroyed with its scene)");
            return false;
        }

        // The pistol is shared between all bodies, so each body gets its own copy.
        ChildLocator locator = model.GetComponentInChildren<ChildLocator>(true);
        if (locator == null)
        {
            ReportOnce(model, "no ChildLocator on the model");
            return false;
        }

        Transform parent = null;
        string bone = null;
        // The first bone found in PreferredBones order wins, and it selects the matching entry of
        // Placements.
        for (int i = 0; i < PreferredBones.Length; i++)
        {
            Transform found = locator.FindChild(PreferredBones[i]);
            if (found != null)
            {
                parent = found;
                bone = PreferredBones[i];
                break;
            }
        }
        if (parent == null)
        {
            // No HandR, no HandL and no Hand in this locator: nothing to hold the pistol.
            ReportOnce(model, "no HandR / HandL / Hand bone");
            return false;
        }

        // Every name in PreferredBones has an entry here, so this lookup cannot miss.
        Placement where = Placements[bone];
        // An override replaces the per-bone value for every bone alike.
        Vector3 position = PositionOverride ?? where.Position;
        Vector3 angles = AnglesOverride ?? where.Angles;
        // Only the x component of HandLocalScale is used, so the copy is always scaled evenly.
        float size = HeadshotModel.HandLocalScale.x;

        GameObject copy = UnityEngine.Object.Instantiate(pistol, parent);
        copy.name = "DeadeyeInHand";
        copy.transform.localPosition = position;
        copy.transform.localRotation = Quaternion.Euler(angles);
        copy.transform.localScale = new Vector3(size, size, size);
        // The arm pose is added only on the right hand and only without an angle override, because
        // it would replace the local rotation every frame.
        if (bone == "HandR" && AnglesOverride == null) copy.AddComponent<HeadshotArmPose>().HandBone = parent;
        // The copy is activated explicitly, so an inactive prefab still shows in the hand.
        copy.SetActive(true);

        // Only a copy with an ItemDisplay can be registered on the model.
        if (copy.GetComponent<ItemDisplay>() == null)
        {
            LogWarning("the hand model has no ItemDisplay component; not attaching it");
            // A copy that cannot be registered is destroyed, so no stray pistol is left on the
            // bone.
            UnityEngine.Object.Destroy(copy);
            return false;
        }

        // Registers the copy as a display of the model for the pistol prefab.
        model.AddCustomDisplayPrefab(copy, pistol);
        LogInfo($"pistol in hand: body '{model.name}', bone '{bone}', " +
            $"pos {position}, angles {angles}, scale {size}, " +
            $"arm-aligned pose {bone == "HandR" && AnglesOverride == null}");
        return true;
    }

    /// <summary>
    /// Removes the pistol from the model, so the body stops holding it.
    /// </summary>
    private static void Detach(CharacterModel model)
    {
        GameObject pistol = HeadshotModel.HandPrefab;
        if (pistol == null || model == null) return;
        // Removal is by the shared prefab, the same key AddCustomDisplayPrefab was given.
        model.RemoveCustomDisplayPrefab(pistol);
        LogInfo($"pistol removed from hand: body '{model.name}'");
    }

    /// <summary>
    /// Reports a body that could not hold the pistol, once per body, so the log says why nothing shows.
    /// </summary>
    private static void ReportOnce(CharacterModel model, string reason)
    {
        // The key holds both the body name and the reason, so each different reason is still
        // reported once per body name.
        string key = model.name + "|" + reason;
        if (!ReportedBodies.Add(key)) return;
        LogWarning($"no pistol for body '{model.name}': {reason}");
    }

    private static void LogInfo(string message)
    {
        if (_logger != null) _logger.LogInfo("[Headhunter] " + message);
    }

    private static void LogWarning(string message)
    {
        if (_logger != null) _logger.LogWarning("[Headhunter] " + message);
    }
}
/// <summary>
/// The pure decisions of the mod: which damage is a head hit, how it is changed, how a texture's
/// red channel is inverted, and whether a body is one the pistol is for.
///
/// Everything here takes plain values and returns plain values, so it can be tested without the
/// game or the renderer. The mod applies what is decided here.
/// </summary>
public static class HeadshotLogic
{
    /// <summary>
    /// The damage bonus per step, in percent points.
    /// </summary>
    public const int PercentPerStack = 100;

    /// <summary>
    /// How much damage a head hit adds, in percent points, as the player reads it.
    /// Two stacks give 300.
    /// </summary>
    /// <param name="stacks">The Deadeye stack size; used as is, and with zero and below counted as one.</param>
    public static int ExtraHeadshotDamagePercent(int stacks)
    {
        // With s = max(1, stacks) the value is (2 × s − 1) × 100. One stack gives 100, two give
        // 300 and three give 500. Zero or negative stacks give 100.
        return ((2 * CriticalDamageMultiplier(Math.Max(1, stacks))) - 1) * PercentPerStack;
    }

    /// <summary>
    /// Builds the item description in one of the languages, with the percentage and the crit mark
    /// inside. Anything but the four translations is English.
    /// </summary>
    public static string BuildDescriptionText(int stacks, string language = null)
    {
        // The number is shared by all five texts, so only the wording differs between languages.
        string stat = ExtraHeadshotDamagePercent(stacks).ToString();
        string note = "\"<color=#FFFF00><b>V.F.</b></color>\"";
        // A null or unknown language code falls through to English.
        switch (language)
        {
            case "uk": return $"Постріли в голову завдають додатково {stat}% шкоди {note}";
            case "de": return $"Kopftreffer verursachen zusätzlich {stat} % Schaden {note}";
            case "fr": return $"Les tirs à la tête infligent {stat} % de dégâts supplémentaires {note}";
            case "ru": return $"Попадания в голову наносят дополнительно {stat}% урона {note}";
        }
        return $"Headshots deal {stat}% extra damage {note}";
    }

    /// <summary>
    /// The lore line of the item, in the language.
    /// </summary>
    public static string LoreText(string language = null)
    {
        switch (language)
        {
            case "uk": return "Одне око. Одна мета. Цілься в ту їхню частину, що думає.";
            case "de": return "Ein Auge. Ein Ziel. Ziele auf den Teil von ihnen, der denkt.";
            case "fr": return "Un œil. Un seul but. Vise la partie d'eux qui pense.";
            case "ru": return "Один глаз. Одна цель. Целься в ту их часть, что думает.";
        }
        return "One eye. One purpose. Aim for the part of them that thinks.";
    }

    /// <summary>
    /// The languages the texts know besides English.
    /// </summary>
    public static readonly string[] Translations = { "uk", "de", "fr", "ru" };

    /// <summary>
    /// The damage multiplier of a head hit: the stack size, at least one.
    /// </summary>
    public static int CriticalDamageMultiplier(int stacks)
    {
        // Zero and negative stacks also give 1, so the multiplier never shrinks damage.
        if (stacks <= 1) return 1;
        return stacks;
    }

    /// <summary>
    /// What a body hit should become, computed once so the decision, the diagnostics log and the
    /// marker all read the same fact instead of each deciding again.
    /// </summary>
    public readonly struct HeadHitDecision
    {
        public HeadHitDecision(HeadHitOutcome outcome, bool setCrit, int multiplier)
        {
            Outcome = outcome;
            SetCrit = setCrit;
            Multiplier = multiplier;
        }

        public HeadHitOutcome Outcome { get; }
        public bool SetCrit { get; }
        public int Multiplier { get; }

        /// <summary>
        /// Whether applying this decision marks the damage so it cannot be counted twice: the two
        /// outcomes that actually change the hit.
        /// </summary>
        public bool MarksApplied =>
            Outcome == HeadHitOutcome.Forced || Outcome == HeadHitOutcome.NaturalCritBonus;

        /// <summary>
        /// The line the dump writes for this hit, naming its case.
        /// </summary>
        public string LogLabel
        {
            get
            {
                switch (Outcome)
                {
                    case HeadHitOutcome.Forced: return $"HEAD -> crit FORCED, damage x{Multiplier}";
                    case HeadHitOutcome.NaturalCritBonus: return $"HEAD -> natural crit + bonus, damage x{Multiplier}";
                    case HeadHitOutcome.AlreadyApplied: return "HEAD -> already applied to this DamageInfo, skipped";
                    case HeadHitOutcome.Body: return "BODY -> untouched";
                }
                return "not eligible";
            }
        }
    }

    /// <summary>
    /// The cases the combat hook handles.
    /// </summary>
    public enum HeadHitOutcome
    {
        NotEligible,
        Body,
        Forced,
        NaturalCritBonus,
        AlreadyApplied
    }

    /// <summary>
    /// A once-only claim on a value, so a second handler of it cannot count the same headshot again.
    /// It keeps no strong reference to the item, so a finished hit can be collected.
    /// </summary>
    public sealed class AppliedOnceMarker<T> where T : class
    {
        private static readonly object Token = new object();
        /// <summary>
        /// A ConditionalWeakTable keys on reference identity and lets a key be collected, which
        /// removes its entry with it.
        /// </summary>
        private ConditionalWeakTable<T, object> _table = new ConditionalWeakTable<T, object>();

        public bool IsMarked(T item)
        {
            return item != null && _table.TryGetValue(item, out _);
        }

        /// <summary>
        /// Claims the item once. Returns whether the claim was taken now, which is false for an item
        /// claimed before and for a null item.
        /// </summary>
        public bool Mark(T item)
        {
            // IsMarked runs first because ConditionalWeakTable.Add throws on a key that is already
            // present.
            if (item == null || IsMarked(item)) return false;
            _table.Add(item, Token);
            return true;
        }

        public void Clear()
        {
            // A new table drops every mark at once; the old one is left to the collector.
            _table = new ConditionalWeakTable<T, object>();
        }
    }

    /// <summary>
    /// Decides what a body hit becomes, without touching the game. The hook passes in the two facts
    /// it could not read itself: whether the item is held, and whether this hit already got the
    /// bonus once.
    ///
    /// The shape it gives, for a head hit while held:
    /// 1. the damage is a critical strike,
    /// 2. the damage is multiplied by the stack size.
    /// </summary>
    public static HeadHitDecision DecideHeadHit(bool eligible, bool isHead, int stacks, bool alreadyCrit, bool alreadyApplied)
    {
        // Zero stacks count as not eligible here, even though CriticalDamageMultiplier would give
        // 1.
        if (!eligible || stacks <= 0)
            return new HeadHitDecision(HeadHitOutcome.NotEligible, setCrit: false, multiplier: 1);
        if (!isHead)
            return new HeadHitDecision(HeadHitOutcome.Body, setCrit: false, multiplier: 1);
        // A hit that was already handled is never multiplied again.
        if (alreadyApplied)
            return new HeadHitDecision(HeadHitOutcome.AlreadyApplied, setCrit: false, multiplier: 1);

        int multiplier = CriticalDamageMultiplier(stacks);

        // A natural crit is already a crit and only gets the multiplier; any other head hit is made a crit.
        return alreadyCrit
            ? new HeadHitDecision(HeadHitOutcome.NaturalCritBonus, setCrit: false, multiplier: multiplier)
            : new HeadHitDecision(HeadHitOutcome.Forced, setCrit: true, multiplier: multiplier);
    }

    /// <summary>
    /// Applies a decision to a damage value and the crit flag, and nothing else.
    /// </summary>
    public static void ApplyDecision(in HeadHitDecision decision, ref bool crit, ref float damage)
    {
        if (decision.SetCrit) crit = true;
        // A multiplier of 1 leaves the damage exactly as it was. With 3 stacks, 40 damage becomes
        // 120.
        if (decision.Multiplier > 1)
            damage = damage * decision.Multiplier;
    }

    /// <summary>
    /// Turns the red channel of a pixel block into its negative.
    ///
    /// The bytes come in the order Unity lays a Color32 out in: red, green, blue, alpha, one after
    /// another. Only the red channel changes; green, blue and alpha are copied. The input is left
    /// untouched and a new array is returned.
    ///
    /// Kept free of Unity types so it can be tested on its own.
    /// </summary>
    public static byte[] InvertRedChannel(byte[] rgba)
    {
        if (rgba == null) throw new ArgumentNullException(nameof(rgba));
        // The length is checked before anything is allocated, so a partial pixel never gets half
        // processed. An empty array passes the check and gives an empty result.
        if (rgba.Length % 4 != 0) throw new ArgumentException("The pixel array must hold whole RGBA pixels (length divisible by 4).", nameof(rgba));

        var result = new byte[rgba.Length];
        for (int i = 0; i < rgba.Length; i += 4)
        {
            // 255 − r inverts the red value: 10 becomes 245 and 255 becomes 0. The result always
            // fits in a byte.
            result[i] = (byte)(255 - rgba[i]);
            result[i + 1] = rgba[i + 1];
            result[i + 2] = rgba[i + 2];
            result[i + 3] = rgba[i + 3];
        }
        return result;
    }

    /// <summary>
    /// Whether a body gets no pistol in its hand: the Chamber body, by object name or name token.
    /// </summary>
    public static bool SkipsHandDisplay(string bodyObjectName, string baseNameToken)
    {
        // The object name is matched by prefix and ignoring case, so an instantiated
        // "ChamberBody(Clone)" also matches.
        if (!string.IsNullOrEmpty(bodyObjectName) && bodyObjectName.StartsWith("ChamberBody", StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(baseNameToken, "CHAMBER_BODY_NAME", StringComparison.OrdinalIgnoreCase);
    }
}
}
