using System.Collections.Generic;
using System.Linq;
using StandInGame;
using UnityEngine;
using Xunit;

namespace InvisibleHolsters.Tests
{
    /// <summary>What the mod does, run through the stand-in game as a player's commands go, and the rules it rests on.</summary>
    public class GameTests
    {
        /// <summary>
        /// The six holster slot keys, "slot 0" through "slot 5", as they appear in a show block.
        /// </summary>
        private static readonly string[] Slots = Enumerable.Range(0, 6).Select(i => "slot " + i).ToArray();

        /// <summary>
        /// Comparing (part, state) pairs makes a failure name the part that was wrong; a part
        /// missing from the block throws from the dictionary indexer instead.
        /// </summary>
        private static void Parts(Dictionary<string, string> show, string state, params string[] parts)
        {
            foreach (var part in parts) Assert.Equal((part, state), (part, show[part]));
        }

        [Fact]
        public void Start_logs_the_version_and_builds_the_menu()
        {
            // Without a level, "menu" only prints the page tree; nested pages indent two more
            // spaces, and TrimEnd drops the final newline so Split yields no empty last entry.
            var run = new GameRun("menu");

            Assert.Equal(new[]
            {
                "[InvisibleHolsters] v1.0.9 loaded. Keeping holsters and ammo pouches functional while hidden!",
                "[InvisibleHolsters] BoneMenu integration initialized.",
                "page Holster Hider",
                "  toggle Hide Holsters: true",
                "  toggle Hide Ammo Pouch: true",
                "  toggle Anti-Culling Guard: true",
                "  toggle Hide On Other Players: true",
                "  toggle Show Ammo On Hover: false",
                "  toggle Hide BodyLog: false",
                "  button Hide Everything",
                "  button Show Everything",
                "  button Refresh / Reapply",
                "  page Detailed Slots",
                "    toggle Head Holster: false",
                "    toggle Back Holster: true",
                "    toggle Left Shoulder: true",
                "    toggle Right Shoulder: true",
                "    toggle Left Side/Hip: true",
                "    toggle Right Side/Hip: true",
            }, run.Output.TrimEnd().Split('\n'));
        }

        [Fact]
        public void Level_load_hides_the_body_slots_and_the_pouch_but_not_the_head_or_the_body_log()
        {
            var show = new GameRun("level; show").Shows().Single();

            Parts(show, "hidden", Slots.Append("pouch").Append("ammo").ToArray());
            // Head and body log stay shown because HideHeadHolster and HideBodyLog default to
            // false.
            Parts(show, "shown", "head", "bodylog", "avatar", "right hand holds pistol");
        }

        [Fact]
        public void Level_load_hides_again_about_0_3_1_3_and_3_3_seconds_later_and_then_stops()
        {
            // With the guard off, only the timed re-hides can undo each cull; the shows fall at
            // 0.5, 1.5, 3.5 and 5.5 seconds after level, so re-hides near 0.3, 1.3 and 3.3 each
            // come before a show, while the cull at 3.5 has none after it.
            var shows = new GameRun("level; cull; wait 0.5; show; cull; wait 1; show; cull; wait 2; show; cull; wait 2; show",
                "AntiCullingGuard = false").Shows();

            Assert.Equal(new[] { "hidden", "hidden", "hidden", "shown" }, shows.Select(s => s["slot 0"]));
        }

        [Fact]
        public void Avatar_swap_hides_the_art_that_the_game_shows_again()
        {
            Parts(new GameRun("level; avatar; show").Shows().Single(), "hidden", Slots);
        }

        [Fact]
        public void Other_rigs_are_hidden_within_a_second_and_a_recreated_local_rig_is_tracked_again()
        {
            // The 4-second wait lets the level-load re-hides finish, so bob's hiding comes from
            // the rig check within one second; after respawn, Last picks the recreated player rig,
            // which also matches the "(local)" header.
            var run = new GameRun("level; wait 4; join bob; wait 1; show; leave bob; respawn; wait 1; show");

            Parts(run.Shows("bob").Single(), "hidden", Slots);
            Parts(run.Shows().Last(), "hidden", Slots);
            Assert.DoesNotContain("[Error]", run.Output);
        }

        [Fact]
        public void Other_rigs_are_left_alone_while_hide_on_other_players_is_off_and_hidden_once_it_is_turned_on()
        {
            // The file turns the setting off, so bob starts shown while the player is hidden; the
            // menu toggle then hides bob, notifies and saves.
            var run = new GameRun("level; wait 4; join bob; wait 1; show; menu Holster Hider/Hide On Other Players true; show",
                "HideForOtherPlayers = false");

            var bob = run.Shows("bob");
            Parts(bob[0], "shown", Slots);
            Parts(run.Shows()[0], "hidden", Slots);
            Parts(bob[1], "hidden", Slots);
            Assert.Contains("[Notification] Success Holster Hider: Other Players: HIDDEN", run.Output);
            Assert.Contains("HideForOtherPlayers = true", run.Saved);
        }

        [Theory]
        [InlineData("true", "hidden")]
        [InlineData("false", "shown")]
        public void The_anti_culling_guard_hides_what_culling_turns_back_on_only_while_it_is_on(string guard, string state)
        {
            // After wait 4 no timed re-hide is left, so only the guard can hide what cull turned
            // on; bodylog joins the parts because the config sets HideBodyLog.
            var show = new GameRun("level; wait 4; cull; wait 0.1; show", "HideBodyLog = true\nAntiCullingGuard = " + guard).Shows().Single();

            Parts(show, state, Slots.Append("pouch").Append("ammo").Append("bodylog").ToArray());
        }

        [Fact]
        public void A_slot_whose_detail_toggle_is_off_stays_shown_through_level_load_and_the_guard()
        {
            // Slot 3 staying hidden shows that only the back holster's slot 4 is left out.
            var shows = new GameRun("level; show; wait 4; cull; wait 0.1; show", "HideBackHolster = false").Shows();

            Assert.All(shows, show => Parts(show, "shown", "slot 4"));
            Assert.All(shows, show => Parts(show, "hidden", "slot 3"));
        }

        [Fact]
        public void Each_menu_toggle_saves_its_setting_reapplies_and_notifies()
        {
            // The first show follows five toggles off their defaults; Hide Holsters is then turned
            // back on before Left Side/Hip is turned off.
            var run = new GameRun("level; menu Holster Hider/Hide Holsters false; menu Holster Hider/Hide Ammo Pouch false; " +
                "menu Holster Hider/Hide BodyLog true; menu Holster Hider/Anti-Culling Guard false; menu Holster Hider/Show Ammo On Hover true; " +
                "show; menu Holster Hider/Hide Holsters true; menu Holster Hider/Detailed Slots/Left Side/Hip false; show");

            var shows = run.Shows();
            Parts(shows[0], "shown", Slots.Append("pouch").Append("ammo").ToArray());
            Parts(shows[0], "hidden", "bodylog");
            // Slot 0 is the one Left Side/Hip controls, so it stays shown while the other body
            // slots are hidden again.
            Parts(shows[1], "shown", "slot 0");
            Parts(shows[1], "hidden", "slot 2", "slot 5");
            foreach (var message in new[] { "Holsters: VISIBLE", "Ammo Pouch: VISIBLE", "BodyLog: HIDDEN", "Anti-Culling: DISABLED", "Show on Hover: ON" })
            {
                Assert.Contains("[Notification] Success Holster Hider: " + message, run.Output);
            }
            // HideHolsters is left out because the later toggle set it back to true; Left Side/Hip
            // is saved under HideLeftUnderarm.
            foreach (var saved in new[] { "HideAmmoPouch = false", "HideBodyLog = true", "AntiCullingGuard = false", "ShowAmmoOnHover = true", "HideLeftUnderarm = false" })
            {
                Assert.Contains(saved, run.Saved);
            }
        }

        [Fact]
        public void Hide_everything_show_everything_and_refresh_do_what_they_say()
        {
            // The bare "menu" reprints the page to check that Show Everything updated the toggles;
            // Refresh is then tested with the guard off, so only Refresh can hide what cull turned
            // on.
            var run = new GameRun("level; menu Holster Hider/Show Everything; show; menu; menu Holster Hider/Hide Everything; show; " +
                "menu Holster Hider/Anti-Culling Guard false; cull; menu Holster Hider/Refresh / Reapply; show");

            var shows = run.Shows();
            Parts(shows[0], "shown", Slots.Append("head").Append("pouch").Append("ammo").ToArray());
            // Removing carriage returns lets the two adjacent toggle lines match whatever line
            // ending the game wrote.
            Assert.Contains("  toggle Hide Holsters: false\n  toggle Hide Ammo Pouch: false", run.Output.Replace("\r", ""));
            Parts(shows[1], "hidden", Slots.Append("pouch").Append("ammo").ToArray());
            // Hide Everything leaves head and body log shown, the same rule ModConfigTests checks
            // on the bulk setters.
            Parts(shows[1], "shown", "head", "bodylog");
            Parts(shows[2], "hidden", Slots.Append("pouch").Append("ammo").ToArray());
            Assert.Contains("All Holsters & Ammo Visible!", run.Output);
            Assert.Contains("All Holsters & Ammo Hidden!", run.Output);
            Assert.Contains("Refreshed all players!", run.Output);
        }

        [Fact]
        public void No_notification_is_sent_while_show_notifications_is_false_in_the_file()
        {
            // The toggle still takes effect; only the notification is held back.
            var run = new GameRun("level; menu Holster Hider/Hide Holsters false; show", "ShowNotifications = false");

            Parts(run.Shows().Single(), "shown", Slots);
            Assert.DoesNotContain("[Notification]", run.Output);
        }

        [Fact]
        public void Preferences_reloaded_from_disk_take_effect_without_a_restart()
        {
            // afterStart writes the file after the mod has read its settings, so the first show
            // uses defaults and only reload brings in HideHolsters = false.
            var run = new GameRun("level; show; reload; show", afterStart: folder => GameRun.WriteConfig(folder, "HideHolsters = false"));

            Assert.Equal(new[] { "hidden", "shown" }, run.Shows().Select(s => s["slot 0"]));
        }

        [Fact]
        public void A_weapon_holstered_into_a_hidden_slot_and_drawn_from_it_stays_visible()
        {
            // The slot art stays hidden while the pistol it holds is shown, and drawing moves the
            // pistol into the right hand, still shown.
            var shows = new GameRun("level; holster 4; wait 0.1; show; draw 4; wait 0.1; show").Shows();

            Parts(shows[0], "shown", "slot 4 holds pistol");
            Parts(shows[0], "hidden", "slot 4");
            Parts(shows[1], "shown", "right hand holds pistol");
        }

        [Fact]
        public void Hovering_a_hidden_slot_keeps_its_art_hidden()
        {
            Parts(new GameRun("level; hover 2; show").Shows().Single(), "hidden", "slot 2");
        }

        [Fact]
        public void A_magazine_taken_from_the_hidden_pouch_is_shown_in_the_hand_and_stays_so()
        {
            // The second show, two seconds later, checks that no later hide catches the magazine
            // in the hand.
            var shows = new GameRun("level; grab; show; wait 2; show").Shows();

            Assert.All(shows, show => Parts(show, "shown", "left hand holds magazine"));
            Assert.All(shows, show => Parts(show, "hidden", "pouch", "ammo"));
        }

        [Fact]
        public void A_magazine_claimed_under_the_hidden_pouch_ammo_art_keeps_its_small_parts_small()
        {
            // Builds in process a magazine under ammo art already at HiddenScale, the case where
            // the claimed magazine would otherwise inherit the hidden scale.
            var ammoArt = new GameObject("ammo").transform;
            ammoArt.localScale = HolsterManager.HiddenScale;
            var magazine = GameWorld.NewMagazine("magazine", ammoArt);
            var roundScale = new Vector3(0.3f, 0.3f, 0.3f);
            magazine._firstCartridgeArt.localScale = roundScale;

            HolsterManager.OnMagazineClaimed(magazine);

            // The claim resets only the magazine's own scale to one; its cartridge art keeps the
            // 0.3 set above.
            Assert.True(magazine.transform.localScale == Vector3.one);
            Assert.True(magazine._firstCartridgeArt.localScale == roundScale);
        }

        [Theory]
        [InlineData("Start")]
        [InlineData("UpdateAmmoArt")]
        [InlineData("SwitchMagazine")]
        [InlineData("OnHandItemSlot")]
        public void The_games_own_pouch_updates_are_hidden_again(string method)
        {
            // Each command calls one of the game's own pouch methods, which redraws the pouch; the
            // mod must hide it again after each.
            Parts(new GameRun("level; pouch " + method + "; show").Shows().Single(), "hidden", "pouch", "ammo");
        }

        [Theory]
        [InlineData("true", "shown")]
        [InlineData("false", "hidden")]
        public void Show_ammo_on_hover_shows_the_hidden_pouch_ammo_until_the_hover_ends(string setting, string state)
        {
            // Waiting 4 seconds first keeps the timed re-hides out of the result; the pouch itself
            // stays hidden either way, and ending the hover hides the ammo again.
            var shows = new GameRun("level; wait 4; menu Holster Hider/Show Ammo On Hover " + setting +
                "; hover pouch; wait 1; show; unhover pouch; wait 1; show").Shows();

            Parts(shows[0], state, "ammo");
            Parts(shows[0], "hidden", "pouch");
            Parts(shows[1], "hidden", "ammo", "pouch");
        }
    }
}
