/*
 * Checks the pistol model that the plug-in puts in a Deadeye holder's hand, found through the
 * model's ChildLocator under the name DeadeyeInHand. The tests spawn bodies, attach models and
 * change inventories in different orders, stepping frames with Host.PlayFrames where the plug-in
 * waits. They then check which hand bone holds the pistol, its placement and its removal along
 * with the item. They also check the bodies that get none and the one-time log reports when a
 * model cannot hold it.
 */
using System.Text.RegularExpressions;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Headshot.Tests
{
    [Collection("Plugin")]
    public class HandDisplayTests
    {
        /// <summary>
        /// Taking the fixture ties this class to the shared plug-in setup; tests in one xUnit
        /// collection do not run in parallel, which matters for the static overrides changed below.
        /// </summary>
        public HandDisplayTests(PluginFixture plugin)
        {
        }

        /// <summary>
        /// Returns null when the model has no pistol, which several tests assert.
        /// </summary>
        private static Transform PistolOf(CharacterModel model) => model.GetComponent<ChildLocator>().FindChild("DeadeyeInHand");

        [Fact]
        public void AHolderHasThePistolInHandUntilTheItemIsGone()
        {
            CharacterBody player = Host.SpawnPlayer("CommandoBody");
            CharacterModel model = Host.AddModel(player);
            player.master.inventory.GiveItem(Host.Deadeye);
            Host.PlayFrames(1);

            Transform pistol = PistolOf(model);
            Transform hand = model.GetComponent<ChildLocator>().FindChild("HandR");
            Assert.Same(hand, pistol.parent);
            // Default placement on HandR: 0.15 m along the bone, scaled to 1.05 on each axis.
            Assert.Equal(new Vector3(0f, 0.15f, 0f), pistol.localPosition);
            Assert.Equal(new Vector3(1.05f, 1.05f, 1.05f), pistol.localScale);
            // The arm pose points it along the forearm, from the wrist to the hand.
            Vector3 forearm = (hand.position - hand.parent.position).normalized;
            // The pistol's forward axis must match the forearm direction to within 1e-4.
            Assert.True((pistol.rotation * Vector3.forward - forearm).magnitude < 1e-4f);

            player.master.inventory.RemoveItem(Host.Deadeye);
            // Unity's overloaded == reports a destroyed object as null where Assert.Null would
            // not, so this checks that the pistol object was destroyed once the item went.
            Assert.True(pistol == null);
            Assert.Null(PistolOf(model));
        }

        [Fact]
        public void AModelThatComesLaterStillGetsThePistol()
        {
            // The body has started when its inventory changes: the coroutine waits for the model.
            CharacterBody early = Host.SpawnPlayer("CommandoBody");
            // The body gets a frame to start before the item arrives, and two more frames pass
            // with no model, so the pistol can only come from waiting until the model is added.
            Host.PlayFrames(1);
            early.master.inventory.GiveItem(Host.Deadeye);
            Host.PlayFrames(2);
            CharacterModel model = Host.AddModel(early);
            Host.PlayFrames(1);
            Assert.NotNull(PistolOf(model));

            // The items came before the body: its start brings the pistol.
            CharacterMaster master = Host.SpawnPlayer("HuntressBody").master;
            Object.Destroy(master.GetBody().gameObject);
            master.inventory.GiveItem(Host.Deadeye);
            CharacterModel lateModel = Host.AddModel(Host.SpawnBody(master, "HuntressBody"));
            // Right after the body spawns, the pistol is not there yet; it appears once a frame
            // lets the body's start run.
            Assert.Null(PistolOf(lateModel));
            Host.PlayFrames(1);
            Assert.NotNull(PistolOf(lateModel));
        }

        [Fact]
        public void ThePistolTakesTheFirstHandBoneAndItsPlacementUnlessOverridden()
        {
            CharacterBody player = Host.SpawnPlayer("CommandoBody");
            CharacterModel model = Host.AddModel(player, "Hand");
            // The model has a Hand bone and HandL is added as well; the pistol picks HandL,
            // earlier in the HandR / HandL / Hand order, and takes that bone's own placement with
            // no arm pose.
            new GameObject("HandL").transform.SetParent(model.transform, false);
            player.master.inventory.GiveItem(Host.Deadeye);

            Transform pistol = PistolOf(model);
            Assert.Equal("HandL", pistol.parent.name);
            Assert.Equal(new Vector3(0.1f, 0f, 0f), pistol.localPosition);
            Assert.Null(pistol.GetComponent<HeadshotArmPose>());

            HeadshotHandDisplay.PositionOverride = new Vector3(1f, 2f, 3f);
            HeadshotHandDisplay.AnglesOverride = new Vector3(0f, 90f, 0f);
            // The overrides are static, so finally clears them even when an assert fails;
            // otherwise later tests would inherit them.
            try
            {
                CharacterBody overridden = Host.SpawnPlayer("CommandoBody");
                CharacterModel overriddenModel = Host.AddModel(overridden);
                overridden.master.inventory.GiveItem(Host.Deadeye);
                Transform placed = PistolOf(overriddenModel);
                // With overrides set, the pistol still goes to HandR but takes the given position,
                // and no arm pose is added.
                Assert.Equal("HandR", placed.parent.name);
                Assert.Equal(new Vector3(1f, 2f, 3f), placed.localPosition);
                Assert.Null(placed.GetComponent<HeadshotArmPose>());
            }
            finally
            {
                HeadshotHandDisplay.PositionOverride = null;
                HeadshotHandDisplay.AnglesOverride = null;
            }
        }

        [Fact]
        public void TheChamberBodyAndMonstersGetNoPistol()
        {
            CharacterBody chamber = Host.SpawnPlayer("ChamberBody");
            // Chamber is recognised both by its body name and, on another body, by its name token
            // alone.
            CharacterBody chamberByToken = Host.SpawnPlayer("SurvivorBody");
            chamberByToken.baseNameToken = "CHAMBER_BODY_NAME";
            CharacterBody monster = Host.SpawnPlayer("LemurianBody");
            // Without the player controller on its master, this body counts as a monster.
            Object.Destroy(monster.master.GetComponent<PlayerCharacterMasterController>());

            foreach (CharacterBody body in new[] { chamber, chamberByToken, monster })
            {
                CharacterModel model = Host.AddModel(body);
                body.master.inventory.GiveItem(Host.Deadeye);
                Host.PlayFrames(1);
                Assert.Null(PistolOf(model));
            }
        }

        [Fact]
        public void AModelThatCannotHoldThePistolIsReportedOnce()
        {
            CharacterBody handless = Host.SpawnPlayer("BanditBody");
            Host.AddModel(handless, null);
            CharacterBody unlocated = Host.SpawnPlayer("MageBody");
            Object.Destroy(Host.AddModel(unlocated).GetComponent<ChildLocator>());

            string log = PluginFixture.Capture(() =>
            {
                handless.master.inventory.GiveItem(Host.Deadeye);
                unlocated.master.inventory.GiveItem(Host.Deadeye);
                // Many frames play, so a report repeated on later frames would show up in the
                // captured log.
                Host.PlayFrames(121);
            });

            // Assert.Single over the regex matches checks that each reason is logged exactly once;
            // the reasons name the model, while the later message names the body.
            Assert.Single(Regex.Matches(log, "no pistol for body 'mdlBanditBody': no HandR / HandL / Hand bone"));
            Assert.Single(Regex.Matches(log, "no pistol for body 'mdlMageBody': no ChildLocator on the model"));
            Assert.Contains("the pistol never made it into the hand of 'BanditBody'", log);
        }
    }
}
