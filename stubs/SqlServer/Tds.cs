// SQL Server stand-in: the TDS types that DbUtil's calls use, read from requests and written to
// replies (TYPE_INFO and values).
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	sealed class TypeInfo
	{
		public const byte IntN = 0x26, Guid = 0x24, DateTimeN = 0x6F, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, NVarChar = 0xE7;
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		static readonly DateTime Epoch = new DateTime(1900, 1, 1);

		public byte Type, Precision, Scale;
		public int Size;

		public TypeInfo(byte type, int size, byte precision = 0, byte scale = 0)
		{
			Type = type; Size = size; Precision = precision; Scale = scale;
		}

		/// <summary>The TDS type of a column that MariaDB gives as the .NET type <paramref name="type"/>.</summary>
		public static TypeInfo Of(Type type, int scale)
		{
			if (type == typeof(long) || type == typeof(ulong) || type == typeof(uint)) return new TypeInfo(IntN, 8);
			// Every other primitive, float and double among them, is sent as a 4-byte int, where
			// SQL Server sends floating-point columns as float types. The value is converted with
			// Convert.ToInt64 when it is written.
			if (type.IsPrimitive && type != typeof(bool)) return new TypeInfo(IntN, 4);
			if (type == typeof(bool)) return new TypeInfo(BitN, 1);
			if (type == typeof(decimal)) return new TypeInfo(DecimalN, 17, 38, (byte) scale);
			if (type == typeof(System.Guid)) return new TypeInfo(Guid, 16);
			if (type == typeof(DateTime)) return new TypeInfo(DateTimeN, 8);
			return new TypeInfo(NVarChar, 8000);
		}

		public static TypeInfo Read(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case IntN: case Guid: case DateTimeN: case BitN:
					return new TypeInfo(type, r.ReadByte());
				case DecimalN: case NumericN:
					return new TypeInfo(type, r.ReadByte(), r.ReadByte(), r.ReadByte());
				case NVarChar:
					TypeInfo info = new TypeInfo(type, r.ReadUInt16());
					r.ReadBytes(5);
					return info;
				default:
					// SQL Server accepts these types, but here any other TDS type in an RPC
					// request ends the session: Run logs the exception and closes the connection.
					throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not served");
			}
		}

		public void Write(BinaryWriter w)
		{
			w.Write(Type);
			if (Type == NVarChar) { w.Write((ushort) Size); w.Write(Collation); }
			else w.Write((byte) Size);
			if (Type == DecimalN || Type == NumericN) { w.Write(Precision); w.Write(Scale); }
		}

		/// <summary>Reads a value of this type; SQL NULL gives null.</summary>
		public object ReadValue(BinaryReader r)
		{
			if (Type == NVarChar)
			{
				if (Size != 0xFFFF)
				{
					ushort length = r.ReadUInt16();
					return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
				}
				if (r.ReadUInt64() == ulong.MaxValue)
					return null;
				MemoryStream text = new MemoryStream();
				for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
					text.Write(r.ReadBytes((int) chunk));
				return Encoding.Unicode.GetString(text.ToArray());
			}
			byte[] b = r.ReadBytes(r.ReadByte());
			if (b.Length == 0)
				return null;
			switch (Type)
			{
				case IntN:
					return b.Length == 8 ? BitConverter.ToInt64(b) : b.Length == 4 ? BitConverter.ToInt32(b) : b.Length == 2 ? BitConverter.ToInt16(b) : (object) b[0];
				case BitN:
					return b[0] != 0;
				case Guid:
					return new System.Guid(b);
				case DateTimeN:
					return Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3);
				default:
					int[] data = new int[4];
					Buffer.BlockCopy(b, 1, data, 0, b.Length - 1);
					return new SqlDecimal(Precision, Scale, b[0] == 1, data).Value;
			}
		}

		/// <summary>Writes a value of this type; null or DBNull is written as SQL NULL.</summary>
		public void WriteValue(BinaryWriter w, object value)
		{
			if (value == null || value is DBNull)
			{
				if (Type != NVarChar) w.Write((byte) 0);
				else if (Size == 0xFFFF) w.Write(ulong.MaxValue);
				else w.Write((ushort) 0xFFFF);
				return;
			}
			switch (Type)
			{
				case NVarChar:
					byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
					if (Size != 0xFFFF) { w.Write((ushort) text.Length); w.Write(text); return; }
					w.Write((ulong) text.Length);
					if (text.Length > 0) { w.Write((uint) text.Length); w.Write(text); }
					w.Write(0u);
					return;
				case IntN:
					w.Write((byte) Size);
					w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, Size);
					return;
				case BitN:
					w.Write((byte) 1);
					w.Write(Convert.ToBoolean(value));
					return;
				case Guid:
					w.Write((byte) 16);
					w.Write((value is System.Guid ? (System.Guid) value : System.Guid.Parse(value.ToString())).ToByteArray());
					return;
				case DateTimeN:
					DateTime time = Convert.ToDateTime(value);
					w.Write((byte) 8);
					w.Write((time.Date - Epoch).Days);
					w.Write((uint) Math.Round(time.TimeOfDay.Ticks * 3 / 100000.0));
					return;
				default:
					SqlDecimal number = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(value)), Precision, Scale);
					w.Write((byte) 17);
					w.Write(number.IsPositive);
					foreach (int part in number.Data)
						w.Write(part);
					return;
			}
		}
	}
}
