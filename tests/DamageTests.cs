/*
 * Drives shots through the damage host and checks, for each case, the health taken and whether the
 * hit ends as a crit. Shooter and Monster build the attacker and the target. Fire applies an
 * optional edit to the DamageInfo, runs it through Host.Take and reads the crit flag only
 * afterwards, so the plug-in's patch has already acted on it. The later tests call
 * HeadshotDetection directly with hand-built hurtbox facts and mode strings, and the last one
 * captures the plug-in log to count hit lines.
 */
using System;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Headshot.Tests
{
    /// <summary>
    /// Hits go in through the game's damage path, as the host sends them; the plug-in's patch
    /// decides. The fixture's config sets the weak-point radius to 0.5 m.
    /// </summary>
    [Collection("Plugin")]
    public class DamageTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit create the shared plug-in setup once for the "Plugin"
        /// collection before any test here runs; the constructor needs nothing else from it.
        /// </summary>
        public DamageTests(PluginFixture plugin)
        {
        }

        /// <summary>
        /// Spawns a player body and gives its master's inventory a stack of Deadeye; the stack
        /// count is the damage multiplier the tests expect on head hits.
        /// </summary>
        private static CharacterBody Shooter(int deadeye)
        {
            CharacterBody body = Host.SpawnPlayer("CommandoBody");
            body.master.inventory.GiveItem(Host.Deadeye, deadeye);
            return body;
        }

        /// <summary>
        /// The tests rely on the returned hurtboxes lining up with the bone names passed in, so
        /// index 0 is the first bone.
        /// </summary>
        private static HurtBox[] Monster(params string[] bones) =>
            Host.SpawnMonster(bones).GetComponent<HurtBoxGroup>().hurtBoxes;

        // The health the hit took, and its crit flag afterwards.
        private static (float, bool) Fire(DamageInfo hit, Action<DamageInfo> change = null)
        {
            change?.Invoke(hit);
            // Tuple elements are evaluated left to right, so hit.crit is read after Take has run
            // the patch, not before.
            return (Host.Take(hit), hit.crit);
        }

        [Fact]
        public void AHeadHitByAHolderIsACritTimesTheStackCount()
        {
            CharacterBody shooter = Shooter(2);
            HurtBox[] boxes = Monster("Head", "Chest");

            // The chest hit shows the base damage of 10; the head hit becomes a crit, which
            // doubles it to 20, and the two stacks then multiply that to 40.
            Assert.Equal((40f, true), Fire(Host.Shot(shooter.gameObject, boxes[0])));
            Assert.Equal((10f, false), Fire(Host.Shot(shooter.gameObject, boxes[1])));
        }

        [Fact]
        public void ANaturalCritGetsOnlyTheMultiplierAndADamageInfoIsScaledOnce()
        {
            CharacterBody shooter = Shooter(2);
            HurtBox[] boxes = Monster("Head", "Chest");

            // A hit that is already a crit is not doubled again: 10 x 2 for the crit x 2 stacks is
            // still 40. On the chest a natural crit only doubles, giving 20, with no stack
            // multiplier.
            Assert.Equal((40f, true), Fire(Host.Shot(shooter.gameObject, boxes[0]), hit => hit.crit = true));
            Assert.Equal((20f, true), Fire(Host.Shot(shooter.gameObject, boxes[1]), hit => hit.crit = true));

            // Passing the same DamageInfo through Take a second time must still give 40, not 80,
            // so a given DamageInfo is scaled only once.
            DamageInfo twice = Host.Shot(shooter.gameObject, boxes[0]);
            Assert.Equal((40f, true), Fire(twice));
            Assert.Equal((40f, true), Fire(twice));
        }

        [Fact]
        public void HitsOutsideTheRulesAreUntouched()
        {
            HurtBox head = Monster("Head", "Chest")[0];
            CharacterBody monster = Shooter(2);
            monster.teamComponent.teamIndex = TeamIndex.Monster;
            CharacterBody holder = Shooter(2);
            var round = new GameObject(HeadshotPlugin.ExcludedInflictorName);
            round.transform.SetParent(holder.transform, false);

            // In order: an attacker on the monster team, a player with no stacks, an inflictor
            // carrying the excluded name, and the second half of delayed damage; each keeps the
            // base 10 and no crit.
            Assert.Equal((10f, false), Fire(Host.Shot(monster.gameObject, head)));
            Assert.Equal((10f, false), Fire(Host.Shot(Shooter(0).gameObject, head)));
            Assert.Equal((10f, false), Fire(Host.Shot(holder.gameObject, head), hit => hit.inflictor = round));
            Assert.Equal((10f, false), Fire(Host.Shot(holder.gameObject, head), hit => hit.delayedDamageSecondHalf = true));
        }

        [Fact]
        public void TheAttackerIsFoundThroughParentsInflictorAndMaster()
        {
            HurtBox head = Monster("Head", "Chest")[0];
            CharacterBody shooter = Shooter(2);
            var muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(shooter.transform, false);
            var projectile = new GameObject("Bullet");
            projectile.transform.SetParent(shooter.transform, false);

            // The attacker is reached from a child object of the body, from the inflictor when
            // there is no attacker, and from the master's object; each finds the two stacks.
            Assert.Equal((40f, true), Fire(Host.Shot(muzzle, head)));
            Assert.Equal((40f, true), Fire(Host.Shot(null, head), hit => hit.inflictor = projectile));
            Assert.Equal((40f, true), Fire(Host.Shot(shooter.master.gameObject, head)));

            // A body without a master counts the items of its own inventory.
            var drone = new GameObject("DroneBody");
            drone.AddComponent<CharacterBody>();
            drone.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            drone.AddComponent<Inventory>().GiveItem(Host.Deadeye, 3);
            // Three stacks: 10 x 2 x 3 = 60.
            Assert.Equal((60f, true), Fire(Host.Shot(drone, head)));
        }

        [Fact]
        public void WeakPointsCountOnlyOnABodyWithoutAHead()
        {
            CharacterBody shooter = Shooter(2);
            HurtBox[] boxes = Monster("Eye", "Chest");
            // With no Head bone, marking the eye as a sniper target makes it a weak point that
            // counts like a head.
            boxes[0].isSniperTarget = true;
            Vector3 eye = boxes[0].transform.position;

            Assert.Equal((40f, true), Fire(Host.Shot(shooter.gameObject, boxes[0])));
            // Measured across the line of fire: two metres nearer the shooter is still on the eye.
            Assert.Equal((40f, true), Fire(Host.Shot(shooter.gameObject, boxes[1]), hit => hit.position = eye - eye.normalized * 2f));
            // A point 0.8 m to the side of the eye lies outside the fixture's 0.5 m radius, so
            // this chest hit stays plain.
            Assert.Equal((10f, false), Fire(Host.Shot(shooter.gameObject, boxes[1]), hit => hit.position = eye + new Vector3(0.8f, 0f, 0f)));
            // A hit that already carries the WeakPointHit flag counts even on the chest box.
            Assert.Equal((40f, true), Fire(Host.Shot(shooter.gameObject, boxes[1]), hit => hit.damageType = DamageType.WeakPointHit));

            HurtBox chestOfAHeadedBody = Monster("Head", "Chest")[1];
            // On a body that has a Head, the WeakPointHit flag alone earns nothing.
            Assert.Equal((10f, false), Fire(Host.Shot(shooter.gameObject, chestOfAHeadedBody), hit => hit.damageType = DamageType.WeakPointHit));
        }

        /// <summary>
        /// Builds hurtbox facts by hand, so the modes can be judged without spawning a body; the
        /// fourth argument is false in every case here.
        /// </summary>
        private static HeadshotDetection.HurtboxFacts Facts(bool sniperTarget, int groupSize, params string[] ancestors) =>
            new HeadshotDetection.HurtboxFacts("Hurtbox", ancestors, sniperTarget, false, groupSize);

        [Fact]
        public void DetectionModesJudgeTheBones()
        {
            var near = Facts(false, 3, "Head", "Base");
            var deep = Facts(false, 3, "Eye", "Jaw", "Head");
            var deepSniperTarget = Facts(true, 3, "Eye", "Jaw", "Head");
            var alone = Facts(false, 1, "Head");
            var neck = Facts(false, 3, "Neck_Head", "HeadBase");
            var forehead = Facts(false, 3, "forehead");

            var all = new[] { near, deep, deepSniperTarget, alone, neck, forehead };

            // Strict accepts Head as the first listed bone, or deeper only on a sniper target. It
            // turns down a body with a single hurtbox and names that merely contain head, such as
            // Neck_Head, HeadBase and forehead.
            Assert.Equal(new[] { true, false, true, false, false, false },
                Array.ConvertAll(all, f => HeadshotDetection.IsHead(HeadDetectionMode.Strict, f)));
            // Legacy accepts all six, including the lone hurtbox and the bones whose names only
            // contain head.
            Assert.Equal(new[] { true, true, true, true, true, true },
                Array.ConvertAll(all, f => HeadshotDetection.IsHead(HeadDetectionMode.Legacy, f)));
        }

        [Fact]
        public void ParseModeGivesTheDefaultForAnUnknownWordOrNumber()
        {
            // Names match regardless of case and surrounding spaces, and 1 parses as Strict; the
            // number 7, like an unknown word, falls back to StrictOrWeakPoint.
            Assert.Equal(HeadDetectionMode.Legacy, HeadshotDetection.ParseMode("legacy"));
            Assert.Equal(HeadDetectionMode.Strict, HeadshotDetection.ParseMode(" Strict "));
            Assert.Equal(HeadDetectionMode.Strict, HeadshotDetection.ParseMode("1"));
            Assert.Equal(HeadDetectionMode.StrictOrWeakPoint, HeadshotDetection.ParseMode("7"));
            Assert.Equal(HeadDetectionMode.StrictOrWeakPoint, HeadshotDetection.ParseMode("bogus"));
        }

        [Fact]
        public void OnlyTheFirstThirtyHitsAreLogged()
        {
            CharacterBody shooter = Shooter(1);
            HurtBox head = Monster("Head", "Chest")[0];

            string log = PluginFixture.Capture(() =>
            {
                // 31 hits is one more than the logged limit, so the last one must be missing from
                // the log.
                for (int i = 0; i < 31; i++)
                    Host.Take(Host.Shot(shooter.gameObject, head));
            });

            // With one stack the head hit reports a multiplier of x1.
            Assert.Contains("hit 30: HEAD -> crit FORCED, damage x1", log);
            Assert.DoesNotContain("hit 31:", log);
        }
    }
}
