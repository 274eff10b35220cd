/*
 * Loads settings first, then links BoneLib's level, avatar, grab and grip events to HolsterManager
 * and builds the menu. After that it passes every frame's update and late update to
 * HolsterManager. ModConfig.Initialize must run before anything else reads a preference, because
 * every entry is null until it has run.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System;

[assembly: MelonInfo(typeof(InvisibleHolsters.MainMod), "InvisibleHolsters", InvisibleHolsters.MainMod.Version, null)]

namespace InvisibleHolsters
{
    public class MainMod : MelonMod
    {
        public const string Version = "1.0.9";

        public override void OnInitializeMelon()
        {
            ModConfig.Initialize();
            MelonLogger.Msg("[InvisibleHolsters] v" + Version + " loaded. Keeping holsters and ammo pouches functional while hidden!");
        }

        public override void OnLateInitializeMelon()
        {
            // A failure here is only logged, so the mod still loads. Any events subscribed before
            // the failing line stay subscribed, and the menu may be missing.
            try
            {
                Hooking.OnLevelLoaded += HolsterManager.OnLevelLoaded;
                // The swapped avatar argument is dropped, so HolsterManager works out the new
                // avatar state by itself.
                Hooking.OnSwitchAvatarPostfix += _ => HolsterManager.OnAvatarSwapped();
                Hooking.OnGrabObject += (obj, hand) => HolsterManager.OnObjectGrabbed(obj, hand);
                Hooking.OnGripAttached += (grip, hand) => HolsterManager.OnGripAttached(grip, hand);

                BoneMenuIntegration.SetupMenu();
                MelonLogger.Msg("[InvisibleHolsters] BoneMenu integration initialized.");
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[InvisibleHolsters] Error during LateInitialize: {ex}");
            }
        }

        public override void OnUpdate()
        {
            HolsterManager.OnUpdate();
        }

        public override void OnLateUpdate()
        {
            HolsterManager.OnLateUpdate();
        }

        public override void OnPreferencesLoaded()
        {
            try
            {
                // Reapplies hiding after preferences are reloaded from disk, so edited values take
                // effect without a restart.
                HolsterManager.ApplyAllVisibility();
            }
            catch { }
        }
    }
}
