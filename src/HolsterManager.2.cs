/*
 * Hides or restores the holster slot art, ammo pouch and body log on player rigs according to
 * config toggles, and keeps magazines held in a hand visible. Level load and avatar swap rebuild a
 * list of per-rig trackers, each caching renderers, transforms and original scales. The apply
 * methods then either zero those scales, deactivate the objects and disable their renderers, or
 * restore them. A once-per-second scan prunes destroyed rigs and adds new ones. When the guard
 * option is on, a late-update pass re-hides anything that became visible again. Grab and hover
 * hooks share two magazine tables keyed by GameObject instance id with the apply paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace InvisibleHolsters
{
    public static class HolsterManager
    {
        /// <summary>
        /// One tracker per rig. RefreshAllRigs rebuilds the whole list, while ScanForNewRigs only
        /// removes destroyed rigs and appends untracked ones.
        /// </summary>
        private static readonly List<RigTracker> _trackers = new();
        /// <summary>
        /// Instance ids of magazine GameObjects marked as held. IsMagazineGrabbed removes an id
        /// once that magazine has no Hand above it, so entries are cleared lazily when queried
        /// rather than on release.
        /// </summary>
        private static readonly HashSet<int> _grabbedMagazineInstanceIds = new();
        /// <summary>
        /// Magazine scales captured the first time each magazine is seen, before it is ever zeroed.
        /// The table is shared across all rigs and cleared only on level load. A captured zero is
        /// stored as one so a later restore cannot leave the magazine invisible.
        /// </summary>
        private static readonly Dictionary<int, Vector3> _magazineOriginalScales = new();
        /// <summary>
        /// Time.time of the last rig scan, compared against SCAN_INTERVAL in OnUpdate.
        /// </summary>
        private static float _lastScanTime = 0f;
        private const float SCAN_INTERVAL = 1f;
        /// <summary>
        /// True while a hover reveal is showing the local pouch magazines. EnforceHiddenState skips
        /// the local rig's pouch while it is set, so the late-update pass does not undo the reveal.
        /// </summary>
        private static bool _localPouchAmmoRevealed;
        /// <summary>
        /// One hideable slot. ShouldHide reads the config each time it is called, so toggles take
        /// effect on the next apply without rebuilding the tracker. ArtOriginalScale is the scale
        /// restored when the slot is shown.
        /// </summary>
        private class SlotEntry
        {
            public string Name = "";
            public Func<bool> ShouldHide = () => true;
            public Transform RootTransform;
            public GameObject ArtObject;
            public Vector3 ArtOriginalScale = Vector3.one;
            public InventorySlotReceiver SlotReceiver;
            /// <summary>
            /// Renderers under the art object and the slot root, minus any weapon that was slotted
            /// when the cache was built.
            /// </summary>
            public readonly List<Renderer> CachedHolsterRenderers = new();
        }
        /// <summary>
        /// Everything cached for one rig. The original scales stored here are the targets used when
        /// un-hiding, so they must be captured before anything is zeroed.
        /// </summary>
        private class RigTracker
        {
            public RigManager Rig;
            public bool IsLocal;
            public readonly List<SlotEntry> Slots = new();
            public InventoryAmmoReceiver AmmoReceiver;
            public readonly List<Renderer> AmmoPouchRenderers = new();
            public readonly List<Transform> AmmoPouchArtTransforms = new();
            public readonly Dictionary<int, Vector3> AmmoPouchOriginalScales = new();
            public PullCordDevice PullCord;
            public GameObject BodyLogObject;
            public readonly List<Renderer> BodyLogRenderers = new();
            public Vector3 BodyLogOriginalScale = Vector3.one;
        }
        /// <summary>
        /// Clears the magazine tables and trackers first, because instance ids and renderers from
        /// the previous level no longer apply. It then rebuilds and applies immediately.
        /// </summary>
        public static void OnLevelLoaded(LevelInfo level)
        {
            try
            {
                _grabbedMagazineInstanceIds.Clear();
                _magazineOriginalScales.Clear();
                _trackers.Clear();
                RefreshAllRigs();
                ApplyAllVisibility();
                // The coroutine repeats refresh and apply at about 0.3 s, 1.3 s (0.3 + 1) and 3.3
                // s (1.3 + 2) after load, picking up rig parts that appear after the first pass.
                MelonCoroutines.Start(CoWaitAndApply());
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Error in OnLevelLoaded: {ex}");
            }
        }
        private static IEnumerator CoWaitAndApply()
        {
            yield return new WaitForSeconds(0.3f);
            RefreshAllRigs();
            ApplyAllVisibility();
            yield return new WaitForSeconds(1f);
            RefreshAllRigs();
            ApplyAllVisibility();
            yield return new WaitForSeconds(2f);
            RefreshAllRigs();
            ApplyAllVisibility();
        }
        public static void OnAvatarSwapped()
        {
            // An avatar swap can replace the rig's renderers, so all trackers are rebuilt rather
            // than reapplied.
            try { RefreshAllRigs(); ApplyAllVisibility(); }
            catch (Exception ex) { MelonLogger.Error($"Error in OnAvatarSwapped: {ex}"); }
        }
        public static void OnUpdate()
        {
            float now = Time.time;
            // Throttles scanning. For example, with the last scan at 10.0, a frame at 10.6 does
            // nothing and a frame at 11.0 scans and stores 11.0.
            if (now - _lastScanTime >= SCAN_INTERVAL) { _lastScanTime = now; ScanForNewRigs(); }
        }
        public static void OnLateUpdate()
        {
            // Re-hiding runs every LateUpdate only while the guard option is enabled; otherwise
            // hidden state is written only by the apply calls.
            if (!ModConfig.AntiCullingGuard.Value) return;
            EnforceHiddenState();
        }
        public static void RefreshAllRigs()
        {
            // Every tracker is discarded, including the local one, so cached renderer lists never
            // outlive a refresh.
            _trackers.Clear();
            RigManager localRig = Player.RigManager;
            if (localRig != null) TrackRig(localRig, isLocal: true);
            if (ModConfig.HideForOtherPlayers.Value) ScanForOtherRigs();
        }
        private static void ScanForNewRigs()
        {
            bool localFound = false;
            // Iterates backwards so RemoveAt does not shift entries that are not yet visited.
            // Destroyed rigs compare equal to null under Unity's equality.
            for (int i = _trackers.Count - 1; i >= 0; i--)
            {
                RigTracker t = _trackers[i];
                if (t.Rig == null || t.Rig.gameObject == null) { _trackers.RemoveAt(i); continue; }
                if (t.IsLocal) localFound = true;
            }
            // If the local rig was lost or never tracked, it is tracked again and every tracker is
            // re-applied.
            if (!localFound && Player.RigManager != null)
            {
                TrackRig(Player.RigManager, isLocal: true);
                ApplyAllVisibility();
            }
            if (ModConfig.HideForOtherPlayers.Value) ScanForOtherRigs();
        }
        private static void ScanForOtherRigs()
        {
            try
            {
                // Scene-wide search for rigs. The local rig and rigs that already have a tracker
                // are skipped below, so each remote rig gets exactly one tracker.
                var allRigs = UnityEngine.Object.FindObjectsOfType<RigManager>();
                if (allRigs == null) return;
                RigManager localRig = Player.RigManager;
                foreach (RigManager rig in allRigs)
                {
                    if (rig == null || rig.gameObject == null) continue;
                    if (rig == localRig) continue;
                    bool tracked = false;
                    foreach (RigTracker t in _trackers) { if (t.Rig == rig) { tracked = true; break; } }
                    if (tracked) continue;
                    // TrackRig adds nothing when the rig or its inventory is null. The count
                    // comparison detects that case, and otherwise the new tracker is the last
                    // entry.
                    int count = _trackers.Count;
                    TrackRig(rig, isLocal: false);
                    if (_trackers.Count > count) ApplyRigVisibility(_trackers[_trackers.Count - 1]);
                }
            }
            catch { }
        }
        /// <summary>
        /// Builds a tracker from four independent sections, each wrapped in its own try so a
        /// failure in one still leaves the others cached. The tracker is added even if every
        /// section finds nothing.
        /// </summary>
        private static void TrackRig(RigManager rig, bool isLocal)
        {
            if (rig == null || rig.inventory == null) return;
            RigTracker tracker = new() { Rig = rig, IsLocal = isLocal };
            Inventory inventory = rig.inventory;
            // ---- Head ----
            try
            {
                InventorySlotReceiver headRcv = rig.physicsRig?.m_head?.GetComponentInChildren<InventorySlotReceiver>(true);
                if (headRcv != null)
                {
                    // The receiver's parent is used as the root, so renderers beside the receiver
                    // are also cached and hidden.
                    Transform headRoot = headRcv.transform.parent ?? headRcv.transform;
                    SlotEntry slot = new()
                    {
                        Name = "Head",
                        ShouldHide = () => ModConfig.HideHolsters.Value && ModConfig.HideHeadHolster.Value,
                        RootTransform = headRoot,
                        SlotReceiver = headRcv
                    };
                    CacheSlotRenderers(slot);
                    tracker.Slots.Add(slot);
                }
            }
            catch { }
            // ---- Body slots ----
            // bodySlots[0] = Left Hip,  bodySlots[2] = Left Shoulder,
            // bodySlots[3] = Right Shoulder, bodySlots[4] = Back, bodySlots[5] = Right Hip
            try
            {
                var bodySlots = inventory.bodySlots;
                if (bodySlots != null)
                {
                    // Maps body slot indices to config toggles. Index 1, and any index above 5,
                    // falls to the default case and obeys only the master toggle; for example, si
                    // = 1 is named "BodySlot_1".
                    for (int si = 0; si < bodySlots.Count; si++)
                    {
                        SlotContainer sc = bodySlots[si];
                        if (sc == null) continue;
                        string slotName; Func<bool> hideCheck;
                        switch (si)
                        {
                            case 0: slotName = "Left Underarm/Hip"; hideCheck = () => ModConfig.HideHolsters.Value && ModConfig.HideLeftUnderarm.Value; break;
                            case 2: slotName = "Left Shoulder"; hideCheck = () => ModConfig.HideHolsters.Value && ModConfig.HideLeftShoulder.Value; break;
                            case 3: slotName = "Right Shoulder"; hideCheck = () => ModConfig.HideHolsters.Value && ModConfig.HideRightShoulder.Value; break;
                            case 4: slotName = "Back"; hideCheck = () => ModConfig.HideHolsters.Value && ModConfig.HideBackHolster.Value; break;
                            case 5: slotName = "Right Underarm/Hip"; hideCheck = () => ModConfig.HideHolsters.Value && ModConfig.HideRightUnderarm.Value; break;
                            default: slotName = $"BodySlot_{si}"; hideCheck = () => ModConfig.HideHolsters.Value; break;
                        }
                        SlotEntry slot = new()
                        {
                            Name = slotName,
                            ShouldHide = hideCheck,
                            RootTransform = sc.transform,
                            ArtObject = sc.art,
                            SlotReceiver = sc.inventorySlotReceiver
                        };
                        // A zero scale captured here is replaced by one, so un-hiding a slot whose
                        // art was already zeroed still makes it visible.
                        if (slot.ArtObject != null) { slot.ArtOriginalScale = slot.ArtObject.transform.localScale; if (slot.ArtOriginalScale == Vector3.zero) slot.ArtOriginalScale = Vector3.one; }
                        CacheSlotRenderers(slot);
                        tracker.Slots.Add(slot);
                    }
                }
            }
            catch { }
            // ---- Ammo Pouch ----
            try
            {
                InventoryAmmoReceiver ammoRecv = rig.GetComponentInChildren<InventoryAmmoReceiver>(true);
                if (ammoRecv != null)
                {
                    tracker.AmmoReceiver = ammoRecv;
                    // The pouch root is the receiver's parent, so sibling meshes are included.
                    Component ammoRoot = ammoRecv.transform.parent ?? ammoRecv.transform;
                    foreach (Renderer r in ammoRoot.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null) continue;
                        tracker.AmmoPouchRenderers.Add(r);
                        Transform t = r.transform;
                        // Each renderer's transform is listed once, and the receiver's own
                        // transform is excluded so zeroing pouch art never scales the receiver
                        // itself.
                        if (!tracker.AmmoPouchArtTransforms.Contains(t) && t != ammoRecv.transform)
                        {
                            tracker.AmmoPouchArtTransforms.Add(t);
                            int id = t.gameObject.GetInstanceID();
                            if (!tracker.AmmoPouchOriginalScales.ContainsKey(id))
                            {
                                Vector3 s = t.localScale;
                                // Zero scale is stored as one, for the same reason as the slot
                                // art.
                                tracker.AmmoPouchOriginalScales[id] = s == Vector3.zero ? Vector3.one : s;
                            }
                        }
                    }
                }
            }
            catch { }
            // ---- Special Items (PullCordDevice — body log) ----
            try
            {
                var specialItems = inventory.specialItems;
                // Only the first special item is searched for the pull cord.
                if (specialItems != null && specialItems.Count > 0 && specialItems[0] != null)
                {
                    PullCordDevice pullCord = specialItems[0].GetComponentInChildren<PullCordDevice>(true);
                    if (pullCord != null)
                    {
                        tracker.PullCord = pullCord;
                        // Looks for a child named "BodyLog". If it is absent, no object is scaled
                        // or deactivated, and renderers are collected from the whole pull cord
                        // instead.
                        Transform bodyLogTf = pullCord.transform.Find("BodyLog");
                        if (bodyLogTf != null) { tracker.BodyLogObject = bodyLogTf.gameObject; tracker.BodyLogOriginalScale = bodyLogTf.localScale; if (tracker.BodyLogOriginalScale == Vector3.zero) tracker.BodyLogOriginalScale = Vector3.one; }
                        foreach (Renderer r in (bodyLogTf ?? pullCord.transform).GetComponentsInChildren<Renderer>(true))
                        {
                            if (r != null) tracker.BodyLogRenderers.Add(r);
                        }
                    }
                }
            }
            catch { }
            _trackers.Add(tracker);
        }
        /// <summary>
        /// Collects art renderers first, then root renderers, using Contains to avoid duplicates.
        /// Renderers inside the currently slotted weapon are left out. A weapon slotted later is
        /// still inside the cached list, which is why the apply and enforce paths check the slotted
        /// weapon again each time.
        /// </summary>
        private static void CacheSlotRenderers(SlotEntry slot)
        {
            slot.CachedHolsterRenderers.Clear();
            if (slot.ArtObject != null) foreach (Renderer r in slot.ArtObject.GetComponentsInChildren<Renderer>(true)) if (r != null) slot.CachedHolsterRenderers.Add(r);
            Transform weapon = slot.SlotReceiver != null && slot.SlotReceiver._slottedWeapon != null && slot.SlotReceiver._slottedWeapon.interactableHost != null && slot.SlotReceiver._slottedWeapon.interactableHost.marrowEntity != null ? slot.SlotReceiver._slottedWeapon.interactableHost.marrowEntity.transform : null;
            if (slot.RootTransform != null) foreach (Renderer r in slot.RootTransform.GetComponentsInChildren<Renderer>(true)) if (r != null && !slot.CachedHolsterRenderers.Contains(r) && (weapon == null || !r.transform.IsChildOf(weapon))) slot.CachedHolsterRenderers.Add(r);
        }
        /// <summary>
        /// Public entry points re-apply one category, or all categories, across every tracker, for
        /// example after a config change.
        /// </summary>
        public static void ApplyAllVisibility() { foreach (RigTracker t in _trackers) ApplyRigVisibility(t); }
        public static void ApplyHolsterVisibility() { foreach (RigTracker t in _trackers) ApplyRigHolsters(t); }
        /// <summary>
        /// A null receiver means all trackers; otherwise only the tracker owning that receiver is
        /// updated.
        /// </summary>
        public static void ApplyAmmoPouchVisibility(InventoryAmmoReceiver specificReceiver = null)
        {
            foreach (RigTracker t in _trackers)
            {
                if (specificReceiver != null && t.AmmoReceiver != specificReceiver) continue;
                ApplyRigAmmoPouch(t);
            }
        }
        public static void ApplyBodyLogVisibility() { foreach (RigTracker t in _trackers) ApplyRigBodyLog(t); }
        private static void ApplyRigVisibility(RigTracker tracker)
        {
            ApplyRigHolsters(tracker);
            ApplyRigAmmoPouch(tracker);
            ApplyRigBodyLog(tracker);
        }
        /// <summary>
        /// For each slot, the art is zeroed, deactivated and its renderers disabled, or the reverse
        /// with ArtOriginalScale. Cached renderers are then toggled, except those inside the weapon
        /// slotted right now.
        /// </summary>
        private static void ApplyRigHolsters(RigTracker tracker)
        {
            if (tracker.Rig == null) return;
            foreach (SlotEntry slot in tracker.Slots)
            {
                if (slot.RootTransform == null) continue;
                bool hide = slot.ShouldHide();
                if (slot.ArtObject != null)
                {
                    slot.ArtObject.transform.localScale = hide ? Vector3.zero : slot.ArtOriginalScale;
                    slot.ArtObject.SetActive(!hide);
                    foreach (Renderer r in slot.ArtObject.GetComponentsInChildren<Renderer>(true))
                        if (r != null) { r.enabled = !hide; r.shadowCastingMode = hide ? ShadowCastingMode.Off : ShadowCastingMode.On; }
                }
                Transform slottedWeaponTransform = null;
                if (slot.SlotReceiver != null && slot.SlotReceiver._slottedWeapon != null)
                {
                    InteractableHost host = slot.SlotReceiver._slottedWeapon.interactableHost;
                    if (host != null && host.marrowEntity != null) slottedWeaponTransform = host.marrowEntity.transform;
                }
                foreach (Renderer r in slot.CachedHolsterRenderers)
                {
                    if (r == null) continue;
                    // The slotted weapon's renderers are forced on even while the holster is
                    // hidden. Their shadow mode is left unchanged.
                    if (slottedWeaponTransform != null && r.transform.IsChildOf(slottedWeaponTransform)) { r.enabled = true; continue; }
                    r.enabled = !hide;
                    r.shadowCastingMode = hide ? ShadowCastingMode.Off : ShadowCastingMode.On;
                }
            }
        }
        /// <summary>
        /// Applies the HideAmmoPouch toggle to pouch renderers, art scales, magazine arts and ammo
        /// art targets. Held objects are kept visible at each step.
        /// </summary>
        private static void ApplyRigAmmoPouch(RigTracker tracker)
        {
            InventoryAmmoReceiver ammoRecv = tracker.AmmoReceiver;
            if (ammoRecv == null) return;
            bool hide = ModConfig.HideAmmoPouch.Value;
            foreach (Renderer r in tracker.AmmoPouchRenderers)
            { if (r == null) continue; if (IsGrabbedObjectRenderer(r)) { r.enabled = true; continue; } r.enabled = !hide; r.shadowCastingMode = hide ? ShadowCastingMode.Off : ShadowCastingMode.On; }
            foreach (Transform t in tracker.AmmoPouchArtTransforms)
            { if (t == null) continue; int id = t.gameObject.GetInstanceID(); if (tracker.AmmoPouchOriginalScales.TryGetValue(id, out Vector3 o)) t.localScale = hide ? Vector3.zero : o; }
            try
            {
                Il2CppSystem.Collections.Generic.List<Magazine> mags = ammoRecv._magazineArts;
                if (mags != null)
                    foreach (Magazine mag in mags)
                    {
                        if (mag == null) continue;
                        bool isGrabbed = IsMagazineGrabbed(mag);
                        int id = mag.gameObject.GetInstanceID();
                        // Captures the magazine's scale on first sight, before the hide branch can
                        // zero it.
                        if (!_magazineOriginalScales.ContainsKey(id))
                        {
                            Vector3 s = mag.transform.localScale;
                            _magazineOriginalScales[id] = s == Vector3.zero ? Vector3.one : s;
                        }
                        // A held magazine gets its recorded scale back, and an unheld one is
                        // zeroed when hiding. An unheld magazine while showing keeps whatever
                        // scale it has.
                        if (isGrabbed)
                        {
                            if (_magazineOriginalScales.TryGetValue(id, out Vector3 restoreScale))
                                mag.transform.localScale = restoreScale;
                        }
                        else if (hide)
                        {
                            mag.transform.localScale = Vector3.zero;
                        }
                        foreach (Renderer r in mag.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r == null) continue;
                            // Visible when held or when not hiding. For example, with hide set, a
                            // held magazine stays enabled while the others are disabled.
                            r.enabled = isGrabbed || !hide;
                            r.shadowCastingMode = isGrabbed || !hide ? ShadowCastingMode.On : ShadowCastingMode.Off;
                        }
                    }
            }
            catch { }
            try
            { Il2CppReferenceArray<Transform> targets = ammoRecv._ammoArtTargets; if (targets != null) foreach (Transform t in targets) { if (t == null) continue; foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) { if (r == null) continue; if (IsGrabbedObjectRenderer(r)) continue; r.enabled = !hide; r.shadowCastingMode = hide ? ShadowCastingMode.Off : ShadowCastingMode.On; } } }
            catch { }
        }
        /// <summary>
        /// Scales, activates and enables the body log renderers from the one toggle, restoring
        /// BodyLogOriginalScale when shown.
        /// </summary>
        private static void ApplyRigBodyLog(RigTracker tracker)
        {
            bool hide = ModConfig.HideBodyLog.Value;
            if (tracker.BodyLogObject != null) { tracker.BodyLogObject.transform.localScale = hide ? Vector3.zero : tracker.BodyLogOriginalScale; tracker.BodyLogObject.SetActive(!hide); }
            foreach (Renderer r in tracker.BodyLogRenderers) { if (r == null) continue; r.enabled = !hide; r.shadowCastingMode = hide ? ShadowCastingMode.Off : ShadowCastingMode.On; }
        }
        /// <summary>
        /// Only pushes toward hidden and never restores. Each write is guarded by a check of the
        /// current state, so frames where nothing changed do no sets. The holster section requires
        /// the master toggle and then each slot's own ShouldHide.
        /// </summary>
        private static void EnforceHiddenState()
        {
            for (int i = 0; i < _trackers.Count; i++)
            {
                RigTracker tracker = _trackers[i]; if (tracker.Rig == null) continue;
                if (ModConfig.HideHolsters.Value)
                {
                    for (int j = 0; j < tracker.Slots.Count; j++)
                    {
                        SlotEntry slot = tracker.Slots[j]; if (!slot.ShouldHide()) continue;
                        if (slot.ArtObject != null) { if (slot.ArtObject.activeSelf) slot.ArtObject.SetActive(false); if (slot.ArtObject.transform.localScale != Vector3.zero) slot.ArtObject.transform.localScale = Vector3.zero; }
                        Transform slottedWeaponTransform = null;
                        if (slot.SlotReceiver != null && slot.SlotReceiver._slottedWeapon != null) { InteractableHost host = slot.SlotReceiver._slottedWeapon.interactableHost; if (host != null && host.marrowEntity != null) slottedWeaponTransform = host.marrowEntity.transform; }
                        // The current slotted weapon is checked per renderer, so a weapon
                        // holstered after caching is not hidden.
                        for (int k = 0; k < slot.CachedHolsterRenderers.Count; k++) { Renderer r = slot.CachedHolsterRenderers[k]; if (r == null || !r.enabled) continue; if (slottedWeaponTransform != null && r.transform.IsChildOf(slottedWeaponTransform)) continue; r.enabled = false; }
                    }
                }
                // The local rig's pouch is left alone while a hover reveal is active.
                if (ModConfig.HideAmmoPouch.Value && !(tracker.IsLocal && _localPouchAmmoRevealed))
                {
                    for (int j = 0; j < tracker.AmmoPouchRenderers.Count; j++) { Renderer r = tracker.AmmoPouchRenderers[j]; if (r == null || !r.enabled) continue; if (IsGrabbedObjectRenderer(r)) continue; r.enabled = false; }
                    for (int j = 0; j < tracker.AmmoPouchArtTransforms.Count; j++) { Transform t = tracker.AmmoPouchArtTransforms[j]; if (t == null) continue; if (t.localScale != Vector3.zero) t.localScale = Vector3.zero; }
                    // Unheld pouch magazines are zeroed and their renderers disabled; held ones
                    // are skipped.
                    if (tracker.AmmoReceiver != null && tracker.AmmoReceiver._magazineArts != null)
                    { var mags = tracker.AmmoReceiver._magazineArts; for (int j = 0; j < mags.Count; j++) { var m = mags[j]; if (m == null) continue; bool isGrabbed = IsMagazineGrabbed(m); if (isGrabbed) continue; if (m.transform.localScale != Vector3.zero) m.transform.localScale = Vector3.zero; foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true)) { if (r == null || !r.enabled) continue; r.enabled = false; } } }
                }
                if (ModConfig.HideBodyLog.Value)
                {
                    if (tracker.BodyLogObject != null) { if (tracker.BodyLogObject.activeSelf) tracker.BodyLogObject.SetActive(false); if (tracker.BodyLogObject.transform.localScale != Vector3.zero) tracker.BodyLogObject.transform.localScale = Vector3.zero; }
                    for (int j = 0; j < tracker.BodyLogRenderers.Count; j++) { Renderer r = tracker.BodyLogRenderers[j]; if (r == null || !r.enabled) continue; r.enabled = false; }
                }
            }
        }
        /// <summary>
        /// Hides every renderer under the receiver's parent, except the slotted weapon, and zeroes
        /// and deactivates the container art. It does not read any config and does not consult the
        /// trackers.
        /// </summary>
        public static void SuppressSlotHover(InventorySlotReceiver receiver)
        {
            if (receiver == null) return;
            try
            {
                Transform slotRoot = receiver.transform.parent ?? receiver.transform;
                Transform keepVisible = null;
                if (receiver._slottedWeapon != null && receiver._slottedWeapon.interactableHost != null && receiver._slottedWeapon.interactableHost.marrowEntity != null) keepVisible = receiver._slottedWeapon.interactableHost.marrowEntity.transform;
                foreach (Renderer r in slotRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (keepVisible != null && r.transform.IsChildOf(keepVisible)) { r.enabled = true; continue; }
                    r.enabled = false;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                // Looks for the container on the slot root first, then on the receiver's
                // ancestors.
                SlotContainer sc = slotRoot.GetComponent<SlotContainer>() ?? receiver.GetComponentInParent<SlotContainer>();
                if (sc != null && sc.art != null) { sc.art.transform.localScale = Vector3.zero; if (sc.art.activeSelf) sc.art.SetActive(false); }
            }
            catch { }
        }
        /// <summary>
        /// Finds a magazine on or above the grabbed object, marks its id as held, and restores its
        /// recorded scale, or one if none was recorded, then enables its renderers. Every renderer
        /// under the grabbed object is enabled as well, whether or not a magazine was found.
        /// </summary>
        public static void OnObjectGrabbed(GameObject obj, Hand hand)
        {
            if (obj == null) return;
            try
            {
                Magazine mag = obj.GetComponentInChildren<Magazine>(true) ?? obj.GetComponentInParent<Magazine>(true);
                if (mag != null)
                {
                    int id = mag.gameObject.GetInstanceID();
                    _grabbedMagazineInstanceIds.Add(id);
                    if (_magazineOriginalScales.TryGetValue(id, out Vector3 restoreScale))
                        mag.transform.localScale = restoreScale;
                    else
                        mag.transform.localScale = Vector3.one;
                    foreach (Renderer r in mag.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r != null) { r.enabled = true; r.shadowCastingMode = ShadowCastingMode.On; }
                    }
                }
                foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null) { r.enabled = true; r.shadowCastingMode = ShadowCastingMode.On; }
                }
            }
            catch (Exception ex) { MelonLogger.Warning("Error in OnObjectGrabbed: " + ex.Message); }
        }
        /// <summary>
        /// The visibility work is deferred to a coroutine so that it runs after the attachment
        /// exists.
        /// </summary>
        public static void OnHandGrabbedAmmo(Hand hand)
        {
            if (hand == null) return;
            MelonCoroutines.Start(CoEnsureGrabbedAmmoVisible(hand));
        }
        private static IEnumerator CoEnsureGrabbedAmmoVisible(Hand hand)
        {
            yield return null; // wait one frame for hand to register the attachment
            try
            {
                if (hand != null)
                {
                    // Every magazine under the hand is marked held and restored the same way as in
                    // OnObjectGrabbed.
                    foreach (Magazine mag in hand.GetComponentsInChildren<Magazine>(true))
                    {
                        if (mag == null) continue;
                        int id = mag.gameObject.GetInstanceID();
                        _grabbedMagazineInstanceIds.Add(id);
                        if (_magazineOriginalScales.TryGetValue(id, out Vector3 restoreScale))
                            mag.transform.localScale = restoreScale;
                        else
                            mag.transform.localScale = Vector3.one;
                        foreach (Renderer r in mag.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r != null) { r.enabled = true; r.shadowCastingMode = ShadowCastingMode.On; }
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// The reveal flag is set only when both hover-reveal and pouch hiding are enabled.
        /// </summary>
        public static void OnHandHoverBegin()
        {
            if (ModConfig.ShowAmmoOnHover.Value && ModConfig.HideAmmoPouch.Value) { _localPouchAmmoRevealed = true; SetLocalPouchAmmoVisible(true); }
        }
        public static void OnHandHoverEnd()
        {
            // The flag is cleared unconditionally, so turning an option off during a hover cannot
            // leave it set.
            _localPouchAmmoRevealed = false;
            if (ModConfig.ShowAmmoOnHover.Value && ModConfig.HideAmmoPouch.Value) SetLocalPouchAmmoVisible(false);
        }
        /// <summary>
        /// Shows or zeroes only the local rig's pouch magazines, skipping held ones. Shown
        /// magazines use the recorded scale, or one if none was recorded.
        /// </summary>
        private static void SetLocalPouchAmmoVisible(bool visible)
        {
            foreach (RigTracker t in _trackers)
            {
                if (!t.IsLocal || t.AmmoReceiver == null) continue;
                try
                {
                    var mags = t.AmmoReceiver._magazineArts;
                    if (mags != null)
                        foreach (Magazine mag in mags)
                        {
                            if (mag == null) continue;
                            if (IsMagazineGrabbed(mag)) continue;
                            int id = mag.gameObject.GetInstanceID();
                            if (visible)
                            {
                                if (_magazineOriginalScales.TryGetValue(id, out Vector3 s)) mag.transform.localScale = s;
                                else mag.transform.localScale = Vector3.one;
                            }
                            else { mag.transform.localScale = Vector3.zero; }
                            foreach (Renderer r in mag.GetComponentsInChildren<Renderer>(true))
                            { if (r != null) { r.enabled = visible; r.shadowCastingMode = visible ? ShadowCastingMode.On : ShadowCastingMode.Off; } }
                        }
                }
                catch { }
            }
        }
        /// <summary>
        /// Has a side effect: a magazine with no Hand among its ancestors loses its held mark
        /// before the lookup, so it reports held only while actually in a hand.
        /// </summary>
        private static bool IsMagazineGrabbed(Magazine mag)
        { if (mag == null) return false; if (mag.GetComponentInParent<Hand>() == null) _grabbedMagazineInstanceIds.Remove(mag.gameObject.GetInstanceID()); return _grabbedMagazineInstanceIds.Contains(mag.gameObject.GetInstanceID()); }
        /// <summary>
        /// For each held id, walks up from the renderer. At the first ancestor matching that id, it
        /// returns whether a Hand is above it. The cost is roughly the number of held ids times the
        /// hierarchy depth.
        /// </summary>
        private static bool IsGrabbedObjectRenderer(Renderer r)
        { if (r == null) return false; foreach (int id in _grabbedMagazineInstanceIds) for (Transform t = r.transform; t != null; t = t.parent) if (t.gameObject.GetInstanceID() == id) return t.GetComponentInParent<Hand>() != null; return false; }
    }
}
