// Part of the SQL Server stand-in (see Program.cs): TDS packets, tokens and the encoding of
// values, as far as System.Data.SqlClient uses them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Stubs.SqlServer
{
    /// <summary>
    /// Reads whole TDS messages (packets up to the end-of-message bit) and writes them back.
    /// </summary>
    public class TdsStream
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, BulkLoad = 0x07,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        const int PacketSize = 4096;

        readonly NetworkStream stream;
        byte packetId;

        public TdsStream(NetworkStream stream)
        {
            this.stream = stream;
        }

        /// <summary>Returns false when the client has gone.</summary>
        public bool ReadMessage(out byte type, out byte[] payload)
        {
            MemoryStream data = new MemoryStream();
            type = 0;
            payload = null;
            while (true)
            {
                byte[] header = new byte[8];
                if (!ReadExactly(header))
                    return false;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(body))
                    return false;
                data.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    break;
            }
            payload = data.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read <= 0)
                    return false;
                done += read;
            }
            return true;
        }

        public void WriteMessage(byte type, byte[] payload)
        {
            int offset = 0;
            do
            {
                // Replies always use 4096-byte packets, the size announced at login, whatever size
                // the client asked for in Login7. SQL Server uses the negotiated size.
                int chunk = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + chunk >= payload.Length;
                int length = chunk + 8;
                byte[] packet = new byte[length];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(length >> 8);
                packet[3] = (byte)length;
                // The SPID in every packet header is a fixed 51, not a real session ID as SQL
                // Server sends.
                packet[5] = 51;
                packet[6] = ++packetId;
                Buffer.BlockCopy(payload, offset, packet, 8, chunk);
                stream.Write(packet, 0, length);
                offset += chunk;
            } while (offset < payload.Length);
        }
    }

    /// <summary>
    /// The type of a column or parameter as TDS describes it.
    /// </summary>
    public class TdsType
    {
        public byte Type;
        public int Length;
        public bool Plp;

        public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7, VarBinary = 0xA5;

        /// <summary>The TDS type for values of a .NET type, as results carry them.</summary>
        public static TdsType For(Type type, int longest)
        {
            if (type == typeof(long)) return new TdsType { Type = IntN, Length = 8 };
            if (type == typeof(int)) return new TdsType { Type = IntN, Length = 4 };
            if (type == typeof(short)) return new TdsType { Type = IntN, Length = 2 };
            if (type == typeof(byte)) return new TdsType { Type = IntN, Length = 1 };
            if (type == typeof(bool)) return new TdsType { Type = BitN, Length = 1 };
            // Decimal values go out as an 8-byte float, so SqlClient returns them as double. SQL
            // Server would send a decimal column, which SqlClient reads as decimal.
            if (type == typeof(double) || type == typeof(decimal)) return new TdsType { Type = FltN, Length = 8 };
            if (type == typeof(float)) return new TdsType { Type = FltN, Length = 4 };
            if (type == typeof(System.DateTime)) return new TdsType { Type = DateTimeN, Length = 8 };
            if (type == typeof(byte[])) return new TdsType { Type = VarBinary, Length = longest > 8000 ? 0xFFFF : 8000, Plp = longest > 8000 };
            return new TdsType { Type = NVarChar, Length = longest > 4000 ? 0xFFFF : 8000, Plp = longest > 4000 };
        }
    }

    /// <summary>
    /// Builds the tokens of a reply.
    /// </summary>
    public class TokenWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;

        readonly MemoryStream data = new MemoryStream();
        readonly BinaryWriter w;

        public TokenWriter()
        {
            w = new BinaryWriter(data, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            w.Flush();
            return data.ToArray();
        }

        public void BVarChar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        void Token(byte token, Action<TokenWriter> body)
        {
            TokenWriter inner = new TokenWriter();
            body(inner);
            byte[] bytes = inner.ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, t => { t.w.Write(type); t.BVarChar(newValue); t.BVarChar(oldValue); });
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, t =>
            {
                t.w.Write(type);
                t.w.Write((byte)newValue.Length);
                t.w.Write(newValue);
                t.w.Write((byte)oldValue.Length);
                t.w.Write(oldValue);
            });
        }

        public void LoginAck()
        {
            Token(0xAD, t =>
            {
                t.w.Write((byte)1);
                t.w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("Microsoft SQL Server");
                t.w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
        }

        public void Error(string message)
        {
            Token(0xAA, t =>
            {
                t.w.Write(50000);
                t.w.Write((byte)1);
                t.w.Write((byte)16);
                t.UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
                t.BVarChar("stub");
                t.BVarChar("");
                t.w.Write(1);
            });
        }

        /// <summary>The end of a statement; SqlClient takes row counts only of a non-SELECT.</summary>
        public void DoneToken(byte token, ushort status, long rows, bool select = true)
        {
            w.Write(token);
            w.Write(status);
            w.Write(select ? (ushort)0xC1 : (ushort)0xC3);
            w.Write(rows);
        }

        public void ReturnStatus(int value)
        {
            w.Write((byte)0x79);
            w.Write(value);
        }

        public void ColMetaData(IList<string> names, IList<TdsType> types, IList<bool> identity)
        {
            w.Write((byte)0x81);
            w.Write((ushort)names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                TdsType type = types[i];
                w.Write(0u);
                w.Write(identity != null && identity[i] ? (ushort)0x0010 : (ushort)0x0009);
                w.Write(type.Type);
                if (type.Type == TdsType.NVarChar || type.Type == TdsType.VarBinary)
                {
                    w.Write((ushort)type.Length);
                    if (type.Type == TdsType.NVarChar)
                        w.Write(Collation);
                }
                else
                {
                    w.Write((byte)type.Length);
                }
                BVarChar(names[i]);
            }
        }

        public void Row(object[] values, IList<TdsType> types)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < values.Length; i++)
                Value(values[i], types[i]);
        }

        void Value(object value, TdsType type)
        {
            bool isNull = value == null || value is DBNull;
            switch (type.Type)
            {
                case TdsType.IntN:
                case TdsType.BitN:
                case TdsType.FltN:
                case TdsType.DateTimeN:
                    if (isNull)
                    {
                        w.Write((byte)0);
                        return;
                    }
                    w.Write((byte)type.Length);
                    if (type.Type == TdsType.BitN) w.Write(Convert.ToBoolean(value) ? (byte)1 : (byte)0);
                    else if (type.Type == TdsType.FltN && type.Length == 4) w.Write(Convert.ToSingle(value));
                    else if (type.Type == TdsType.FltN) w.Write(Convert.ToDouble(value));
                    else if (type.Type == TdsType.DateTimeN) WriteDateTime(Convert.ToDateTime(value));
                    else if (type.Length == 8) w.Write(Convert.ToInt64(value));
                    else if (type.Length == 4) w.Write(Convert.ToInt32(value));
                    else if (type.Length == 2) w.Write(Convert.ToInt16(value));
                    else w.Write(Convert.ToByte(value));
                    return;
                default:
                    byte[] bytes = isNull ? null : type.Type == TdsType.NVarChar
                        ? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))
                        : (byte[])value;
                    if (type.Plp)
                    {
                        if (bytes == null)
                        {
                            w.Write(ulong.MaxValue);
                            return;
                        }
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            w.Write((uint)bytes.Length);
                            w.Write(bytes);
                        }
                        w.Write(0u);
                        return;
                    }
                    if (bytes == null)
                    {
                        w.Write((ushort)0xFFFF);
                        return;
                    }
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                    return;
            }
        }

        static readonly System.DateTime BaseDate = new System.DateTime(1900, 1, 1);

        void WriteDateTime(System.DateTime value)
        {
            w.Write((value.Date - BaseDate).Days);
            w.Write((uint)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3));
        }

        public static System.DateTime ReadDateTime(int days, uint ticks)
        {
            return BaseDate.AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
        }
    }

    /// <summary>
    /// Reads the types and values that the client sends: RPC parameters and bulk rows.
    /// </summary>
    public static class ValueReader
    {
        public static string BVarChar(BinaryReader r)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        }

        public static TdsType ReadType(BinaryReader r)
        {
            TdsType type = new TdsType { Type = r.ReadByte() };
            switch (type.Type)
            {
                case TdsType.IntN:
                case TdsType.BitN:
                case TdsType.FltN:
                case TdsType.DateTimeN:
                    type.Length = r.ReadByte();
                    break;
                case TdsType.NVarChar:
                    type.Length = r.ReadUInt16();
                    r.ReadBytes(5);
                    type.Plp = type.Length == 0xFFFF;
                    break;
                case TdsType.VarBinary:
                    type.Length = r.ReadUInt16();
                    type.Plp = type.Length == 0xFFFF;
                    break;
                default:
                    // Only these six types are read from parameters and bulk rows, and any other,
                    // decimal for instance, throws. SQL Server accepts all of its types.
                    throw new NotSupportedException("TDS type 0x" + type.Type.ToString("X2") + " is not supported here.");
            }
            return type;
        }

        public static object ReadValue(BinaryReader r, TdsType type)
        {
            if (type.Type != TdsType.NVarChar && type.Type != TdsType.VarBinary)
            {
                int length = r.ReadByte();
                if (length == 0)
                    return null;
                switch (type.Type)
                {
                    case TdsType.BitN: return r.ReadByte() != 0;
                    case TdsType.FltN: return length == 4 ? (object)r.ReadSingle() : r.ReadDouble();
                    case TdsType.DateTimeN: return TokenWriter.ReadDateTime(r.ReadInt32(), r.ReadUInt32());
                    default: return length == 8 ? (object)r.ReadInt64() : length == 4 ? (object)r.ReadInt32() : length == 2 ? (object)r.ReadInt16() : r.ReadByte();
                }
            }

            byte[] bytes;
            if (type.Plp)
            {
                if (r.ReadUInt64() == ulong.MaxValue)
                    return null;
                MemoryStream data = new MemoryStream();
                for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                    data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                bytes = data.ToArray();
            }
            else
            {
                int length = r.ReadUInt16();
                if (length == 0xFFFF)
                    return null;
                bytes = r.ReadBytes(length);
            }
            return type.Type == TdsType.NVarChar ? (object)Encoding.Unicode.GetString(bytes) : bytes;
        }
    }
}
