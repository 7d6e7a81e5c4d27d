// Stand-in for the BPMSoft platform's query builder: builds the SQL that src/ describes and runs it
// on PostgreSQL through Npgsql, every value as a parameter and every name quoted.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using BPMSoft.Core;
using Npgsql;

namespace BPMSoft.Core.DB
{
	public enum JoinType
	{
		Inner,
		LeftOuter
	}

	/// <summary>
	/// An open database connection; disposing it gives the connection back to the pool.
	/// </summary>
	public class DBExecutor : IDisposable
	{
		internal NpgsqlConnection Connection { get; }

		internal DBExecutor(string connectionString)
		{
			Connection = new NpgsqlConnection(connectionString);
			Connection.Open();
		}

		public void Dispose()
		{
			Connection.Dispose();
		}
	}

	/// <summary>
	/// A value that a query sends as a parameter.
	/// </summary>
	public class Column
	{
		/// <summary>
		/// This stub's Column holds only a parameter value, while the platform's Column also has
		/// forms such as Column.SourceColumn and Column.Const, which a query can use in place of a
		/// parameter.
		/// </summary>
		internal object Value { get; private set; }

		public static Column Parameter(object value)
		{
			return new Column { Value = value };
		}
	}

	/// <summary>
	/// The left side of a condition, waiting for its comparison.
	/// </summary>
	public class QueryCondition
	{
		private readonly Query _query;
		private readonly StringBuilder _text;
		private bool _not;

		internal QueryCondition(Query query, StringBuilder text)
		{
			_query = query;
			_text = text;
		}

		public QueryCondition Not()
		{
			_not = !_not;
			return this;
		}

		public Query IsNull()
		{
			_text.Append(_not ? " IS NOT NULL" : " IS NULL");
			return _query;
		}

		public Query IsEqual(Column value)
		{
			_text.Append(_not ? " <> " : " = ").Append(_query.AddParameter(value.Value));
			return _query;
		}

		public Query IsEqual(string sourceAlias, string columnName)
		{
			_text.Append(_not ? " <> " : " = ").Append(Query.Name(sourceAlias, columnName));
			return _query;
		}
	}

	public abstract class Query
	{
		private readonly UserConnection _userConnection;
		private readonly List<object> _parameters = new List<object>();
		private readonly StringBuilder _where = new StringBuilder();

		protected Query(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		protected abstract string BuildSql(string where);

		internal static string Name(string sourceAlias, string name)
		{
			string quoted = "\"" + name.Replace("\"", "\"\"") + "\"";
			return sourceAlias == null ? quoted : Name(null, sourceAlias) + "." + quoted;
		}

		internal string AddParameter(object value)
		{
			_parameters.Add(value ?? DBNull.Value);
			return "@p" + (_parameters.Count - 1);
		}

		public QueryCondition Where(string columnName)
		{
			return Where(null, columnName);
		}

		public QueryCondition Where(string sourceAlias, string columnName)
		{
			_where.Append(" WHERE ").Append(Name(sourceAlias, columnName));
			return new QueryCondition(this, _where);
		}

		public QueryCondition And(string columnName)
		{
			return And(null, columnName);
		}

		public QueryCondition And(string sourceAlias, string columnName)
		{
			_where.Append(" AND ").Append(Name(sourceAlias, columnName));
			return new QueryCondition(this, _where);
		}

		private NpgsqlCommand CreateCommand(DBExecutor dbExecutor)
		{
			var command = new NpgsqlCommand(BuildSql(_where.ToString()), dbExecutor.Connection);
			for (int i = 0; i < _parameters.Count; i++)
			{
				command.Parameters.AddWithValue("p" + i, _parameters[i]);
			}
			return command;
		}

		public IDataReader ExecuteReader(DBExecutor dbExecutor)
		{
			return CreateCommand(dbExecutor).ExecuteReader();
		}

		/// <summary>
		/// The first column of the first row, or default when there is no row or it holds NULL.
		/// </summary>
		public T ExecuteScalar<T>()
		{
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				object value = CreateCommand(dbExecutor).ExecuteScalar();
				return value == null || value is DBNull ? default(T) : (T)value;
			}
		}

		/// <summary>
		/// Returns the number of rows affected.
		/// </summary>
		public int Execute()
		{
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				return CreateCommand(dbExecutor).ExecuteNonQuery();
			}
		}
	}

	public class Select : Query
	{
		private readonly List<string> _columns = new List<string>();
		private readonly StringBuilder _from = new StringBuilder();
		private int _top;

		public Select(UserConnection userConnection) : base(userConnection)
		{
		}

		public Select Column(string columnName)
		{
			return Column(null, columnName);
		}

		public Select Column(string sourceAlias, string columnName)
		{
			_columns.Add(Name(sourceAlias, columnName));
			return this;
		}

		public Select Top(int rowCount)
		{
			_top = rowCount;
			return this;
		}

		public Select From(string schemaName)
		{
			_from.Append(Name(null, schemaName));
			return this;
		}

		/// <summary>
		/// Names the source added last: the From table or the last joined one.
		/// </summary>
		public Select As(string alias)
		{
			_from.Append(" AS ").Append(Name(null, alias));
			return this;
		}

		public Select Join(JoinType joinType, string schemaName)
		{
			_from.Append(joinType == JoinType.Inner ? " INNER JOIN " : " LEFT OUTER JOIN ").Append(Name(null, schemaName));
			return this;
		}

		public Select LeftOuterJoin(string schemaName)
		{
			return Join(JoinType.LeftOuter, schemaName);
		}

		public QueryCondition On(string sourceAlias, string columnName)
		{
			_from.Append(" ON ").Append(Name(sourceAlias, columnName));
			return new QueryCondition(this, _from);
		}

		protected override string BuildSql(string where)
		{
			return "SELECT " + string.Join(", ", _columns) + " FROM " + _from + where + (_top > 0 ? " LIMIT " + _top : "");
		}
	}

	public class Insert : Query
	{
		private readonly List<string> _columns = new List<string>();
		private readonly List<string> _values = new List<string>();
		private string _schemaName;

		public Insert(UserConnection userConnection) : base(userConnection)
		{
		}

		public Insert Into(string schemaName)
		{
			_schemaName = schemaName;
			return this;
		}

		public Insert Set(string columnName, Column value)
		{
			_columns.Add(Name(null, columnName));
			_values.Add(AddParameter(value.Value));
			return this;
		}

		protected override string BuildSql(string where)
		{
			return "INSERT INTO " + Name(null, _schemaName) + " (" + string.Join(", ", _columns) + ") VALUES (" + string.Join(", ", _values) + ")";
		}
	}

	public class Update : Query
	{
		private readonly List<string> _assignments = new List<string>();
		private readonly string _schemaName;

		public Update(UserConnection userConnection, string schemaName) : base(userConnection)
		{
			_schemaName = schemaName;
		}

		public Update Set(string columnName, Column value)
		{
			_assignments.Add(Name(null, columnName) + " = " + AddParameter(value.Value));
			return this;
		}

		protected override string BuildSql(string where)
		{
			return "UPDATE " + Name(null, _schemaName) + " SET " + string.Join(", ", _assignments) + where;
		}
	}
}
