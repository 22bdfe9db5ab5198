// Stand-in for the H3MP multiplayer mod and its server (H3MP, H3MP.Networking): not rebuilt, no
// network. A session is on while Mod.managerObject is set; packet types are handed out by index;
// what is sent is kept in ClientSend.sent and ServerSend.sent for the host's part to read back, and
// a packet from another player arrives by the host's part calling the registered handler.
using System;
using System.Collections.Generic;
using System.Text;
using H3MP.Networking;
using UnityEngine;

namespace H3MP
{
    public delegate void CustomPacketHandler(int clientID, Packet packet);

    public static class Mod
    {
        public static GameObject managerObject;
        public static Dictionary<string, int> registeredCustomPacketIDs = new Dictionary<string, int>();
        public static CustomPacketHandler[] customPacketHandlers = new CustomPacketHandler[16];

        public static event Action<string, int> CustomPacketHandlerReceived;

        internal static int Register(string handlerID)
        {
            int index;
            if (!registeredCustomPacketIDs.TryGetValue(handlerID, out index))
            {
                registeredCustomPacketIDs[handlerID] = index = registeredCustomPacketIDs.Count;
            }
            return index;
        }

        internal static void Registered(string handlerID, int index)
        {
            CustomPacketHandlerReceived?.Invoke(handlerID, index);
        }
    }

    public static class GameManager
    {
        public static int ID;
    }
}

namespace H3MP.Networking
{
    public static class ThreadManager
    {
        public static bool host;
    }

    public static class Server
    {
        public static int RegisterCustomPacketType(string handlerID, int clientID = 0)
        {
            return Mod.Register(handlerID);
        }
    }

    public static class ClientSend
    {
        public static readonly List<byte[]> sent = new List<byte[]>();

        // The server answers with the index through Mod.CustomPacketHandlerReceived.
        public static void RegisterCustomPacketType(string handlerID)
        {
            Mod.Registered(handlerID, Mod.Register(handlerID));
        }

        public static void SendTCPData(Packet packet, bool custom = false)
        {
            sent.Add(packet.ToArray());
        }
    }

    public static class ServerSend
    {
        public static readonly List<byte[]> sent = new List<byte[]>();

        public static void SendTCPDataToAll(Packet packet, bool custom = false)
        {
            sent.Add(packet.ToArray());
        }
    }

    // Values written one after another and read back in the same order.
    public sealed class Packet : IDisposable
    {
        private readonly List<byte> _buffer = new List<byte>();
        private int _readPos;

        public Packet() { }
        public Packet(int id) { Write(id); }
        public Packet(byte[] data) { _buffer.AddRange(data); }

        public byte[] ToArray() { return _buffer.ToArray(); }

        public void Write(int value) { _buffer.AddRange(BitConverter.GetBytes(value)); }
        public void Write(long value) { _buffer.AddRange(BitConverter.GetBytes(value)); }
        public void Write(float value) { _buffer.AddRange(BitConverter.GetBytes(value)); }

        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Write(bytes.Length);
            _buffer.AddRange(bytes);
        }

        public int ReadInt(bool moveReadPos = true) { return BitConverter.ToInt32(Read(4, moveReadPos), 0); }
        public long ReadLong(bool moveReadPos = true) { return BitConverter.ToInt64(Read(8, moveReadPos), 0); }
        public float ReadFloat(bool moveReadPos = true) { return BitConverter.ToSingle(Read(4, moveReadPos), 0); }

        public string ReadString(bool moveReadPos = true)
        {
            int start = _readPos;
            int length = ReadInt();
            string value = Encoding.UTF8.GetString(Read(length, true));
            if (!moveReadPos) _readPos = start;
            return value;
        }

        private byte[] Read(int count, bool moveReadPos)
        {
            byte[] bytes = _buffer.GetRange(_readPos, count).ToArray();
            if (moveReadPos) _readPos += count;
            return bytes;
        }

        public void Dispose() { _buffer.Clear(); }
    }
}
