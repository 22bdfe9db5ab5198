/*
 * Tests check that the chamber-trigger plugin reacts to its config and to guns spawned in the
 * world. Each test boots a fresh world and builds guns the way the game spawns them. It then
 * changes a setting and advances the engine loop so the plugin can react, and checks the chamber's
 * colliders, tag, flags, round type and debug visuals. Boot has to come first in every test,
 * because Host.Start resets patches, statics and the config folder. A setting changed in code is
 * checked after one Tick. A file rewritten on disk is checked after 1.1 seconds of loop time.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Dravirix;
using FistVR;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Part 002: AddChamberTriggerToEveryGun, started by its Awake and run by the stand-in host.
    public class ChamberTriggerTests
    {
        /// <summary>
        /// Both file names come from the plugin's Id, so the cfg and the per-weapon JSON sit side
        /// by side in Host.ConfigDir.
        /// </summary>
        private const string Cfg = AddChamberTriggerToEveryGun.Id + ".cfg";
        private const string Json = AddChamberTriggerToEveryGun.Id + ".json";

        /// <summary>
        /// Host.Start resets the world before the plugin's Awake runs, so each test begins from
        /// default settings and an empty config folder.
        /// </summary>
        private static void Boot() { Host.Start<AddChamberTriggerToEveryGun>(); }

        // A gun as the game spawns one: built inactive, then woken, its chamber under it.
        private static FVRFireArmChamber Gun<T>(string name, string itemId, Action<FVRFireArmChamber> setup = null) where T : FVRFireArm
        {
            // The "(Clone)" suffix matches how spawned objects are named; the JSON test still
            // expects a gun named "Homemade(Clone)" to match the entry "Homemade".
            var root = new GameObject(name + "(Clone)");
            // The gun stays inactive until its chamber, Firearm link and setup are all in place,
            // so the plugin first sees it fully built when SetActive(true) wakes it.
            root.SetActive(false);
            var gun = root.AddComponent<T>();
            // A null itemId leaves ObjectWrapper unset, so such a gun can only be matched by its
            // name.
            if (itemId != null) gun.ObjectWrapper = new FVRObject { ItemID = itemId };
            // This solid frame collider on the root is what the pass-through test expects a held
            // round to stop colliding with.
            root.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.1f, 0.4f);
            // The chamber sits on a child object, so its trigger lives on a different GameObject
            // from the frame collider.
            var chamber = Host.Child(root, "Chamber").AddComponent<FVRFireArmChamber>();
            chamber.Firearm = gun;
            // Setup runs before activation, so a game trigger or preset round types already exist
            // when the plugin first looks at the chamber.
            setup?.Invoke(chamber);
            root.SetActive(true);
            return chamber;
        }

        /// <summary>
        /// This gives the chamber its own trigger box, the way the game ships some guns. Its size
        /// (0.02, 0.02, 0.08) and centre (0, 0.01, 0) are the values the restore checks expect to
        /// get back.
        /// </summary>
        private static void GameTrigger(FVRFireArmChamber chamber)
        {
            var box = chamber.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.02f, 0.02f, 0.08f);
            box.center = new Vector3(0f, 0.01f, 0f);
        }

        /// <summary>
        /// Puts a thin round the given height above the chamber, grabs it with a hand, and ticks
        /// twice so that per-frame checks run after the grab.
        /// </summary>
        private static (FVRFireArmRound, Collider, FVRViveHand) HeldRoundAbove(FVRFireArmChamber chamber, float height)
        {
            var round = new GameObject("Round").AddComponent<FVRFireArmRound>();
            var collider = round.gameObject.AddComponent<CapsuleCollider>();
            collider.radius = 0.003f;
            round.transform.position = chamber.transform.position + new Vector3(0f, height, 0f);
            var hand = new GameObject("Hand").AddComponent<FVRViveHand>();
            hand.Grab(round);
            EngineLoop.Tick();
            EngineLoop.Tick();
            return (round, collider, hand);
        }

        /// <summary>
        /// Each key is matched after a newline, so it only counts at the start of a line.
        /// "Direction": "Auto" shows the enum is written by name. The log must report exactly five
        /// patch groups.
        /// </summary>
        [Fact]
        public void Boot_writes_every_key_and_the_example_json_and_applies_five_patch_groups()
        {
            Boot();
            string cfg = File.ReadAllText(Path.Combine(Host.ConfigDir, Cfg));
            foreach (string key in new[] { "Enabled", "CenterX", "CenterY", "CenterZ", "Radius", "Height", "Direction",
                "IncludeVanillaColliders", "ClosedBoltAccessibility", "HeldRoundPassThrough", "HeldRoundPassRange",
                "OpenBoltAccessWithoutLock", "HandFeedAnyRound", "FixChamberRoundType", "ShowTriggerColliders",
                "ShowVanillaTriggers", "TriggerAlpha", "VerboseLogging" })
                Assert.Contains("\n" + key + " = ", cfg);
            string json = File.ReadAllText(Path.Combine(Host.ConfigDir, Json));
            Assert.Contains("\"Example_ReplaceWithAWeaponItemID\"", json);
            Assert.Contains("\"Direction\": \"Auto\"", json);
            Assert.Equal(5, Regex.Matches(Host.Log, "Patch group applied").Count);
        }

        [Fact]
        public void A_chamber_without_a_collider_gets_the_configured_capsule_trigger()
        {
            Boot();
            // The Glock has no trigger of its own, so the plugin adds a capsule with the defaults:
            // centre z -0.03, radius 0.011, height 0.13. Direction 2 is the Z axis in Unity's
            // capsule numbering.
            var chamber = Gun<FVRFireArm>("Glock", "Glock17");
            var capsule = chamber.GetComponent<CapsuleCollider>();
            Assert.True(capsule.isTrigger && capsule.enabled);
            Assert.Equal(new Vector3(0f, 0f, -0.03f), capsule.center);
            Assert.Equal(0.011f, capsule.radius);
            Assert.Equal(0.13f, capsule.height);
            Assert.Equal(2, capsule.direction);
            Assert.Equal("FVRFireArmChamber", chamber.gameObject.tag);
            Assert.True(chamber.IsManuallyChamberable);
        }

        [Fact]
        public void A_game_trigger_is_left_alone_then_adopted_when_included_and_restored_when_let_go()
        {
            Boot();
            // While IncludeVanillaColliders is off, a chamber with its own trigger gets no marker
            // and is not made chamberable.
            var chamber = Gun<FVRFireArm>("M1911", "M1911", GameTrigger);
            var box = chamber.GetComponent<BoxCollider>();
            Assert.Null(chamber.GetComponent<ChamberTriggerMarker>());
            Assert.False(chamber.IsManuallyChamberable);

            // Every on/off cycle as the first one.
            for (int cycle = 0; cycle < 2; cycle++)
            {
                // When the plugin adopts the box, it takes the capsule's bounds: x and y become
                // the diameter (2 × 0.011 = 0.022) and z becomes the height 0.13, with the same
                // centre.
                AddChamberTriggerToEveryGun.IncludeVanillaColliders.Value = true;
                EngineLoop.Tick();
                Assert.Equal(new Vector3(0.022f, 0.022f, 0.13f), box.size);
                Assert.Equal(new Vector3(0f, 0f, -0.03f), box.center);
                Assert.True(chamber.IsManuallyChamberable);
                Assert.Equal("FVRFireArmChamber", chamber.gameObject.tag);

                // Letting go restores exactly the saved size and centre, leaves the box an enabled
                // trigger, and clears the tag and the chamberable flag. The second cycle shows the
                // saved values survive a first adopt and restore.
                AddChamberTriggerToEveryGun.IncludeVanillaColliders.Value = false;
                EngineLoop.Tick();
                Assert.Equal(new Vector3(0.02f, 0.02f, 0.08f), box.size);
                Assert.Equal(new Vector3(0f, 0.01f, 0f), box.center);
                Assert.True(box.isTrigger && box.enabled);
                Assert.False(chamber.IsManuallyChamberable);
                Assert.Equal("Untagged", chamber.gameObject.tag);
            }
        }

        [Fact]
        public void An_edited_cfg_reapplies_every_chamber_and_Enabled_off_lets_them_all_go()
        {
            Boot();
            var chamber = Gun<FVRFireArm>("Glock", "Glock17");
            // EditConfig rewrites the file on disk, and Run(1.1f) gives the plugin just over a
            // second of loop time to notice the change and reapply it.
            Host.EditConfig(Cfg, "Radius", "0.02");
            EngineLoop.Run(1.1f);
            Assert.Equal(0.02f, chamber.GetComponent<CapsuleCollider>().radius);

            // With Enabled off, the capsule is disabled but its marker stays, with Managed false,
            // so turning Enabled back on reclaims the same collider.
            Host.EditConfig(Cfg, "Enabled", "false");
            EngineLoop.Run(1.1f);
            Assert.False(chamber.GetComponent<CapsuleCollider>().enabled);
            Assert.False(chamber.GetComponent<ChamberTriggerMarker>().Managed);
            Assert.False(chamber.IsManuallyChamberable);
            Assert.Equal("Untagged", chamber.gameObject.tag);

            Host.EditConfig(Cfg, "Enabled", "true");
            EngineLoop.Run(1.1f);
            Assert.True(chamber.GetComponent<CapsuleCollider>().enabled);
            Assert.True(chamber.IsManuallyChamberable);
            Assert.Equal("FVRFireArmChamber", chamber.gameObject.tag);
        }

        [Fact]
        public void Json_entries_by_ItemID_or_name_are_reread_and_Enabled_false_lets_the_gun_go()
        {
            Boot();
            // The three guns are matched by ItemID, by name alone (no ItemID), and by an entry
            // that switches the gun off. Before the JSON exists, that last gun has an enabled
            // capsule like any other.
            var byId = Gun<FVRFireArm>("Pistol", "GunA");
            var byName = Gun<FVRFireArm>("Homemade", null);
            var off = Gun<FVRFireArm>("Blaster", "GunOff");
            Assert.True(off.GetComponent<CapsuleCollider>().enabled);

            // The key "gunA" differs in case from the ItemID "GunA", so this expects matching to
            // ignore case. Direction "X" is expected to become capsule direction 0.
            File.WriteAllText(Path.Combine(Host.ConfigDir, Json),
                "{\"WeaponOverrides\":{\"gunA\":{\"Radius\":0.03,\"Direction\":\"X\"},\"Homemade\":{\"Height\":0.2},\"GunOff\":{\"Enabled\":false}}}");
            EngineLoop.Run(1.1f);
            Assert.Equal(0.03f, byId.GetComponent<CapsuleCollider>().radius);
            Assert.Equal(0, byId.GetComponent<CapsuleCollider>().direction);
            Assert.Equal(0.2f, byName.GetComponent<CapsuleCollider>().height);
            Assert.False(off.GetComponent<CapsuleCollider>().enabled);
            Assert.False(off.IsManuallyChamberable);

            // A gun spawned after the reload also gets its override, not only the guns already in
            // the world.
            var later = Gun<FVRFireArm>("Pistol", "GunA");
            Assert.Equal(0.03f, later.GetComponent<CapsuleCollider>().radius);

            // A JSON saved in the same second as a config change made in game.
            AddChamberTriggerToEveryGun.CenterY.Value = 0.01f;
            // The JSON must still be reread even though a config change made in code has just
            // caused a reapply; a radius of 0.04 shows the new file won.
            File.WriteAllText(Path.Combine(Host.ConfigDir, Json), "{\"WeaponOverrides\":{\"GunA\":{\"Radius\":0.04}}}");
            EngineLoop.Run(1.1f);
            Assert.Equal(0.04f, byId.GetComponent<CapsuleCollider>().radius);
        }

        [Fact]
        public void A_closed_bolt_chamber_is_reachable_while_the_bolt_is_back_until_the_option_goes_off()
        {
            Boot();
            // Chamber accessibility is driven by the bolt, so the weapon needs its Chamber set and
            // a bolt whose Weapon points back to it.
            var chamber = Gun<ClosedBoltWeapon>("AK", "AKM");
            var weapon = (ClosedBoltWeapon)chamber.Firearm;
            weapon.Chamber = chamber;
            var bolt = Host.Child(weapon.gameObject, "Bolt").AddComponent<ClosedBolt>();
            bolt.Weapon = weapon;
            bolt.CurPos = ClosedBolt.BoltPos.Rear;

            // The underbarrel weapon is built active, with no collider, outside the Gun helper;
            // its chamber should still follow its own bolt.
            var attached = new GameObject("Underbarrel").AddComponent<AttachableClosedBoltWeapon>();
            attached.Chamber = Host.Child(attached.gameObject, "Chamber").AddComponent<FVRFireArmChamber>();
            var attachedBolt = attached.gameObject.AddComponent<AttachableClosedBolt>();
            attachedBolt.Weapon = attached;
            attachedBolt.CurPos = AttachableClosedBolt.BoltPos.Rear;

            EngineLoop.Tick();
            Assert.True(chamber.IsAccessible);
            Assert.True(attached.Chamber.IsAccessible);

            // With the bolt forward the chambers close again. With the bolt back and
            // ClosedBoltAccessibility off, the chamber stays closed.
            bolt.CurPos = ClosedBolt.BoltPos.Forward;
            attachedBolt.CurPos = AttachableClosedBolt.BoltPos.Forward;
            EngineLoop.Tick();
            Assert.False(chamber.IsAccessible);
            Assert.False(attached.Chamber.IsAccessible);

            bolt.CurPos = ClosedBolt.BoltPos.Rear;
            EngineLoop.Tick();
            Assert.True(chamber.IsAccessible);
            AddChamberTriggerToEveryGun.ClosedBoltAccessibility.Value = false;
            EngineLoop.Tick();
            Assert.False(chamber.IsAccessible);
        }

        [Fact]
        public void An_open_bolt_loses_its_lock_requirement_and_gets_it_back_when_the_option_goes_off()
        {
            Boot();
            // After one tick the lockback requirement is cleared, and it comes back once
            // OpenBoltAccessWithoutLock is turned off.
            var bolt = new GameObject("Sten").AddComponent<OpenBoltReceiverBolt>();
            bolt.IsBoltLockbackRequiredForChamberAccessibility = true;
            EngineLoop.Tick();
            Assert.False(bolt.IsBoltLockbackRequiredForChamberAccessibility);

            AddChamberTriggerToEveryGun.OpenBoltAccessWithoutLock.Value = false;
            EngineLoop.Tick();
            Assert.True(bolt.IsBoltLockbackRequiredForChamberAccessibility);
        }

        [Fact]
        public void A_held_round_is_hand_fed_and_passes_through_the_gun_only_while_within_range_and_held()
        {
            Boot();
            var chamber = Gun<FVRFireArm>("MP7", "MP7A1");
            var frame = chamber.Firearm.GetComponent<BoxCollider>();
            // The round is 0.05 m above the chamber, within the default range, so it ignores the
            // frame. A range of 0.03 puts it out of reach and collision returns; 0.15 puts it back
            // in range. Releasing the round restores collision even though it is in range.
            var (round, collider, hand) = HeldRoundAbove(chamber, 0.05f);
            Assert.True(round.isManuallyChamberable);
            Assert.True(Physics.GetIgnoreCollision(collider, frame));

            AddChamberTriggerToEveryGun.HeldRoundPassRange.Value = 0.03f;
            EngineLoop.Tick();
            Assert.False(Physics.GetIgnoreCollision(collider, frame));

            AddChamberTriggerToEveryGun.HeldRoundPassRange.Value = 0.15f;
            EngineLoop.Tick();
            Assert.True(Physics.GetIgnoreCollision(collider, frame));
            hand.Release();
            EngineLoop.Tick();
            Assert.False(Physics.GetIgnoreCollision(collider, frame));

            // The chamberable flag is expected to clear at once, without a Tick.
            AddChamberTriggerToEveryGun.HandFeedAnyRound.Value = false;
            Assert.False(round.isManuallyChamberable);
        }

        [Fact]
        public void A_chamber_takes_its_gun_or_magazine_round_type_when_the_ammo_list_knows_it()
        {
            Boot();
            // Only round types in AM.STypeList are adopted. The QBZ takes its gun's 58x42 over the
            // chamber's 556x45. The P90 takes its magazine's 57x28, because its gun's 9x19 is not
            // listed. The odd gun's 46x30 is not listed, so its chamber keeps 9x19.
            AM.STypeList.Add(FireArmRoundType.Round58x42);
            AM.STypeList.Add(FireArmRoundType.Round57x28);
            var qbz = Gun<FVRFireArm>("QBZ", "QBZ95", c => { c.Firearm.RoundType = FireArmRoundType.Round58x42; c.RoundType = FireArmRoundType.Round556x45; });
            var p90 = Gun<FVRFireArm>("P90", "P90", c =>
            {
                c.Firearm.RoundType = FireArmRoundType.Round9x19;
                c.Firearm.Magazine = new GameObject("Mag").AddComponent<FVRFireArmMagazine>();
                c.Firearm.Magazine.RoundType = FireArmRoundType.Round57x28;
            });
            var unknown = Gun<FVRFireArm>("Odd", "Odd", c => { c.Firearm.RoundType = FireArmRoundType.Round46x30; c.RoundType = FireArmRoundType.Round9x19; });
            Assert.Equal(FireArmRoundType.Round58x42, qbz.RoundType);
            Assert.Equal(FireArmRoundType.Round57x28, p90.RoundType);
            Assert.Equal(FireArmRoundType.Round9x19, unknown.RoundType);

            // Turning the option off puts back the chamber's own type as it was before the fix.
            AddChamberTriggerToEveryGun.FixChamberRoundType.Value = false;
            EngineLoop.Tick();
            Assert.Equal(FireArmRoundType.Round556x45, qbz.RoundType);
        }

        [Fact]
        public void Debug_shapes_match_managed_and_game_triggers_at_TriggerAlpha()
        {
            Boot();
            // Settings are set before the guns spawn, so the visuals are built on wake.
            AddChamberTriggerToEveryGun.DebugShowTriggers.Value = true;
            AddChamberTriggerToEveryGun.DebugShowVanillaTriggers.Value = true;
            AddChamberTriggerToEveryGun.DebugAlpha.Value = 0.5f;
            var managed = Gun<FVRFireArm>("Glock", "Glock17").GetComponent<ChamberTriggerMarker>().Visual;
            var game = Gun<FVRFireArm>("M1911", "M1911", GameTrigger).GetComponent<ChamberTriggerMarker>().Visual;

            // Unity's capsule primitive is 1 unit wide and 2 tall, so a radius of 0.011 and a
            // height of 0.13 give a scale of 0.022 across and 0.065 along. The game box uses the
            // cube primitive scaled to the box size. The shape carries no collider, so it cannot
            // trigger anything itself.
            Assert.Equal("Capsule", managed.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Null(managed.GetComponent<Collider>());
            Assert.Equal(new Vector3(0.022f, 0.065f, 0.022f), managed.transform.localScale);
            Assert.Equal(new Vector3(0f, 0f, -0.03f), managed.transform.localPosition);
            Assert.Equal("Cube", game.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal(new Vector3(0.02f, 0.02f, 0.08f), game.transform.localScale);
            var texture = (Texture2D)managed.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            Assert.Equal(0.5f, texture.GetPixel(0, 0).a);

            // A new alpha is written into the existing texture; it does not replace the texture.
            AddChamberTriggerToEveryGun.DebugAlpha.Value = 0.8f;
            EngineLoop.Tick();
            Assert.Equal(0.8f, texture.GetPixel(0, 0).a);
            AddChamberTriggerToEveryGun.DebugShowTriggers.Value = false;
            EngineLoop.Tick();
            // Hiding destroys both shapes, and Unity's == reports destroyed objects as null.
            Assert.True(managed == null && game == null);
        }
    }
}
