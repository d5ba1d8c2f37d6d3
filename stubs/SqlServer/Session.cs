// SQL Server stand-in: one client session. It answers the login, `use [DB]`, the transaction
// requests and stored procedure calls (DeriveParameters' among them) by handing them to MariaDB.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn
{
	sealed class Session
	{
		sealed class Parameter
		{
			public string Name;
			public bool ByRef;
			public TypeInfo Type;
			public object Value;
		}

		static readonly TypeInfo NVarChar = new TypeInfo(TypeInfo.NVarChar, 8000), SmallInt = new TypeInfo(TypeInfo.IntN, 2), Int = new TypeInfo(TypeInfo.IntN, 4);

		readonly TcpClient _client;
		readonly NetworkStream _stream;
		readonly string _mariaDb;
		MySqlConnection _db;
		string _loginDatabase, _database, _transactionName;
		long _transaction, _lastTransaction;
		int _packetSize = 4096;

		public Session(TcpClient client, string mariaDb)
		{
			_client = client;
			_stream = client.GetStream();
			_mariaDb = mariaDb;
		}

		public void Run()
		{
			try
			{
				for (byte[] header = new byte[8]; ;)
				{
					byte[] request = _ReadMessage(header);
					byte type = header[0];
					MemoryStream reply = new MemoryStream();
					BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
					BinaryReader r = new BinaryReader(new MemoryStream(request), Encoding.Unicode);

					if (type == 0x12)
						_PreLogin(w);
					else if (type == 0x10)
					{
						if (!_Login(request, w)) { _Send(reply); return; }
					}
					else
					{
						// ALL_HEADERS, whose transaction descriptor the session keeps itself.
						r.ReadBytes(r.ReadInt32() - 4);
						try
						{
							// The reset-connection status bit: SQL Server's reset also clears
							// temporary tables, SET options and other session state, while here it
							// only rolls back and returns to the login database.
							if ((header[1] & 0x08) != 0)
								_Reset();
							if (type == 0x01) _Batch(r, w);
							else if (type == 0x03) _Rpc(r, w);
							else if (type == 0x0E) _Transaction(r, w);
						}
						catch (MySqlException e)
						{
							// MariaDB's own error number is sent as the SQL Server error number,
							// with class 16 for every failure, so the numbers do not match SQL
							// Server's.
							_Error(w, e.Number, 16, e.Message, "");
							_Done(w, 0xFD, 0x0002, 0);
						}
					}
					_Send(reply);
				}
			}
			catch (IOException)
			{
				// The client went away.
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}
			finally
			{
				if (_db != null) _db.Dispose();
				_client.Dispose();
			}
		}

		// --- Packets ---

		/// <summary>Reads one message, joining its packets; the header keeps the first packet's type and status.</summary>
		byte[] _ReadMessage(byte[] header)
		{
			MemoryStream message = new MemoryStream();
			byte[] packet = new byte[8];
			do
			{
				_stream.ReadExactly(packet);
				if (message.Length == 0) packet.CopyTo(header, 0);
				byte[] body = new byte[(packet[2] << 8 | packet[3]) - 8];
				_stream.ReadExactly(body);
				message.Write(body);
			} while ((packet[1] & 0x01) == 0);
			return message.ToArray();
		}

		void _Send(MemoryStream reply)
		{
			byte[] data = reply.ToArray();
			int offset = 0, id = 1;
			do
			{
				int length = Math.Min(_packetSize - 8, data.Length - offset);
				byte[] packet = new byte[length + 8];
				packet[0] = 0x04;
				packet[1] = (byte) (offset + length == data.Length ? 0x01 : 0x00);
				packet[2] = (byte) (packet.Length >> 8);
				packet[3] = (byte) packet.Length;
				packet[6] = (byte) id++;
				Buffer.BlockCopy(data, offset, packet, 8, length);
				_stream.Write(packet);
				offset += length;
			} while (offset < data.Length);
		}

		// --- Tokens ---

		static void _BVarChar(BinaryWriter w, string s) { w.Write((byte) s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

		static void _BVarByte(BinaryWriter w, byte[] b) { w.Write((byte) b.Length); w.Write(b); }

		/// <summary>Writes a token whose body is preceded by its u16 length.</summary>
		static void _Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
		{
			MemoryStream buffer = new MemoryStream();
			body(new BinaryWriter(buffer, Encoding.Unicode));
			w.Write(token);
			w.Write((ushort) buffer.Length);
			w.Write(buffer.ToArray());
		}

		static void _EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
		{
			_Token(w, 0xE3, b => { b.Write(type); _BVarChar(b, newValue); _BVarChar(b, oldValue); });
		}

		static void _EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
		{
			_Token(w, 0xE3, b => { b.Write(type); _BVarByte(b, newValue); _BVarByte(b, oldValue); });
		}

		static void _Done(BinaryWriter w, byte token, ushort status, ushort command, ulong rows = 0)
		{
			w.Write(token);
			w.Write(status);
			w.Write(command);
			w.Write(rows);
		}

		static void _Error(BinaryWriter w, int number, byte errorClass, string message, string procedure)
		{
			_Token(w, 0xAA, b =>
			{
				b.Write(number);
				b.Write((byte) 1);
				b.Write(errorClass);
				b.Write((ushort) message.Length);
				b.Write(Encoding.Unicode.GetBytes(message));
				// The server name and line number are fixed as localhost and 1, where SQL Server
				// reports its own name and the failing line.
				_BVarChar(b, "localhost");
				_BVarChar(b, procedure);
				b.Write(1);
			});
		}

		static void _Columns(BinaryWriter w, string[] names, TypeInfo[] types)
		{
			w.Write((byte) 0x81);
			w.Write((ushort) names.Length);
			for (int i = 0; i < names.Length; i++)
			{
				w.Write(0u);
				w.Write((ushort) 0x0001);
				types[i].Write(w);
				_BVarChar(w, names[i]);
			}
		}

		static void _Row(BinaryWriter w, TypeInfo[] types, object[] values)
		{
			w.Write((byte) 0xD1);
			for (int i = 0; i < types.Length; i++)
				types[i].WriteValue(w, values[i]);
		}

		// --- Login ---

		static void _PreLogin(BinaryWriter w)
		{
			// VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, THREADID (empty), MARS, then their data.
			w.Write(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
				15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
		}

		bool _Login(byte[] login, BinaryWriter w)
		{
			Func<int, string> field = at => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
			byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
			for (int i = 0; i < password.Length; i++)
			{
				int b = login[BitConverter.ToUInt16(login, 44) + i] ^ 0xA5;
				password[i] = (byte) (b << 4 | b >> 4);
			}
			_loginDatabase = _database = field(68);
			try
			{
				MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder();
				settings.Server = _mariaDb;
				settings.UserID = field(40);
				settings.Password = Encoding.Unicode.GetString(password);
				settings.Pooling = false;
				_db = new MySqlConnection(settings.ConnectionString);
				_db.Open();
				if (_database != "") _Use(_database);
			}
			catch (MySqlException e)
			{
				_Error(w, 18456, 14, "Login failed: " + e.Message, "");
				_Done(w, 0xFD, 0x0002, 0);
				return false;
			}
			_EnvChange(w, 1, _database, "");
			_EnvChange(w, 7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0]);
			_Token(w, 0xAD, b =>
			{
				b.Write((byte) 1);
				b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
				_BVarChar(b, "SQL Server stand-in");
				b.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			});
			// The packet size asked for in the login record is not read; the session always
			// announces and then uses 8000, where SQL Server grants the size the client requests.
			_EnvChange(w, 4, "8000", "8000");
			_packetSize = 8000;
			_Done(w, 0xFD, 0, 0);
			return true;
		}

		/// <summary>Switches MariaDB to a database, its name matched without regard to case.</summary>
		void _Use(string database)
		{
			MySqlCommand cmd = new MySqlCommand("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE LOWER(SCHEMA_NAME) = LOWER(@name)", _db);
			cmd.Parameters.AddWithValue("@name", database);
			_db.ChangeDatabase((cmd.ExecuteScalar() as string) ?? database);
		}

		void _Execute(string sql)
		{
			new MySqlCommand(sql, _db).ExecuteNonQuery();
		}

		/// <summary>A pooled connection's reset: what is open is rolled back, and the login database comes back.</summary>
		void _Reset()
		{
			_Execute("ROLLBACK");
			_transactionName = null;
			if (_database != _loginDatabase && _loginDatabase != "")
				_Use(_loginDatabase);
			_database = _loginDatabase;
		}

		// --- Requests ---

		void _Batch(BinaryReader r, BinaryWriter w)
		{
			string sql = Encoding.Unicode.GetString(r.ReadBytes((int) (r.BaseStream.Length - r.BaseStream.Position)));
			// SQL Server runs any batch, but here a batch must be a lone use [name]; anything else
			// gets error 40000 back.
			Match use = Regex.Match(sql, @"^\s*use\s+\[(.*)\]\s*;?\s*$", RegexOptions.IgnoreCase);
			if (!use.Success)
			{
				_Error(w, 40000, 16, "The SQL Server stand-in serves no SQL batch but use [database]", "");
				_Done(w, 0xFD, 0x0002, 0);
				return;
			}
			_Use(use.Groups[1].Value);
			_EnvChange(w, 1, use.Groups[1].Value, _database);
			_database = use.Groups[1].Value;
			_Done(w, 0xFD, 0, 0);
		}

		static string _Quote(string name) { return "`" + name.Replace("`", "``") + "`"; }

		void _Transaction(BinaryReader r, BinaryWriter w)
		{
			ushort request = r.ReadUInt16();
			// The byte skipped for a begin request is the isolation level, which SQL Server
			// applies and this session ignores. Request types other than 5, 7, 8 and 9 run nothing
			// and get only a DONE token.
			if (request == 5) r.ReadByte();
			string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte()));
			byte[] descriptor = BitConverter.GetBytes(_transaction);
			switch (request)
			{
				case 5:
					_Execute("START TRANSACTION");
					_transactionName = name;
					_transaction = ++_lastTransaction;
					_EnvChange(w, 8, BitConverter.GetBytes(_transaction), new byte[0]);
					break;
				case 9:
					_Execute("SAVEPOINT " + _Quote(name));
					break;
				case 8:
					if (name != "" && name != _transactionName)
					{
						_Execute("ROLLBACK TO SAVEPOINT " + _Quote(name));
						break;
					}
					_Execute("ROLLBACK");
					_transactionName = null;
					_EnvChange(w, 10, new byte[0], descriptor);
					break;
				case 7:
					_Execute("COMMIT");
					_transactionName = null;
					_EnvChange(w, 9, new byte[0], descriptor);
					break;
			}
			_Done(w, 0xFD, 0, 0);
		}

		void _Rpc(BinaryReader r, BinaryWriter w)
		{
			string[] parts = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2)).Split('.');
			string procedure = parts[parts.Length - 1].Trim('[', ']');
			r.ReadUInt16();
			List<Parameter> parameters = new List<Parameter>();
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				Parameter p = new Parameter();
				p.Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				p.ByRef = (r.ReadByte() & 0x01) != 0;
				p.Type = TypeInfo.Read(r);
				p.Value = p.Type.ReadValue(r);
				parameters.Add(p);
			}

			try
			{
				// Of the system procedures, only the one DeriveParameters calls is answered here;
				// any other name is called as a procedure in the MariaDB database.
				if (procedure.Equals("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase))
					_DeriveParameters(w, (string) parameters.Find(p => p.Name == "@procedure_name").Value);
				else
					_Call(w, procedure, parameters);
			}
			catch (MySqlException e)
			{
				_Error(w, e.Number, 16, e.Message, procedure);
				_Done(w, 0xFE, 0x0002, 0);
			}
		}

		/// <summary>
		/// A procedure's parameters as SQL Server describes them, after a first @RETURN_VALUE row;
		/// an OUT parameter named RETURN_VALUE stands for the return value and is not listed.
		/// No rows for an unknown procedure.
		/// </summary>
		void _DeriveParameters(BinaryWriter w, string procedure)
		{
			string[] names = { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE",
				"TYPE_CATALOG_NAME", "TYPE_SCHEMA_NAME", "TYPE_NAME", "XML_CATALOGNAME", "XML_SCHEMANAME", "XML_SCHEMACOLLECTIONNAME", "SS_DATETIME_PRECISION" };
			TypeInfo[] types = { NVarChar, SmallInt, SmallInt, Int, SmallInt, SmallInt, NVarChar, NVarChar, NVarChar, NVarChar, NVarChar, NVarChar, Int };
			_Columns(w, names, types);

			MySqlCommand cmd = new MySqlCommand(
				"SELECT p.PARAMETER_MODE, p.PARAMETER_NAME, p.DATA_TYPE, p.CHARACTER_MAXIMUM_LENGTH, p.NUMERIC_PRECISION, p.NUMERIC_SCALE " +
				"FROM information_schema.ROUTINES r LEFT JOIN information_schema.PARAMETERS p " +
				"ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME AND p.ROUTINE_TYPE = 'PROCEDURE' " +
				"WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_NAME = @name AND r.ROUTINE_TYPE = 'PROCEDURE' ORDER BY p.ORDINAL_POSITION", _db);
			cmd.Parameters.AddWithValue("@name", procedure);
			ulong rows = 0;
			using (MySqlDataReader reader = cmd.ExecuteReader())
				while (reader.Read())
				{
					if (rows++ == 0)
						_Row(w, types, new object[] { "@RETURN_VALUE", 4, 8, null, null, null, null, null, null, null, null, null, null });
					if (reader.IsDBNull(1) || reader.GetString(1).Equals("RETURN_VALUE", StringComparison.OrdinalIgnoreCase))
						continue;
					string type = reader.GetString(2);
					int length = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
					int managedType = type == "bigint" ? 0 : type == "tinyint" || type == "bit" ? 2 : type == "decimal" ? 5
						: type == "datetime" || type == "date" || type == "timestamp" ? 4 : type == "char" && length == 36 ? 14
						: type.EndsWith("char") || type.EndsWith("text") ? 12 : 8;
					_Row(w, types, new object[] { "@" + reader.GetString(1), reader.GetString(0) == "IN" ? 1 : 2, managedType,
						managedType == 12 ? (length > 4000 ? 0 : (object) length) : null,
						managedType == 5 ? reader.GetValue(4) : null, managedType == 5 ? reader.GetValue(5) : null,
						null, null, null, null, null, null, null });
					rows++;
				}
			_Done(w, 0xFF, 0x0011, 0xC1, rows);
			w.Write((byte) 0x79);
			w.Write(0);
			_Done(w, 0xFE, 0, 0xE0);
		}

		/// <summary>
		/// Calls a procedure with its inputs by name; its result sets, then the return status (the
		/// value of its OUT parameter RETURN_VALUE, else 0) and its OUT and INOUT values.
		/// </summary>
		void _Call(BinaryWriter w, string procedure, List<Parameter> parameters)
		{
			MySqlCommand returns = new MySqlCommand("SELECT COUNT(*) FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() " +
				"AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' AND PARAMETER_NAME = 'RETURN_VALUE'", _db);
			returns.Parameters.AddWithValue("@name", procedure);
			bool hasReturnValue = Convert.ToInt64(returns.ExecuteScalar()) > 0;

			MySqlCommand cmd = new MySqlCommand(procedure, _db);
			cmd.CommandType = CommandType.StoredProcedure;
			foreach (Parameter p in parameters)
			{
				MySqlParameter parameter = cmd.Parameters.AddWithValue(p.Name.TrimStart('@'), p.Value ?? DBNull.Value);
				parameter.Direction = p.ByRef ? ParameterDirection.InputOutput : ParameterDirection.Input;
			}
			MySqlParameter returnValue = new MySqlParameter("RETURN_VALUE", MySqlDbType.Int32);
			returnValue.Direction = ParameterDirection.Output;
			if (hasReturnValue)
				cmd.Parameters.Add(returnValue);

			using (MySqlDataReader reader = cmd.ExecuteReader())
				do
				{
					if (reader.FieldCount == 0)
						continue;
					System.Collections.ObjectModel.ReadOnlyCollection<DbColumn> schema = reader.GetColumnSchema();
					string[] names = new string[reader.FieldCount];
					TypeInfo[] types = new TypeInfo[reader.FieldCount];
					for (int i = 0; i < names.Length; i++)
					{
						names[i] = reader.GetName(i);
						types[i] = TypeInfo.Of(reader.GetFieldType(i), schema[i].NumericScale ?? 0);
					}
					_Columns(w, names, types);
					ulong rows = 0;
					for (object[] values = new object[names.Length]; reader.Read(); rows++)
					{
						reader.GetValues(values);
						_Row(w, types, values);
					}
					_Done(w, 0xFF, 0x0011, 0xC1, rows);
				} while (reader.NextResult());

			w.Write((byte) 0x79);
			w.Write(returnValue.Value == null || returnValue.Value is DBNull ? 0 : Convert.ToInt32(returnValue.Value));
			for (int i = 0; i < parameters.Count; i++)
			{
				if (!parameters[i].ByRef)
					continue;
				w.Write((byte) 0xAC);
				w.Write((ushort) i);
				_BVarChar(w, parameters[i].Name);
				w.Write((byte) 0x01);
				w.Write(0u);
				w.Write((ushort) 0x0001);
				parameters[i].Type.Write(w);
				parameters[i].Type.WriteValue(w, cmd.Parameters[i].Value);
			}
			_Done(w, 0xFE, 0, 0xE0);
		}
	}
}
