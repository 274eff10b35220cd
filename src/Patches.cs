/*
 * Harmony postfixes on the inventory ammo receiver, the slot receiver and the magazine pass each
 * game event to HolsterManager. Each one runs after the patched method returns, so hiding is
 * applied on top of whatever visual state that method left. Every body sits in a try/catch, so an
 * exception is logged as a warning or dropped and never reaches the game's own call.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using HarmonyLib;
using System;

namespace InvisibleHolsters
{
    /// <summary>
    /// These postfixes share a pattern. Each one does nothing while HideAmmoPouch is off, so
    /// turning the setting off stops any further reapplication on those events.
    /// </summary>
    [HarmonyPatch(typeof(InventoryAmmoReceiver))]
    internal static class AmmoReceiverPatches
    {
        [HarmonyPatch("UpdateAmmoArt")]
        [HarmonyPostfix]
        public static void UpdateAmmoArt_Postfix(InventoryAmmoReceiver __instance)
        {
            try
            {
                if (ModConfig.HideAmmoPouch.Value) HolsterManager.ApplyAmmoPouchVisibility(__instance);
            }
            catch (Exception ex) { MelonLogger.Warning("Error in UpdateAmmoArt postfix: " + ex.Message); }
        }

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void Start_Postfix(InventoryAmmoReceiver __instance)
        {
            try
            {
                if (ModConfig.HideAmmoPouch.Value) HolsterManager.ApplyAmmoPouchVisibility(__instance);
            }
            catch (Exception ex) { MelonLogger.Warning("Error in AmmoReceiver.Start postfix: " + ex.Message); }
        }

        [HarmonyPatch("SwitchMagazine")]
        [HarmonyPostfix]
        public static void SwitchMagazine_Postfix(InventoryAmmoReceiver __instance)
        {
            try
            {
                if (ModConfig.HideAmmoPouch.Value) HolsterManager.ApplyAmmoPouchVisibility(__instance);
            }
            catch (Exception ex) { MelonLogger.Warning("Error in SwitchMagazine postfix: " + ex.Message); }
        }

        [HarmonyPatch("OnHandItemSlot")]
        [HarmonyPostfix]
        public static void OnHandItemSlot_Postfix(InventoryAmmoReceiver __instance)
        {
            try
            {
                if (ModConfig.HideAmmoPouch.Value) HolsterManager.ApplyAmmoPouchVisibility(__instance);
            }
            catch (Exception ex) { MelonLogger.Warning("Error in OnHandItemSlot postfix: " + ex.Message); }
        }

        /// <summary>
        /// This one is not gated by HideAmmoPouch. It always passes the grabbing hand on, so
        /// hand-specific handling such as hover reveal can react whatever the pouch setting is.
        /// </summary>
        [HarmonyPatch("OnHandGrab")]
        [HarmonyPostfix]
        public static void OnHandGrab_Postfix(InventoryAmmoReceiver __instance, Hand hand)
        {
            try
            {
                HolsterManager.OnHandGrabbedAmmo(hand);
            }
            catch (Exception ex) { MelonLogger.Warning("Error in AmmoReceiver.OnHandGrab postfix: " + ex.Message); }
        }

        [HarmonyPatch("OnHandHoverBegin")]
        [HarmonyPostfix]
        public static void OnHandHoverBegin_Postfix(InventoryAmmoReceiver __instance)
        {
            try
            {
                HolsterManager.OnHandHoverBegin();
            }
            catch (Exception ex) { MelonLogger.Warning("Error in AmmoReceiver.OnHandHoverBegin postfix: " + ex.Message); }
        }

        [HarmonyPatch("OnHandHoverEnd")]
        [HarmonyPostfix]
        public static void OnHandHoverEnd_Postfix(InventoryAmmoReceiver __instance)
        {
            try
            {
                HolsterManager.OnHandHoverEnd();
            }
            catch (Exception ex) { MelonLogger.Warning("Error in AmmoReceiver.OnHandHoverEnd postfix: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(InventorySlotReceiver))]
    internal static class SlotReceiverPatches
    {
        /// <summary>
        /// The order matters. The slot must be recorded by OnWeaponSlotted before
        /// ApplyHolsterVisibility runs, so visibility is worked out with the newly holstered weapon
        /// included.
        /// </summary>
        [HarmonyPatch("OnHandDrop")]
        [HarmonyPostfix]
        public static void OnHandDrop_Postfix(InventorySlotReceiver __instance)
        {
            try
            {
                HolsterManager.OnWeaponSlotted(__instance);
                HolsterManager.ApplyHolsterVisibility();
            }
            catch (Exception ex) { MelonLogger.Warning("Error in OnHandDrop postfix: " + ex.Message); }
        }

        /// <summary>
        /// A grab on a slot receiver means a weapon is leaving the holster. The unslot is recorded
        /// first, then visibility is reapplied for the now-empty slot.
        /// </summary>
        [HarmonyPatch("OnHandGrab")]
        [HarmonyPostfix]
        public static void OnHandGrab_Postfix(InventorySlotReceiver __instance, Hand hand)
        {
            try
            {
                HolsterManager.OnWeaponUnslotted(__instance, hand);
                HolsterManager.ApplyHolsterVisibility();
            }
            catch (Exception ex) { MelonLogger.Warning("Error in OnHandGrab postfix: " + ex.Message); }
        }

        /// <summary>
        /// Hover suppression only runs while HideHolsters is on. Any exception is dropped silently,
        /// so a failed suppression leaves the game's normal hover behaviour in place.
        /// </summary>
        [HarmonyPatch("OnHandHoverBegin")]
        [HarmonyPostfix]
        public static void OnHandHoverBegin_Postfix(InventorySlotReceiver __instance, Hand hand)
        {
            try
            {
                if (ModConfig.HideHolsters.Value) HolsterManager.SuppressSlotHover(__instance);
            }
            catch { }
        }
    }

    /// <summary>
    /// Neither magazine postfix checks a setting. HolsterManager gets every magazine grab and
    /// claim, whatever the configuration.
    /// </summary>
    [HarmonyPatch(typeof(Magazine))]
    internal static class MagazinePatches
    {
        [HarmonyPatch("OnGrab")]
        [HarmonyPostfix]
        public static void OnGrab_Postfix(Magazine __instance, Hand hand)
        {
            try
            {
                HolsterManager.OnMagazineGrabbed(__instance, hand);
            }
            catch (Exception ex) { MelonLogger.Warning("Error in Magazine.OnGrab postfix: " + ex.Message); }
        }

        [HarmonyPatch("Claim")]
        [HarmonyPostfix]
        public static void Claim_Postfix(Magazine __instance)
        {
            try
            {
                HolsterManager.OnMagazineClaimed(__instance);
            }
            catch (Exception ex) { MelonLogger.Warning("Error in Magazine.Claim postfix: " + ex.Message); }
        }
    }
}
