/*
 * Checks that ReloadTriggerWellEnlarger scales the trigger collider under each spawned firearm's
 * reload well, and restores it when asked. Each test calls Boot before building any object. It
 * then builds wells through Well or GunWell and drives time with EngineLoop.Tick or Run. It edits
 * settings either through files in Host.ConfigDir or through the live config values, and reads
 * back collider sizes, WellScaleMarker state and Host.Log. The expected sizes imply default
 * multipliers of 1.1 on X and Z and 2 on Y.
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
    // Part 003: ReloadTriggerWellEnlarger, started by its Awake and run by the stand-in host.
    public class WellScalerTests
    {
        private const string Cfg = ReloadTriggerWellEnlarger.Id + ".cfg";
        private const string Json = ReloadTriggerWellEnlarger.Id + ".json";
        /// <summary>
        /// Original box size, used both to build gun wells and to check that a well was put back
        /// unchanged.
        /// </summary>
        private static readonly Vector3 WellSize = new Vector3(0.04f, 0.1f, 0.06f);

        private static ReloadTriggerWellEnlarger Boot() { return Host.Start<ReloadTriggerWellEnlarger>(); }

        // An object as the game spawns one, built inactive and then woken, with a well under it.
        private static TCol Well<TOwner, TCol>(string itemId, Action<TCol> shape = null) where TOwner : MonoBehaviour where TCol : Collider
        {
            var root = new GameObject(itemId + "(Clone)");
            // The root stays inactive until the well and its collider exist, so any Awake on the
            // owner runs only once the full hierarchy is in place.
            root.SetActive(false);
            var owner = root.AddComponent<TOwner>();
            // The ItemID is the key the JSON overrides match on, and it is set only when the owner
            // is an FVRPhysicalObject.
            if (owner is FVRPhysicalObject physical) physical.ObjectWrapper = new FVRObject { ItemID = itemId };
            var well = Host.Child(root, "MagWell");
            well.AddComponent<FVRFireArmReloadTriggerWell>();
            var collider = well.AddComponent<TCol>();
            collider.isTrigger = true;
            // The shape is applied before activation, so the original size is already in place
            // when scaling can first happen.
            shape?.Invoke(collider);
            root.SetActive(true);
            return collider;
        }

        private static BoxCollider GunWell(string itemId)
        {
            return Well<FVRFireArm, BoxCollider>(itemId, b => b.size = WellSize);
        }

        private static void WriteJson(string text) { File.WriteAllText(Path.Combine(Host.ConfigDir, Json), text); }

        [Fact]
        public void Boot_writes_every_key_creates_the_json_and_applies_three_patch_groups()
        {
            Boot();
            string cfg = File.ReadAllText(Path.Combine(Host.ConfigDir, Cfg));
            foreach (string key in new[] { "Enabled", "ScaleXMultiplyAmount", "ScaleYMultiplyAmount", "ScaleZMultiplyAmount",
                "RescanIntervalSeconds", "ShowTriggerColliders", "ShowUnmanagedWells", "TriggerAlpha", "VerboseLogging" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("InsertFirearmObjectIDHere", File.ReadAllText(Path.Combine(Host.ConfigDir, Json)));
            // Exactly three "Patch group applied" lines are expected in the log.
            Assert.Equal(3, Regex.Matches(Host.Log, "Patch group applied").Count);
        }

        [Fact]
        public void Guns_attachments_and_attachable_guns_get_their_box_capsule_and_sphere_wells_scaled()
        {
            Boot();
            var box = GunWell("Glock17");
            var capsule = Well<FVRFireArmAttachment, CapsuleCollider>("M203", c => { c.radius = 0.02f; c.height = 0.1f; });
            var sideways = Well<FVRFireArmAttachment, CapsuleCollider>("GP25", c => { c.radius = 0.02f; c.height = 0.1f; c.direction = 0; });
            var sphere = Well<AttachableFirearm, SphereCollider>("Underbarrel", s => s.radius = 0.03f);

            Assert.Equal(new Vector3(0.044f, 0.2f, 0.066f), box.size);
            // Upright capsule: height lies on Y, so 0.1 × 2 = 0.2, and the radius uses X and Z, so
            // 0.02 × 1.1 = 0.022.
            Assert.Equal(0.2f, capsule.height, 5);
            Assert.Equal(0.022f, capsule.radius, 5);
            // With direction 0 the height lies on X, so 0.1 × 1.1 = 0.11. The radius 0.031 is 0.02
            // × 1.55, which is the mean of Y's 2 and Z's 1.1.
            Assert.Equal(0.11f, sideways.height, 5);
            Assert.Equal(0.031f, sideways.radius, 5);
            // Sphere radius 0.03 becomes 0.06, so it takes the largest multiplier, 2.
            Assert.Equal(0.06f, sphere.radius, 5);
        }

        [Fact]
        public void Json_entries_by_ItemID_set_their_own_multipliers_or_leave_the_wells_alone_and_are_reread()
        {
            Boot();
            var own = GunWell("GunA");
            var off = GunWell("GunOff");
            WriteJson("{\"WeaponOverrides\":{\"GunA\":{\"ScaleYMultiplyAmount\":3},\"GunOff\":{\"Enabled\":false}}}");
            // The JSON written after the wells exist is expected to be reread within 1.1 seconds
            // of loop time.
            EngineLoop.Run(1.1f);
            Assert.Equal(new Vector3(0.044f, 0.3f, 0.066f), own.size);
            Assert.Equal(WellSize, off.size);
            Assert.False(off.GetComponent<WellScaleMarker>().Managed);
            // A GunOff object spawned after the reread is also left at its original size.
            Assert.Equal(WellSize, GunWell("GunOff").size);
        }

        [Fact]
        public void A_changed_multiplier_rewrites_every_well_from_its_original_and_Enabled_off_puts_them_back()
        {
            Boot();
            var well = GunWell("Glock17");
            Host.EditConfig(Cfg, "ScaleYMultiplyAmount", "3");
            EngineLoop.Run(1.1f);
            // Editing the file needs loop time to be picked up: 0.1 × 3 = 0.3.
            Assert.Equal(0.3f, well.size.y, 5);
            ReloadTriggerWellEnlarger.Instance.configScaleYMultiplyAmount.Value = 4f;
            EngineLoop.Tick();
            // Setting the value directly takes effect after a single Tick. The result 0.4 comes
            // from the original 0.1 × 4, not 0.3 × 4, so scaling never compounds.
            Assert.Equal(0.4f, well.size.y, 5);

            ReloadTriggerWellEnlarger.Instance.configEnabled.Value = false;
            EngineLoop.Tick();
            Assert.Equal(WellSize, well.size);
        }

        [Fact]
        public void A_late_well_is_picked_up_by_the_rescan_and_a_level_load_rereads_the_files()
        {
            Boot();
            var gun = GunWell("Glock17").transform.root.gameObject;
            EngineLoop.Tick();
            var late = Host.Child(gun, "LateWell");
            late.AddComponent<FVRFireArmReloadTriggerWell>();
            var box = late.AddComponent<BoxCollider>();
            EngineLoop.Tick();
            // A collider added after the object's wake-up is still unscaled after one Tick.
            Assert.Equal(Vector3.one, box.size);
            EngineLoop.Run(3.1f);
            // The default box size of one becomes (1.1, 2, 1.1) once 3.1 seconds allow a rescan.
            Assert.Equal(new Vector3(1.1f, 2f, 1.1f), box.size);

            WriteJson("{\"WeaponOverrides\":{\"Glock17\":{\"ScaleXMultiplyAmount\":5}}}");
            SteamVR_LoadLevel.Begin("IndoorRange");
            // The level load rereads the JSON, so X becomes 0.04 × 5 = 0.2.
            Assert.Equal(0.2f, GunWell("Glock17").size.x, 5);
        }

        [Fact]
        public void Debug_shapes_follow_each_well_from_the_scene_root_and_log_lines_tell_what_was_done()
        {
            Boot();
            var config = ReloadTriggerWellEnlarger.Instance;
            config.configVerboseLogging.Value = true;
            config.configShowTriggerColliders.Value = true;
            config.configTriggerAlpha.Value = 0.5f;
            WriteJson("{\"WeaponOverrides\":{\"GunOff\":{\"Enabled\":false}}}");
            EngineLoop.Run(1.1f);
            var managed = GunWell("Glock17");
            var unmanaged = GunWell("GunOff");
            new GameObject("Knife").AddComponent<FVRFireArm>();
            managed.transform.root.position = new Vector3(1f, 2f, 3f);
            EngineLoop.Tick();

            var shape = managed.GetComponent<WellScaleMarker>().Visual;
            Assert.Null(shape.transform.parent);
            Assert.Equal("Cube", shape.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Null(shape.GetComponent<Collider>());
            Assert.Equal(managed.size, shape.transform.localScale);
            // The shape has no parent, yet it tracks the moved root because the well sits at the
            // root's origin.
            Assert.Equal(new Vector3(1f, 2f, 3f), shape.transform.position);
            Assert.Equal(0.5f, shape.GetComponent<MeshRenderer>().sharedMaterial.color.a);
            Assert.Null(unmanaged.GetComponent<WellScaleMarker>().Visual);

            config.configShowUnmanagedWells.Value = true;
            EngineLoop.Tick();
            Assert.NotNull(unmanaged.GetComponent<WellScaleMarker>().Visual);
            config.configShowTriggerColliders.Value = false;
            EngineLoop.Tick();
            // Unity's overloaded == reports a destroyed object as null, while Assert.Null would
            // see a live reference.
            Assert.True(shape == null);

            Assert.Contains("weapon key seen: Glock17", Host.Log);
            Assert.Contains("firearm Awake: Knife holds no reload well.", Host.Log);
            // Sizes are logged to three decimals, before and after scaling.
            Assert.Contains("reload well Glock17(Clone)/MagWell: size (0.040, 0.100, 0.060) -> size (0.044, 0.200, 0.066)", Host.Log);
        }
    }
}
