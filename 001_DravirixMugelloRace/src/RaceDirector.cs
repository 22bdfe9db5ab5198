using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FistVR;
using UnityEngine;

namespace Dravirix.MugelloRace
{
    /// <summary>
    /// Runs the race: times laps through the profile's gates, keeps the leaderboard, shares laps
    /// through H3MPSync and shows the board on the level's board and the head board. It outlives a
    /// level load, so a later level reuses it, with that level's profile when the track differs.
    /// </summary>
    public class RaceDirector : MonoBehaviour
    {
        private static RaceDirector _running;

        private TrackProfile _profile;
        public TrackProfile Profile { get { return _profile; } }
        private Leaderboard _board;
        private readonly List<Gate> _gates = new List<Gate>();   // [0] is the start gate
        private int _next;              // index of the checkpoint to cross next; _gates.Count once all are done
        private bool _lapRunning;
        private float _lapStart;
        private string _text = "";
        private float _nextLookup;
        private float _nextDebugText;
        private TextMesh _boardText;
        private Font _boardFont;

        public void Begin(TrackProfile profile)
        {
            _running = this;
            _profile = profile;
            _board = new Leaderboard(MugelloRacePlugin.DataDir, profile.Id);
            FindGates();
            H3MPSync.Attach(_board, Refresh);
            Refresh();
            if (MugelloRacePlugin.CfgBoardStartVisible.Value && (HeadBoard.Instance == null || !HeadBoard.Instance.Visible))
                ToggleHeadBoard();
        }

        /// <summary>Shows or hides the head board, with the running race's text.</summary>
        public static void ToggleHeadBoard()
        {
            HeadBoard board = HeadBoard.Create();
            if (_running != null) board.SetText(_running._text);
            board.Toggle();
        }

        private void Update()
        {
            H3MPSync.Poll();

            // After a level load the gates are gone; the next level's are looked up four times a second.
            if ((_gates.Count == 0 || _gates.Exists(g => g.T == null)) && Time.time >= _nextLookup)
            {
                _nextLookup = Time.time + 0.25f;
                FindGates();
                if (_gates.Count > 0) Refresh();
            }

            Transform head = PlayerHead();
            if (head == null) return;
            for (int i = 0; i < _gates.Count; i++)
            {
                Gate g = _gates[i];
                if (g.T == null) continue;
                Vector3 d = head.position - g.T.position;
                float fwd = Vector3.Dot(d, g.T.forward);
                bool inside = Mathf.Abs(Vector3.Dot(d, g.T.right)) <= g.HalfWidth;
                // Crossed forwards through the gate's width since the last frame.
                bool crossed = g.Armed && g.HasFwd && g.PrevFwd < 0f && fwd >= 0f && g.WasInside && inside;
                g.PrevFwd = fwd;
                g.HasFwd = true;
                g.WasInside = inside;
                if (crossed) Crossed(i);
            }

            // The debug line changes every frame, but HeadBoard refits its backdrop two frames after each text.
            if (MugelloRacePlugin.CfgDebugGates.Value && Time.time >= _nextDebugText)
            {
                _nextDebugText = Time.time + 0.25f;
                Refresh();
            }
        }

        private void FindGates()
        {
            _gates.Clear();
            _lapRunning = false;
            GameObject start = MugelloRacePlugin.FindByName(_profile.StartGate);
            if (start == null) return;
            _gates.Add(new Gate { T = start.transform, Label = "START" });
            for (int i = 1; ; i++)
            {
                GameObject checkpoint = MugelloRacePlugin.FindByName(_profile.CheckpointPrefix + i);
                if (checkpoint == null) break;
                _gates.Add(new Gate { T = checkpoint.transform, Label = "CP" + i });
            }
            Arm(1);
        }

        // The start gate is always armed; of the checkpoints only the next one.
        private void Arm(int next)
        {
            _next = next;
            for (int i = 1; i < _gates.Count; i++) _gates[i].Armed = i == next;
        }

        private void Crossed(int index)
        {
            if (index > 0)
            {
                Arm(index + 1);
                return;
            }

            // The start gate after every checkpoint ends a lap; earlier, it only starts the lap afresh.
            if (_lapRunning && _next >= _gates.Count) FinishLap(Time.time - _lapStart);
            _lapRunning = true;
            _lapStart = Time.time;
            Arm(1);
            Refresh();
        }

        private void FinishLap(float seconds)
        {
            string name = MugelloRacePlugin.CfgName.Value;
            long ticks = DateTime.UtcNow.Ticks;
            _board.Merge(name, seconds, ticks, true);
            _board.Save();
            H3MPSync.SendLap(name, seconds, ticks);
            MugelloRacePlugin.Log.LogInfo("lap: " + name + " " + Leaderboard.Format(seconds));
        }

        private void Refresh()
        {
            _text = BoardText();
            ShowOnLevelBoard();
            if (HeadBoard.Instance != null) HeadBoard.Instance.SetText(_text);
        }

        private string BoardText()
        {
            var sb = new StringBuilder();
            List<LapEntry> entries = _board.Entries;
            int rows = Math.Min(entries.Count, MugelloRacePlugin.CfgMaxEntries.Value);
            for (int i = 0; i < rows; i++)
                sb.Append(i + 1).Append(". ").Append(entries[i].Name).Append("  ").Append(Leaderboard.Format(entries[i].Seconds)).Append('\n');
            string name = MugelloRacePlugin.CfgName.Value;
            float? best = _board.PersonalBest(name);
            sb.Append("Best ").Append(name).Append("  ").Append(Leaderboard.Format(best.HasValue ? best.Value : -1f));
            if (MugelloRacePlugin.CfgDebugGates.Value) sb.Append('\n').Append(GateDebugLine());
            return sb.ToString();
        }

        // The nearest gate and the player's offset from it, forward and sideways, in metres.
        private string GateDebugLine()
        {
            Transform head = PlayerHead();
            Gate nearest = null;
            for (int i = 0; i < _gates.Count; i++)
            {
                if (head == null || _gates[i].T == null) continue;
                if (nearest == null || Vector3.Distance(head.position, _gates[i].T.position) < Vector3.Distance(head.position, nearest.T.position))
                    nearest = _gates[i];
            }
            if (nearest == null) return "gate: none";
            Vector3 d = head.position - nearest.T.position;
            return "gate " + nearest.Label
                + "  fwd " + Vector3.Dot(d, nearest.T.forward).ToString("0.00", CultureInfo.InvariantCulture) + " m"
                + "  side " + Vector3.Dot(d, nearest.T.right).ToString("0.00", CultureInfo.InvariantCulture) + " m";
        }

        private void ShowOnLevelBoard()
        {
            if (_boardText == null)
            {
                GameObject go = MugelloRacePlugin.FindByName("MR_BOARD_TEXT");
                _boardText = go != null ? go.GetComponent<TextMesh>() : null;
                if (_boardText == null) return;
                _boardFont = _boardText.font;
            }

            MeshRenderer mr = _boardText.GetComponent<MeshRenderer>();
            Font font = BoardFonts.For(_text, _boardFont);
            if (font != null && _boardText.font != font)
            {
                _boardText.font = font;
                if (mr != null) mr.sharedMaterial = font.material;
            }
            _boardText.text = _text;

            if (!MugelloRacePlugin.CfgAutoFitPanel.Value || mr == null) return;
            GameObject back = MugelloRacePlugin.FindByName("MR_BOARD_BACK");
            if (back == null) return;
            // Centred on the text in the board's plane, keeping the panel's own depth behind it.
            Bounds b = mr.bounds;
            Vector3 shift = b.center - back.transform.position;
            Vector3 normal = _boardText.transform.forward;
            back.transform.position += shift - normal * Vector3.Dot(shift, normal);
            float margin = MugelloRacePlugin.CfgPanelMargin.Value * 2f;
            float width = Mathf.Sqrt(b.size.x * b.size.x + b.size.z * b.size.z);
            back.transform.localScale = new Vector3(width + margin, b.size.y + margin, back.transform.localScale.z);
        }

        // Player head if there is one, else the main camera.
        private static Transform PlayerHead()
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null) return body.Head;
            Camera cam = Camera.main;
            return cam != null ? cam.transform : null;
        }
    }
}
