/*
 * Hides holster, ammo pouch and body log art on the local rig and, when enabled, on other rigs,
 * while keeping weapons and ammo that pass through those parts visible. TrackRig builds a
 * RigTracker per rig that caches the slot art, the pouch renderers and transforms with their
 * original scales, and the body log renderers; the Apply methods then read the config and push
 * renderer and scale state from those caches. Level loads and avatar swaps rebuild every tracker,
 * OnUpdate looks for new or destroyed rigs once a second, and OnLateUpdate can re-hide anything
 * the game turned back on. The grab, slot and hover hooks call FixAmmoVisibility, which detaches
 * and unshrinks ammo and drops it from the pouch caches so later hide passes leave it alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace InvisibleHolsters
{
    public static class HolsterManager
    {
        /// <summary>
        /// Vector3 with sqrMagnitude 3e-8, below both the 0.001 and the 0.5 thresholds used below,
        /// so a transform already set to this scale always counts as collapsed.
        /// </summary>
        public static readonly Vector3 HiddenScale = new Vector3(0.0001f, 0.0001f, 0.0001f);

        /// <summary>
        /// One inventory slot on one rig: its root, its optional art object, the receiver that
        /// holds a weapon, and the renderers to toggle.
        /// </summary>
        private class SlotEntry
        {
            public Transform RootTransform;
            public GameObject ArtObject;
            public InventorySlotReceiver SlotReceiver;
            /// <summary>
            /// Compared against "Head" in ApplyRigHolsters and EnforceHiddenState to leave the head
            /// art's scale and active state untouched.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Evaluated on every apply, so config changes take effect without rebuilding the
            /// tracker; the default hides the slot whenever it is applied.
            /// </summary>
            public Func<bool> ShouldHide = () => true;
            /// <summary>
            /// Scale restored when the slot is shown again, captured once in TrackRig.
            /// </summary>
            public Vector3 ArtOriginalScale = Vector3.one;
            /// <summary>
            /// Filled by CacheSlotRenderers; line and trail renderers are never included.
            /// </summary>
            public readonly List<Renderer> CachedHolsterRenderers = new List<Renderer>();
        }

        /// <summary>
        /// Everything cached for one rig; rebuilt from scratch whenever RefreshAllRigs runs, so all
        /// cached references belong to the rig's current hierarchy.
        /// </summary>
        private class RigTracker
        {
            public RigManager Rig;
            /// <summary>
            /// True only for the rig returned by Player.RigManager; hover reveal touches only local
            /// trackers.
            /// </summary>
            public bool IsLocal;
            public readonly List<SlotEntry> Slots = new List<SlotEntry>();
            public InventoryAmmoReceiver AmmoReceiver;
            /// <summary>
            /// Entries are removed by RemoveFromPouchRenderers and by EnforceHiddenState once they
            /// turn out to belong to ammo or a held item.
            /// </summary>
            public readonly List<Renderer> AmmoPouchRenderers = new List<Renderer>();
            public readonly List<Transform> AmmoPouchArtTransforms = new List<Transform>();
            /// <summary>
            /// Keyed by the GameObject instance id of each entry in AmmoPouchArtTransforms; a
            /// transform without a key is never restored by ApplyRigAmmoPouch.
            /// </summary>
            public readonly Dictionary<int, Vector3> AmmoPouchOriginalScales = new Dictionary<int, Vector3>();
            public PullCordDevice PullCord;
            public GameObject BodyLogObject;
            public readonly List<Renderer> BodyLogRenderers = new List<Renderer>();
            public Vector3 BodyLogOriginalScale = Vector3.one;
        }

        /// <summary>
        /// Shared by every hook; the rig-finding methods and TrackRig add to it, and all Apply and
        /// Enforce passes iterate it.
        /// </summary>
        private static readonly List<RigTracker> _trackers = new List<RigTracker>();
        /// <summary>
        /// Time.time of the last rig scan; not reset on level load, so scans keep the same
        /// one-second rhythm across levels.
        /// </summary>
        private static float _lastScanTime = 0f;
        private const float SCAN_INTERVAL = 1.0f;
        /// <summary>
        /// True from a hover reveal until the hover ends; the guard leaves the local pouch art's
        /// scale alone meanwhile.
        /// </summary>
        private static bool _localPouchAmmoRevealed;

        /// <summary>
        /// Rebuilds every tracker immediately and then schedules three more rebuilds, because rig
        /// parts may appear only after the first frames of a level.
        /// </summary>
        public static void OnLevelLoaded(LevelInfo level)
        {
            try
            {
                _trackers.Clear();
                RefreshAllRigs();
                ApplyAllVisibility();
                MelonCoroutines.Start(CoWaitAndApply());
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Error in OnLevelLoaded: {e}");
            }
        }

        /// <summary>
        /// Cumulative delays: passes run about 0.3 s, 1.3 s and 3.3 s after the level loads, each
        /// rebuilding all trackers before reapplying.
        /// </summary>
        private static IEnumerator CoWaitAndApply()
        {
            yield return new WaitForSeconds(0.3f);
            RefreshAllRigs();
            ApplyAllVisibility();
            
            yield return new WaitForSeconds(1.0f);
            RefreshAllRigs();
            ApplyAllVisibility();
            
            yield return new WaitForSeconds(2.0f);
            RefreshAllRigs();
            ApplyAllVisibility();
        }

        public static void OnAvatarSwapped()
        {
            try
            {
                RefreshAllRigs();
                ApplyAllVisibility();
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Error in OnAvatarSwapped: {e}");
            }
        }

        /// <summary>
        /// Cheap per-frame entry point; rig scanning is throttled to at most once per
        /// SCAN_INTERVAL.
        /// </summary>
        public static void OnUpdate()
        {
            float now = Time.time;
            // With Time.time at 5.2 and a last scan at 4.1 the difference 1.1 passes the check; at
            // 4.9 it is 0.8 and nothing happens.
            if (now - _lastScanTime >= SCAN_INTERVAL)
            {
                _lastScanTime = now;
                ScanForNewRigs();
            }
        }

        /// <summary>
        /// Runs after the game's own Update logic, so anything re-enabled that frame is hidden
        /// again before rendering.
        /// </summary>
        public static void OnLateUpdate()
        {
            if (!ModConfig.AntiCullingGuard.Value) return;
            EnforceHiddenState();
        }

        /// <summary>
        /// Drops all cached state and rebuilds it, so original scales are re-read from the current
        /// hierarchy.
        /// </summary>
        public static void RefreshAllRigs()
        {
            _trackers.Clear();

            // The local rig is always tracked when present; other rigs only when
            // HideForOtherPlayers is on.
            RigManager localRig = Player.RigManager;
            if (localRig != null)
            {
                TrackRig(localRig, isLocal: true);
            }

            if (ModConfig.HideForOtherPlayers.Value)
            {
                ScanForOtherRigs();
            }
        }

        /// <summary>
        /// Incremental maintenance: removes trackers whose rig is gone, re-adds the local rig if
        /// needed, and adds any new remote rigs, without rebuilding trackers that still exist.
        /// </summary>
        private static void ScanForNewRigs()
        {
            try
            {
                bool foundLocal = false;
                // Walks backwards so RemoveAt does not shift an unvisited entry into the current
                // index.
                for (int i = _trackers.Count - 1; i >= 0; i--)
                {
                    var tracker = _trackers[i];
                    if (tracker == null || tracker.Rig == null)
                    {
                        _trackers.RemoveAt(i);
                        continue;
                    }

                    // Check destroyed
                    try
                    {
                        // Touching a destroyed Il2Cpp object can throw instead of returning null,
                        // so both a null gameObject and an exception remove the tracker.
                        if (tracker.Rig.gameObject == null)
                        {
                            _trackers.RemoveAt(i);
                            continue;
                        }
                    }
                    catch
                    {
                        _trackers.RemoveAt(i);
                        continue;
                    }

                    if (tracker.IsLocal) foundLocal = true;
                }

                // Covers the local rig being destroyed and recreated; only then is every tracker
                // reapplied.
                if (!foundLocal && Player.RigManager != null)
                {
                    TrackRig(Player.RigManager, isLocal: true);
                    ApplyAllVisibility();
                }

                if (ModConfig.HideForOtherPlayers.Value)
                {
                    ScanForOtherRigs();
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds every loaded RigManager and tracks those not already tracked; the local rig is
        /// skipped because it is tracked separately with IsLocal set.
        /// </summary>
        private static void ScanForOtherRigs()
        {
            try
            {
                var rigs = UnityEngine.Object.FindObjectsOfType<RigManager>();
                if (rigs == null) return;

                RigManager localRig = Player.RigManager;
                foreach (var rig in rigs)
                {
                    if (rig == null || rig.gameObject == null) continue;
                    if (rig == localRig) continue;

                    bool found = false;
                    // Linear search by reference; with few rigs this stays small.
                    foreach (var t in _trackers)
                    {
                        if (t.Rig == rig) { found = true; break; }
                    }
                    if (!found)
                    {
                        int count = _trackers.Count;
                        TrackRig(rig, isLocal: false);
                        // Applies the tracker at the end of the list, which is where TrackRig
                        // appends a newly built tracker; a rig without an inventory adds none.
                        if (_trackers.Count > count) ApplyRigVisibility(_trackers[_trackers.Count - 1]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True for any renderer that must not be treated as pouch art: line and trail effects,
        /// anything under the avatar or art rig, and anything under a magazine, cartridge, ammo
        /// plug, interactable host or grip, with inactive parents included in the search.
        /// </summary>
        public static bool IsAmmoOrItemRenderer(Renderer r)
        {
            if (r == null) return false;
            if (r is LineRenderer || r is TrailRenderer) return true;

            if (r.GetComponentInParent<Il2CppSLZ.VRMK.Avatar>(true) != null) return true;
            if (r.GetComponentInParent<Il2CppSLZ.Marrow.ArtRig>(true) != null) return true;
            if (r.GetComponentInParent<Il2CppSLZ.Marrow.Magazine>(true) != null) return true;
            if (r.GetComponentInParent<Il2CppSLZ.Marrow.FirearmCartridge>(true) != null) return true;
            if (r.GetComponentInParent<Il2CppSLZ.Marrow.AmmoPlug>(true) != null) return true;
            if (r.GetComponentInParent<Il2CppSLZ.Marrow.InteractableHost>(true) != null) return true;
            if (r.GetComponentInParent<Il2CppSLZ.Marrow.Grip>(true) != null) return true;

            return false;
        }

        /// <summary>
        /// Called when a renderer becomes visible ammo, so no tracker's pouch pass disables it
        /// again.
        /// </summary>
        public static void RemoveFromPouchRenderers(Renderer r)
        {
            if (r == null) return;
            for (int i = 0; i < _trackers.Count; i++)
            {
                _trackers[i].AmmoPouchRenderers.Remove(r);
            }
        }

        /// <summary>
        /// Without this, ApplyRigAmmoPouch and EnforceHiddenState would keep shrinking a transform
        /// that now belongs to a held object.
        /// </summary>
        public static void RemoveFromPouchTransforms(Transform t)
        {
            if (t == null) return;
            for (int i = 0; i < _trackers.Count; i++)
            {
                _trackers[i].AmmoPouchArtTransforms.Remove(t);
            }
        }

        /// <summary>
        /// Builds one tracker from the rig's head receiver, body slots, ammo receiver and special
        /// items; each part sits in its own try so one failing lookup still leaves the others
        /// cached, and the tracker is added even if every part failed.
        /// </summary>
        private static void TrackRig(RigManager rig, bool isLocal)
        {
            if (rig == null || rig.inventory == null) return;

            var tracker = new RigTracker { Rig = rig, IsLocal = isLocal };
            var inv = rig.inventory;

            // Head Slot
            try
            {
                // The head receiver is found under the physics rig head rather than in
                // inventory.bodySlots.
                var headReceiver = rig.physicsRig?.m_head?.GetComponentInChildren<InventorySlotReceiver>(true);
                if (headReceiver != null)
                {
                    var headArt = headReceiver.transform.Find("art")?.gameObject;
                    var entry = new SlotEntry
                    {
                        Name = "Head",
                        ShouldHide = () => ModConfig.HideHolsters.Value && ModConfig.HideHeadHolster.Value,
                        RootTransform = headReceiver.transform,
                        ArtObject = headArt,
                        SlotReceiver = headReceiver
                    };
                    if (entry.ArtObject != null)
                    {
                        entry.ArtOriginalScale = entry.ArtObject.transform.localScale;
                        // A near-zero scale is treated as already hidden, for example HiddenScale
                        // with sqrMagnitude 3e-8, so the art would later be restored to one
                        // instead of staying invisible.
                        if (entry.ArtOriginalScale.sqrMagnitude < 0.001f) entry.ArtOriginalScale = Vector3.one;
                    }
                    CacheSlotRenderers(entry);
                    tracker.Slots.Add(entry);
                }
            }
            catch { }

            // Standard Body Slots
            try
            {
                var bodySlots = inv.bodySlots;
                if (bodySlots != null)
                {
                    // The index chooses which config toggle governs the slot; indices without a
                    // case, such as 1, get a generated name and follow only the master
                    // HideHolsters toggle.
                    for (int i = 0; i < bodySlots.Count; i++)
                    {
                        var sc = bodySlots[i];
                        if (sc == null) continue;

                        string slotName;
                        Func<bool> pred;

                        switch (i)
                        {
                            case 0: // Left Underarm/Hip
                                slotName = "Left Underarm/Hip";
                                pred = () => ModConfig.HideHolsters.Value && ModConfig.HideLeftUnderarm.Value;
                                break;
                            case 2: // Left Shoulder
                                slotName = "Left Shoulder";
                                pred = () => ModConfig.HideHolsters.Value && ModConfig.HideLeftShoulder.Value;
                                break;
                            case 3: // Right Shoulder
                                slotName = "Right Shoulder";
                                pred = () => ModConfig.HideHolsters.Value && ModConfig.HideRightShoulder.Value;
                                break;
                            case 4: // Back
                                slotName = "Back";
                                pred = () => ModConfig.HideHolsters.Value && ModConfig.HideBackHolster.Value;
                                break;
                            case 5: // Right Underarm/Hip
                                slotName = "Right Underarm/Hip";
                                pred = () => ModConfig.HideHolsters.Value && ModConfig.HideRightUnderarm.Value;
                                break;
                            default:
                                slotName = $"BodySlot_{i}";
                                pred = () => ModConfig.HideHolsters.Value;
                                break;
                        }

                        var entry = new SlotEntry
                        {
                            Name = slotName,
                            ShouldHide = pred,
                            RootTransform = sc.transform,
                            ArtObject = sc.art,
                            SlotReceiver = sc.inventorySlotReceiver
                        };
                        // Same collapsed-scale fallback as for the head art.
                        if (entry.ArtObject != null)
                        {
                            entry.ArtOriginalScale = entry.ArtObject.transform.localScale;
                            if (entry.ArtOriginalScale.sqrMagnitude < 0.001f) entry.ArtOriginalScale = Vector3.one;
                        }
                        CacheSlotRenderers(entry);
                        tracker.Slots.Add(entry);
                    }
                }
            }
            catch { }

            // Ammo Pouch
            try
            {
                var ammoReceiver = rig.GetComponentInChildren<InventoryAmmoReceiver>(true);
                if (ammoReceiver != null)
                {
                    tracker.AmmoReceiver = ammoReceiver;

                    // Searches from the receiver's parent so art placed beside the receiver is
                    // found as well as art beneath it.
                    var searchRoot = ammoReceiver.transform.parent ?? ammoReceiver.transform;
                    var renderers = searchRoot.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r == null) continue;
                        // Ammo and items currently sitting in the pouch are skipped, so only the
                        // pouch's own art is cached.
                        if (IsAmmoOrItemRenderer(r)) continue;

                        tracker.AmmoPouchRenderers.Add(r);
                        var t = r.transform;
                        if (!tracker.AmmoPouchArtTransforms.Contains(t))
                        {
                            // The receiver's own transform is never scaled, since shrinking it
                            // would also shrink everything beneath it, ammo included.
                            if (t != ammoReceiver.transform)
                            {
                                tracker.AmmoPouchArtTransforms.Add(t);
                                int id = t.gameObject.GetInstanceID();
                                // The first recorded scale wins; a transform found again keeps its
                                // earlier value.
                                if (!tracker.AmmoPouchOriginalScales.ContainsKey(id))
                                {
                                    var s = t.localScale;
                                    // A transform already at HiddenScale from an earlier pass is
                                    // recorded as Vector3.one rather than as its hidden size.
                                    tracker.AmmoPouchOriginalScales[id] = s.sqrMagnitude < 0.001f ? Vector3.one : s;
                                }
                            }
                        }
                    }

                    // Add any explicit art targets in the ammo pouch
                    try
                    {
                        // Art targets declared on the receiver may lie outside the searched
                        // hierarchy, so they are added with the same rules.
                        var artTargets = ammoReceiver._ammoArtTargets;
                        if (artTargets != null)
                        {
                            foreach (var t in artTargets)
                            {
                                if (t == null) continue;
                                if (!tracker.AmmoPouchArtTransforms.Contains(t))
                                {
                                    tracker.AmmoPouchArtTransforms.Add(t);
                                    int id = t.gameObject.GetInstanceID();
                                    if (!tracker.AmmoPouchOriginalScales.ContainsKey(id))
                                    {
                                        var s = t.localScale;
                                        tracker.AmmoPouchOriginalScales[id] = s.sqrMagnitude < 0.001f ? Vector3.one : s;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Body Log
            try
            {
                var specials = inv.specialItems;
                // Only the first special item is inspected, and only a child named "BodyLog" under
                // its pull cord device is cached.
                if (specials != null && specials.Count > 0 && specials[0] != null)
                {
                    var pullCord = specials[0].GetComponentInChildren<PullCordDevice>(true);
                    if (pullCord != null)
                    {
                        tracker.PullCord = pullCord;
                        var logTransform = pullCord.transform.Find("BodyLog");
                        if (logTransform != null)
                        {
                            tracker.BodyLogObject = logTransform.gameObject;
                            tracker.BodyLogOriginalScale = logTransform.localScale;
                            if (tracker.BodyLogOriginalScale.sqrMagnitude < 0.001f) tracker.BodyLogOriginalScale = Vector3.one;

                            var renderers = logTransform.GetComponentsInChildren<Renderer>(true);
                            foreach (var r in renderers)
                            {
                                // Line and trail renderers under the body log are left alone.
                                if (r != null && !(r is LineRenderer) && !(r is TrailRenderer))
                                {
                                    tracker.BodyLogRenderers.Add(r);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            _trackers.Add(tracker);
        }

        /// <summary>
        /// True when the renderer sits inside the host of the weapon in this receiver; IsChildOf
        /// also counts the host transform itself.
        /// </summary>
        private static bool IsSlottedWeaponRenderer(Renderer r, InventorySlotReceiver receiver)
        {
            if (r == null || receiver == null || receiver._slottedWeapon == null || receiver._slottedWeapon.interactableHost == null) return false;
            return r.transform.IsChildOf(receiver._slottedWeapon.interactableHost.transform);
        }

        /// <summary>
        /// When the slot has an art object, every renderer under it is cached; otherwise the whole
        /// slot root is searched, skipping the slotted weapon, duplicates, and anything under the
        /// avatar or art rig.
        /// </summary>
        private static void CacheSlotRenderers(SlotEntry slot)
        {
            try
            {
                slot.CachedHolsterRenderers.Clear();
                if (slot.ArtObject != null)
                {
                    var renderers = slot.ArtObject.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r != null && !(r is LineRenderer) && !(r is TrailRenderer))
                        {
                            slot.CachedHolsterRenderers.Add(r);
                        }
                    }
                }
                else if (slot.RootTransform != null)
                {
                    var renderers = slot.RootTransform.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r == null || r is LineRenderer || r is TrailRenderer) continue;
                        if (IsSlottedWeaponRenderer(r, slot.SlotReceiver)) continue;
                        if (slot.CachedHolsterRenderers.Contains(r)) continue;
                        // Skip anything belonging to the avatar or the art rig
                        if (r.GetComponentInParent<Il2CppSLZ.VRMK.Avatar>() != null) continue;
                        if (r.GetComponentInParent<Il2CppSLZ.Marrow.ArtRig>() != null) continue;
                        slot.CachedHolsterRenderers.Add(r);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Pushes the current config to every cached part of every tracked rig.
        /// </summary>
        public static void ApplyAllVisibility()
        {
            foreach (var tracker in _trackers)
            {
                ApplyRigVisibility(tracker);
            }
        }

        public static void ApplyHolsterVisibility()
        {
            foreach (var tracker in _trackers)
            {
                ApplyRigHolsters(tracker);
            }
        }

        /// <summary>
        /// With a receiver given, only the tracker holding that exact receiver is updated; with
        /// null, all trackers are.
        /// </summary>
        public static void ApplyAmmoPouchVisibility(InventoryAmmoReceiver specificReceiver = null)
        {
            foreach (var tracker in _trackers)
            {
                if (specificReceiver != null && tracker.AmmoReceiver != specificReceiver) continue;
                ApplyRigAmmoPouch(tracker);
            }
        }

        public static void ApplyBodyLogVisibility()
        {
            foreach (var tracker in _trackers)
            {
                ApplyRigBodyLog(tracker);
            }
        }

        private static void ApplyRigVisibility(RigTracker tracker)
        {
            ApplyRigHolsters(tracker);
            ApplyRigAmmoPouch(tracker);
            ApplyRigBodyLog(tracker);
        }

        /// <summary>
        /// Applies both ways: hidden slots get scale, active state and renderers turned off,
        /// visible slots get their original scale and renderers back.
        /// </summary>
        private static void ApplyRigHolsters(RigTracker tracker)
        {
            if (tracker.Rig == null) return;

            foreach (var slot in tracker.Slots)
            {
                if (slot.RootTransform == null) continue;

                bool hide = slot.ShouldHide();
                bool isHead = (slot.Name == "Head");

                if (slot.ArtObject != null)
                {
                    // Head art keeps its scale and active state and is hidden through its
                    // renderers only.
                    if (!isHead)
                    {
                        slot.ArtObject.transform.localScale = hide ? HiddenScale : slot.ArtOriginalScale;
                        slot.ArtObject.SetActive(!hide);
                    }

                    // Renderers are re-read from the art each time so children added after caching
                    // follow the slot state too.
                    var artRenderers = slot.ArtObject.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in artRenderers)
                    {
                        if (r != null)
                        {
                            r.enabled = !hide;
                            r.shadowCastingMode = hide ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                        }
                    }
                }

                foreach (var r in slot.CachedHolsterRenderers)
                {
                    if (r != null)
                    {
                        r.enabled = !hide;
                        r.shadowCastingMode = hide ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                }

                // Keep the slotted weapon active
                EnsureSlottedWeaponVisible(slot.SlotReceiver);
            }
        }

        /// <summary>
        /// Hidden pouch art is both disabled and shrunk to HiddenScale; shown art is re-enabled and
        /// given its recorded scale.
        /// </summary>
        private static void ApplyRigAmmoPouch(RigTracker tracker)
        {
            if (tracker.AmmoReceiver == null) return;

            bool hide = ModConfig.HideAmmoPouch.Value;

            for (int i = 0; i < tracker.AmmoPouchRenderers.Count; i++)
            {
                var r = tracker.AmmoPouchRenderers[i];
                if (r == null) continue;
                r.enabled = !hide;
                r.shadowCastingMode = hide ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            }

            for (int i = 0; i < tracker.AmmoPouchArtTransforms.Count; i++)
            {
                var t = tracker.AmmoPouchArtTransforms[i];
                if (t == null) continue;

                int id = t.gameObject.GetInstanceID();
                // Transforms without a recorded scale, such as those added by another path, keep
                // their current scale.
                if (tracker.AmmoPouchOriginalScales.TryGetValue(id, out var origScale))
                {
                    t.localScale = hide ? HiddenScale : origScale;
                }
            }
        }

        /// <summary>
        /// Only renderers are toggled; an empty list leaves this with nothing to do.
        /// </summary>
        private static void ApplyRigBodyLog(RigTracker tracker)
        {
            bool hide = ModConfig.HideBodyLog.Value;

            foreach (var r in tracker.BodyLogRenderers)
            {
                if (r != null)
                {
                    r.enabled = !hide;
                    r.shadowCastingMode = hide ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                }
            }
        }

        /// <summary>
        /// One-way guard: only enforces the hidden state and never restores anything, and each
        /// write is skipped when the value already matches.
        /// </summary>
        private static void EnforceHiddenState()
        {
            try
            {
                for (int t = 0; t < _trackers.Count; t++)
                {
                    var tracker = _trackers[t];
                    if (tracker.Rig == null) continue;

                    if (ModConfig.HideHolsters.Value)
                    {
                        for (int i = 0; i < tracker.Slots.Count; i++)
                        {
                            var slot = tracker.Slots[i];
                            // Each slot's own predicate is still checked inside the master toggle,
                            // so a slot whose toggle is off is left alone.
                            if (slot.ShouldHide())
                            {
                                if (slot.ArtObject != null && slot.Name != "Head")
                                {
                                    if (slot.ArtObject.activeSelf) slot.ArtObject.SetActive(false);
                                    if (slot.ArtObject.transform.localScale != HiddenScale)
                                    {
                                        slot.ArtObject.transform.localScale = HiddenScale;
                                    }
                                }
                                for (int r = 0; r < slot.CachedHolsterRenderers.Count; r++)
                                {
                                    var renderer = slot.CachedHolsterRenderers[r];
                                    if (renderer != null && renderer.enabled)
                                    {
                                        renderer.enabled = false;
                                    }
                                }
                            }
                        }
                    }

                    if (ModConfig.HideAmmoPouch.Value)
                    {
                        for (int i = 0; i < tracker.AmmoPouchRenderers.Count; i++)
                        {
                            var r = tracker.AmmoPouchRenderers[i];
                            if (r != null)
                            {
                                // A renderer cached as pouch art can later count as ammo or an
                                // item, for example after being parented under a magazine; it is
                                // removed from the cache, re-enabled, and given scale one if
                                // shrunk.
                                if (IsAmmoOrItemRenderer(r))
                                {
                                    tracker.AmmoPouchRenderers.RemoveAt(i);
                                    // Compensates for RemoveAt so the entry that moved into this
                                    // index is not skipped.
                                    i--;
                                    r.enabled = true;
                                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                                    // Uses 0.5 as the collapsed threshold: HiddenScale
                                    // (sqrMagnitude 3e-8) is reset, while Vector3.one
                                    // (sqrMagnitude 3) is left alone.
                                    if (r.transform.localScale.sqrMagnitude < 0.5f)
                                    {
                                        r.transform.localScale = Vector3.one;
                                    }
                                }
                                else if (r.enabled)
                                {
                                    r.enabled = false;
                                }
                            }
                        }
                        if (!tracker.IsLocal || !_localPouchAmmoRevealed)
                        {
                            for (int i = 0; i < tracker.AmmoPouchArtTransforms.Count; i++)
                            {
                                var pouchTransform = tracker.AmmoPouchArtTransforms[i];
                                if (pouchTransform != null && pouchTransform.localScale != HiddenScale)
                                {
                                    pouchTransform.localScale = HiddenScale;
                                }
                            }
                        }
                    }

                    if (ModConfig.HideBodyLog.Value)
                    {
                        for (int i = 0; i < tracker.BodyLogRenderers.Count; i++)
                        {
                            var r = tracker.BodyLogRenderers[i];
                            if (r != null && r.enabled) r.enabled = false;
                        }
                    }

                // Check held items in hands
                if (tracker.Rig != null && tracker.Rig.physicsRig != null)
                {
                    // Runs for every tracker on every guarded late update, so held objects are
                    // re-fixed each frame.
                    var physics = tracker.Rig.physicsRig;
                    if (physics.leftHand != null) EnsureHandObjectsVisible(physics.leftHand);
                    if (physics.rightHand != null) EnsureHandObjectsVisible(physics.rightHand);
                }
            }
        }
            catch { }
        }

        public static void OnWeaponSlotted(InventorySlotReceiver receiver)
        {
            if (receiver == null) return;
            EnsureSlottedWeaponVisible(receiver);
        }

        /// <summary>
        /// Fixes the hand immediately and again one frame later, since the weapon may finish moving
        /// out of the slot only after this call.
        /// </summary>
        public static void OnWeaponUnslotted(InventorySlotReceiver receiver, Hand hand)
        {
            if (hand != null) EnsureHandObjectsVisible(hand);
            MelonCoroutines.Start(CoEnsureWeaponVisibleNextFrame(hand, receiver));
        }

        private static IEnumerator CoEnsureWeaponVisibleNextFrame(Hand hand, InventorySlotReceiver receiver)
        {
            yield return null;
            if (hand != null) EnsureHandObjectsVisible(hand);
            if (receiver != null) EnsureSlottedWeaponVisible(receiver);
        }

        /// <summary>
        /// Reactivates the slotted weapon's host object if something deactivated it; the weapon's
        /// renderers are not touched.
        /// </summary>
        private static void EnsureSlottedWeaponVisible(InventorySlotReceiver receiver)
        {
            if (receiver == null) return;
            try
            {
                var weaponSlot = receiver._slottedWeapon;
                if (weaponSlot != null && weaponSlot.interactableHost != null)
                {
                    var go = weaponSlot.interactableHost.gameObject;
                    if (go != null && !go.activeSelf) go.SetActive(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the first of magazine, cartridge or ammo plug at or around the object, searching
        /// children before parents, and restores it; any gun found the same way stops the method
        /// with no changes.
        /// </summary>
        public static void FixAmmoVisibility(GameObject go)
        {
            if (go == null) return;
            try
            {
                var gun = go.GetComponentInChildren<Gun>(true) ?? go.GetComponentInParent<Gun>(true);
                if (gun != null) return; // Ignore guns in hand!

                // A magazine is handled as a whole, so its cartridges are never reached by the
                // later branches.
                var mag = go.GetComponentInChildren<Magazine>(true) ?? go.GetComponentInParent<Magazine>(true);
                if (mag != null)
                {
                    FixObjectHierarchyAndRenderers(mag.gameObject);
                    // Calls the game's own bullet display after the hierarchy is fixed, so the
                    // rounds are revealed at normal size.
                    mag.ShowBulletArt();
                    
                    // Also directly fix the individual virtual round art transforms
                    if (mag._firstCartridgeArt != null) FixObjectHierarchyAndRenderers(mag._firstCartridgeArt.gameObject);
                    if (mag._secondCartridgeArt != null) FixObjectHierarchyAndRenderers(mag._secondCartridgeArt.gameObject);
                    return;
                }

                var cart = go.GetComponentInChildren<FirearmCartridge>(true) ?? go.GetComponentInParent<FirearmCartridge>(true);
                if (cart != null)
                {
                    FixObjectHierarchyAndRenderers(cart.gameObject);
                    cart.SetRenderActive(true);
                    return;
                }

                var plug = go.GetComponentInChildren<AmmoPlug>(true) ?? go.GetComponentInParent<AmmoPlug>(true);
                if (plug != null)
                {
                    FixObjectHierarchyAndRenderers(plug.gameObject);
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes an object visible in three passes: detach it from a pouch or shrunken parent,
        /// reset collapsed scales on it and every child, then re-enable its renderers and remove it
        /// from all pouch caches.
        /// </summary>
        private static void FixObjectHierarchyAndRenderers(GameObject targetGo)
        {
            if (targetGo == null) return;

            // 1. Fix object's own parent and scaling
            var t = targetGo.transform;
            if (t.parent != null)
            {
                bool inPouch = t.parent.GetComponentInParent<Il2CppSLZ.Marrow.InventoryAmmoReceiver>() != null;
                // Both the world scale and the parent's own local scale are checked, so a parent
                // shrunk either directly or through an ancestor triggers the detach. Only a
                // near-zero scale counts, so a part that is merely small keeps its children.
                bool parentCollapsed = t.parent.lossyScale.sqrMagnitude < 0.001f || t.parent.localScale.sqrMagnitude < 0.001f;
                
                if (inPouch || parentCollapsed)
                {
                    // Passing true keeps the world position and rotation while the object leaves
                    // the hierarchy.
                    t.SetParent(null, true);
                }
            }
            if (t.localScale.sqrMagnitude < 0.001f) t.localScale = Vector3.one;
            RemoveFromPouchTransforms(t);

            // 2. Fix all transforms in child hierarchy
            var transforms = targetGo.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                var child = transforms[i];
                if (child != null)
                {
                    // Only a collapsed child (sqrMagnitude under 0.001, as HiddenScale) is set to
                    // one; a part modelled small, such as 0.3 on each axis, keeps its scale.
                    if (child.localScale.sqrMagnitude < 0.001f) child.localScale = Vector3.one;
                }
            }

            // 3. Re-enable and fix all child renderers
            var renderers = targetGo.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                if (r is LineRenderer || r is TrailRenderer) continue;

                RemoveFromPouchRenderers(r);
                if (r.transform.localScale.sqrMagnitude < 0.001f) r.transform.localScale = Vector3.one;
                if (!r.enabled) r.enabled = true;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        /// <summary>
        /// Fixes everything the hand may be holding: the attached object, the attached receiver,
        /// and the bodies of its main and temporary joints; each goes through FixAmmoVisibility, so
        /// guns are skipped.
        /// </summary>
        public static void EnsureHandObjectsVisible(Hand hand)
        {
            if (hand == null) return;
            try
            {
                var attachedGo = hand.m_CurrentAttachedGO;
                if (attachedGo != null) FixAmmoVisibility(attachedGo);

                var receiver = hand.AttachedReceiver;
                if (receiver != null && receiver.gameObject != null) FixAmmoVisibility(receiver.gameObject);

                if (hand.joint != null && hand.joint.connectedBody != null)
                {
                    FixAmmoVisibility(hand.joint.connectedBody.gameObject);
                }

                if (hand.tempJoint != null && hand.tempJoint.connectedBody != null)
                {
                    FixAmmoVisibility(hand.tempJoint.connectedBody.gameObject);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shrinks and deactivates the art of the nearest slot container above the receiver; a
        /// later ApplyRigHolsters restores it when that slot's predicate is false.
        /// </summary>
        public static void SuppressSlotHover(InventorySlotReceiver receiver)
        {
            if (receiver == null) return;
            try
            {
                var sc = receiver.GetComponentInParent<SlotContainer>();
                if (sc != null && sc.art != null)
                {
                    sc.art.transform.localScale = HiddenScale;
                    if (sc.art.activeSelf) sc.art.SetActive(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fixes the grabbed object directly, then whatever the hand reports as held, since the two
        /// may differ while the grab is settling.
        /// </summary>
        public static void OnObjectGrabbed(GameObject obj, Hand hand)
        {
            if (obj != null) FixAmmoVisibility(obj);
            if (hand != null) EnsureHandObjectsVisible(hand);
        }

        public static void OnGripAttached(Grip grip, Hand hand)
        {
            if (grip != null && grip.gameObject != null)
            {
                FixAmmoVisibility(grip.gameObject);
            }
            if (hand != null) EnsureHandObjectsVisible(hand);
        }

        public static void OnMagazineGrabbed(Magazine mag, Hand hand)
        {
            if (mag != null) FixAmmoVisibility(mag.gameObject);
            if (hand != null) EnsureHandObjectsVisible(hand);
        }

        public static void OnMagazineClaimed(Magazine mag)
        {
            if (mag != null) FixAmmoVisibility(mag.gameObject);
        }

        /// <summary>
        /// Repeats the hand fix for up to 60 frames after the grab, since the ammo may attach to
        /// the hand only over several frames.
        /// </summary>
        public static void OnHandGrabbedAmmo(Hand hand)
        {
            if (hand == null) return;
            EnsureHandObjectsVisible(hand);
            MelonCoroutines.Start(CoEnsureGrabbedAmmoVisible(hand));
        }

        private static IEnumerator CoEnsureGrabbedAmmoVisible(Hand hand)
        {
            for (int frame = 0; frame < 60; frame++)
            {
                // Unity's null check also ends the loop once the hand object is destroyed.
                if (hand == null) yield break;
                EnsureHandObjectsVisible(hand);
                yield return null;
            }
        }

        /// <summary>
        /// Only acts when both hover reveal and pouch hiding are on; with the pouch visible there
        /// is nothing to reveal.
        /// </summary>
        public static void OnHandHoverBegin()
        {
            if (ModConfig.ShowAmmoOnHover.Value && ModConfig.HideAmmoPouch.Value)
            {
                _localPouchAmmoRevealed = true;
                SetLocalPouchAmmoVisible(true);
            }
        }

        public static void OnHandHoverEnd()
        {
            _localPouchAmmoRevealed = false;
            if (ModConfig.ShowAmmoOnHover.Value && ModConfig.HideAmmoPouch.Value)
            {
                SetLocalPouchAmmoVisible(false);
            }
        }

        /// <summary>
        /// Changes only the scales of the local tracker's pouch art; renderer enabled flags are
        /// left as they are, and transforms without a recorded scale are shown at Vector3.one.
        /// </summary>
        private static void SetLocalPouchAmmoVisible(bool visible)
        {
            foreach (var tracker in _trackers)
            {
                if (tracker.IsLocal && tracker.AmmoReceiver != null)
                {
                    try
                    {
                        for (int i = 0; i < tracker.AmmoPouchArtTransforms.Count; i++)
                        {
                            var t = tracker.AmmoPouchArtTransforms[i];
                            if (t == null) continue;

                            int id = t.gameObject.GetInstanceID();
                            if (visible)
                            {
                                if (tracker.AmmoPouchOriginalScales.TryGetValue(id, out var orig))
                                {
                                    t.localScale = orig;
                                }
                                else
                                {
                                    t.localScale = Vector3.one;
                                }
                            }
                            else
                            {
                                t.localScale = HiddenScale;
                            }
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
