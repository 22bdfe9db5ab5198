using System;
using BepInEx.Configuration;
using H3MP;
using H3MP.Networking;
using UnityEngine;

namespace Dravirix.MugelloRace
{
    /// <summary>
    /// Shares finished laps between players through H3MP, so one racer's time lands on
    /// everyone's board.
    ///
    /// Every interaction is guarded (see Active) and exception-proof:
    ///
    ///     - no session       -> we never hook anything, SendLap() is a no-op
    ///     - throws anywhere  -> caught and logged, the mod carries on offline
    /// </summary>
    public static class H3MPSync
    {
        /// <summary>
        /// Packet name used both to look up an already-registered index and to register one, so
        /// every peer must use the same string.
        /// </summary>
        private const string PacketId = "mugello_lap";

        private static Leaderboard _board;
        private static Action _onChange;
        private static bool _subscribed;
        private static bool _registered;
        /// <summary>
        /// -1 means no packet index is bound; SendLap stays silent and a received lap is not
        /// relayed with a valid index until Bind sets it.
        /// </summary>
        private static int _index = -1;

        /// <summary>True only inside an actual H3MP session.</summary>
        public static bool Active
        {
            get
            {
                try { return H3MP.Mod.managerObject != null; }
                catch { return false; }
            }
        }

        public static void Attach(Leaderboard board, Action onChange)
        {
            _board = board;
            _onChange = onChange;
        }

        public static void Poll()
        {
            if (!Active)
            {
                // Resetting here lets the next session register again instead of reusing an index
                // from the closed one.
                if (_registered)
                {
                    MugelloRacePlugin.Log.LogInfo("H3MP session closed, lap sync idle.");
                    _registered = false;
                    _index = -1;
                }
                return;
            }
            if (_registered) return;

            try
            {
                // The registration event is hooked at most once per process, even across sessions,
                // so OnRegistered never fires twice per event.
                if (!_subscribed)
                {
                    H3MP.Mod.CustomPacketHandlerReceived += OnRegistered;
                    _subscribed = true;
                }

                // Host and client resolve the packet type differently.
                int existing;
                if (H3MP.Mod.registeredCustomPacketIDs != null &&
                    H3MP.Mod.registeredCustomPacketIDs.TryGetValue(PacketId, out existing))
                {
                    Bind(existing);
                }
                else if (ThreadManager.host)
                {
                    Bind(Server.RegisterCustomPacketType(PacketId, 0));
                }
                else
                {
                    // A client gets no index back here; it arrives later through OnRegistered, so
                    // Poll keeps retrying until then.
                    ClientSend.RegisterCustomPacketType(PacketId);
                }
            }
            catch (Exception e)
            {
                // H3MP present but unusable - stay local. Mark done so we don't retry
                // a known-broken install every frame.
                MugelloRacePlugin.Log.LogWarning("H3MP registration failed: " + e.Message);
                // Setting the flag without an index leaves sync off for the rest of this session;
                // Poll only clears it once the session ends.
                _registered = true;
                _index = -1;
            }
        }

        private static void OnRegistered(string id, int index)
        {
            if (id == PacketId) Bind(index);
        }

        private static void Bind(int index)
        {
            // Out-of-range indices are dropped rather than thrown, leaving _registered false so
            // Poll tries again.
            if (index < 0) return;
            if (H3MP.Mod.customPacketHandlers == null || index >= H3MP.Mod.customPacketHandlers.Length) return;
            H3MP.Mod.customPacketHandlers[index] = OnPacket;
            _index = index;
            _registered = true;
            MugelloRacePlugin.Log.LogInfo("H3MP lap sync ready (packet index " + index
                + ", host=" + ThreadManager.host + ")");
        }

        // Payload: sender id, name, seconds, ticks, in write order.
        private static void OnPacket(int clientId, Packet packet)
        {
            try
            {
                // Reads must match the write order in SendLap and the relay below: int, string,
                // float, long.
                int from = packet.ReadInt(true);
                string name = packet.ReadString(true);
                float seconds = packet.ReadFloat(true);
                long ticks = packet.ReadLong(true);

                // Ignore our own lap coming back to us.
                if (from == H3MP.GameManager.ID) return;
                if (_board == null) return;
                // Merge returning false (duplicate name and ticks) stops here, so an echoed or
                // already-relayed lap is neither saved nor relayed again.
                if (!_board.Merge(name, seconds, ticks, false)) return;

                _board.Save();
                if (_onChange != null) _onChange();

                // Host relays a client's lap to everyone.
                if (ThreadManager.host && clientId != 0)
                {
                    using (Packet p = new Packet(_index))
                    {
                        p.Write(from);
                        p.Write(name);
                        p.Write(seconds);
                        p.Write(ticks);
                        ServerSend.SendTCPDataToAll(p, true);
                    }
                }
            }
            catch (Exception e)
            {
                MugelloRacePlugin.Log.LogWarning("lap packet failed: " + e.Message);
            }
        }

        /// <summary>Broadcast a freshly driven lap. No-op outside a session.</summary>
        public static void SendLap(string name, float seconds, long ticks)
        {
            if (!Active || _index < 0) return;
            try
            {
                using (Packet p = new Packet(_index))
                {
                    p.Write(H3MP.GameManager.ID);
                    p.Write(name);
                    p.Write(seconds);
                    p.Write(ticks);
                    // The host broadcasts directly; a client sends to the host, which relays it
                    // through OnPacket.
                    if (ThreadManager.host) ServerSend.SendTCPDataToAll(p, true);
                    else ClientSend.SendTCPData(p, true);
                }
                MugelloRacePlugin.Log.LogInfo("lap sent: " + name + " " + seconds.ToString("0.00") + "s");
            }
            catch (Exception e)
            {
                MugelloRacePlugin.Log.LogWarning("lap send failed: " + e.Message);
            }
        }
    }
}
