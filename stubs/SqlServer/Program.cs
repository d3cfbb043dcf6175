// Stand-in for SQL Server, for trying and testing DBEnginSys where no SQL Server can be had.
// It speaks the part of TDS (MS-TDS) that System.Data.SqlClient uses: PRELOGIN (no encryption),
// LOGIN7 with one SQL login, SQL batches, sp_executesql RPC calls and transaction requests.
// The SQL itself goes on to SQLite: one file <name>.db a database in the data folder (SqlEngine.cs).
// Usage: dotnet SqlServer.dll --data DIR --user LOGIN --password PASSWORD [--port 1433]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			Dictionary<string, string> options = new Dictionary<string, string>();
			for (int i = 0; i + 1 < args.Length; i += 2)
				options[args[i].TrimStart('-').ToLower()] = args[i + 1];
			if (!options.ContainsKey("data") || !options.ContainsKey("user") || !options.ContainsKey("password"))
			{
				Console.Error.WriteLine("usage: SqlServer --data DIR --user LOGIN --password PASSWORD [--port 1433]");
				return 2;
			}
			int port = options.ContainsKey("port") ? int.Parse(options["port"]) : 1433;
			Databases databases = new Databases(options["data"]);
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + port + ", data folder " + databases.Folder);
			int spid = 50;
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Session session = new Session(client, databases, options["user"], options["password"], Interlocked.Increment(ref spid));
				new Thread(session.Run) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>One client connection: TDS messages in, token streams out.</summary>
	public class Session
	{
		private const byte SqlBatch = 1, Rpc = 3, Tabular = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private TcpClient client;
		private NetworkStream stream;
		private Databases databases;
		private string user, password;
		private int spid;
		private int packetSize = 4096;
		private SqlEngine engine;
		private long transactionId;

		public Session(TcpClient client, Databases databases, string user, string password, int spid)
		{
			this.client = client;
			this.databases = databases;
			this.user = user;
			this.password = password;
			this.spid = spid;
		}

		public void Run()
		{
			try
			{
				stream = client.GetStream();
				byte type, status;
				byte[] message;
				while ((message = ReadMessage(out type, out status)) != null)
				{
					TokenWriter output = new TokenWriter();
					if (type == PreLogin)
						WritePreLogin(output);
					else if (type == Login7)
					{
						if (!DoLogin(message, output))
						{
							Send(output);
							break;
						}
					}
					else if (engine == null)
						break;
					else
					{
						if ((status & 0x18) != 0)
							engine.Reset((status & 0x10) == 0);
						if (type == SqlBatch)
							RunBatch(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), null, output);
						else if (type == Rpc)
							DoRpc(message, output);
						else if (type == TransactionManager)
							DoTransaction(message, output);
						else if (type == Attention)
							output.Done(0x20, 0);
						else
							output.Error(50000, 16, "Unsupported TDS message type " + type + ".");
					}
					Send(output);
				}
			}
			catch (IOException)
			{
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("session " + spid + ": " + ex);
			}
			finally
			{
				if (engine != null)
					engine.Dispose();
				client.Close();
			}
		}

		private byte[] ReadMessage(out byte type, out byte firstStatus)
		{
			type = 0;
			firstStatus = 0;
			MemoryStream body = new MemoryStream();
			bool first = true;
			while (true)
			{
				byte[] header = ReadExactly(8);
				if (header == null)
					return null;
				int length = (header[2] << 8) | header[3];
				byte[] data = ReadExactly(length - 8);
				if (data == null)
					return null;
				if (first)
				{
					type = header[0];
					firstStatus = header[1];
					first = false;
				}
				body.Write(data, 0, data.Length);
				if ((header[1] & 0x01) != 0)
					return body.ToArray();
			}
		}

		private byte[] ReadExactly(int count)
		{
			byte[] buffer = new byte[count];
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, read, count - read);
				if (n <= 0)
					return null;
				read += n;
			}
			return buffer;
		}

		private void Send(TokenWriter output)
		{
			byte[] data = output.ToArray();
			int offset = 0;
			byte packetId = 1;
			do
			{
				int chunk = Math.Min(packetSize - 8, data.Length - offset);
				bool last = offset + chunk >= data.Length;
				byte[] packet = new byte[chunk + 8];
				packet[0] = Tabular;
				packet[1] = (byte)(last ? 1 : 0);
				packet[2] = (byte)(packet.Length >> 8);
				packet[3] = (byte)packet.Length;
				packet[4] = (byte)(spid >> 8);
				packet[5] = (byte)spid;
				packet[6] = packetId++;
				Buffer.BlockCopy(data, offset, packet, 8, chunk);
				stream.Write(packet, 0, packet.Length);
				offset += chunk;
			} while (offset < data.Length);
		}

		private void WritePreLogin(TokenWriter output)
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), terminator.
			byte[][] values = { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
			int offset = values.Length * 5 + 1;
			for (int i = 0; i < values.Length; i++)
			{
				output.Byte((byte)i);
				output.Byte((byte)(offset >> 8));
				output.Byte((byte)offset);
				output.Byte(0);
				output.Byte((byte)values[i].Length);
				offset += values[i].Length;
			}
			output.Byte(0xFF);
			foreach (byte[] value in values)
				output.Bytes(value);
		}

		private bool DoLogin(byte[] login, TokenWriter output)
		{
			int requestedSize = BitConverter.ToInt32(login, 8);
			string loginName = LoginString(login, 40);
			byte[] secret = new byte[BitConverter.ToUInt16(login, 46) * 2];
			Buffer.BlockCopy(login, BitConverter.ToUInt16(login, 44), secret, 0, secret.Length);
			for (int i = 0; i < secret.Length; i++)
			{
				byte b = (byte)(secret[i] ^ 0xA5);
				secret[i] = (byte)((b << 4) | (b >> 4));
			}
			string database = LoginString(login, 68);
			if (database == "")
				database = "master";
			// Only the one login given on the command line exists, and there is no Windows
			// authentication. An integrated-security login arrives with an empty login name and
			// fails here, whereas SQL Server would accept it.
			if (!string.Equals(loginName, user, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(secret) != password)
			{
				output.Error(18456, 14, "Login failed for user '" + loginName + "'.");
				output.Done(0x02, 0);
				return false;
			}
			string name = databases.Find(database);
			if (name == null)
			{
				output.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
				output.Done(0x02, 0);
				return false;
			}
			engine = new SqlEngine(databases, name);
			output.EnvChange(1, name, "master");
			output.EnvChange(7, Collation, new byte[0]);
			TokenWriter ack = new TokenWriter();
			ack.Byte(1);
			ack.Bytes(new byte[] { 0x74, 0, 0, 4 });
			ack.BVarChar("SQLite stand-in");
			ack.Bytes(new byte[] { 11, 0, 0x0B, 0xB8 });
			output.Token(0xAD, ack.ToArray());
			if (requestedSize >= 512 && requestedSize <= 32767)
				packetSize = requestedSize;
			output.EnvChange(4, packetSize.ToString(), "4096");
			output.Done(0, 0);
			return true;
		}

		private static string LoginString(byte[] login, int at)
		{
			return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
		}

		private static int HeadersLength(byte[] message)
		{
			return BitConverter.ToInt32(message, 0);
		}

		private void RunBatch(string sql, Dictionary<string, object> parameters, TokenWriter output)
		{
			List<Result> results = new List<Result>();
			string before = engine.Current;
			string error = engine.Run(sql, parameters, results);
			if (engine.Current != before)
				output.EnvChange(1, engine.Current, before);
			for (int i = 0; i < results.Count; i++)
			{
				ushort more = (ushort)(i < results.Count - 1 || error != null ? 0x01 : 0);
				if (results[i].Columns != null)
					output.ResultSet(results[i], Collation);
				output.Done((ushort)(0x10 | more), results[i].RowCount, results[i].Columns != null ? 0xC1 : 0);
			}
			if (error != null)
			{
				// Every failed batch is reported as error 50000, severity 16, with the SQLite-side
				// message, whereas SQL Server would give the specific error number and severity.
				output.Error(50000, 16, error);
				output.Done(0x02, 0);
			}
			else if (results.Count == 0)
				output.Done(0, 0);
		}

		private void DoRpc(byte[] message, TokenWriter output)
		{
			TdsReader reader = new TdsReader(message, HeadersLength(message));
			ushort nameLength = reader.UShort();
			// Of the numbered procedure IDs, only 10 (sp_executesql) is recognised. A call to any
			// other procedure, named or numbered, gets error 2812, whereas SQL Server would run
			// it.
			string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Chars(nameLength);
			reader.UShort();
			if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				output.Error(2812, 16, "Could not find stored procedure '" + procedure + "'.");
				output.Done(0x02, 0);
				return;
			}
			string sql = null;
			Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			int index = 0;
			while (!reader.End)
			{
				string name = reader.Chars(reader.Byte());
				reader.Byte();
				object value = reader.TypedValue();
				// The first parameter is the statement text and the second is the parameter
				// declaration, which is skipped. Declared types therefore have no effect, and
				// output parameters never get values back, unlike SQL Server.
				if (index == 0)
					sql = (string)value;
				else if (index > 1)
					parameters[name] = value;
				index++;
			}
			RunBatch(sql, parameters, output);
		}

		private void DoTransaction(byte[] message, TokenWriter output)
		{
			TdsReader reader = new TdsReader(message, HeadersLength(message));
			ushort request = reader.UShort();
			byte[] descriptor = BitConverter.GetBytes(transactionId);
			string error;
			if (request == 5)
			{
				error = engine.Begin();
				if (error == null)
				{
					transactionId++;
					output.EnvChange(8, BitConverter.GetBytes(transactionId), new byte[0]);
				}
			}
			else if (request == 7 || request == 8)
			{
				error = request == 7 ? engine.Commit() : engine.Rollback();
				if (error == null)
					output.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
			}
			else
				error = "Unsupported transaction manager request " + request + ".";
			if (error != null)
				output.Error(50000, 16, error);
			output.Done((ushort)(error != null ? 0x02 : 0), 0);
		}
	}

	/// <summary>Reads the values of an RPC request.</summary>
	public class TdsReader
	{
		private byte[] data;
		private int position;

		public TdsReader(byte[] data, int position)
		{
			this.data = data;
			this.position = position;
		}

		public bool End
		{
			get { return position >= data.Length || data[position] == 0x80 || data[position] == 0xFF; }
		}

		public byte Byte()
		{
			return data[position++];
		}

		public ushort UShort()
		{
			position += 2;
			return BitConverter.ToUInt16(data, position - 2);
		}

		public string Chars(int count)
		{
			position += count * 2;
			return Encoding.Unicode.GetString(data, position - count * 2, count * 2);
		}

		private byte[] Take(int count)
		{
			byte[] value = new byte[count];
			Buffer.BlockCopy(data, position, value, 0, count);
			position += count;
			return value;
		}

		/// <summary>TYPE_INFO and value of one parameter: strings, integers, bits and floats.</summary>
		public object TypedValue()
		{
			byte type = Byte();
			switch (type)
			{
				case 0xE7: case 0xEF: case 0xA7: case 0xAF:
				{
					ushort max = UShort();
					position += 5;
					Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
					byte[] bytes;
					if (max == 0xFFFF)
					{
						ulong total = BitConverter.ToUInt64(data, position);
						position += 8;
						if (total == ulong.MaxValue)
							return null;
						MemoryStream plp = new MemoryStream();
						int chunk;
						while ((chunk = BitConverter.ToInt32(data, position)) != 0)
						{
							position += 4;
							plp.Write(Take(chunk), 0, chunk);
						}
						position += 4;
						bytes = plp.ToArray();
					}
					else
					{
						ushort length = UShort();
						if (length == 0xFFFF)
							return null;
						bytes = Take(length);
					}
					return encoding.GetString(bytes);
				}
				case 0x26: case 0x68: case 0x6D:
				{
					Byte();
					byte length = Byte();
					if (length == 0)
						return null;
					byte[] bytes = Take(length);
					if (type == 0x6D)
						return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
					if (length == 8)
						return BitConverter.ToInt64(bytes, 0);
					return length == 4 ? BitConverter.ToInt32(bytes, 0) : length == 2 ? BitConverter.ToInt16(bytes, 0) : (long)bytes[0];
				}
				default:
					// Only character, integer, bit and float parameters are read here. Dates,
					// decimals, GUIDs, binary and other types throw, and Run then logs the
					// exception and closes the connection, whereas SQL Server accepts them.
					throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
			}
		}
	}

	/// <summary>Builds a token stream.</summary>
	public class TokenWriter
	{
		private MemoryStream data = new MemoryStream();

		public byte[] ToArray()
		{
			return data.ToArray();
		}

		public void Byte(byte value)
		{
			data.WriteByte(value);
		}

		public void Bytes(byte[] value)
		{
			data.Write(value, 0, value.Length);
		}

		public void UShort(int value)
		{
			Bytes(BitConverter.GetBytes((ushort)value));
		}

		public void BVarChar(string value)
		{
			Byte((byte)value.Length);
			Bytes(Encoding.Unicode.GetBytes(value));
		}

		public void Token(byte token, byte[] body)
		{
			Byte(token);
			UShort(body.Length);
			Bytes(body);
		}

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			TokenWriter body = new TokenWriter();
			body.Byte(type);
			body.BVarChar(newValue);
			body.BVarChar(oldValue);
			Token(0xE3, body.ToArray());
		}

		public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
		{
			TokenWriter body = new TokenWriter();
			body.Byte(type);
			body.Byte((byte)newValue.Length);
			body.Bytes(newValue);
			body.Byte((byte)oldValue.Length);
			body.Bytes(oldValue);
			Token(0xE3, body.ToArray());
		}

		public void Error(int number, byte severity, string message)
		{
			TokenWriter body = new TokenWriter();
			body.Bytes(BitConverter.GetBytes(number));
			body.Byte(1);
			body.Byte(severity);
			body.UShort(message.Length);
			body.Bytes(Encoding.Unicode.GetBytes(message));
			body.BVarChar("127.0.0.1");
			body.BVarChar("");
			body.Bytes(BitConverter.GetBytes(1));
			Token(0xAA, body.ToArray());
		}

		public void Done(ushort status, long rowCount, int command = 0)
		{
			Byte(0xFD);
			UShort(status);
			UShort(command);
			Bytes(BitConverter.GetBytes(rowCount));
		}

		/// <summary>COLMETADATA and ROW tokens: int columns as INTN, all others as NVARCHAR(MAX).</summary>
		public void ResultSet(Result result, byte[] collation)
		{
			Byte(0x81);
			UShort(result.Columns.Count);
			foreach (Column column in result.Columns)
			{
				Bytes(new byte[4]);
				UShort(0x0001);
				// Columns are described only as INTN(4) or NVARCHAR(MAX), so a client reads dates,
				// decimals and values outside the int range as strings rather than as the types
				// SQL Server would report.
				if (column.IsInt)
				{
					Byte(0x26);
					Byte(4);
				}
				else
				{
					Byte(0xE7);
					UShort(0xFFFF);
					Bytes(collation);
				}
				BVarChar(column.Name);
			}
			foreach (object[] row in result.Rows)
			{
				Byte(0xD1);
				for (int i = 0; i < row.Length; i++)
				{
					if (result.Columns[i].IsInt)
					{
						if (row[i] == null)
							Byte(0);
						else
						{
							Byte(4);
							Bytes(BitConverter.GetBytes(Convert.ToInt32(row[i])));
						}
					}
					else if (row[i] == null)
						Bytes(BitConverter.GetBytes(ulong.MaxValue));
					else
					{
						byte[] text = Encoding.Unicode.GetBytes(SqlEngine.Text(row[i]));
						Bytes(BitConverter.GetBytes((ulong)text.Length));
						if (text.Length > 0)
						{
							Bytes(BitConverter.GetBytes(text.Length));
							Bytes(text);
						}
						Bytes(new byte[4]);
					}
				}
			}
		}
	}
}
