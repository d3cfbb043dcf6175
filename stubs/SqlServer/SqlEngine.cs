// The SQL side of the SQL Server stand-in: runs the T-SQL that DBEnginSys and plain upgrade scripts
// send on SQLite. It evaluates IF [NOT] EXISTS / IF OBJECT_ID(...) IS [NOT] NULL itself, handles
// USE and CREATE DATABASE, and rewrites the rest (N'', [names], db..table, TOP n, WITH (NOLOCK),
// identity(1,1), string +) before SQLite runs it; getdate(), len() and OBJECT_ID() are SQLite
// functions, sysdatabases and sysobjects are temporary tables and views.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public class Column
	{
		public string Name;
		public bool IsInt;
	}

	public class Result
	{
		public List<Column> Columns;
		public List<object[]> Rows = new List<object[]>();
		public long RowCount;
	}

	/// <summary>The data folder: one SQLite file a database; master always exists.</summary>
	public class Databases
	{
		public string Folder;
		private object creating = new object();

		public Databases(string folder)
		{
			Folder = Path.GetFullPath(folder);
			Directory.CreateDirectory(Folder);
			if (Find("master") == null)
				Create("master");
		}

		/// <summary>The database's own name, found without regard to case, or null.</summary>
		public string Find(string name)
		{
			foreach (string file in Directory.GetFiles(Folder, "*.db"))
			{
				if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
					return Path.GetFileNameWithoutExtension(file);
			}
			return null;
		}

		public List<string> All()
		{
			List<string> names = new List<string>();
			foreach (string file in Directory.GetFiles(Folder, "*.db"))
				names.Add(Path.GetFileNameWithoutExtension(file));
			names.Sort(StringComparer.OrdinalIgnoreCase);
			return names;
		}

		public string FileOf(string name)
		{
			return Path.Combine(Folder, name + ".db");
		}

		public void Create(string name)
		{
			lock (creating)
			{
				if (Find(name) != null || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim() == "")
					throw new SqliteException("Database '" + name + "' already exists or is not a valid name.", 1801);
				using (SqliteConnection connection = new SqliteConnection("Data Source=" + FileOf(name)))
				{
					connection.Open();
					new SqliteCommand("PRAGMA user_version=1", connection).ExecuteNonQuery();
				}
			}
		}
	}

	public class SqlEngine : IDisposable
	{
		private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{ "select", "insert", "update", "delete", "create", "drop", "alter", "if", "begin", "use", "exec", "execute", "declare", "truncate", "print" };
		private static readonly HashSet<string> LineStartWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{ "insert", "update", "delete", "create", "drop", "alter", "if", "use", "exec", "execute", "declare", "truncate", "print" };

		private Databases databases;
		private string loginDatabase;
		private string current;
		private SqliteConnection connection;
		private bool inTransaction;

		/// <summary>The current database, which USE changes.</summary>
		public string Current
		{
			get { return current; }
		}
		private List<string> literals;
		private Dictionary<string, object> parameters;

		public SqlEngine(Databases databases, string database)
		{
			this.databases = databases;
			loginDatabase = database;
			Open(database);
		}

		public void Dispose()
		{
			connection.Dispose();
		}

		private void Open(string database)
		{
			if (connection != null)
				connection.Dispose();
			current = database;
			inTransaction = false;
			connection = new SqliteConnection("Data Source=" + databases.FileOf(database) + ";Pooling=False");
			connection.Open();
			connection.DefaultTimeout = 600;
			// getdate() returns local time as text in yyyy-MM-dd HH:mm:ss.fff form, not a datetime
			// value as SQL Server does.
			connection.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
			connection.CreateFunction<string, object>("len", s => s == null ? null : (object)(long)s.TrimEnd(' ').Length);
			connection.CreateFunction<string, object>("object_id", ObjectId);
			// sysobjects lists only SQLite tables, each with xtype U and the table's root page as
			// id. Views, indexes and procedures, which SQL Server lists there, do not appear.
			Execute("CREATE TEMP VIEW sysobjects AS SELECT name COLLATE NOCASE AS name, 'U' COLLATE NOCASE AS xtype, rootpage AS id FROM main.sqlite_master WHERE type='table'");
			Execute("CREATE TEMP TABLE sysdatabases (name TEXT COLLATE NOCASE, dbid INTEGER)");
		}

		private void Execute(string sql)
		{
			using (SqliteCommand command = new SqliteCommand(sql, connection))
				command.ExecuteNonQuery();
		}

		/// <summary>The reset-connection flag: back to the login database, the transaction rolled back.</summary>
		public void Reset(bool rollback)
		{
			if (rollback || !inTransaction)
				Open(loginDatabase);
		}

		public string Begin()
		{
			// SQLite rejects BEGIN while a transaction is open, so a nested BEGIN TRANSACTION
			// returns an error here, whereas SQL Server would only raise the transaction count.
			return Try(() => { Execute("BEGIN"); inTransaction = true; });
		}

		public string Commit()
		{
			return Try(() => { inTransaction = false; Execute("COMMIT"); });
		}

		public string Rollback()
		{
			// SQLite may already have rolled back after a failed statement; that is not an error here.
			inTransaction = false;
			Try(() => Execute("ROLLBACK"));
			return null;
		}

		private static string Try(Action action)
		{
			try
			{
				action();
				return null;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>Runs one batch; gives each statement's result, and the message of the error that stopped it.</summary>
		public string Run(string sql, Dictionary<string, object> parameters, List<Result> results)
		{
			this.parameters = parameters ?? new Dictionary<string, object>();
			literals = new List<string>();
			string masked = Mask(sql);
			return Try(() =>
			{
				int position = 0;
				while (SkipSeparators(masked, ref position))
					RunStatement(masked, ref position, results, true);
			});
		}

		#region parsing

		/// <summary>Replaces each string literal by \u0001n\u0002, drops the N prefix, turns [name] into "name".</summary>
		private string Mask(string sql)
		{
			StringBuilder code = new StringBuilder();
			int i = 0;
			while (i < sql.Length)
			{
				char c = sql[i];
				if (c == '\'')
				{
					int end = i + 1;
					while (end < sql.Length && !(sql[end] == '\'' && (end + 1 >= sql.Length || sql[end + 1] != '\'')))
						end += sql[end] == '\'' ? 2 : 1;
					if ((code.Length > 0 && (code[code.Length - 1] == 'N' || code[code.Length - 1] == 'n'))
						&& (code.Length == 1 || !IsWordChar(code[code.Length - 2])))
						code.Length--;
					code.Append('\u0001').Append(literals.Count).Append('\u0002');
					literals.Add(sql.Substring(i, Math.Min(end + 1, sql.Length) - i));
					i = end + 1;
				}
				else if (c == '[')
				{
					int end = sql.IndexOf(']', i);
					if (end < 0)
						end = sql.Length;
					code.Append('"').Append(sql.Substring(i + 1, end - i - 1).Replace("\"", "\"\"")).Append('"');
					i = end + 1;
				}
				else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
				{
					while (i < sql.Length && sql[i] != '\n')
						i++;
				}
				else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
				{
					int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? sql.Length : end + 2;
					code.Append(' ');
				}
				else
				{
					code.Append(c);
					i++;
				}
			}
			return code.ToString();
		}

		private string Unmask(string code)
		{
			return Regex.Replace(code, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
		}

		private static bool IsWordChar(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#';
		}

		private static string WordAt(string s, int position)
		{
			if (position > 0 && IsWordChar(s[position - 1]))
				return "";
			int end = position;
			while (end < s.Length && IsWordChar(s[end]))
				end++;
			return s.Substring(position, end - position);
		}

		private static bool SkipSeparators(string s, ref int position)
		{
			while (position < s.Length && (char.IsWhiteSpace(s[position]) || s[position] == ';'))
				position++;
			return position < s.Length;
		}

		private static bool AtLineStart(string s, int position)
		{
			for (int i = position - 1; i >= 0 && s[i] != '\n'; i--)
			{
				if (!char.IsWhiteSpace(s[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Where a plain statement ends: a ';', ELSE or END outside parentheses and CASE, or a line
		/// that starts another statement.
		/// </summary>
		private static int StatementEnd(string s, int start)
		{
			int depth = 0, cases = 0;
			for (int i = start; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '(')
					depth++;
				else if (c == ')')
					depth--;
				else if (depth == 0 && c == ';')
					return i;
				else if (depth == 0 && IsWordChar(c) && i > start)
				{
					string word = WordAt(s, i);
					if (word == "")
						continue;
					if (word.Equals("case", StringComparison.OrdinalIgnoreCase))
						cases++;
					else if (word.Equals("end", StringComparison.OrdinalIgnoreCase) && cases > 0)
						cases--;
					else if (cases == 0 && (word.Equals("else", StringComparison.OrdinalIgnoreCase) || word.Equals("end", StringComparison.OrdinalIgnoreCase)))
						return i;
					else if (LineStartWords.Contains(word) && AtLineStart(s, i))
						return i;
					i += word.Length - 1;
				}
			}
			return s.Length;
		}

		/// <summary>The condition of an IF runs up to the first statement word outside parentheses.</summary>
		private static int ConditionEnd(string s, int start)
		{
			int depth = 0;
			for (int i = start; i < s.Length; i++)
			{
				if (s[i] == '(')
					depth++;
				else if (s[i] == ')')
					depth--;
				else if (depth == 0 && IsWordChar(s[i]))
				{
					string word = WordAt(s, i);
					if (StatementWords.Contains(word))
						return i;
					i += Math.Max(word.Length, 1) - 1;
				}
			}
			throw new SqliteException("Incorrect syntax near the IF condition.", 156);
		}

		#endregion

		#region running

		private void RunStatement(string s, ref int position, List<Result> results, bool run)
		{
			string word = WordAt(s, position);
			if (word.Equals("if", StringComparison.OrdinalIgnoreCase))
			{
				int end = ConditionEnd(s, position + 2);
				bool condition = run && Condition(s.Substring(position + 2, end - position - 2));
				position = end;
				RunStatement(s, ref position, results, run && condition);
				int after = position;
				if (SkipSeparators(s, ref after) && WordAt(s, after).Equals("else", StringComparison.OrdinalIgnoreCase))
				{
					position = after + 4;
					SkipSeparators(s, ref position);
					RunStatement(s, ref position, results, run && !condition);
				}
				return;
			}
			if (word.Equals("begin", StringComparison.OrdinalIgnoreCase)
				&& !Regex.IsMatch(s.Substring(position), @"^begin\s+(tran|transaction)\b", RegexOptions.IgnoreCase))
			{
				position += 5;
				while (SkipSeparators(s, ref position) && !WordAt(s, position).Equals("end", StringComparison.OrdinalIgnoreCase))
					RunStatement(s, ref position, results, run);
				position += 3;
				return;
			}
			int stop = StatementEnd(s, position);
			string statement = s.Substring(position, stop - position).Trim();
			position = stop;
			if (run && statement != "")
				RunSimple(statement, results);
		}

		private bool Condition(string condition)
		{
			List<Result> results = new List<Result>();
			// The condition is passed to SQLite inside CASE WHEN, so T-SQL-only syntax in a
			// condition fails there instead of being evaluated as SQL Server would.
			RunSimple("SELECT CASE WHEN " + condition + " THEN 1 ELSE 0 END", results);
			return Convert.ToInt64(results[0].Rows[0][0]) == 1;
		}

		private void RunSimple(string statement, List<Result> results)
		{
			Match use = Regex.Match(statement, "^use\\s+\"?([^\"\\s]+)\"?$", RegexOptions.IgnoreCase);
			if (use.Success)
			{
				string name = databases.Find(use.Groups[1].Value);
				if (name == null)
					throw new SqliteException("Database '" + use.Groups[1].Value + "' does not exist. Make sure that the name is entered correctly.", 911);
				if (inTransaction)
					throw new SqliteException("USE is not allowed inside a transaction here.", 226);
				Open(name);
				return;
			}
			Match create = Regex.Match(statement, "^create\\s+database\\s+\"?([^\"\\s]+)\"?$", RegexOptions.IgnoreCase);
			if (create.Success)
			{
				// Only the bare CREATE DATABASE name form is handled. With file or collation
				// options the statement falls through to SQLite, which rejects it.
				databases.Create(create.Groups[1].Value);
				results.Add(new Result());
				return;
			}
			string sql = Translate(statement);
			if (Regex.IsMatch(sql, "\\bsysdatabases\\b", RegexOptions.IgnoreCase))
			{
				Execute("DELETE FROM temp.sysdatabases");
				// dbid numbers are reassigned by name order each time a statement mentions
				// sysdatabases, so they shift when a database is added, unlike SQL Server's fixed
				// ids.
				List<string> names = databases.All();
				for (int i = 0; i < names.Count; i++)
				{
					using (SqliteCommand insert = new SqliteCommand("INSERT INTO temp.sysdatabases VALUES (@name, @id)", connection))
					{
						insert.Parameters.AddWithValue("@name", names[i]);
						insert.Parameters.AddWithValue("@id", i + 1);
						insert.ExecuteNonQuery();
					}
				}
			}
			using (SqliteCommand command = new SqliteCommand(sql, connection))
			{
				foreach (KeyValuePair<string, object> parameter in parameters)
				{
					if (sql.IndexOf(parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
						command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
				}
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					int before = results.Count;
					do
					{
						if (reader.FieldCount == 0)
							continue;
						Result result = new Result { Columns = new List<Column>() };
						string[] declared = new string[reader.FieldCount];
						for (int i = 0; i < declared.Length; i++)
							declared[i] = reader.GetDataTypeName(i) ?? "";
						while (reader.Read())
						{
							object[] row = new object[reader.FieldCount];
							for (int i = 0; i < row.Length; i++)
								row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
							result.Rows.Add(row);
						}
						for (int i = 0; i < reader.FieldCount; i++)
						{
							bool integers = true, any = false;
							foreach (object[] row in result.Rows)
							{
								if (row[i] != null)
								{
									any = true;
									// Whether a column is sent as int is decided from the returned
									// values. The same query can therefore give an int column for
									// one set of rows and a text column for another, unlike SQL
									// Server's fixed column types.
									integers &= row[i] is long && (long)row[i] >= int.MinValue && (long)row[i] <= int.MaxValue;
								}
							}
							result.Columns.Add(new Column
							{
								Name = reader.GetName(i),
								IsInt = integers && (any || declared[i].IndexOf("int", StringComparison.OrdinalIgnoreCase) >= 0)
							});
						}
						result.RowCount = result.Rows.Count;
						results.Add(result);
					} while (reader.NextResult());
					if (results.Count == before)
						results.Add(new Result { RowCount = Math.Max(reader.RecordsAffected, 0) });
				}
			}
		}

		/// <summary>Rewrites a T-SQL statement (literals masked) into SQLite's dialect.</summary>
		private string Translate(string code)
		{
			code = Regex.Replace(code, @"\bwith\s*\(\s*nolock\s*\)", " ", RegexOptions.IgnoreCase);
			// identity(n,m) is dropped, so the seed and step are lost, and any automatic numbering
			// comes only from SQLite's own rowid rules.
			code = Regex.Replace(code, @"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", " ", RegexOptions.IgnoreCase);
			const string name = "(\"(?:[^\"]|\"\")+\"|[A-Za-z_#][\\w#$]*)";
			code = Regex.Replace(code, name + @"\s*\.\s*(?:dbo)?\s*\.\s*" + name, m => CrossDatabase(m.Groups[1].Value, m.Groups[2].Value), RegexOptions.IgnoreCase);
			code = Regex.Replace(code, @"\bdbo\s*\.\s*", "", RegexOptions.IgnoreCase);
			code = Regex.Replace(code, "\u0002\\s*\\+", "\u0002 ||");
			code = Regex.Replace(code, "\\+\\s*\u0001", "|| \u0001");
			// TOP is rewritten only at the start of the statement; a TOP inside a subquery is left
			// as it is, and SQLite rejects it.
			Match top = Regex.Match(code, @"^\s*select\s+(distinct\s+)?top\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
			if (top.Success)
				code = "SELECT " + top.Groups[1].Value + code.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
			return Unmask(code);
		}

		/// <summary>db..table: master's sysdatabases, the current database, or an attached one.</summary>
		private string CrossDatabase(string database, string table)
		{
			string bare = database.Trim('"');
			if (bare.Equals("master", StringComparison.OrdinalIgnoreCase) && table.Trim('"').Equals("sysdatabases", StringComparison.OrdinalIgnoreCase))
				return table;
			string found = databases.Find(bare);
			if (found == null)
				throw new SqliteException("Database '" + bare + "' does not exist. Make sure that the name is entered correctly.", 911);
			if (found.Equals(current, StringComparison.OrdinalIgnoreCase))
				return "main." + table;
			string alias = "\"" + found.ToLower() + "\"";
			bool attached = false;
			using (SqliteCommand list = new SqliteCommand("PRAGMA database_list", connection))
			using (SqliteDataReader reader = list.ExecuteReader())
			{
				while (reader.Read())
					attached |= reader.GetString(1) == found.ToLower();
			}
			if (!attached)
			{
				using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS " + alias, connection))
				{
					attach.Parameters.AddWithValue("@file", databases.FileOf(found));
					attach.ExecuteNonQuery();
				}
			}
			return alias + "." + table;
		}

		/// <summary>OBJECT_ID('table'), ('db..table') or ('db.dbo.table'): the table's root page, or null.</summary>
		private object ObjectId(string objectName)
		{
			// Only tables get an id, and it is a SQLite root page number. Views, procedures and
			// other objects give null here, whereas SQL Server's OBJECT_ID returns an id for them.
			if (objectName == null)
				return null;
			string[] parts = objectName.Replace("[", "").Replace("]", "").Replace("\"", "").Split('.');
			string table = parts[parts.Length - 1];
			string database = parts.Length >= 3 ? databases.Find(parts[0]) : current;
			if (database == null)
				return null;
			SqliteConnection target = database.Equals(current, StringComparison.OrdinalIgnoreCase) ? connection
				: new SqliteConnection("Data Source=" + databases.FileOf(database) + ";Mode=ReadOnly;Pooling=False");
			try
			{
				if (target != connection)
					target.Open();
				using (SqliteCommand command = new SqliteCommand("SELECT rootpage FROM main.sqlite_master WHERE type='table' AND name=@name COLLATE NOCASE", target))
				{
					command.Parameters.AddWithValue("@name", table);
					return command.ExecuteScalar();
				}
			}
			finally
			{
				if (target != connection)
					target.Dispose();
			}
		}

		#endregion

		/// <summary>A value as SQL Server's nvarchar would show it.</summary>
		public static string Text(object value)
		{
			if (value is byte[])
				return "0x" + Convert.ToHexString((byte[])value);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
