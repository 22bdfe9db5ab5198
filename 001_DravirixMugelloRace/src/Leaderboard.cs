/*
 * Keeps a per-track lap timesheet as a tab-separated text file. The constructor loads it straight
 * away. Merge adds a lap unless the same name and tick pair is already present, re-sorts the list
 * fastest-first and trims it to the configured cap. Callers then invoke Save to rewrite the file.
 * Format turns seconds into minutes:seconds text for display.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using H3MP;
using H3MP.Networking;

namespace Dravirix.MugelloRace
{
    /// <summary>
    /// Local is set only through Merge and is not written by Save, so laps read back from the file
    /// always have Local false.
    /// </summary>
    public class LapEntry
    {
        public string Name;
        public float Seconds;
        public long Ticks;     // UTC ticks; together with the name, identifies a lap
        public bool Local;
    }

    /// <summary>
    /// Persistent timesheet. One line per lap, kept sorted best-first.
    /// </summary>
    public class Leaderboard
    {
        private readonly string _path;
        private readonly List<LapEntry> _entries = new List<LapEntry>();

        /// <summary>
        /// A trackId such as "Monza 2" gives "leaderboard-Monza_2.txt". Load runs inside the
        /// constructor, so Entries is filled as soon as the object exists.
        /// </summary>
        public Leaderboard(string dir, string trackId)
        {
            // One file per track; the Mugello track uses the plain name.
            string file = string.IsNullOrEmpty(trackId) || trackId == "mugello"
                        ? "leaderboard.txt" : "leaderboard-" + Safe(trackId) + ".txt";
            _path = Path.Combine(dir, file);
            Load();
        }

        /// <summary>
        /// Every character other than a letter, digit, '-' or '_' becomes '_', and the length stays
        /// the same; for example "a/b" gives "a_b".
        /// </summary>
        private static string Safe(string s)
        {
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (!char.IsLetterOrDigit(c[i]) && c[i] != '-' && c[i] != '_') c[i] = '_';
            return new string(c);
        }

        public string FilePath { get { return _path; } }

        private void Load()
        {
            try
            {
                if (!File.Exists(_path)) return;
                string[] lines = File.ReadAllLines(_path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string l = lines[i];
                    // The header is the first line and starts with '#', so it is skipped along with
                    // blank lines; a name may start with '#' too.
                    if (string.IsNullOrEmpty(l) || (i == 0 && l[0] == '#')) continue;
                    // Fields are name, seconds in invariant culture, then ticks. A line with fewer
                    // than three fields or an unparseable number is dropped without a warning.
                    string[] f = l.Split('\t');
                    float s;
                    long t;
                    if (f.Length >= 3
                        && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out s)
                        && long.TryParse(f[2], out t))
                        _entries.Add(new LapEntry { Name = f[0], Seconds = s, Ticks = t });
                }
            }
            catch (Exception e)
            {
                MugelloRacePlugin.Log.LogWarning("leaderboard load failed: " + e.Message);
            }
            // Runs even after a failed read, so any lines already parsed come out ordered; the
            // entry cap is not applied here.
            Sort();
        }

        public void Save()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# name\tseconds\tutcTicks");
                for (int i = 0; i < _entries.Count; i++)
                {
                    LapEntry e = _entries[i];
                    // Writing with the invariant culture and three decimals keeps the value
                    // readable by Load's TryParse on any machine locale.
                    sb.AppendLine(e.Name + "\t" + e.Seconds.ToString("0.000", CultureInfo.InvariantCulture)
                                  + "\t" + e.Ticks);
                }
                File.WriteAllText(_path, sb.ToString());
            }
            catch (Exception e)
            {
                MugelloRacePlugin.Log.LogWarning("leaderboard save failed: " + e.Message);
            }
        }

        /// <summary>Returns true when the entry was added.
        /// Duplicate (ticks,name) pairs are ignored so a relayed lap is never counted twice.</summary>
        public bool Merge(string name, float seconds, long ticks, bool local)
        {
            // Tabs and newlines become spaces before the duplicate check, so an incoming name
            // compares equal to the form it was stored in.
            name = OneLine(name);
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Ticks == ticks && _entries[i].Name == name) return false;

            _entries.Add(new LapEntry { Name = name, Seconds = seconds, Ticks = ticks, Local = local });
            Sort();
            int cap = MugelloRacePlugin.CfgMaxEntries != null ? MugelloRacePlugin.CfgMaxEntries.Value : 20;
            // Trimming happens after sorting, so the slowest laps go first. A new lap slower than
            // all of a full list is removed again, yet Merge still returns true.
            if (_entries.Count > cap) _entries.RemoveRange(cap, _entries.Count - cap);
            return true;
        }

        // Names are stored one per line, tab-separated: control characters become spaces.
        private static string OneLine(string s)
        {
            if (s == null) return s;
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (char.IsControl(c[i])) c[i] = ' ';
            return new string(c);
        }

        private void Sort()
        {
            // List.Sort is not stable, so laps with equal times may change their relative order.
            _entries.Sort(delegate(LapEntry a, LapEntry b) { return a.Seconds.CompareTo(b.Seconds); });
        }

        /// <summary>
        /// Hands out the live list, so a caller that changes it bypasses the sorting and the cap.
        /// </summary>
        public List<LapEntry> Entries { get { return _entries; } }

        public float? PersonalBest(string name)
        {
            float? best = null;
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Name == name && (best == null || _entries[i].Seconds < best.Value))
                    best = _entries[i].Seconds;
            return best;
        }

        public static string Format(float seconds)
        {
            if (seconds < 0) return "--:--.--";
            // Rounded to hundredths first, so 59.996 gives "01:00.00" and not "00:60.00".
            seconds = (float)Math.Round(seconds, 2);
            // 75.5 gives m = 1 and s = 15.5, which formats as "01:15.50".
            int m = (int)(seconds / 60f);
            float s = seconds - m * 60f;
            return m.ToString("00") + ":" + s.ToString("00.00", CultureInfo.InvariantCulture);
        }
    }
}
