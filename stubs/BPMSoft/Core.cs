// Stand-in for the BPMSoft platform that loads this package: the user connection, its current user,
// its resources and its file storage, with the database on PostgreSQL. Not the platform itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using BPMSoft.Core.Configuration;
using BPMSoft.Core.DB;
using BPMSoft.Core.Entities;

namespace BPMSoft.Core
{
	/// <summary>
	/// A session of one platform user on the database named by the connection string.
	/// </summary>
	public class UserConnection
	{
		private readonly string _connectionString;

		public UserConnection(string connectionString, Guid userId)
		{
			_connectionString = connectionString;
			var select = new Select(this).Column("ContactId").From("SysAdminUnit")
				.Where("Id").IsEqual(Column.Parameter(userId)) as Select;
			using (DBExecutor dbExecutor = EnsureDBConnection())
			using (var reader = select.ExecuteReader(dbExecutor))
			{
				if (!reader.Read())
				{
					throw new InvalidOperationException($"No SysAdminUnit row has the id {userId}.");
				}
				CurrentUser = new SysAdminUnit { Id = userId, ContactId = reader.IsDBNull(0) ? Guid.Empty : reader.GetGuid(0) };
			}
		}

		public SysAdminUnit CurrentUser { get; }

		public EntitySchemaManager EntitySchemaManager { get; } = new EntitySchemaManager();

		public Workspace Workspace { get; } = new Workspace();

		/// <summary>
		/// Opens a pooled connection of its own, so that several readers may be open at once.
		/// </summary>
		public DBExecutor EnsureDBConnection()
		{
			return new DBExecutor(_connectionString);
		}
	}

	/// <summary>
	/// A row of SysAdminUnit: the platform user.
	/// </summary>
	public class SysAdminUnit
	{
		public Guid Id { get; set; }

		public Guid ContactId { get; set; }

		public DateTime GetCurrentDateTime()
		{
			return DateTime.Now;
		}
	}

	public class Workspace
	{
		public GeneralResourceStorage ResourceStorage { get; } = new GeneralResourceStorage();
	}

	/// <summary>
	/// The platform's file storage, kept as plain files: one per schema and record, at
	/// $BPMSOFT_FILES/{entitySchemaUId}/{recordId}.
	/// </summary>
	public static class FileStorage
	{
		public static byte[] Read(Guid entitySchemaUId, Guid recordId)
		{
			string folder = Environment.GetEnvironmentVariable("BPMSOFT_FILES");
			return File.ReadAllBytes(Path.Combine(folder, entitySchemaUId.ToString(), recordId.ToString()));
		}
	}
}

namespace BPMSoft.Core.Configuration
{
	/// <summary>
	/// Reads the localizable strings of a schema from Resources/{schema}.json beside the program:
	/// { "culture": { "LocalizableStrings.Name.Value": "text" } }.
	/// </summary>
	public class GeneralResourceStorage
	{
		public static CultureInfo DefCulture { get; } = new CultureInfo("en-US");

		internal string GetString(string schemaName, string path, CultureInfo culture)
		{
			string file = Path.Combine(AppContext.BaseDirectory, "Resources", schemaName + ".json");
			var cultures = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file));
			return cultures.TryGetValue(culture.Name, out var strings) && strings.TryGetValue(path, out var value) ? value : null;
		}
	}
}

namespace BPMSoft.Common
{
	public class LocalizableString
	{
		private readonly GeneralResourceStorage _resourceStorage;
		private readonly string _schemaName;
		private readonly string _path;

		public LocalizableString(GeneralResourceStorage resourceStorage, string schemaName, string path)
		{
			_resourceStorage = resourceStorage;
			_schemaName = schemaName;
			_path = path;
		}

		/// <summary>
		/// The value in the current culture, or null when that culture has none.
		/// </summary>
		public string Value => GetCultureValue(CultureInfo.CurrentUICulture, false);

		public string GetCultureValue(CultureInfo culture, bool useDefaultCulture)
		{
			return _resourceStorage.GetString(_schemaName, _path, culture)
				?? (useDefaultCulture ? _resourceStorage.GetString(_schemaName, _path, GeneralResourceStorage.DefCulture) : null);
		}
	}
}
