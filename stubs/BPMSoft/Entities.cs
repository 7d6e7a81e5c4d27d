// Stand-in for the BPMSoft platform's entity layer: a schema is the table of the same name, whose
// columns are read from the database; entities are inserted and updated through the query builder.
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using BPMSoft.Core.DB;
using Npgsql;

namespace BPMSoft.Core.Entities
{
	public class EntitySchemaManager
	{
		public EntitySchema GetInstanceByName(string name)
		{
			return new EntitySchema(name);
		}

		public EntitySchema GetItemByName(string name)
		{
			return new EntitySchema(name);
		}
	}

	public class EntitySchema
	{
		private Dictionary<string, string> _columnTypes;

		internal EntitySchema(string name)
		{
			Name = name;
			UId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
		}

		public string Name { get; }

		/// <summary>
		/// The same for a name on every run, as the platform's schema UIds are.
		/// </summary>
		public Guid UId { get; }

		/// <summary>
		/// The table's column names with their PostgreSQL types, read once.
		/// </summary>
		internal Dictionary<string, string> GetColumnTypes(UserConnection userConnection)
		{
			if (_columnTypes != null)
			{
				return _columnTypes;
			}
			var columnTypes = new Dictionary<string, string>();
			using (DBExecutor dbExecutor = userConnection.EnsureDBConnection())
			using (var command = new NpgsqlCommand("SELECT column_name, data_type FROM information_schema.columns"
				+ " WHERE table_schema = current_schema() AND table_name = @name", dbExecutor.Connection))
			{
				command.Parameters.AddWithValue("name", Name);
				using NpgsqlDataReader reader = command.ExecuteReader();
				while (reader.Read())
				{
					columnTypes[reader.GetString(0)] = reader.GetString(1);
				}
			}
			if (columnTypes.Count == 0)
			{
				throw new InvalidOperationException($"Schema {Name} has no table.");
			}
			return _columnTypes = columnTypes;
		}

		public Entity CreateEntity(UserConnection userConnection)
		{
			return new Entity(this, userConnection, true);
		}
	}

	public class Entity
	{
		private readonly EntitySchema _schema;
		private readonly UserConnection _userConnection;
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		private readonly HashSet<string> _changedColumns = new HashSet<string>();
		private bool _isNew;

		internal Entity(EntitySchema schema, UserConnection userConnection, bool isNew)
		{
			_schema = schema;
			_userConnection = userConnection;
			_isNew = isNew;
		}

		public bool UseAdminRights { get; set; }

		/// <summary>
		/// Gives every column its default, in place of any value set before: a new Id, and the
		/// database's default for the others.
		/// </summary>
		public void SetDefColumnValues()
		{
			_values.Clear();
			_changedColumns.Clear();
			SetColumnValue("Id", Guid.NewGuid());
		}

		/// <summary>
		/// Converts the value to the column's type: a text column takes the value's text.
		/// </summary>
		public void SetColumnValue(string columnName, object value)
		{
			if (!_schema.GetColumnTypes(_userConnection).TryGetValue(columnName, out string type))
			{
				throw new ArgumentException($"Schema {_schema.Name} has no column {columnName}.");
			}
			_values[columnName] = type == "text" && value != null ? value.ToString() : value;
			_changedColumns.Add(columnName);
		}

		internal void LoadColumnValue(string columnName, object value)
		{
			_values[columnName] = value is DBNull ? null : value;
		}

		/// <summary>
		/// Inserts a new entity with the values set, or updates the changed columns of a loaded one.
		/// </summary>
		public bool Save(bool validateRequired, bool saveAll)
		{
			if (_isNew)
			{
				var insert = new Insert(_userConnection).Into(_schema.Name);
				foreach (string columnName in _changedColumns)
				{
					insert.Set(columnName, Column.Parameter(_values[columnName]));
				}
				insert.Execute();
				_isNew = false;
			}
			else if (_changedColumns.Count > 0)
			{
				var update = new Update(_userConnection, _schema.Name);
				foreach (string columnName in _changedColumns)
				{
					update.Set(columnName, Column.Parameter(_values[columnName]));
				}
				update.Where("Id").IsEqual(Column.Parameter(_values["Id"])).Execute();
			}
			_changedColumns.Clear();
			return true;
		}
	}

	public class EntitySchemaQuery
	{
		private readonly EntitySchema _schema;
		private bool _allColumns;

		public EntitySchemaQuery(EntitySchema rootSchema)
		{
			_schema = rootSchema;
		}

		public bool UseAdminRights { get; set; }

		public void AddAllSchemaColumns(bool onlyPrimaryColumns)
		{
			_allColumns = true;
		}

		/// <summary>
		/// Loads the entity with this Id, or returns null when there is none.
		/// </summary>
		public Entity GetEntity(UserConnection userConnection, object primaryColumnValue)
		{
			var select = new Select(userConnection).From(_schema.Name);
			foreach (string columnName in _allColumns ? _schema.GetColumnTypes(userConnection).Keys : (IEnumerable<string>)new[] { "Id" })
			{
				select.Column(columnName);
			}
			select.Where("Id").IsEqual(Column.Parameter(primaryColumnValue));
			using (DBExecutor dbExecutor = userConnection.EnsureDBConnection())
			using (IDataReader reader = select.ExecuteReader(dbExecutor))
			{
				if (!reader.Read())
				{
					return null;
				}
				var entity = new Entity(_schema, userConnection, false);
				for (int i = 0; i < reader.FieldCount; i++)
				{
					entity.LoadColumnValue(reader.GetName(i), reader.GetValue(i));
				}
				return entity;
			}
		}
	}
}
