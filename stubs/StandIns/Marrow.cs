/*
 * Stand-in for the game's types (Il2CppSLZ.Marrow, Il2CppSLZ.VRMK, Il2CppSLZ.Bonelab) and the
 * Il2CppInterop array type. The methods that the mod patches are the game's actions, done plainly
 * on the stand-in scene; they are never inlined, so the Harmony patches take effect.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoneLib;
using StandInGame;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        /// <summary>
        /// The stub holds the given managed array itself, so later writes to that array show
        /// through; the Il2CppInterop constructor copies the elements into a new IL2CPP array
        /// instead.
        /// </summary>
        public Il2CppReferenceArray(T[] items) => _items = items;

        public int Count => _items.Length;
        /// <summary>
        /// Read only in this stub, while Il2CppInterop's indexer also sets elements.
        /// </summary>
        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour { }
}

namespace Il2CppSLZ.Bonelab
{
    public class PullCordDevice : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow
{
    using Il2CppInterop.Runtime.InteropTypes.Arrays;

    public class RigManager : MonoBehaviour
    {
        public Inventory inventory;
        public PhysicsRig physicsRig;
    }

    public class Inventory : MonoBehaviour
    {
        public Il2CppReferenceArray<SlotContainer> bodySlots;
        public Il2CppReferenceArray<GameObject> specialItems;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head;
        public Hand leftHand;
        public Hand rightHand;
    }

    public class SlotContainer : MonoBehaviour
    {
        public GameObject art;
        public InventorySlotReceiver inventorySlotReceiver;
    }

    public class InventorySlotReceiver : MonoBehaviour
    {
        public WeaponSlot _slottedWeapon;

        /// <summary>The hand lets go of its weapon into this empty slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandDrop(Hand hand)
        {
            var weapon = hand.m_CurrentAttachedGO == null ? null : hand.m_CurrentAttachedGO.GetComponent<WeaponSlot>();
            if (weapon == null || _slottedWeapon != null) return;
            hand.Detach();
            weapon.transform.SetParent(transform, false);
            _slottedWeapon = weapon;
        }

        /// <summary>The hand takes the slotted weapon out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandGrab(Hand hand)
        {
            if (_slottedWeapon == null) return;
            var weapon = _slottedWeapon.interactableHost.gameObject;
            _slottedWeapon = null;
            weapon.transform.SetParent(hand.transform, false);
            hand.Attach(weapon);
        }

        /// <summary>A hand near the slot shows the slot's art.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandHoverBegin(Hand hand)
        {
            GameWorld.Show(GetComponentInParent<SlotContainer>().art);
        }
    }

    public class WeaponSlot : MonoBehaviour
    {
        public InteractableHost interactableHost;
    }

    public class InteractableHost : MonoBehaviour { }

    public class InventoryAmmoReceiver : MonoBehaviour
    {
        public Il2CppReferenceArray<Transform> _ammoArtTargets;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() => ShowArt();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAmmoArt() => ShowArt();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchMagazine() => ShowArt();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandItemSlot() => ShowArt();

        /// <summary>The hand takes a magazine: one is claimed under the ammo art and attached to the hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandGrab(Hand hand)
        {
            var magazine = GameWorld.NewMagazine("magazine", _ammoArtTargets[0]);
            magazine.gameObject.SetActive(false);
            magazine.Claim();
            magazine.OnGrab(hand);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandHoverBegin(Hand hand) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandHoverEnd(Hand hand) { }

        private void ShowArt()
        {
            GameWorld.Show(transform.parent.Find("pouch").gameObject);
            foreach (var target in _ammoArtTargets) GameWorld.Show(target.gameObject);
        }
    }

    public class Magazine : MonoBehaviour
    {
        public Transform _firstCartridgeArt;
        public Transform _secondCartridgeArt;

        public void ShowBulletArt()
        {
            _firstCartridgeArt.gameObject.SetActive(true);
            _secondCartridgeArt.gameObject.SetActive(true);
        }

        /// <summary>Takes the magazine out of the pool.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Claim() => gameObject.SetActive(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGrab(Hand hand) => hand.Attach(gameObject);
    }

    public class FirearmCartridge : MonoBehaviour
    {
        public void SetRenderActive(bool active)
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = active;
        }
    }

    public class AmmoPlug : MonoBehaviour { }

    public class Grip : MonoBehaviour { }

    public class Gun : MonoBehaviour { }

    public class ArtRig : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO;
        public MonoBehaviour AttachedReceiver;
        public ConfigurableJoint joint;
        public ConfigurableJoint tempJoint;

        /// <summary>Holds the object by the hand's joint and raises BoneLib's grab and grip hooks.</summary>
        internal void Attach(GameObject obj)
        {
            m_CurrentAttachedGO = obj;
            joint.connectedBody = obj.GetComponent<Rigidbody>();
            Hooking.ObjectGrabbed(obj, this);
            Hooking.GripAttached(obj.GetComponent<Grip>(), this);
        }

        internal void Detach()
        {
            m_CurrentAttachedGO = null;
            joint.connectedBody = null;
        }
    }
}
