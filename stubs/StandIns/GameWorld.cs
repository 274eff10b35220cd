/*
 * Stand-in for the game's own part: it spawns player rigs built from the stand-in types, loads
 * levels, swaps avatars, culls, and shows a rig's art again as the game does, raising BoneLib's
 * hooks where the game raises them.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace StandInGame
{
    public static class GameWorld
    {
        private const string LocalName = "player";

        public static RigManager[] Rigs => Object.FindObjectsOfType<RigManager>();

        public static RigManager FindRig(string name) => Rigs.FirstOrDefault(r => r.gameObject.name == name);

        /// <summary>Spawns the local rig when there is none, then raises the level-loaded hook.</summary>
        public static void LoadLevel()
        {
            if (Player.RigManager == null) SpawnRig(LocalName, true);
            Hooking.LevelLoaded(new LevelInfo());
        }

        /// <summary>The local rig is destroyed and a new one spawned, with no level load.</summary>
        public static void Respawn()
        {
            if (Player.RigManager != null) Object.Destroy(Player.RigManager.gameObject);
            SpawnRig(LocalName, true);
        }

        /// <summary>The game shows the local rig's holster art again, then raises the avatar hook.</summary>
        public static void SwapAvatar()
        {
            var rig = Player.RigManager;
            foreach (var part in Parts(rig).Where(p => p.Part == "head" || p.Part.StartsWith("slot "))) Show(part.Art);
            Hooking.AvatarSwitched(rig.GetComponentInChildren<Avatar>(true));
        }

        /// <summary>Culling turns the art and renderers of every rig back on.</summary>
        public static void Cull()
        {
            foreach (var rig in Rigs)
            {
                foreach (var part in Parts(rig).Where(p => p.Part != "avatar")) Show(part.Art);
            }
        }

        public static RigManager SpawnRig(string name, bool local)
        {
            var root = new GameObject(name);
            var rig = root.AddComponent<RigManager>();
            rig.inventory = root.AddComponent<Inventory>();

            var physics = rig.physicsRig = Child(root, "PhysicsRig").AddComponent<PhysicsRig>();
            physics.m_head = Child(physics.gameObject, "Head").transform;
            var headSlot = Child(physics.m_head.gameObject, "HeadSlot");
            headSlot.AddComponent<InventorySlotReceiver>();
            Art(headSlot, "art");
            physics.leftHand = NewHand(physics.gameObject, "LeftHand");
            physics.rightHand = NewHand(physics.gameObject, "RightHand");
            var pistol = Child(physics.rightHand.gameObject, "pistol");
            pistol.AddComponent<Gun>();
            pistol.AddComponent<WeaponSlot>().interactableHost = pistol.AddComponent<InteractableHost>();
            pistol.AddComponent<Grip>();
            pistol.AddComponent<Rigidbody>();
            pistol.AddComponent<MeshRenderer>();
            physics.rightHand.m_CurrentAttachedGO = pistol;
            physics.rightHand.joint.connectedBody = pistol.GetComponent<Rigidbody>();

            var avatar = Child(root, "Avatar");
            avatar.AddComponent<Avatar>();
            Art(avatar, "Body");

            var slotsRoot = Child(root, "BodySlots");
            var slots = new SlotContainer[6];
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = slots[i] = Child(slotsRoot, "BodySlot" + i).AddComponent<SlotContainer>();
                slot.art = Art(slot.gameObject, "art");
                slot.inventorySlotReceiver = Child(slot.gameObject, "receiver").AddComponent<InventorySlotReceiver>();
            }
            rig.inventory.bodySlots = new Il2CppReferenceArray<SlotContainer>(slots);

            var pouch = Child(root, "AmmoPouch");
            Art(pouch, "pouch");
            var receiver = Child(pouch, "receiver").AddComponent<InventoryAmmoReceiver>();
            receiver._ammoArtTargets = new Il2CppReferenceArray<Transform>(new[] { NewMagazine("ammo", receiver.transform).transform });

            var bodyLogItem = Child(root, "BodyLogItem");
            var pullCord = Child(bodyLogItem, "PullCord");
            pullCord.AddComponent<PullCordDevice>();
            Art(pullCord, "BodyLog");
            rig.inventory.specialItems = new Il2CppReferenceArray<GameObject>(new[] { bodyLogItem });

            if (local) Player.RigManager = rig;
            return rig;
        }

        /// <summary>A magazine with its own renderer and two cartridge arts.</summary>
        public static Magazine NewMagazine(string name, Transform parent)
        {
            var magazine = Art(parent.gameObject, name).AddComponent<Magazine>();
            magazine.gameObject.AddComponent<Rigidbody>();
            magazine.gameObject.AddComponent<Grip>();
            magazine._firstCartridgeArt = Art(magazine.gameObject, "round1").transform;
            magazine._secondCartridgeArt = Art(magazine.gameObject, "round2").transform;
            return magazine;
        }

        /// <summary>
        /// The rig's visible parts as the game built them: head, slot 0 to slot 5, pouch, ammo,
        /// bodylog and avatar.
        /// </summary>
        public static IEnumerable<(string Part, GameObject Art)> Parts(RigManager rig)
        {
            var head = rig.physicsRig.m_head.GetComponentInChildren<InventorySlotReceiver>(true);
            yield return ("head", head.transform.Find("art").gameObject);
            for (int i = 0; i < rig.inventory.bodySlots.Count; i++) yield return ("slot " + i, rig.inventory.bodySlots[i].art);
            var receiver = rig.GetComponentInChildren<InventoryAmmoReceiver>(true);
            yield return ("pouch", receiver.transform.parent.Find("pouch").gameObject);
            foreach (var target in receiver._ammoArtTargets) yield return ("ammo", target.gameObject);
            var pullCord = rig.inventory.specialItems[0].GetComponentInChildren<PullCordDevice>(true);
            yield return ("bodylog", pullCord.transform.Find("BodyLog").gameObject);
            yield return ("avatar", rig.GetComponentInChildren<Avatar>(true).gameObject);
        }

        /// <summary>Shows a part again: active, at full size, with every renderer under it on.</summary>
        public static void Show(GameObject art)
        {
            art.SetActive(true);
            art.transform.localScale = Vector3.one;
            foreach (var r in art.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }

        /// <summary>
        /// Shown when one of its renderers is on, on an object active in the hierarchy whose world
        /// scale is not collapsed.
        /// </summary>
        public static bool IsShown(GameObject obj)
        {
            return obj.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled && r.gameObject.activeInHierarchy && r.transform.lossyScale.sqrMagnitude >= 0.001f);
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static GameObject Art(GameObject parent, string name)
        {
            var art = Child(parent, name);
            art.AddComponent<MeshRenderer>();
            return art;
        }

        private static Hand NewHand(GameObject parent, string name)
        {
            var hand = Child(parent, name).AddComponent<Hand>();
            hand.joint = hand.gameObject.AddComponent<ConfigurableJoint>();
            return hand;
        }
    }
}
