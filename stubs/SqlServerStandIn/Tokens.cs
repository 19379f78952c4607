// Stand-in for Microsoft SQL Server (which cannot run on these machines); not part of the library.
// TDS tokens and the values of the few types the client sends and reads.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>一列的 TDS 类型：INTN 0x26、BITN 0x68、FLTN 0x6D、DATETIMN 0x6F、DECIMALN 0x6A/0x6C、NVARCHAR 0xE7、VARBINARY 0xA5</summary>
    sealed class Column
    {
        public string Name;
        public byte Type;
        public int Length;
        public byte Precision;
        public byte Scale;
        public bool Identity;

        /// <summary>由声明的类型得出，没有时由值得出</summary>
        public static Column Of(string name, string declared, IEnumerable<object> values)
        {
            string d = declared.ToLowerInvariant();
            List<object> present = values.Where(v => v != null && v != DBNull.Value).ToList();
            Column c = new Column { Name = name, Length = 8 };
            // The type is guessed from substrings of the declared SQLite type, or from the first
            // non-null value when none matches, whereas SQL Server reports each column's own type.
            c.Type = d.Contains("int") ? (byte)0x26 : d.Contains("bit") ? (byte)0x68
                : d.Contains("dec") || d.Contains("num") || d.Contains("money") ? (byte)0x6A
                : d.Contains("float") || d.Contains("real") || d.Contains("doub") ? (byte)0x6D
                : d.Contains("date") || d.Contains("time") ? (byte)0x6F
                : d.Contains("char") || d.Contains("text") ? (byte)0xE7
                : d.Contains("bin") || d.Contains("blob") ? (byte)0xA5
                : present.FirstOrDefault() switch { double => (byte)0x6D, string => (byte)0xE7, byte[] => (byte)0xA5, _ => (byte)0x26 };
            switch (c.Type)
            {
                case 0x26:
                    // Length 8 is also chosen when any value overflows 32 bits, which SQL Server
                    // never does for a column declared int.
                    c.Length = d.Contains("bigint") || present.Any(v => Convert.ToInt64(v, CultureInfo.InvariantCulture) is < int.MinValue or > int.MaxValue) ? 8 : 4;
                    break;
                case 0x68:
                    c.Length = 1;
                    break;
                case 0x6A:
                    Match m = Regex.Match(d, @"\((\d+)\s*(?:,\s*(\d+))?\)");
                    c.Precision = m.Success ? byte.Parse(m.Groups[1].Value) : (byte)38;
                    c.Scale = m.Success ? (m.Groups[2].Success ? byte.Parse(m.Groups[2].Value) : (byte)0)
                        : (byte)present.Select(v => (decimal.GetBits(Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                    // SQL Server sizes a decimal by its precision, so decimal(18,2) takes 9 bytes;
                    // this stub always announces 17.
                    c.Length = 17; // 客户端批量复制时总写 16 字节的数值
                    break;
                case 0xE7:
                    // The announced size is 8000 bytes, or max, whatever the declared length; SQL
                    // Server sends the declared byte length, such as 100 for nvarchar(50).
                    c.Length = present.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? 0xFFFF : 8000;
                    break;
                case 0xA5:
                    c.Length = 0xFFFF;
                    break;
            }
            return c;
        }
    }

    sealed partial class Session
    {
        private void BVarChar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write((byte)newValue.Length);
            w.Write(newValue);
            w.Write((byte)oldValue.Length);
            w.Write(oldValue);
        }

        /// <summary>DONE 0xFD / DONEPROC 0xFE / DONEINPROC 0xFF；状态位 0x01 MORE、0x02 ERROR、0x10 COUNT</summary>
        private void Done(byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            lastDone = reply.Position;
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        /// <summary>一个结果集：COLMETADATA、ROW 若干、DONE(MORE|COUNT)</summary>
        private void Result(Column[] columns, List<object[]> rows, byte doneToken)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            foreach (Column c in columns)
            {
                w.Write(0u);
                w.Write((ushort)(c.Identity ? 0x11 : 0x01));
                w.Write(c.Type);
                if (c.Type == 0xE7 || c.Type == 0xA5)
                    w.Write((ushort)c.Length);
                else
                    w.Write((byte)c.Length);
                if (c.Type == 0x6A)
                {
                    w.Write(c.Precision);
                    w.Write(c.Scale);
                }
                if (c.Type == 0xE7) w.Write(Collation);
                BVarChar(c.Name);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++) WriteValue(columns[i], row[i]);
            }
            Done(doneToken, 0x11, 0xC1, rows.Count);
        }

        private void WriteValue(Column c, object v)
        {
            IFormatProvider inv = CultureInfo.InvariantCulture;
            if (c.Type == 0xE7 || c.Type == 0xA5)
            {
                byte[] bytes = v == null || v == DBNull.Value ? null : v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, inv));
                if (c.Length != 0xFFFF)
                {
                    w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                    if (bytes != null) w.Write(bytes);
                    return;
                }
                w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                if (bytes == null) return;
                if (bytes.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write(0);
                return;
            }
            if (v == null || v == DBNull.Value)
            {
                w.Write((byte)0);
                return;
            }
            w.Write((byte)c.Length);
            switch (c.Type)
            {
                case 0x26:
                    if (c.Length == 4) w.Write(Convert.ToInt32(v, inv)); else w.Write(Convert.ToInt64(v, inv));
                    break;
                case 0x68:
                    w.Write((byte)(Convert.ToDouble(v, inv) != 0 ? 1 : 0));
                    break;
                case 0x6D:
                    w.Write(Convert.ToDouble(v, inv));
                    break;
                case 0x6F:
                    DateTime t = Convert.ToDateTime(v, inv);
                    w.Write((t.Date - BaseDate).Days);
                    w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case 0x6A:
                    decimal x = decimal.Round(Convert.ToDecimal(v, inv), c.Scale) + new decimal(0, 0, 0, false, c.Scale);
                    int[] bits = decimal.GetBits(x);
                    w.Write((byte)(x < 0 ? 0 : 1));
                    byte[] magnitude = new byte[16];
                    Buffer.BlockCopy(bits, 0, magnitude, 0, 12);
                    w.Write(magnitude);
                    break;
            }
        }

        /// <summary>读 TYPE_INFO</summary>
        private static Column ReadType(BinaryReader r)
        {
            Column c = new Column { Type = r.ReadByte() };
            switch (c.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    c.Length = r.ReadByte();
                    break;
                case 0x6A: case 0x6C:
                    c.Length = r.ReadByte();
                    c.Precision = r.ReadByte();
                    c.Scale = r.ReadByte();
                    break;
                case 0xE7: case 0xEF:
                    c.Length = r.ReadUInt16();
                    r.ReadBytes(5);
                    break;
                case 0xA5: case 0xAD:
                    c.Length = r.ReadUInt16();
                    break;
                case 0x63: // NTEXT：长语句
                    r.ReadInt32();
                    r.ReadBytes(5);
                    break;
                default:
                    // Only the listed types are read; any other parameter type ends the read with
                    // NotSupportedException, where SQL Server accepts it.
                    throw new NotSupportedException("TDS type 0x" + c.Type.ToString("X2") + " is not supported by the stand-in.");
            }
            return c;
        }

        /// <summary>读一个值；NULL 读作 DBNull</summary>
        private static object ReadValue(BinaryReader r, Column c)
        {
            if (c.Type == 0xE7 || c.Type == 0xEF || c.Type == 0xA5 || c.Type == 0xAD)
            {
                byte[] data;
                if (c.Length == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    MemoryStream chunks = new MemoryStream();
                    for (uint n = r.ReadUInt32(); n != 0; n = r.ReadUInt32()) chunks.Write(r.ReadBytes((int)n));
                    data = chunks.ToArray();
                }
                else
                {
                    ushort n = r.ReadUInt16();
                    if (n == 0xFFFF) return DBNull.Value;
                    data = r.ReadBytes(n);
                }
                return c.Type == 0xA5 || c.Type == 0xAD ? data : Encoding.Unicode.GetString(data);
            }
            if (c.Type == 0x63)
            {
                int n = r.ReadInt32();
                return n == -1 ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
            }
            byte length = r.ReadByte();
            if (length == 0) return DBNull.Value;
            switch (c.Type)
            {
                case 0x26:
                    return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
                case 0x68:
                    return r.ReadByte() != 0;
                case 0x6D:
                    return length == 4 ? r.ReadSingle() : r.ReadDouble();
                case 0x6F:
                    if (length == 4) return BaseDate.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                    return BaseDate.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
                default:
                    bool positive = r.ReadByte() == 1;
                    byte[] magnitude = new byte[16];
                    r.ReadBytes(length - 1).CopyTo(magnitude, 0);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, c.Scale);
            }
        }
    }
}
