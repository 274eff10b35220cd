/*
 * Runs ModConfig in the test process: the constructor moves each test into a fresh temporary
 * working directory, so UserData/MelonPreferences.cfg resolves there and is absent unless the test
 * writes it. Value reads any setting by property name through reflection, so the Defaults table
 * can be checked in one loop. The tests cover defaults written to the file, saved values
 * overriding defaults, and the bulk setters' exceptions.
 */
using System;
using System.IO;
using InvisibleHolsters;
using MelonLoader;
using Xunit;

namespace InvisibleHolsters.Tests
{
    /// <summary>In the process: the settings, their defaults, the file, and the bulk setters' rules.</summary>
    public class ModConfigTests
    {
        /// <summary>
        /// Each key is both a ModConfig property name and the key written to the file.
        /// </summary>
        private static readonly (string Key, bool Default)[] Defaults =
        {
            ("HideHolsters", true), ("HideAmmoPouch", true), ("HideForOtherPlayers", true), ("AntiCullingGuard", true),
            ("ShowAmmoOnHover", false), ("HideBodyLog", false), ("HideHeadHolster", false), ("HideLeftShoulder", true),
            ("HideRightShoulder", true), ("HideLeftUnderarm", true), ("HideRightUnderarm", true), ("HideBackHolster", true),
            ("ShowNotifications", true),
        };

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder.
        /// </summary>
        public ModConfigTests() => Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);

        /// <summary>
        /// Throws if the property is missing or is not a bool entry.
        /// </summary>
        private static bool Value(string key) => ((MelonPreferences_Entry<bool>)typeof(ModConfig).GetProperty(key).GetValue(null)).Value;

        [Fact]
        public void Initialize_creates_every_setting_with_its_default_and_writes_them_to_the_file()
        {
            ModConfig.Initialize();

            var file = File.ReadAllText("UserData/MelonPreferences.cfg");
            Assert.Contains("[HolsterHider]", file);
            foreach (var (key, value) in Defaults)
            {
                Assert.Equal(value, Value(key));
                // Appending a newline to the file lets the last entry match like the others, and
                // the newline after the value stops a longer value from matching.
                Assert.Contains($"{key} = {(value ? "true" : "false")}" + Environment.NewLine, file + Environment.NewLine);
            }
        }

        [Fact]
        public void A_saved_value_wins_over_the_default()
        {
            Directory.CreateDirectory("UserData");
            File.WriteAllText("UserData/MelonPreferences.cfg", "[HolsterHider]\nHideHolsters = false\nHideBodyLog = true\n");

            ModConfig.Initialize();

            Assert.False(ModConfig.HideHolsters.Value);
            Assert.True(ModConfig.HideBodyLog.Value);
            // A key absent from the file keeps its default.
            Assert.True(ModConfig.HideAmmoPouch.Value);
        }

        [Fact]
        public void Bulk_setters_leave_the_head_slot_and_the_body_log_shown()
        {
            ModConfig.Initialize();
            // Setting both to true first shows that the bulk setters turn them off, not merely
            // leave the defaults.
            ModConfig.HideHeadHolster.Value = true;
            ModConfig.HideBodyLog.Value = true;

            ModConfig.SetAllHolsters(true);
            Assert.False(ModConfig.HideHeadHolster.Value);
            Assert.True(ModConfig.HideHolsters.Value && ModConfig.HideBackHolster.Value && ModConfig.HideLeftUnderarm.Value);

            ModConfig.SetEverything(true);
            Assert.False(ModConfig.HideBodyLog.Value);
            Assert.True(ModConfig.HideAmmoPouch.Value);

            ModConfig.SetEverything(false);
            Assert.False(ModConfig.HideHolsters.Value || ModConfig.HideRightShoulder.Value || ModConfig.HideAmmoPouch.Value);
            // SetEverything also writes the file.
            Assert.Contains("HideAmmoPouch = false", File.ReadAllText("UserData/MelonPreferences.cfg"));
        }
    }
}
