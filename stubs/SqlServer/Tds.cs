// Part of the SQL Server stand-in: reads the parameter values of an RPC request and writes the
// TDS tokens of a reply.
using System;
using System.IO;
using System.Text;

namespace SqlServer
{
    internal class Reader
    {
        private readonly byte[] data;
        private int position;

        public Reader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool More => position < data.Length;

        public byte Byte() => data[position++];

        public ushort UShort() => BitConverter.ToUInt16(Take(2), 0);

        public void Skip(int count) => position += count;

        public byte[] Take(int count)
        {
            byte[] result = new byte[count];
            Array.Copy(data, position, result, 0, count);
            position += count;
            return result;
        }

        /// <summary>
        /// Reads one TYPE_INFO and the value that follows it; null for a NULL value.
        /// </summary>
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    Byte();
                    int length = Byte();
                    if (length == 0)
                        return null;
                    byte[] value = Take(length);
                    switch (type)
                    {
                        case 0x26: return length == 1 ? value[0] : length == 2 ? BitConverter.ToInt16(value, 0) : length == 4 ? BitConverter.ToInt32(value, 0) : (object)BitConverter.ToInt64(value, 0);
                        case 0x68: return value[0] != 0;
                        case 0x6D: return length == 4 ? BitConverter.ToSingle(value, 0) : BitConverter.ToDouble(value, 0);
                        case 0x24: return new Guid(value);
                        default:
                            if (length == 4)
                                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(value, 0)).AddMinutes(BitConverter.ToUInt16(value, 2));
                            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(value, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    ushort max = UShort();
                    if (type != 0xA5 && type != 0xAD)
                        Skip(5);
                    byte[] bytes = max == 0xFFFF ? Plp() : Bytes();
                    if (bytes == null || type == 0xA5 || type == 0xAD)
                        return bytes;
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Default).GetString(bytes);
                default:
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        private byte[] Bytes()
        {
            ushort length = UShort();
            return length == 0xFFFF ? null : Take(length);
        }

        private byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(Take(8), 0);
            if (total == ulong.MaxValue)
                return null;
            var result = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(Take(4), 0)) > 0)
                result.Write(Take(chunk), 0, chunk);
            return result.ToArray();
        }
    }

    internal class Writer
    {
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream stream = new MemoryStream();

        public byte[] ToArray() => stream.ToArray();

        public void Byte(byte value) => stream.WriteByte(value);

        public void Bytes(byte[] value) => stream.Write(value, 0, value.Length);

        public void Short(int value) => Bytes(BitConverter.GetBytes((ushort)value));

        public void Int(int value) => Bytes(BitConverter.GetBytes(value));

        public void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            Short(3 + (newValue.Length + oldValue.Length) * 2);
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            Byte(token);
            Short(status);
            Short(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public void Error(string message)
        {
            string server = "SqlServer";
            Byte(0xAA);
            Short(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            Int(50000);
            Byte(1);
            Byte(16);
            Short(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar(string.Empty);
            Int(1);
        }

        /// <summary>
        /// The column type for the values' .NET type: typeof(ulong) marks bigint and
        /// typeof(StringBuilder) nvarchar(max).
        /// </summary>
        public void TypeInfo(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: Byte(0x26); Byte(1); break;
                case TypeCode.Int16: Byte(0x26); Byte(2); break;
                case TypeCode.Int32: case TypeCode.Int64: Byte(0x26); Byte(4); break;
                case TypeCode.UInt64: Byte(0x26); Byte(8); break;
                case TypeCode.Boolean: Byte(0x68); Byte(1); break;
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal: Byte(0x6D); Byte(8); break;
                case TypeCode.DateTime: Byte(0x6F); Byte(8); break;
                default:
                    if (type == typeof(Guid)) { Byte(0x24); Byte(16); }
                    else if (type == typeof(byte[])) { Byte(0xA5); Short(8000); }
                    else { Byte(0xE7); Short(type == typeof(StringBuilder) ? 0xFFFF : 8000); Bytes(Collation); }
                    break;
            }
        }

        public void Value(Type type, object value)
        {
            bool isNull = value == null || value == DBNull.Value;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: case TypeCode.Int16: case TypeCode.Int32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Boolean: case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal: case TypeCode.DateTime:
                    if (isNull) { Byte(0); return; }
                    break;
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: Byte(1); Byte(Convert.ToByte(value)); break;
                case TypeCode.Int16: Byte(2); Bytes(BitConverter.GetBytes(Convert.ToInt16(value))); break;
                case TypeCode.Int32: case TypeCode.Int64: Byte(4); Int(Convert.ToInt32(value)); break;
                case TypeCode.UInt64: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(value))); break;
                case TypeCode.Boolean: Byte(1); Byte((byte)(Convert.ToBoolean(value) ? 1 : 0)); break;
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); break;
                case TypeCode.DateTime:
                    DateTime time = Convert.ToDateTime(value);
                    Byte(8);
                    Int((time.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(time.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                    break;
                default:
                    if (type == typeof(Guid))
                    {
                        Byte((byte)(isNull ? 0 : 16));
                        if (!isNull) Bytes(((Guid)value).ToByteArray());
                        return;
                    }
                    byte[] bytes = isNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value));
                    if (type == typeof(StringBuilder))
                    {
                        Bytes(BitConverter.GetBytes(isNull ? ulong.MaxValue : (ulong)bytes.Length));
                        if (isNull) return;
                        if (bytes.Length > 0) { Int(bytes.Length); Bytes(bytes); }
                        Int(0);
                    }
                    else
                    {
                        Short(isNull ? 0xFFFF : bytes.Length);
                        if (!isNull) Bytes(bytes);
                    }
                    break;
            }
        }
    }
}
