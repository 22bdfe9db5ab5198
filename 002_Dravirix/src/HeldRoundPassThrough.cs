/*
 * Component on a round that, while the round is held, turns off physical collisions between the
 * round and one nearby gun. Every frame it asks ChamberTrigger.FindGunToPassThrough for a gun
 * within the configured range, then calls Physics.IgnoreCollision for every pair of the round's
 * and the gun's non-trigger colliders. Release restores those pairs when the gun changes, when no
 * gun is found, or when the round is dropped, and on a drop the component also destroys itself.
 */
using HarmonyLib;
using UnityEngine;
using FistVR;
using System.Collections.Generic;

namespace Dravirix
{
    public sealed class HeldRoundPassThrough : MonoBehaviour
    {
        private FVRFireArmRound _round;
        private Collider[] _roundColliders;
        private Collider[] _gunColliders;
        private GameObject _gun;

        private void Awake()
        {
            _round = GetComponent<FVRFireArmRound>();
        }

        private void Update()
        {
            // A destroyed or released round ends pass-through: collisions are restored before the
            // component removes itself.
            if (_round == null || !_round.IsHeld)
            {
                Release();
                Destroy(this);
                return;
            }

            FVRPhysicalObject owner;
            // With no gun in range collisions are restored, but the component stays to check again
            // next frame.
            if (!ChamberTrigger.FindGunToPassThrough(_round, AddChamberTriggerToEveryGun.Cfg.HeldRoundPassRange, out owner))
            {
                Release();
                return;
            }

            // Comparing objects means a switch to another gun first restores pairs with the old
            // gun before the new gun's colliders are gathered.
            if (_gun != owner.gameObject)
            {
                Release();
                _gun = owner.gameObject;
                // The round's colliders are gathered once and reused for later guns.
                if (_roundColliders == null)
                {
                    _roundColliders = CollectPhysColliders(gameObject); // the round's own colliders only
                }
                _gunColliders = CollectPhysColliders(owner.gameObject);
                if (AddChamberTriggerToEveryGun.Cfg.Verbose)
                {
                    ChamberTrigger.LogPassThrough(owner, _roundColliders.Length, _gunColliders.Length);
                }
            }

            // Reapplied every frame, so colliders already ignored are simply set again.
            Ignore(true);
        }

        private void Release()
        {
            // Without a current gun there are no ignored pairs to undo.
            if (_gun != null)
            {
                Ignore(false);
            }
            _gun = null;
            _gunColliders = null;
        }

        private void Ignore(bool ignore)
        {
            // Nothing to do before a gun has been gathered or after Release cleared it.
            if (_roundColliders == null || _gunColliders == null)
            {
                return;
            }
            for (int i = 0; i < _roundColliders.Length; i++)
            {
                Collider rc = _roundColliders[i];
                // Colliders destroyed after collection show up as null and are skipped.
                if (rc == null)
                {
                    continue;
                }
                for (int j = 0; j < _gunColliders.Length; j++)
                {
                    Collider gc = _gunColliders[j];
                    if (gc == null)
                    {
                        continue;
                    }
                    // Each round collider is paired with each gun collider, so 2 and 5 colliders
                    // make 10 calls.
                    Physics.IgnoreCollision(rc, gc, ignore);
                }
            }
        }

        private static Collider[] CollectPhysColliders(GameObject root)
        {
            // The true argument also collects colliders on inactive children.
            Collider[] all = root.GetComponentsInChildren<Collider>(true);
            List<Collider> list = new List<Collider>();
            for (int i = 0; i < all.Length; i++)
            {
                Collider c = all[i];
                if (c == null || c.isTrigger)
                {
                    continue; // trigger colliders are left out
                }
                list.Add(c);
            }
            return list.ToArray();
        }
    }
}
