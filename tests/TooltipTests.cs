/*
 * Checks the item's texts. The live description and pickup strings follow the first local player's
 * stack count in five languages. TooltipTextBuilder changes its overlay through an IOverlayHost
 * only when the count changes, and retries after the host refuses. The tests also check how the
 * percentage grows with the stack count. A recording host stands in for the real one, logging each
 * add and remove in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using RoR2;
using Xunit;

namespace Headshot.Tests
{
    [Collection("Plugin")]
    public class TooltipTests
    {
        /// <summary>
        /// The tail every description and pickup string here ends with.
        /// </summary>
        private const string Mark = "\"<color=#FFFF00><b>V.F.</b></color>\"";

        /// <summary>
        /// Taking the fixture makes sure the plug-in is loaded before these tests; nothing is
        /// stored.
        /// </summary>
        public TooltipTests(PluginFixture plugin)
        {
        }

        [Fact]
        public void TheTooltipFollowsTheFirstLocalPlayersStackCount()
        {
            // Both players are local users; only the first one's count should show.
            CharacterBody first = Host.SpawnPlayer("CommandoBody", localUser: true);
            CharacterBody second = Host.SpawnPlayer("HuntressBody", localUser: true);
            try
            {
                first.master.inventory.GiveItem(Host.Deadeye, 0);
                // With zero stacks the text still reads 100%, the same as one stack.
                Assert.Equal("Headshots deal 100% extra damage " + Mark, Language.GetString("ITEM_DEADEYE_DESC", "en"));

                first.master.inventory.GiveItem(Host.Deadeye, 3);
                // The second player ends up holding more, but 500% matches the first player's
                // three stacks, not five.
                second.master.inventory.GiveItem(Host.Deadeye, 5);
                var expected = new Dictionary<string, string>
                {
                    ["en"] = "Headshots deal 500% extra damage ",
                    ["de"] = "Kopftreffer verursachen zusätzlich 500 % Schaden ",
                    ["fr"] = "Les tirs à la tête infligent 500 % de dégâts supplémentaires ",
                    ["uk"] = "Постріли в голову завдають додатково 500% шкоди ",
                    ["ru"] = "Попадания в голову наносят дополнительно 500% урона "
                };
                foreach (var language in expected)
                {
                    Assert.Equal(language.Value + Mark, Language.GetString("ITEM_DEADEYE_DESC", language.Key));
                    Assert.Equal(language.Value + Mark, Language.GetString("ITEM_DEADEYE_PICKUP", language.Key));
                    // The item name is the same in every language.
                    Assert.Equal("Headhunter", Language.GetString("ITEM_DEADEYE_NAME", language.Key));
                }
            }
            finally
            {
                // The masters are destroyed even when an assertion fails, so later tests don't see
                // these players.
                UnityEngine.Object.Destroy(first.master.gameObject);
                UnityEngine.Object.Destroy(second.master.gameObject);
            }
        }

        /// <summary>
        /// Records each overlay added and removed, and refuses to add while Fail is set.
        /// </summary>
        private sealed class RecordingHost : IOverlayHost
        {
            public readonly List<string> Calls = new List<string>();
            public bool Fail;

            public IOverlayHandle AddOverlay(IDictionary<string, string> tokens, string language)
            {
                // A refused add throws before anything is logged, so failures leave no entry.
                if (Fail)
                    throw new InvalidOperationException("refused");
                // Numbers count earlier adds only, so they keep rising after removes: add 1,
                // remove 1, add 2.
                int number = Calls.Count(call => call.StartsWith("add")) + 1;
                Calls.Add($"add {number}: {tokens["DESC"]}");
                // The handle captures this add's number, so its removal logs the matching one.
                return new Handle(() => Calls.Add($"remove {number}"));
            }

            private sealed class Handle : IOverlayHandle
            {
                private readonly Action _remove;

                public Handle(Action remove) => _remove = remove;

                public void Remove() => _remove();
            }
        }

        [Fact]
        public void AnOverlayIsReplacedOnlyWhenTheCountChangesAndRemovedOnDispose()
        {
            var host = new RecordingHost();
            var builder = new TooltipTextBuilder(host, "DESC", "PICKUP", "de");

            // A changed count returns the new text: 100 % for one stack in German.
            Assert.StartsWith("Kopftreffer verursachen zusätzlich 100 %", builder.Refresh(1));
            // The same count again returns null and doesn't touch the host.
            Assert.Null(builder.Refresh(1));
            Assert.StartsWith("Kopftreffer verursachen zusätzlich 300 %", builder.Refresh(2));
            builder.Dispose();

            // The old overlay is removed before the new one is added, and Dispose removes the last
            // one.
            Assert.Equal(new[] { "add 1: " + HeadshotLogic.BuildDescriptionText(1, "de"), "remove 1",
                "add 2: " + HeadshotLogic.BuildDescriptionText(2, "de"), "remove 2" }, host.Calls);
            Assert.False(builder.HasOverlay);
        }

        [Fact]
        public void AFailedOverlayIsRetriedOnTheNextRefresh()
        {
            var host = new RecordingHost();
            var builder = new TooltipTextBuilder(host, "DESC", "PICKUP");
            // Adds overlay 1, which the later call must remove.
            builder.Refresh(1);

            host.Fail = true;
            Assert.Null(builder.Refresh(2));
            // The old overlay is already gone even though the new add failed.
            Assert.False(builder.HasOverlay);
            // The count isn't recorded on failure, so the next Refresh(2) still counts as a change
            // and tries again.
            Assert.Equal(1, builder.LastStacks);

            host.Fail = false;
            Assert.StartsWith("Headshots deal 300%", builder.Refresh(2));
            // Skipping the first add leaves one remove and one add; the refused attempt logged
            // nothing.
            Assert.Equal(new[] { "remove 1", "add 2: " + builder.LastText }, host.Calls.Skip(1));
        }

        [Fact]
        public void ThePercentageGrowsWithTheStackCountAndUnknownLanguagesReadEnglish()
        {
            // Zero and one stack both give 100. After that each further stack adds 200: two gives
            // 300 and three gives 500.
            Assert.Equal(new[] { 100, 100, 300, 500 }, new[] { 0, 1, 2, 3 }.Select(HeadshotLogic.ExtraHeadshotDamagePercent));
            // "es" has no text of its own, so it falls back to English.
            Assert.Equal("Headshots deal 300% extra damage " + Mark, HeadshotLogic.BuildDescriptionText(2, "es"));
            Assert.Equal(HeadshotLogic.LoreText(null), HeadshotLogic.LoreText("es"));
        }
    }
}
