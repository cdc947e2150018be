/*
 * Drives the plug-in through one session: it loads the DLL and spawns a local player with a model.
 * It also spawns a monster with Head and Chest hurtboxes at heights 2 and 1, Chest being the main
 * one. It then gives two Deadeye items and prints whether the pistol reached the hand, each shot's
 * health loss and crit flag, and the item description in two languages.
 */
using System;
using RoR2;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            GameObject manager = Host.LoadPlugin();

            CharacterBody player = Host.SpawnPlayer("CommandoBody", localUser: true);
            CharacterModel model = Host.AddModel(player);
            HealthComponent monster = Host.SpawnMonster("Head", "Chest");
            // One frame runs each new body's Start, which raises onBodyStartGlobal.
            Host.PlayFrames(1);

            player.master.inventory.GiveItem(Host.Deadeye, 2);
            Host.PlayFrames(3);
            Transform pistol = model.GetComponent<ChildLocator>().FindChild("DeadeyeInHand");
            Console.WriteLine($"pistol in hand: {(pistol != null ? "yes, under " + pistol.parent.name : "no")}");

            foreach (HurtBox hurtbox in monster.GetComponent<HurtBoxGroup>().hurtBoxes)
            {
                DamageInfo hit = Host.Shot(player.gameObject, hurtbox);
                float lost = Host.Take(hit);
                Console.WriteLine($"hit on {hurtbox.name} for 10: health lost {lost}, crit {hit.crit}");
            }

            Console.WriteLine("description (en): " + Language.GetString("ITEM_DEADEYE_DESC", "en"));
            Console.WriteLine("description (de): " + Language.GetString("ITEM_DEADEYE_DESC", "de"));

            UnityEngine.Object.Destroy(manager);
        }
    }
}
