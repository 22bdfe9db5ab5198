/*
 * Runs the three plugins against scripted scenes and prints what they made of them in three
 * sections. Main attaches every plugin before any level loads, then calls Chambers, Wells and
 * Race. Race loads a second level, which removes the objects the first two sections made. Spawn,
 * Child, Chamber and Well build test objects so that everything a setup callback adds is in place
 * before any component's Awake runs. Each section ticks the engine loop long enough for the
 * plugins to act, then reads the state back.
 */
using System;
using System.IO;
using BepInEx;
using Dravirix;
using Dravirix.MugelloRace;
using FistVR;
using Sodalite.Api;
using UnityEngine;

// The start: the host's part. BepInEx's part puts each plugin on a GameObject of its own, so its
// Awake runs, in a game-root folder of its own; the game's part loads a level, spawns what the
// plugins work on, ticks frames and prints what the plugins made of it.
static class Program
{
    static void Main()
    {
        // Must be set before the plugins are added, because each plugin's constructor builds its
        // config path, BepInEx/config/<GUID>.cfg, from it.
        Paths.GameRootPath = Path.Combine(AppContext.BaseDirectory, "game");
        // Deleting the folder means no config file from an earlier run is read back, so every
        // bound setting starts at its default.
        if (Directory.Exists(Paths.GameRootPath)) Directory.Delete(Paths.GameRootPath, true);
        foreach (Type plugin in new[] { typeof(AddChamberTriggerToEveryGun), typeof(ReloadTriggerWellEnlarger), typeof(MugelloRacePlugin) })
        {
            var loader = new GameObject("BepInEx " + plugin.Name);
            // Keeps each loader, and the plugin on it, through both level loads below.
            UnityEngine.Object.DontDestroyOnLoad(loader);
            // The loader is active, so adding the plugin runs its Awake at once, before any level
            // is loaded.
            loader.AddComponent(plugin);
        }
        SteamVR_LoadLevel.Begin("IndoorRange");
        Chambers();
        Wells();
        Race();
    }

    // A gun as the game spawns one: built inactive, then woken.
    static T Spawn<T>(string itemId, Action<T> setup = null) where T : FVRPhysicalObject
    {
        var go = new GameObject(itemId + "(Clone)");
        // Built inactive so that none of the components added below gets Awake yet, including
        // those the setup callback puts on child objects. SetActive(true) then wakes the whole
        // tree together, with ObjectWrapper already set.
        go.SetActive(false);
        var gun = go.AddComponent<T>();
        gun.ObjectWrapper = new FVRObject { ItemID = itemId };
        // The frame's collider, 0.05 by 0.15 by 0.4 m. Chambers reads it back to see whether the
        // held round ignores it.
        go.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.15f, 0.4f);
        setup?.Invoke(gun);
        go.SetActive(true);
        return gun;
    }

    /// <summary>
    /// worldPositionStays false leaves the child at its parent's origin, so a chamber or well sits
    /// exactly where its owner is.
    /// </summary>
    static GameObject Child(Component parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static FVRFireArmChamber Chamber(FVRFireArm gun, bool ownTrigger = false)
    {
        var go = Child(gun, "Chamber");
        // Only the M1911 case asks for this, so its chamber object already has a trigger collider
        // before the chamber component arrives.
        if (ownTrigger) go.AddComponent<BoxCollider>().isTrigger = true;
        var chamber = go.AddComponent<FVRFireArmChamber>();
        chamber.Firearm = gun;
        return chamber;
    }

    static T Well<T>(Component owner) where T : Collider
    {
        var go = Child(owner, "MagWell");
        go.AddComponent<FVRFireArmReloadTriggerWell>();
        return go.AddComponent<T>();
    }

    static void Chambers()
    {
        FVRFireArmChamber glock = null, m1911 = null, akm = null;
        Spawn<FVRFireArm>("Glock17", g => glock = Chamber(g));
        Spawn<FVRFireArm>("M1911", g => m1911 = Chamber(g, true));
        // The chamber goes into the weapon's Chamber field during setup, before Awake. The
        // ClosedBolt is added after Spawn returns, on an active object, so its Awake runs at once
        // and its Update calls UpdateBolt every tick.
        var bolt = Spawn<ClosedBoltWeapon>("AKM", g => akm = g.Chamber = Chamber(g)).gameObject.AddComponent<ClosedBolt>();
        bolt.Weapon = (ClosedBoltWeapon)akm.Firearm;
        bolt.CurPos = ClosedBolt.BoltPos.Rear;
        var sten = Spawn<FVRFireArm>("Sten").gameObject.AddComponent<OpenBoltReceiverBolt>();
        sten.IsBoltLockbackRequiredForChamberAccessibility = true;
        var round = new GameObject("Round 4.6x30mm").AddComponent<FVRFireArmRound>();
        var roundCollider = round.gameObject.AddComponent<CapsuleCollider>();
        // The chamber sits at the Glock's origin, which is the world origin, so the round starts
        // at (0, 0.05, 0).
        round.transform.position = glock.transform.position + new Vector3(0f, 0.05f, 0f);
        // While the round is held, the hand's Update calls the round's UpdateInteraction every
        // tick.
        new GameObject("Hand").AddComponent<FVRViveHand>().Grab(round);
        // Three seconds at the default 1/60 s per tick is about 180 ticks.
        EngineLoop.Run(3f);

        // If nothing added a capsule collider to the chamber's object, this is null and the next
        // print throws.
        var capsule = glock.GetComponent<CapsuleCollider>();
        Console.WriteLine("== 002 chamber triggers");
        Console.WriteLine("Glock17 chamber: trigger centre " + capsule.center + ", radius " + capsule.radius + ", height " + capsule.height
            + ", axis " + capsule.direction + ", tag " + glock.gameObject.tag + ", IsManuallyChamberable " + glock.IsManuallyChamberable);
        Console.WriteLine("M1911 chamber with its own trigger: left alone " + (m1911.GetComponent<ChamberTriggerMarker>() == null) + ", IsManuallyChamberable " + m1911.IsManuallyChamberable);
        Console.WriteLine("AKM, bolt pulled back: chamber IsAccessible " + akm.IsAccessible);
        Console.WriteLine("Sten open bolt: IsBoltLockbackRequiredForChamberAccessibility " + sten.IsBoltLockbackRequiredForChamberAccessibility);
        Console.WriteLine("Held round by the Glock: hand feeding " + round.isManuallyChamberable + ", passes through the Glock's frame "
            + Physics.GetIgnoreCollision(roundCollider, glock.Firearm.GetComponent<BoxCollider>()));
    }

    static void Wells()
    {
        BoxCollider box = null;
        CapsuleCollider capsule = null;
        Spawn<FVRFireArm>("MP5", g => box = Well<BoxCollider>(g));
        Spawn<FVRFireArmAttachment>("M203", a => capsule = Well<CapsuleCollider>(a));
        EngineLoop.Run(1f);
        Console.WriteLine("== 003 reload wells");
        // States[0] is the first state the marker recorded. Its original values are printed before
        // the arrow and the collider's current ones after it.
        WellColliderState boxWas = box.GetComponent<WellScaleMarker>().States[0], capsuleWas = capsule.GetComponent<WellScaleMarker>().States[0];
        Console.WriteLine("MP5 box well: size " + boxWas.OriginalSize + " -> " + box.size);
        Console.WriteLine("M203 capsule well: radius " + capsuleWas.OriginalRadius + ", height " + capsuleWas.OriginalHeight
            + " -> radius " + capsule.radius + ", height " + capsule.height);
    }

    static void Race()
    {
        // Destroys every IndoorRange root not kept by DontDestroyOnLoad, which includes the guns,
        // wells, round and hand; only the plugin loaders remain.
        SteamVR_LoadLevel.Begin("MugelloRace");
        new GameObject("MR_GATE_START");
        new GameObject("MR_GATE_1").transform.position = new Vector3(0f, 0f, 400f);
        new GameObject("MR_GATE_2").transform.position = new Vector3(0f, 0f, 800f);
        var board = new GameObject("MR_BOARD_TEXT").AddComponent<TextMesh>();
        board.font = new Font("LED");
        GameObject.CreatePrimitive(PrimitiveType.Quad).name = "MR_BOARD_BACK";
        var body = GM.CurrentPlayerBody = new GameObject("Player").AddComponent<FVRPlayerBody>();
        body.Head = Child(body, "Head").transform;
        new GameObject("Wrist menu").AddComponent<FVRWristMenu2>();
        EngineLoop.Run(0.5f);

        // Two laps along the straight, at 20 and then 25 m/s, each back round to behind the start.
        for (int pass = 0; pass < 3; pass++)
            for (float z = -10f; z <= (pass < 2 ? 810f : 10f); z += (pass == 0 ? 20f : 25f) / 60f)
            {
                // At 1/60 s per tick, a 20/60 m step is 20 m/s. The last pass, from -10 to 10,
                // only crosses the start gate at z=0.
                body.Head.position = new Vector3(0f, 1.5f, z);
                EngineLoop.Tick();
            }
        // Find returns null if no button with this text was added, and Click would then throw.
        WristMenuAPI.CustomButtonsSection.Buttons.Find(b => b.Text == "Leaderboard").Click();
        EngineLoop.Run(0.1f);

        string file = Path.Combine(MugelloRacePlugin.DataDir, "leaderboard.txt");
        Console.WriteLine("== 001 race leaderboard");
        Console.WriteLine("MR_BOARD_TEXT:\n" + board.text);
        Console.WriteLine("Head board after the wrist menu's Leaderboard button: shown " + HeadBoard.Instance.Visible
            + ", " + Vector3.Distance(body.Head.position, HeadBoard.Instance.transform.position).ToString("0.00") + " m from the head");
        Console.WriteLine(file + ":\n" + File.ReadAllText(file).TrimEnd());
    }
}
