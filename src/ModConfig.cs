/*
 * Holds all of the mod's saved settings in one MelonPreferences category and provides bulk setters
 * that also write the file. Each CreateEntry call takes an identifier, a default, a display name
 * and an optional description. A value already saved under the same identifier takes precedence
 * over the default. The bulk setters only change values; they do not call HolsterManager, so
 * callers must reapply visibility afterwards.
 */
using MelonLoader;

namespace InvisibleHolsters
{
    public static class ModConfig
    {
        /// <summary>
        /// These stay null until Initialize runs. Reading any of them earlier throws a
        /// NullReferenceException.
        /// </summary>
        public static MelonPreferences_Category PrefCategory { get; private set; }
        public static MelonPreferences_Entry<bool> HideHolsters { get; private set; }
        public static MelonPreferences_Entry<bool> HideAmmoPouch { get; private set; }
        public static MelonPreferences_Entry<bool> HideBodyLog { get; private set; }
        public static MelonPreferences_Entry<bool> HideForOtherPlayers { get; private set; }
        public static MelonPreferences_Entry<bool> AntiCullingGuard { get; private set; }
        public static MelonPreferences_Entry<bool> ShowAmmoOnHover { get; private set; }
        public static MelonPreferences_Entry<bool> HideHeadHolster { get; private set; }
        public static MelonPreferences_Entry<bool> HideLeftShoulder { get; private set; }
        public static MelonPreferences_Entry<bool> HideRightShoulder { get; private set; }
        public static MelonPreferences_Entry<bool> HideLeftUnderarm { get; private set; }
        public static MelonPreferences_Entry<bool> HideRightUnderarm { get; private set; }
        public static MelonPreferences_Entry<bool> HideBackHolster { get; private set; }
        public static MelonPreferences_Entry<bool> ShowNotifications { get; private set; }

        public static void Initialize()
        {
            PrefCategory = MelonPreferences.CreateCategory("HolsterHider", "Holster Hider");

            // This is the master holster switch. The per-slot entries below are separate values
            // that SetAllHolsters keeps in step with it.
            HideHolsters = PrefCategory.CreateEntry("HideHolsters", true, "Hide Weapon Holsters",
                "Hides holster visual meshes without removing holster interaction/functionality.");
            HideAmmoPouch = PrefCategory.CreateEntry("HideAmmoPouch", true, "Hide Ammo Pouch & Magazines",
                "Hides ammo pouch and belt magazine meshes while keeping ammo grab functionality fully intact.");
            HideForOtherPlayers = PrefCategory.CreateEntry("HideForOtherPlayers", true, "Hide On Other Players (Fusion)",
                "Also hides holsters and ammo pouches on remote network players in multiplayer.");
            AntiCullingGuard = PrefCategory.CreateEntry("AntiCullingGuard", true, "Anti-Culling Map Guard",
                "Prevents map zone culling and distance culling from un-hiding holsters and pouches when players move far apart.");
            // Off by default, so ammo stays hidden even while a hand hovers over the pouch unless
            // the user turns it on.
            ShowAmmoOnHover = PrefCategory.CreateEntry("ShowAmmoOnHover", false, "Show Ammo When Reaching / Hovering",
                "Temporarily reveals ammo in pouch when your hand hovers over it before grabbing.");
            // Off by default, unlike the holster and pouch toggles, so the body device stays
            // visible on a fresh install.
            HideBodyLog = PrefCategory.CreateEntry("HideBodyLog", false, "Hide BodyLog Device",
                "Hides the bodylog ball mesh on chest/wrist while keeping pullcord functionality.");

            // The head slot defaults to shown, while the other five slots default to hidden.
            HideHeadHolster = PrefCategory.CreateEntry("HideHeadHolster", false, "Hide Head Holster");
            HideLeftShoulder = PrefCategory.CreateEntry("HideLeftShoulder", true, "Hide Left Shoulder Holster");
            HideRightShoulder = PrefCategory.CreateEntry("HideRightShoulder", true, "Hide Right Shoulder Holster");
            HideLeftUnderarm = PrefCategory.CreateEntry("HideLeftUnderarm", true, "Hide Left Hip/Underarm Holster");
            HideRightUnderarm = PrefCategory.CreateEntry("HideRightUnderarm", true, "Hide Right Hip/Underarm Holster");
            HideBackHolster = PrefCategory.CreateEntry("HideBackHolster", true, "Hide Back Holster");

            ShowNotifications = PrefCategory.CreateEntry("ShowNotifications", true, "Show BoneLib Notifications");

            // Writes the file so that newly created entries appear in it at once. The false
            // argument turns off MelonLoader's save message.
            PrefCategory.SaveToFile(false);
        }

        /// <summary>
        /// The head slot is always set to shown, whatever hide is. For example,
        /// SetAllHolsters(true) sets the master switch and the five body slots to true and head to
        /// false, while SetAllHolsters(false) sets all seven to false.
        /// </summary>
        public static void SetAllHolsters(bool hide)
        {
            HideHolsters.Value = hide;
            HideHeadHolster.Value = false;
            HideLeftShoulder.Value = hide;
            HideRightShoulder.Value = hide;
            HideLeftUnderarm.Value = hide;
            HideRightUnderarm.Value = hide;
            HideBackHolster.Value = hide;
            PrefCategory.SaveToFile(false);
        }

        /// <summary>
        /// Like the head slot above, the body device is always set to shown. SetEverything(true)
        /// therefore hides holsters and pouch but shows head and body device.
        /// </summary>
        public static void SetEverything(bool hide)
        {
            SetAllHolsters(hide);
            HideAmmoPouch.Value = hide;
            HideBodyLog.Value = false;
            PrefCategory.SaveToFile(false);
        }
    }
}
