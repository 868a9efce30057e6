// Stand-in for the Windows Installer API: a database (.msi, .msp, transform) is an SQLite file.
using System;
using System.Collections;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace Microsoft.WindowsInstaller
{
	/// <summary>
	/// How a database is opened; the numbers are Windows Installer's.
	/// </summary>
	public enum DatabaseOpenMode
	{
		ReadOnly = 0,
		Transact = 1,
		Direct = 2,
		Create = 3,
		CreateDirect = 4,
	}

	/// <summary>
	/// An installer database kept as an SQLite file; its SQL runs as SQLite SQL, with values
	/// bound to each ? in order.
	/// </summary>
	public class Database : IDisposable
	{
		private SqliteConnection connection;
		private SqliteTransaction transaction;

		internal Database(string path, DatabaseOpenMode mode)
		{
			// The patch-file bit (32) is ignored.
			mode = (DatabaseOpenMode)((int)mode & ~32);
			bool create = mode == DatabaseOpenMode.Create || mode == DatabaseOpenMode.CreateDirect;
			if (create)
				File.Delete(path);
			else if (!File.Exists(path))
				throw new FileNotFoundException("Could not open database: " + path, path);

			connection = new SqliteConnection("Data Source=" + path
				+ (mode == DatabaseOpenMode.ReadOnly ? ";Read Only=True" : ""));
			connection.Open();
			if (create)
			{
				Execute("CREATE TABLE `_Streams` (`Name` TEXT PRIMARY KEY, `Data` BLOB)");
				Execute("CREATE TABLE `_Storages` (`Name` TEXT PRIMARY KEY, `Data` BLOB)");
				Execute("CREATE TABLE `_SummaryInformation` (`PID` INTEGER PRIMARY KEY, `Value`)");
			}
			if (mode == DatabaseOpenMode.Transact || mode == DatabaseOpenMode.Create)
				transaction = connection.BeginTransaction();
		}

		/// <summary>
		/// Runs SQL with fields 1..n of the record bound to its ? in order.
		/// </summary>
		public void Execute(string sql, Record record)
		{
			Execute(sql, record.Values());
		}

		public void Execute(string sql, params object[] values)
		{
			using (SqliteCommand command = Command(sql, values))
			{
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The first column of the first row, or null when there is no row or the value is null.
		/// </summary>
		public object ExecuteScalar(string sql, params object[] values)
		{
			using (SqliteCommand command = Command(sql, values))
			{
				object result = command.ExecuteScalar();
				return result == DBNull.Value ? null : result;
			}
		}

		/// <summary>
		/// The first column of every row.
		/// </summary>
		internal string[] ExecuteColumn(string sql, params object[] values)
		{
			ArrayList column = new ArrayList();
			using (SqliteCommand command = Command(sql, values))
			using (IDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
					column.Add(reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0)));
			}
			return (string[])column.ToArray(typeof(string));
		}

		/// <summary>
		/// True when the table has a row that meets the condition, an SQL expression.
		/// </summary>
		public bool RowExists(string table, string condition)
		{
			return ExecuteScalar(string.Format("SELECT 1 FROM `{0}` WHERE {1}", table, condition)) != null;
		}

		public SummaryInfo SummaryInformation(int maxUpdates)
		{
			return new SummaryInfo(this, false);
		}

		/// <summary>
		/// Writes what a transacted database holds; later changes start a new transaction.
		/// </summary>
		public void Commit()
		{
			if (transaction != null)
			{
				transaction.Commit();
				transaction = connection.BeginTransaction();
			}
		}

		public void Dispose()
		{
			if (transaction != null)
				transaction.Dispose();
			transaction = null;
			if (connection != null)
				connection.Dispose();
			connection = null;
		}

		private SqliteCommand Command(string sql, object[] values)
		{
			SqliteCommand command = connection.CreateCommand();
			command.CommandText = sql;
			command.Transaction = transaction;
			foreach (object value in values)
			{
				SqliteParameter parameter = new SqliteParameter();
				if (value is Stream)
				{
					MemoryStream copy = new MemoryStream();
					((Stream)value).CopyTo(copy);
					parameter.DbType = DbType.Binary;
					parameter.Value = copy.ToArray();
				}
				else
				{
					parameter.Value = value == null ? DBNull.Value : value;
				}
				command.Parameters.Add(parameter);
			}
			return command;
		}
	}

	/// <summary>
	/// A database's summary properties, kept in its `_SummaryInformation` table under Windows
	/// Installer's property ids; a missing string reads "".
	/// </summary>
	public class SummaryInfo : IDisposable
	{
		private Database database;
		private bool ownsDatabase;
		private Hashtable changes = new Hashtable();

		internal SummaryInfo(Database database, bool ownsDatabase)
		{
			this.database = database;
			this.ownsDatabase = ownsDatabase;
		}

		public string Comments
		{
			get { return Get(6); }
			set { changes[6] = value; }
		}

		public string Template
		{
			get { return Get(7); }
			set { changes[7] = value; }
		}

		public string LastSavedBy
		{
			get { return Get(8); }
			set { changes[8] = value; }
		}

		public string RevisionNumber
		{
			get { return Get(9); }
			set { changes[9] = value; }
		}

		public int WordCount
		{
			get { string value = Get(15); return value.Length == 0 ? 0 : int.Parse(value); }
			set { changes[15] = value; }
		}

		/// <summary>
		/// Writes the properties set since the summary was opened.
		/// </summary>
		public void Persist()
		{
			foreach (DictionaryEntry change in changes)
				database.Execute("INSERT OR REPLACE INTO `_SummaryInformation` (`PID`, `Value`) VALUES (?, ?)", change.Key, change.Value);
		}

		public void Dispose()
		{
			if (ownsDatabase)
				database.Dispose();
		}

		private string Get(int pid)
		{
			if (changes.ContainsKey(pid))
				return Convert.ToString(changes[pid]);
			object value = database.ExecuteScalar("SELECT `Value` FROM `_SummaryInformation` WHERE `PID` = ?", pid);
			return value == null ? "" : Convert.ToString(value);
		}
	}

	/// <summary>
	/// Fields 0..n; ToString() puts field n for each [n] of field 0.
	/// </summary>
	public class Record : IDisposable
	{
		private object[] fields;

		public Record(int fieldCount)
		{
			fields = new object[fieldCount + 1];
		}

		public object this[int field]
		{
			get { return fields[field]; }
			set { fields[field] = value; }
		}

		internal object[] Values()
		{
			object[] values = new object[fields.Length - 1];
			Array.Copy(fields, 1, values, 0, values.Length);
			return values;
		}

		public override string ToString()
		{
			string text = Convert.ToString(fields[0]);
			for (int i = 1; i < fields.Length; i++)
				text = text.Replace("[" + i + "]", Convert.ToString(fields[i]));
			return text;
		}

		public void Dispose()
		{
		}
	}
}
