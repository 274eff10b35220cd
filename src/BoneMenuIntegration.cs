/*
 * Builds a BoneMenu page under the root menu whose toggles mirror ModConfig preferences. Each
 * toggle handler writes the new value into its preference, saves the preference category to file,
 * calls the matching HolsterManager apply method and, on the main page, shows a notification. A
 * nested details page holds per-slot holster toggles that reapply holster visibility without
 * notifying. The bulk buttons change every setting through ModConfig.SetEverything, then copy
 * config values back into the stored BoolElement fields so the menu shows the new state before
 * visibility is reapplied.
 */
using BoneLib.BoneMenu;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InvisibleHolsters
{
    internal static class BoneMenuIntegration
    {
        /// <summary>
        /// Both pages stay null until SetupMenu runs; the null! initializer only satisfies nullable
        /// analysis and does not create anything.
        /// </summary>
        private static Page _mainPage = null!;
        private static Page _detailsPage = null!;

        /// <summary>
        /// Each element is stored so UpdateUiElements can overwrite its displayed value after a
        /// bulk change; every element starts from the config value read at creation time.
        /// </summary>
        private static BoolElement _hideHolstersBool = null!;
        private static BoolElement _hideAmmoBool = null!;
        private static BoolElement _antiCullingBool = null!;
        private static BoolElement _otherPlayersBool = null!;
        private static BoolElement _showAmmoOnHoverBool = null!;
        private static BoolElement _hideBodyLogBool = null!;
        private static BoolElement _headBool = null!;
        private static BoolElement _backBool = null!;
        private static BoolElement _leftShoulderBool = null!;
        private static BoolElement _rightShoulderBool = null!;
        private static BoolElement _leftUnderarmBool = null!;
        private static BoolElement _rightUnderarmBool = null!;

        /// <summary>
        /// Because this method is not inlined, the BoneMenu types it references are resolved when
        /// this method is compiled on its first call rather than together with its caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetupMenu()
        {
            _mainPage = Page.Root.CreatePage("Holster Hider", new Color(0.1f, 0.6f, 1f));

            // The handler updates the preference first, then saves, then applies, so
            // HolsterManager reads the value the user just chose.
            _hideHolstersBool = _mainPage.CreateBool("Hide Holsters", Color.white, ModConfig.HideHolsters.Value, delegate (bool val) {
                ModConfig.HideHolsters.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyHolsterVisibility();
                NotificationHelper.ShowSuccess("Holster Hider", val ? "Holsters: HIDDEN" : "Holsters: VISIBLE");
            });

            _hideAmmoBool = _mainPage.CreateBool("Hide Ammo Pouch", Color.yellow, ModConfig.HideAmmoPouch.Value, delegate (bool val) {
                ModConfig.HideAmmoPouch.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyAmmoPouchVisibility();
                NotificationHelper.ShowSuccess("Holster Hider", val ? "Ammo Pouch: HIDDEN" : "Ammo Pouch: VISIBLE");
            });

            // Anti-culling has no apply call here; the saved value takes effect only where other
            // code reads ModConfig.AntiCullingGuard.
            _antiCullingBool = _mainPage.CreateBool("Anti-Culling Guard", Color.green, ModConfig.AntiCullingGuard.Value, delegate (bool val) {
                ModConfig.AntiCullingGuard.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                NotificationHelper.ShowSuccess("Holster Hider", val ? "Anti-Culling: ENABLED" : "Anti-Culling: DISABLED");
            });

            // RefreshAllRigs runs before ApplyAllVisibility so the visibility pass covers the
            // current set of rigs, including other players' rigs affected by this setting.
            _otherPlayersBool = _mainPage.CreateBool("Hide On Other Players", Color.cyan, ModConfig.HideForOtherPlayers.Value, delegate (bool val) {
                ModConfig.HideForOtherPlayers.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);

                HolsterManager.RefreshAllRigs();
                HolsterManager.ApplyAllVisibility();
                NotificationHelper.ShowSuccess("Holster Hider", val ? "Other Players: HIDDEN" : "Other Players: VISIBLE");
            });

            // Like anti-culling, this toggle only stores and saves the preference; nothing is
            // reapplied immediately.
            _showAmmoOnHoverBool = _mainPage.CreateBool("Show Ammo On Hover", new Color(1f, 0.5f, 0.8f), ModConfig.ShowAmmoOnHover.Value, delegate (bool val) {
                ModConfig.ShowAmmoOnHover.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                NotificationHelper.ShowSuccess("Holster Hider", val ? "Show on Hover: ON" : "Show on Hover: OFF");
            });

            _hideBodyLogBool = _mainPage.CreateBool("Hide BodyLog", new Color(0.8f, 0.4f, 1f), ModConfig.HideBodyLog.Value, delegate (bool val) {
                ModConfig.HideBodyLog.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyBodyLogVisibility();
                NotificationHelper.ShowSuccess("Holster Hider", val ? "BodyLog: HIDDEN" : "BodyLog: VISIBLE");
            });

            // SetEverything changes the config but not the menu, so UpdateUiElements must follow
            // it or the toggles would keep showing their old states; visibility is applied last
            // from the updated config.
            _mainPage.CreateFunction("Hide Everything", Color.red, delegate {
                ModConfig.SetEverything(true);
                UpdateUiElements();
                HolsterManager.ApplyAllVisibility();
                NotificationHelper.ShowSuccess("Holster Hider", "All Holsters & Ammo Hidden!");
            });

            // Mirror of Hide Everything with false, following the same config, menu, visibility
            // order.
            _mainPage.CreateFunction("Show Everything", Color.green, delegate {
                ModConfig.SetEverything(false);
                UpdateUiElements();
                HolsterManager.ApplyAllVisibility();
                NotificationHelper.ShowSuccess("Holster Hider", "All Holsters & Ammo Visible!");
            });

            // Changes no settings; it only rebuilds the rig list and reapplies the current config
            // to it.
            _mainPage.CreateFunction("Refresh / Reapply", Color.white, delegate {
                HolsterManager.RefreshAllRigs();
                HolsterManager.ApplyAllVisibility();
                NotificationHelper.ShowSuccess("Holster Hider", "Refreshed all players!");
            });

            // BuildDetailsPage depends on this assignment, since it creates its toggles on
            // _detailsPage.
            _detailsPage = _mainPage.CreatePage("Detailed Slots", Color.white);
            BuildDetailsPage();
        }

        private static void BuildDetailsPage()
        {
            // If the page is missing, the slot fields stay null, which UpdateUiElements tolerates
            // through its null checks.
            if (_detailsPage == null) return;

            // Every slot toggle calls the same ApplyHolsterVisibility pass rather than a per-slot
            // method, so changing one slot reapplies holster visibility as a whole.
            _headBool = _detailsPage.CreateBool("Head Holster", Color.white, ModConfig.HideHeadHolster.Value, delegate (bool val) {
                ModConfig.HideHeadHolster.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyHolsterVisibility();
            });

            _backBool = _detailsPage.CreateBool("Back Holster", Color.white, ModConfig.HideBackHolster.Value, delegate (bool val) {
                ModConfig.HideBackHolster.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyHolsterVisibility();
            });

            _leftShoulderBool = _detailsPage.CreateBool("Left Shoulder", Color.white, ModConfig.HideLeftShoulder.Value, delegate (bool val) {
                ModConfig.HideLeftShoulder.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyHolsterVisibility();
            });

            _rightShoulderBool = _detailsPage.CreateBool("Right Shoulder", Color.white, ModConfig.HideRightShoulder.Value, delegate (bool val) {
                ModConfig.HideRightShoulder.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyHolsterVisibility();
            });

            _leftUnderarmBool = _detailsPage.CreateBool("Left Side/Hip", Color.white, ModConfig.HideLeftUnderarm.Value, delegate (bool val) {
                ModConfig.HideLeftUnderarm.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyHolsterVisibility();
            });

            _rightUnderarmBool = _detailsPage.CreateBool("Right Side/Hip", Color.white, ModConfig.HideRightUnderarm.Value, delegate (bool val) {
                ModConfig.HideRightUnderarm.Value = val;
                ModConfig.PrefCategory.SaveToFile(false);
                HolsterManager.ApplyHolsterVisibility();
            });
        }

        /// <summary>
        /// Copies each preference into its menu element; the null checks let this run safely even
        /// when an element was never created, for example when the details page was skipped.
        /// </summary>
        private static void UpdateUiElements()
        {
            if (_hideHolstersBool != null) _hideHolstersBool.Value = ModConfig.HideHolsters.Value;
            if (_hideAmmoBool != null) _hideAmmoBool.Value = ModConfig.HideAmmoPouch.Value;
            if (_antiCullingBool != null) _antiCullingBool.Value = ModConfig.AntiCullingGuard.Value;
            if (_otherPlayersBool != null) _otherPlayersBool.Value = ModConfig.HideForOtherPlayers.Value;
            if (_showAmmoOnHoverBool != null) _showAmmoOnHoverBool.Value = ModConfig.ShowAmmoOnHover.Value;
            if (_hideBodyLogBool != null) _hideBodyLogBool.Value = ModConfig.HideBodyLog.Value;
            if (_headBool != null) _headBool.Value = ModConfig.HideHeadHolster.Value;
            if (_backBool != null) _backBool.Value = ModConfig.HideBackHolster.Value;
            if (_leftShoulderBool != null) _leftShoulderBool.Value = ModConfig.HideLeftShoulder.Value;
            if (_rightShoulderBool != null) _rightShoulderBool.Value = ModConfig.HideRightShoulder.Value;
            if (_leftUnderarmBool != null) _leftUnderarmBool.Value = ModConfig.HideLeftUnderarm.Value;
            if (_rightUnderarmBool != null) _rightUnderarmBool.Value = ModConfig.HideRightUnderarm.Value;
        }
    }
}
