// Part of the SQL Server stand-in: the TDS data types it reads from parameters and writes in
// results and output parameters, and the token writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads parameter types and values from RPC requests and writes column metadata and values
    /// back, turning SQLite's integer, real, text and blob values into the TDS types the client
    /// expects; TdsWriter builds the little-endian tokens that TdsSession sends. Unlike SQL Server,
    /// only the int, bit, datetime, float, uniqueidentifier, char and binary families are
    /// understood, so any other parameter type throws NotSupportedException.
    /// </summary>
    class TdsType
    {
        public const byte IntN = 0x26, BitN = 0x68, DateTimeN = 0x6F, FloatN = 0x6D, Guid = 0x24;
        public const byte VarChar = 0xA7, Char = 0xAF, NVarChar = 0xE7, NChar = 0xEF, VarBinary = 0xA5, Binary = 0xAD;
        const int Max = 0xFFFF;

        // SQL_Latin1_General_CP1_CI_AS: varchar text is code page 1252.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        public byte Type;
        public int MaxLength;

        bool IsText => Type == VarChar || Type == Char || Type == NVarChar || Type == NChar;
        bool IsBytes => IsText || Type == VarBinary || Type == Binary;
        bool IsPlp => IsBytes && MaxLength == Max;
        bool IsUnicode => Type == NVarChar || Type == NChar;

        public static TdsType Read(BinaryReader r)
        {
            var t = new TdsType { Type = r.ReadByte() };
            switch (t.Type)
            {
                case IntN: case BitN: case DateTimeN: case FloatN: case Guid:
                    t.MaxLength = r.ReadByte();
                    break;
                case VarChar: case Char: case NVarChar: case NChar: case VarBinary: case Binary:
                    t.MaxLength = r.ReadUInt16();
                    // The five collation bytes sent with a text parameter are skipped, so varchar
                    // values are always decoded as code page 1252, whatever collation the client
                    // named.
                    if (t.IsText) r.ReadBytes(5);
                    break;
                default:
                    throw new NotSupportedException("TDS type 0x" + t.Type.ToString("X2"));
            }
            return t;
        }

        /// <summary>The type of a result column, from its declared SQLite type or else its values.</summary>
        public static TdsType FromDeclared(string declared, IEnumerable<object> values)
        {
            string name = declared.ToLower();
            int size = 0;
            int open = name.IndexOf('(');
            if (open >= 0)
            {
                int.TryParse(name.Substring(open + 1).TrimEnd(')', ' ').Split(',')[0], out size);
                name = name.Substring(0, open).Trim();
            }
            switch (name)
            {
                case "int": return new TdsType { Type = IntN, MaxLength = 4 };
                case "integer": case "bigint": return new TdsType { Type = IntN, MaxLength = 8 };
                case "smallint": return new TdsType { Type = IntN, MaxLength = 2 };
                case "tinyint": return new TdsType { Type = IntN, MaxLength = 1 };
                case "bit": return new TdsType { Type = BitN, MaxLength = 1 };
                // A declared date column is sent as datetime, and text and ntext as varchar(max)
                // and nvarchar(max), not as SQL Server's own date, text and ntext types.
                case "datetime": case "date": case "smalldatetime": return new TdsType { Type = DateTimeN, MaxLength = 8 };
                case "uniqueidentifier": return new TdsType { Type = Guid, MaxLength = 16 };
                case "float": case "real": return new TdsType { Type = FloatN, MaxLength = 8 };
                case "varchar": case "char": case "text":
                    return new TdsType { Type = VarChar, MaxLength = size > 0 && size <= 8000 ? size : Max };
                case "nvarchar": case "nchar": case "ntext":
                    return new TdsType { Type = NVarChar, MaxLength = size > 0 && size <= 4000 ? size * 2 : Max };
            }

            object sample = values.FirstOrDefault(v => v != null && v != DBNull.Value);
            if (sample is long)
                return new TdsType { Type = IntN, MaxLength = values.All(v => !(v is long) || ((long)v >= int.MinValue && (long)v <= int.MaxValue)) ? 4 : 8 };
            if (sample is double) return new TdsType { Type = FloatN, MaxLength = 8 };
            if (sample is byte[]) return new TdsType { Type = VarBinary, MaxLength = Max };
            return new TdsType { Type = VarChar, MaxLength = values.Any(v => v is string && ((string)v).Length > 8000) ? Max : 8000 };
        }

        public void WriteInfo(TdsWriter w)
        {
            w.Byte(Type);
            if (IsBytes)
            {
                w.UShort(MaxLength);
                if (IsText) w.Bytes(Collation);
            }
            else
            {
                w.Byte(MaxLength);
            }
        }

        public object ReadValue(BinaryReader r)
        {
            if (IsBytes)
            {
                byte[] data;
                if (IsPlp)
                {
                    ulong total = r.ReadUInt64();
                    if (total == ulong.MaxValue) return DBNull.Value;
                    var chunks = new MemoryStream();
                    uint chunk;
                    while ((chunk = r.ReadUInt32()) != 0) chunks.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    data = chunks.ToArray();
                }
                else
                {
                    int length = r.ReadUInt16();
                    if (length == Max) return DBNull.Value;
                    data = r.ReadBytes(length);
                }
                if (!IsText) return data;
                return IsUnicode ? Encoding.Unicode.GetString(data) : Ansi.GetString(data);
            }

            int size = r.ReadByte();
            if (size == 0) return DBNull.Value;
            switch (Type)
            {
                case BitN: return r.ReadByte() != 0;
                case Guid: return new Guid(r.ReadBytes(16));
                case FloatN: return size == 4 ? r.ReadSingle() : r.ReadDouble();
                case DateTimeN:
                    if (size == 4) return Epoch.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                    return Epoch.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
                default:
                    switch (size)
                    {
                        case 1: return (long)r.ReadByte();
                        case 2: return (long)r.ReadInt16();
                        case 4: return (long)r.ReadInt32();
                        default: return r.ReadInt64();
                    }
            }
        }

        public void WriteValue(TdsWriter w, object value)
        {
            bool isNull = value == null || value == DBNull.Value;
            if (IsBytes)
            {
                byte[] data = null;
                if (!isNull)
                {
                    if (!IsText) data = (byte[])value;
                    else
                    {
                        string text = Convert.ToString(value is DateTime ? ToSqlite(value) : value, CultureInfo.InvariantCulture);
                        if (!IsPlp) text = text.Substring(0, Math.Min(text.Length, IsUnicode ? MaxLength / 2 : MaxLength));
                        data = IsUnicode ? Encoding.Unicode.GetBytes(text) : Ansi.GetBytes(text);
                    }
                }
                if (IsPlp)
                {
                    w.Long(isNull ? -1 : data.Length);
                    if (isNull) return;
                    if (data.Length > 0)
                    {
                        w.Int(data.Length);
                        w.Bytes(data);
                    }
                    w.Int(0);
                }
                else
                {
                    w.UShort(isNull ? Max : data.Length);
                    if (!isNull) w.Bytes(data);
                }
                return;
            }

            if (isNull)
            {
                w.Byte(0);
                return;
            }
            w.Byte(MaxLength);
            switch (Type)
            {
                case BitN:
                    w.Byte(Convert.ToBoolean(value is string ? (object)(value.ToString() != "0") : value) ? 1 : 0);
                    break;
                case Guid:
                    w.Bytes((value is Guid ? (Guid)value : new Guid(value.ToString())).ToByteArray());
                    break;
                case FloatN:
                    if (MaxLength == 4) w.Bytes(BitConverter.GetBytes(Convert.ToSingle(value)));
                    else w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    break;
                case DateTimeN:
                    DateTime d = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                    if (MaxLength == 4)
                    {
                        w.UShort((d.Date - Epoch).Days);
                        w.UShort((int)d.TimeOfDay.TotalMinutes);
                    }
                    else
                    {
                        w.Int((d.Date - Epoch).Days);
                        w.Int((int)Math.Min(Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3), 300 * 86400 - 1));
                    }
                    break;
                default:
                    long n = Convert.ToInt64(value);
                    if (MaxLength == 1) w.Byte((int)n);
                    else if (MaxLength == 2) w.UShort((int)n);
                    else if (MaxLength == 4) w.Int((int)n);
                    else w.Long(n);
                    break;
            }
        }

        /// <summary>A parameter value as SQLite stores it: dates as text, flags as 0 and 1.</summary>
        public static object ToSqlite(object value)
        {
            if (value is DateTime)
            {
                var d = (DateTime)value;
                return d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            if (value is Guid) return value.ToString();
            if (value is bool) return (bool)value ? 1L : 0L;
            return value;
        }
    }

    class TdsWriter
    {
        readonly MemoryStream buffer = new MemoryStream();

        public void Byte(int value) { buffer.WriteByte((byte)value); }
        public void Bytes(byte[] value) { buffer.Write(value, 0, value.Length); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void Long(long value) { Bytes(BitConverter.GetBytes(value)); }
        public void BigEndianUShort(int value) { Byte(value >> 8); Byte(value); }
        public byte[] ToArray() { return buffer.ToArray(); }

        public void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>A token with a two-byte length before its body.</summary>
        public void Token(byte token, TdsWriter body)
        {
            byte[] data = body.ToArray();
            Byte(token);
            UShort(data.Length);
            Bytes(data);
        }

        public void Done(byte token, ushort status, ushort command, long rows)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(rows);
        }

        public void Error(int number, string message)
        {
            var body = new TdsWriter();
            body.Int(number);
            body.Byte(1);
            body.Byte(16);
            body.UShort(message.Length);
            body.Bytes(Encoding.Unicode.GetBytes(message));
            body.BVarChar("CMSQL");
            body.BVarChar("");
            body.Int(1);
            Token(0xAA, body);
        }
    }
}
