/*
 * Tests cover the race plugin: config and board migration, gate timing, board files per scene, the
 * level and head boards, and lap exchange over H3MP. Level() begins a load, builds the gates,
 * board and player, then runs 0.3 s so the plugin can find the race. Pass and Lap move the head
 * across gates between ticks. A session is faked by setting Mod.managerObject, ThreadManager.host
 * and GameManager.ID. Outgoing packets are then read from ServerSend.sent or ClientSend.sent.
 */
using System;
using System.IO;
using System.Linq;
using Dravirix.MugelloRace;
using FistVR;
using H3MP;
using H3MP.Networking;
using Sodalite.Api;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Part 001: MugelloRacePlugin, started by its Awake and run by the stand-in host. The track runs
    // along +Z: the start gate at 0, checkpoints at 100 and 200.
    public class RaceTests
    {
        /// <summary>
        /// Race data lives in a folder named by the plugin's Guid under the config folder. A lap in
        /// another scene goes to leaderboard-&lt;scene&gt;.txt, as the Monza case shows.
        /// </summary>
        private static string DataDir { get { return Path.Combine(Host.ConfigDir, MugelloRacePlugin.Guid); } }
        private static string Board { get { return Path.Combine(DataDir, "leaderboard.txt"); } }
        /// <summary>
        /// Legacy files are placed next to the plugin assembly, which is where the boot tests
        /// expect them to be copied from.
        /// </summary>
        private static string PluginDir { get { return Path.GetDirectoryName(typeof(MugelloRacePlugin).Assembly.Location); } }

        private static void Boot(Action beforeAwake = null) { Host.Start<MugelloRacePlugin>(beforeAwake); }

        // The level: gates, the board and its panel, the player; ticked until the race is found.
        private static Transform Level(string scene = "MugelloRace")
        {
            // The level's objects are all created after Begin, as a newly loaded scene's would be.
            SteamVR_LoadLevel.Begin(scene);
            new GameObject("MR_GATE_START");
            new GameObject("MR_GATE_1").transform.position = new Vector3(0f, 0f, 100f);
            new GameObject("MR_GATE_2").transform.position = new Vector3(0f, 0f, 200f);
            var text = new GameObject("MR_BOARD_TEXT").AddComponent<TextMesh>();
            text.font = new Font("LED");
            text.fontSize = 64;
            text.characterSize = 0.05f;
            text.transform.position = new Vector3(0f, 5f, 50f);
            // The plain quad behind the board text is what the panel-fit test expects to be
            // resized and moved.
            GameObject.CreatePrimitive(PrimitiveType.Quad).name = "MR_BOARD_BACK";
            var body = new GameObject("Player").AddComponent<FVRPlayerBody>();
            body.Head = Host.Child(body.gameObject, "Head").transform;
            // The head starts 50 m behind the start gate, so nothing is crossed while the level
            // settles.
            body.Head.position = new Vector3(0f, 1f, -50f);
            GM.CurrentPlayerBody = body;
            EngineLoop.Run(0.3f);
            return body.Head;
        }

        /// <summary>
        /// The head is moved 1 m before the gate, then 1 m past it, one tick apart, so a forward
        /// crossing is seen between two frames. x moves the crossing sideways to test the gate's
        /// width.
        /// </summary>
        private static void Pass(Transform head, float z, float x = 0f)
        {
            head.position = new Vector3(x, 1f, z - 1f);
            EngineLoop.Tick();
            head.position = new Vector3(x, 1f, z + 1f);
            EngineLoop.Tick();
        }

        /// <summary>
        /// The lap time is about the given seconds plus a few ticks: the host test expects 40 to 41
        /// for Lap(head, 40f).
        /// </summary>
        private static void Lap(Transform head, float seconds)
        {
            Pass(head, 0f);
            EngineLoop.Run(seconds);
            Pass(head, 100f);
            Pass(head, 200f);
            Pass(head, 0f);
        }

        private static TextMesh LevelBoard() { return MugelloRacePlugin.FindByName("MR_BOARD_TEXT").GetComponent<TextMesh>(); }

        /// <summary>
        /// Fields go in the order the lap handler reads them: sender id, name, seconds, ticks. A
        /// repeated ticks value marks a repeat.
        /// </summary>
        private static Packet LapPacket(int from, string name, float seconds, long ticks)
        {
            var p = new Packet();
            p.Write(from);
            p.Write(name);
            p.Write(seconds);
            p.Write(ticks);
            return p;
        }

        [Fact]
        public void Boot_copies_the_legacy_cfg_and_leaderboard_once_and_writes_every_key()
        {
            // The legacy cfg uses a different file name than the current one. The expected result
            // is that its values (MaxEntries 12, PlayerName Veteran) move into the new cfg and the
            // old board is copied byte for byte.
            string legacyBoard = Path.Combine(PluginDir, "leaderboard.txt");
            File.WriteAllText(legacyBoard, "Old\t90.000\t1\n");
            try
            {
                Boot(() => File.WriteAllText(Path.Combine(Host.ConfigDir, "Dravirix.MugelloRace.cfg"),
                    "[Leaderboard]\nMaxEntries = 12\n[Race]\nPlayerName = Veteran\n"));
                Assert.Equal("Veteran", MugelloRacePlugin.CfgName.Value);
                Assert.Equal(12, MugelloRacePlugin.CfgMaxEntries.Value);
                string cfg = File.ReadAllText(Path.Combine(Host.ConfigDir, MugelloRacePlugin.Guid + ".cfg"));
                Assert.Contains("\nPlayerName = Veteran", cfg);
                foreach (string key in new[] { "Enabled", "MaxEntries", "PlayerName", "DebugGates", "OffsetRight", "OffsetForward",
                    "OffsetDown", "CharacterSize", "StartVisible", "DepthTested", "BackgroundOpacity", "BackgroundScaleX",
                    "BackgroundScaleY", "AutoFitBoardPanel", "BoardPanelMargin", "CJKFallback", "CJKFontName", "AlwaysOnTop" })
                    Assert.Contains("\n" + key + " = ", cfg);
                Assert.Equal("Old\t90.000\t1\n", File.ReadAllText(Board));
            }
            finally
            {
                // The plugin folder is shared by every test, unlike the temporary config folder,
                // so the legacy board is always deleted.
                File.Delete(legacyBoard);
            }
        }

        [Fact]
        public void The_legacy_files_never_overwrite_newer_ones()
        {
            string legacyBoard = Path.Combine(PluginDir, "leaderboard.txt");
            File.WriteAllText(legacyBoard, "Old\t90.000\t1\n");
            try
            {
                // With both the legacy and the current files present, the current cfg and board
                // must win.
                Boot(() =>
                {
                    File.WriteAllText(Path.Combine(Host.ConfigDir, "Dravirix.MugelloRace.cfg"), "[Race]\nPlayerName = Veteran\n");
                    File.WriteAllText(Path.Combine(Host.ConfigDir, MugelloRacePlugin.Guid + ".cfg"), "[Race]\nPlayerName = Newer\n");
                    Directory.CreateDirectory(DataDir);
                    File.WriteAllText(Board, "New\t80.000\t2\n");
                });
                Assert.Equal("Newer", MugelloRacePlugin.CfgName.Value);
                Assert.Equal("New\t80.000\t2\n", File.ReadAllText(Board));
            }
            finally
            {
                File.Delete(legacyBoard);
            }
        }

        [Fact]
        public void A_level_with_the_start_gate_gets_one_director_kept_across_loads_and_Enabled_off_starts_none()
        {
            Boot();
            // A level without the start gate gets no director. Loading the race level twice still
            // leaves exactly one director.
            SteamVR_LoadLevel.Begin("Lobby");
            EngineLoop.Run(0.5f);
            Assert.Empty(Resources.FindObjectsOfTypeAll<RaceDirector>());
            Level();
            Level();
            Assert.Single(Resources.FindObjectsOfTypeAll<RaceDirector>());
            Lap(Level("Monza"), 30f);
            Assert.Single(Resources.FindObjectsOfTypeAll<RaceDirector>());
            // A Monza lap writes two lines to Monza's own board and never creates the default
            // board.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(DataDir, "leaderboard-Monza.txt")).Length);
            Assert.False(File.Exists(Board));

            // Booting again resets the world. With Enabled off, no director starts even on the
            // race level.
            Boot();
            MugelloRacePlugin.CfgEnabled.Value = false;
            Level();
            Assert.Empty(Resources.FindObjectsOfTypeAll<RaceDirector>());
        }

        [Fact]
        public void A_lap_through_the_gates_is_saved_best_first_with_the_loaded_file_capped_at_MaxEntries()
        {
            Boot(() =>
            {
                Directory.CreateDirectory(DataDir);
                // Only "#1 Alice" at 100.000 and "Dan" at 200.500 are well formed. The test
                // expects "Bob" (seconds "fast") and "Carl" (no ticks) to be dropped. With Racer's
                // 30 s lap added and a cap of 2, only Racer and then Alice remain below the first
                // line.
                File.WriteAllText(Board, "# name\tseconds\tutcTicks\n#1 Alice\t100.000\t1\nBob\tfast\t2\nCarl\t20.0\n\nDan\t200.500\t3\n");
            });
            MugelloRacePlugin.CfgMaxEntries.Value = 2;
            SteamVR_LoadLevel.Begin("Lobby");
            EngineLoop.Run(1f);
            Lap(Level(), 30f);
            string[] lines = File.ReadAllLines(Board);
            Assert.Equal(3, lines.Length);
            Assert.Matches("^Racer\t30\\.[0-9]{3}\t[0-9]+$", lines[1]);
            Assert.Equal("#1 Alice\t100.000\t1", lines[2]);
        }

        [Fact]
        public void Only_forward_crossings_of_the_armed_gates_inside_their_width_time_a_lap()
        {
            Boot();
            var head = Level();
            Pass(head, 0f);
            Pass(head, 100f, 20f);             // CP1 outside its width
            Pass(head, 200f);                  // CP2 before CP1: not armed
            Pass(head, 0f);                    // so this only starts the lap afresh
            Pass(head, 100f);
            Pass(head, 200f);
            Pass(head, 0f, 20f);               // outside the start gate's width
            // The forward pass at x 20 missed the gate. Moving from z 1 to -1 is backwards, so
            // neither ends the lap started at 583.
            head.position = new Vector3(0f, 1f, 1f);
            EngineLoop.Tick();
            head.position = new Vector3(0f, 1f, -1f);
            EngineLoop.Tick();                 // backwards
            Assert.False(File.Exists(Board));

            // Moving from -1 to 1 is a forward crossing inside the width, so this finishes the
            // armed lap and the board gets its first entry.
            head.position = new Vector3(0f, 1f, 1f);
            EngineLoop.Tick();
            Assert.Equal(2, File.ReadAllLines(Board).Length);
        }

        [Fact]
        public void The_level_board_shows_the_leaderboard_in_the_OS_font_for_a_non_ASCII_name_and_fits_its_panel()
        {
            Boot();
            var head = Level();
            TextMesh text = LevelBoard();
            // Before any lap, the board shows only the best line for the default name "Racer", in
            // the level's own LED font.
            Assert.Equal("Best Racer  --:--.--", text.text);
            Assert.Equal("LED", text.font.name);

            MugelloRacePlugin.CfgName.Value = "Zoë";
            // 95 s shows as 01:35. The ë in "Zoë" is expected to switch the text to the fallback
            // font, with the renderer using that font's material so the glyphs draw.
            Lap(head, 95f);
            Assert.Matches("^1\\. Zoë  01:35\\.[0-9]{2}\nBest Zoë  01:35\\.[0-9]{2}$", text.text);
            Assert.Equal("Microsoft YaHei UI", text.font.name);
            Assert.Same(text.font.material, text.GetComponent<MeshRenderer>().sharedMaterial);

            Bounds b = text.GetComponent<MeshRenderer>().bounds;
            Transform back = MugelloRacePlugin.FindByName("MR_BOARD_BACK").transform;
            // The panel is the text's bounds plus 0.5 in x and y, centred on the text's bounds,
            // with the quad kept at z 0.
            Assert.Equal(b.size.x + 0.5f, back.localScale.x, 4);
            Assert.Equal(b.size.y + 0.5f, back.localScale.y, 4);
            Assert.Equal(new Vector3(b.center.x, b.center.y, 0f), back.position);
        }

        [Fact]
        public void The_wrist_menu_button_toggles_the_head_board_in_front_of_the_head_as_the_config_says()
        {
            Boot();
            var head = Level();
            MugelloRacePlugin.CfgBoardForward.Value = 1f;
            new GameObject("WristMenu").AddComponent<FVRWristMenu2>();
            new GameObject("WristMenu").AddComponent<FVRWristMenu2>();
            // Two wrist menus still leave a single "Leaderboard" button.
            var button = Assert.Single(WristMenuAPI.CustomButtonsSection.Buttons);
            Assert.Equal("Leaderboard", button.Text);

            button.Click();
            EngineLoop.Run(0.1f);
            HeadBoard board = HeadBoard.Instance;
            Assert.True(board.Visible);
            var text = board.GetComponent<TextMesh>();
            Assert.Equal(LevelBoard().text, text.text);
            // The head is unrotated, so the board sits 0.19 right, 0.13 down and 1 m ahead of it
            // in world axes. The text size and the backdrop's 0.55 alpha come from the config.
            Assert.Equal(head.position + new Vector3(0.19f, -0.13f, 1f), board.transform.position);
            Assert.Equal(0.0026f, text.characterSize);
            Transform backdrop = board.transform.GetChild(0);
            Assert.Equal(0.55f, backdrop.GetComponent<MeshRenderer>().sharedMaterial.color.a);
            board.transform.rotation = Quaternion.identity;    // the text's own height, as the board measures it
            Assert.Equal(text.GetComponent<MeshRenderer>().bounds.size.y + 0.004f, backdrop.localScale.y, 4);
            Assert.Same(text.font.material, text.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Contains("UI sound Boop", Host.Log);

            // A second click hides the board. Showing it again with the head pitched and rolled
            // must give the same backdrop scale.
            Vector3 upright = backdrop.localScale;
            button.Click();
            Assert.False(board.Visible);

            // Pitched and rolled, the backdrop keeps the text's own size.
            head.rotation = Quaternion.Euler(30f, 0f, 90f);
            button.Click();
            EngineLoop.Run(0.1f);
            Assert.Equal(upright, backdrop.localScale);
        }

        [Fact]
        public void StartVisible_shows_the_head_board_when_a_race_begins()
        {
            Boot();
            // StartVisible shows the head board as soon as the race is found, before any lap, with
            // the empty best line.
            MugelloRacePlugin.CfgBoardStartVisible.Value = true;
            Level();
            Assert.True(HeadBoard.Instance.Visible);
            Assert.Equal("Best Racer  --:--.--", HeadBoard.Instance.GetComponent<TextMesh>().text);
        }

        [Fact]
        public void In_a_session_the_host_sends_its_laps_takes_and_relays_others_and_ignores_echoes_and_repeats()
        {
            Boot();
            var head = Level();
            Lap(head, 30f);
            // Without an H3MP manager object, a lap sends no packets.
            Assert.Empty(ServerSend.sent);
            Assert.Empty(ClientSend.sent);

            Mod.managerObject = new GameObject("H3MP");
            ThreadManager.host = true;
            // One tick after the manager appears, the plugin is expected to have registered
            // "mugello_lap" and taken an index.
            EngineLoop.Tick();
            int index = Mod.registeredCustomPacketIDs["mugello_lap"];
            Lap(head, 40f);
            var sent = new Packet(Assert.Single(ServerSend.sent));
            Assert.Equal(index, sent.ReadInt());
            // The host sends its own laps through ServerSend, with sender id 0, its name and the
            // lap seconds.
            Assert.Equal(0, sent.ReadInt());
            Assert.Equal("Racer", sent.ReadString());
            Assert.InRange(sent.ReadFloat(), 40f, 41f);

            // Bob's lap from client 2 is sent twice with the same ticks, so only one copy should
            // be kept and relayed. The third packet claims the host's own id 0, so it is an echo
            // and must not be saved.
            Mod.customPacketHandlers[index](2, LapPacket(2, "Bob", 50f, 123L));
            Mod.customPacketHandlers[index](2, LapPacket(2, "Bob", 50f, 123L));
            Mod.customPacketHandlers[index](3, LapPacket(0, "Racer", 10f, 999L));
            Assert.Contains("Bob\t50.000\t123", File.ReadAllText(Board));
            Assert.DoesNotContain("Racer\t10.000\t999" + Environment.NewLine, File.ReadAllText(Board));
            // Bob at 50 s ranks third, behind the host's 30 s and 40 s laps.
            Assert.Contains("3. Bob  00:50.00", LevelBoard().text);
            var relayed = new Packet(ServerSend.sent.Last());
            // Two packets in all: the host's lap and one relay, which keeps Bob's sender id 2.
            Assert.Equal(2, ServerSend.sent.Count);
            Assert.Equal(index, relayed.ReadInt());
            Assert.Equal(2, relayed.ReadInt());
            Assert.Equal("Bob", relayed.ReadString());
        }

        [Fact]
        public void A_client_registers_through_the_server_sends_its_laps_to_the_host_and_relays_nothing()
        {
            Boot();
            var head = Level();
            Mod.managerObject = new GameObject("H3MP");
            // A nonzero GameManager.ID with host false makes this a client; its laps go out
            // through ClientSend with its own id 4.
            GameManager.ID = 4;
            EngineLoop.Tick();
            int index = Mod.registeredCustomPacketIDs["mugello_lap"];
            Lap(head, 30f);
            var sent = new Packet(Assert.Single(ClientSend.sent));
            Assert.Equal(index, sent.ReadInt());
            Assert.Equal(4, sent.ReadInt());

            // A lap arriving from the server is saved, and a client never relays it.
            Mod.customPacketHandlers[index](0, LapPacket(1, "Host", 50f, 7L));
            Assert.Contains("Host\t50.000\t7", File.ReadAllText(Board));
            Assert.Empty(ServerSend.sent);
        }

        [Fact]
        public void DebugGates_puts_the_nearest_gate_and_the_players_offset_on_the_board()
        {
            Boot();
            MugelloRacePlugin.CfgDebugGates.Value = true;
            var head = Level();
            // The nearest gate is CP1 at z 100, so a head at z 95 and x 2 shows fwd 95 − 100 =
            // −5.00 m and side 2.00 m.
            head.position = new Vector3(2f, 1f, 95f);
            EngineLoop.Run(0.3f);
            Assert.EndsWith("\ngate CP1  fwd -5.00 m  side 2.00 m", LevelBoard().text);
        }
    }
}
