// Stand-in for the game's own classes (namespace FistVR, and SteamVR_LoadLevel in the global
// namespace). Not the game: each class holds the members the plugins read and write, written from
// those callers. A method a plugin patches is declared on the class the patch names, kept from
// inlining, and called where the game calls it: Awake by the engine, a bolt's UpdateBolt each
// frame, a held object's UpdateInteraction(hand) each frame the hand holds it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FistVR
{
    public enum FireArmRoundType { None = 0, Round9x19 = 1, Round556x45 = 2, Round58x42 = 3, Round46x30 = 4, Round57x28 = 5 }

    // The ammo system: the round types the game knows, filled by the level's loading.
    public static class AM
    {
        public static List<FireArmRoundType> STypeList = new List<FireArmRoundType>();
    }

    // An item's catalogue entry.
    public class FVRObject
    {
        public string ItemID;
    }

    public class FVRPhysicalObject : MonoBehaviour
    {
        public FVRObject ObjectWrapper;
        internal FVRViveHand m_hand;

        public bool IsHeld { get { return m_hand != null; } }

        public virtual void UpdateInteraction(FVRViveHand hand) { }
    }

    public class FVRViveHand : MonoBehaviour
    {
        public FVRPhysicalObject CurrentInteractable;

        public void Grab(FVRPhysicalObject obj)
        {
            Release();
            CurrentInteractable = obj;
            obj.m_hand = this;
        }

        public void Release()
        {
            if (CurrentInteractable != null) CurrentInteractable.m_hand = null;
            CurrentInteractable = null;
        }

        private void Update()
        {
            if (CurrentInteractable != null) CurrentInteractable.UpdateInteraction(this);
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FVRFireArmMagazine Magazine;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    // The player: their body, and the head the camera rides on.
    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
    }

    public class FVRWristMenu2 : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    // Sound: nothing plays here, so a sound is logged.
    public static class SM
    {
        public enum GlobalUISound { Boop }

        public static void PlayGlobalUISound(GlobalUISound sound, Vector3 position)
        {
            Debug.Log("UI sound " + sound + " at " + position);
        }
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    // The zone a magazine or round is let go into to load it; its colliders are on its object.
    public class FVRFireArmReloadTriggerWell : MonoBehaviour { }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FVRFireArm Firearm;
        public FireArmRoundType RoundType;
        public bool IsAccessible;
        public bool IsManuallyChamberable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public bool isManuallyChamberable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateInteraction(FVRViveHand hand) { }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
    }

    // The bolt's travel is the host's: it sets CurPos.
    public class ClosedBolt : MonoBehaviour
    {
        public enum BoltPos { Forward, Rear }

        public ClosedBoltWeapon Weapon;
        public BoltPos CurPos;

        private void Update() { UpdateBolt(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBolt() { }
    }

    public class AttachableFirearm : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    public class AttachableClosedBoltWeapon : AttachableFirearm
    {
        public FVRFireArmChamber Chamber;
    }

    public class AttachableClosedBolt : MonoBehaviour
    {
        public enum BoltPos { Forward, Rear }

        public AttachableClosedBoltWeapon Weapon;
        public BoltPos CurPos;

        private void Update() { UpdateBolt(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBolt() { }
    }

    public class OpenBoltReceiverBolt : MonoBehaviour
    {
        public bool IsBoltLockbackRequiredForChamberAccessibility;

        private void Update() { UpdateBolt(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBolt() { }
    }
}

public class SteamVR_LoadLevel : MonoBehaviour
{
    // Loads the level at once: a new active scene, the old one's objects gone but for those kept by
    // DontDestroyOnLoad, sceneLoaded raised.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Begin(string levelName)
    {
        SceneManager.LoadScene(levelName);
    }
}
