using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: what the mod loader and the game do around the plug-in, and no more.
    /// </summary>
    public static class Host
    {
        public static ItemIndex Deadeye => ItemCatalog.FindItemIndex("Deadeye");

        /// <summary>
        /// Loads the plug-in as the loader does: the [BepInPlugin] class of the DLL is added to a
        /// manager object, so its Awake runs.
        /// </summary>
        public static GameObject LoadPlugin(string dllPath)
        {
            Type plugin = Assembly.LoadFrom(dllPath).GetTypes()
                .First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent(plugin);
            return manager;
        }

        public static GameObject LoadPlugin() => LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Headshot.dll"));

        /// <summary>
        /// A player's master (a local user's when asked) and its body, still without a model.
        /// </summary>
        public static CharacterBody SpawnPlayer(string bodyName, bool localUser = false)
        {
            var masterObject = new GameObject(bodyName.Replace("Body", "Master"));
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<PlayerCharacterMasterController>();
            if (localUser)
                masterObject.AddComponent<NetworkUser>().master = master;
            return SpawnBody(master, bodyName);
        }

        /// <summary>
        /// A body for the master on the player team, still without a model.
        /// </summary>
        public static CharacterBody SpawnBody(CharacterMaster master, string bodyName)
        {
            var bodyObject = new GameObject(bodyName);
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.master = master;
            bodyObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            bodyObject.AddComponent<ModelLocator>();
            return body;
        }

        /// <summary>
        /// Gives the body its model: a ChildLocator over an arm whose wrist holds the hand bone
        /// (none where handBone is null).
        /// </summary>
        public static CharacterModel AddModel(CharacterBody body, string handBone = "HandR")
        {
            var model = new GameObject("mdl" + body.name);
            model.transform.SetParent(body.transform, false);
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            model.AddComponent<ChildLocator>();
            var wrist = new GameObject("LowerArmR");
            wrist.transform.SetParent(model.transform, false);
            wrist.transform.localPosition = new Vector3(0.3f, 1.3f, 0.1f);
            wrist.transform.localRotation = Quaternion.Euler(0f, 0f, 60f);
            if (handBone != null)
            {
                var hand = new GameObject(handBone);
                hand.transform.SetParent(wrist.transform, false);
                hand.transform.localPosition = new Vector3(0f, -0.25f, 0f);
            }
            body.modelLocator.modelTransform = model.transform;
            return characterModel;
        }

        /// <summary>
        /// A monster ten metres ahead with a hurtbox under each named bone, one above the other;
        /// the last one is its main hurtbox.
        /// </summary>
        public static HealthComponent SpawnMonster(params string[] bones)
        {
            var monster = new GameObject("LemurianBody");
            monster.transform.position = new Vector3(0f, 0f, 10f);
            HealthComponent health = monster.AddComponent<HealthComponent>();
            monster.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            HurtBoxGroup group = monster.AddComponent<HurtBoxGroup>();
            var bodyBase = new GameObject("Base");
            bodyBase.transform.SetParent(monster.transform, false);
            group.hurtBoxes = new HurtBox[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = new GameObject(bones[i]);
                bone.transform.SetParent(bodyBase.transform, false);
                bone.transform.localPosition = new Vector3(0f, 2f - i, 0f);
                var box = new GameObject(bones[i] + "Hurtbox");
                box.transform.SetParent(bone.transform, false);
                group.hurtBoxes[i] = box.AddComponent<HurtBox>();
                group.hurtBoxes[i].hurtBoxGroup = group;
            }
            group.mainHurtBox = group.hurtBoxes[bones.Length - 1];
            return health;
        }

        /// <summary>
        /// A hit by the attacker that lands on the middle of the target hurtbox.
        /// </summary>
        public static DamageInfo Shot(GameObject attacker, HurtBox target, float damage = 10f) => new DamageInfo
        {
            attacker = attacker,
            damage = damage,
            position = target.transform.position,
            inflictedHurtbox = target
        };

        /// <summary>
        /// Sends the hit through the game's damage path and returns the health it took.
        /// </summary>
        public static float Take(DamageInfo hit)
        {
            HealthComponent health = hit.inflictedHurtbox.hurtBoxGroup.GetComponent<HealthComponent>();
            float before = health.health;
            health.TakeDamage(hit);
            return before - health.health;
        }

        public static void PlayFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
                Engine.PlayFrame();
        }
    }
}
