/*
 * Loads Diadoc integration settings from the ValmevioDiadocIntegration table with the BPMSoft
 * Select builder, and every query runs on the UserConnection given to the constructor.
 * GetSettingIdByAccount maps a company account to the Id of its active settings row, and
 * GetDiadocSettings reads one row by such an Id. GetAllDiadocSettings reads every active row. Both
 * readers map the same six columns, by ordinal and in the same order, into DiadocSettings.
 */
using System;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using System.Collections.Generic;
using System.Data;

namespace Talneren.Diadoc
{
	/// <summary>
	/// Reads and holds Diadoc connection settings kept in the ValmevioDiadocIntegration table, one
	/// row per company.
	/// </summary>
	public class DiadocSettingsStorage
	{
		private readonly UserConnection _userConnection;

		public string DiadocAuthToken { get; set; }

		public readonly string defaultApiUrl = "https://diadoc-api.kontur.ru";


		public DiadocSettingsStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// Returns the Id of the active settings row for this account. The row is matched on
		/// ValmevioAccountId, the same column that readers below copy into OurCompanyId.
		/// </summary>
		public Guid GetSettingIdByAccount(Guid accountId)
		{
			var query = new Select(_userConnection).Column("Id")
				.From("ValmevioDiadocIntegration") as Select;
			query.Where("ValmevioAccountId").IsEqual(Column.Parameter(accountId))
				.And("IsActive").IsEqual(Column.Parameter(true));
			return query.ExecuteScalar<Guid>();
		}

		public List<DiadocSettings> GetAllDiadocSettings()
		{
			List<DiadocSettings> settings = new List<DiadocSettings>();
			var select = new Select(_userConnection)
				.Column("ValmevioDiadocApiToken")
				.Column("ValmevioLogin")
				.Column("ValmevioPassword")
				.Column("ValmevioUploadForLastDays")
				.Column("ValmevioAccountId")
				.Column("ValmevioOwnerId")
				.From("ValmevioDiadocIntegration") as Select;

			// Inactive rows are skipped here, so a switched-off company never appears in the
			// result.
			select.Where("IsActive").IsEqual(Column.Parameter(true));
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						// Columns are read by ordinal in the order they were added to the query.
						// None is null-checked, so a NULL in any of the six columns makes its Get
						// call throw.
						settings.Add(new DiadocSettings
						{
							DiadocApiToken= reader.GetString(0),
							Login = reader.GetString(1),
							Password = reader.GetString(2),
							UploadForLastDays = reader.GetInt32(3),
							OurCompanyId = reader.GetGuid(4),
							OwnerId = reader.GetGuid(5)
						});
					}
				}
			}
			return settings;
		}

		public DiadocSettings GetDiadocSettings(Guid settingId)
		{
			var select = new Select(_userConnection).Top(1)
				.Column("ValmevioDiadocApiToken")
				.Column("ValmevioLogin")
				.Column("ValmevioPassword")
				.Column("ValmevioUploadForLastDays")
				.Column("ValmevioAccountId")
				.Column("ValmevioOwnerId")
				.From("ValmevioDiadocIntegration") as Select;

			// Unlike the other two queries, this lookup has no IsActive filter, so an inactive row
			// is still returned by Id.
			select.Where("Id").IsEqual(Column.Parameter(settingId));
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						return new DiadocSettings
						{
							DiadocApiToken = reader.GetString(0),
							Login = reader.GetString(1),
							Password = reader.GetString(2),
							UploadForLastDays = reader.GetInt32(3),
							OurCompanyId = reader.GetGuid(4),
							OwnerId = reader.GetGuid(5)
						};
					}
				}
			}
			// The method returns null when no row has this Id.
			return null;
		}
	}
}
