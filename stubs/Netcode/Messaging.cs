// Stand-in for Unity Netcode's named messages (CustomMessagingManager) and FastBufferWriter/Reader, with real byte serialisation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager nm;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        readonly Dictionary<ulong, List<(string Name, byte[] Data)>> queues = new();

        internal CustomMessagingManager(NetworkManager nm) => this.nm = nm;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery type is ignored. A message to the local client is handled at once, and any
        /// other is only queued until Receive is called, with no transport involved.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var data = messageStream.ToArray();
            if (clientId == nm.LocalClientId) Receive(messageName, clientId, data);
            else Queued(clientId).Add((messageName, data));
        }

        // Stand-in: messages sent to that client, waiting to be delivered.
        public List<(string Name, byte[] Data)> Queued(ulong clientId)
        {
            if (!queues.TryGetValue(clientId, out var q)) queues[clientId] = q = new();
            return q;
        }

        // Stand-in: a message arrives on this machine from that client.
        public void Receive(string name, ulong from, byte[] data)
        {
            if (!handlers.TryGetValue(name, out var h)) return;
            using var r = new FastBufferReader(data, Allocator.Temp);
            h(from, r);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream buf;
        readonly int max;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buf = new MemoryStream(size);
            max = Math.Max(size, maxSize);
        }

        public byte[] ToArray() => buf.ToArray();
        /// <summary>
        /// Dispose does nothing here because the bytes live in a managed MemoryStream. Netcode's
        /// writer frees its native memory on Dispose.
        /// </summary>
        public void Dispose() { }

        void Put(ReadOnlySpan<byte> b)
        {
            if (buf.Length + b.Length > max) throw new OverflowException("Writing past the end of the buffer");
            buf.Write(b);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var v = value;
            Put(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref v, 1)));
        }

        // A string is its length (uint) then its chars, two bytes each, or one with oneByteChars.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            if (oneByteChars) foreach (var c in s) WriteValueSafe((byte)c);
            else Put(MemoryMarshal.AsBytes(s.AsSpan()));
        }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] data;
        readonly int[] pos;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            data = new byte[length < 0 ? buffer.Length - offset : length];
            Array.Copy(buffer, offset, data, 0, data.Length);
            pos = new[] { 0 };
        }

        /// <summary>
        /// Dispose does nothing here because the data is a managed array, unlike Netcode's reader,
        /// which frees native memory.
        /// </summary>
        public void Dispose() { }

        ReadOnlySpan<byte> Take(int n)
        {
            if (pos[0] + n > data.Length) throw new OverflowException("Reading past the end of the buffer");
            pos[0] += n;
            return data.AsSpan(pos[0] - n, n);
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            var to = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            Take(to.Length).CopyTo(to);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            if (oneByteChars)
            {
                var b = Take((int)n);
                var c = new char[n];
                for (int i = 0; i < n; i++) c[i] = (char)b[i];
                s = new string(c);
            }
            else s = new string(MemoryMarshal.Cast<byte, char>(Take(checked((int)n * 2))));
        }
    }
}
