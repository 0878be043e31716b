using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LanveRix.RPC
{
    /// <summary>
    /// Registry of the message classes and their framing. A frame is the message's RPC id (int),
    /// the length of its data (int) and the data written by the message itself.
    /// </summary>
    public static class RPCManager
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<int, Type> Types = new Dictionary<int, Type>();
        private static readonly Dictionary<Type, int> IDs = new Dictionary<Type, int>();

        /// <summary>
        /// Registers every class of the assembly that carries an RPCID attribute.
        /// </summary>
        public static void Reflect(Assembly assembly)
        {
            lock (Sync)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    RPCIDAttribute attribute = (RPCIDAttribute)Attribute.GetCustomAttribute(type, typeof(RPCIDAttribute));
                    if (attribute == null || type.IsAbstract || !typeof(RPCMessage).IsAssignableFrom(type))
                        continue;
                    Types[attribute.ID] = type;
                    IDs[type] = attribute.ID;
                }
            }
        }

        public static void Send(Stream stream, RPCMessage message)
        {
            int id;
            lock (Sync)
            {
                if (!IDs.TryGetValue(message.GetType(), out id))
                    throw new InvalidOperationException("Message type " + message.GetType() + " is not registered.");
            }

            using (MemoryStream data = new MemoryStream())
            {
                using (RPCWriter w = new RPCWriter(data))
                {
                    message.WriteData(w);
                }
                byte[] body = data.ToArray();

                BinaryWriter frame = new BinaryWriter(stream);
                frame.Write(id);
                frame.Write(body.Length);
                frame.Write(body);
                frame.Flush();
            }
        }

        /// <summary>
        /// Reads one whole frame, waiting for the rest of it when it arrives in parts. Returns
        /// null for an id that is not registered (its data is skipped) and throws
        /// EndOfStreamException when the stream ends.
        /// </summary>
        public static RPCMessage Receive(Stream stream)
        {
            int id = ReadInt32(stream);
            int length = ReadInt32(stream);
            if (length < 0)
                throw new InvalidDataException("Negative frame length.");
            byte[] body = ReadExactly(stream, length);

            Type type;
            lock (Sync)
            {
                if (!Types.TryGetValue(id, out type))
                    return null;
            }

            RPCMessage message = (RPCMessage)Activator.CreateInstance(type);
            using (RPCReader r = new RPCReader(new MemoryStream(body)))
            {
                message.ReadData(r);
            }
            return message;
        }

        private static int ReadInt32(Stream stream)
        {
            return BitConverter.ToInt32(ReadExactly(stream, 4), 0);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read <= 0)
                    throw new EndOfStreamException();
                done += read;
            }
            return buffer;
        }
    }
}
