using System;

namespace Dravirix.MugelloRace
{
    /// <summary>
    /// What a race level is made of: the id its leaderboard file is kept under and the names of
    /// its gates.
    /// </summary>
    public class TrackProfile
    {
        public string Id;
        public string StartGate = "MR_GATE_START";

        /// <summary>Checkpoints are this prefix plus 1, 2, ... in order, as many as the level holds.</summary>
        public string CheckpointPrefix = "MR_GATE_";

        public static TrackProfile LoadForScene(string sceneName)
        {
            // Every Mugello scene shares the "mugello" id, so its board stays leaderboard.txt.
            string name = sceneName ?? "";
            return new TrackProfile { Id = name.IndexOf("mugello", StringComparison.OrdinalIgnoreCase) >= 0 ? "mugello" : name };
        }
    }
}
