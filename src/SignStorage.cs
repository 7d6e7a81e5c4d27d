/*
 * Reads signature data for files and the current user's certificate. GetSignForFile collects the
 * unexported ValmevioFileSignature rows of one file. For each row linked to a power of attorney,
 * it calls GetPowerOfAttorney, which runs a second query while the first reader is still open and
 * stores the attorney file and its signature on that Signs object. GetSign returns the CertData
 * column of the current user's SysAdminUnit row.
 */
using BPMSoft.Core;
using BPMSoft.Core.DB;
using System;
using System.Collections.Generic;
using System.Data;

namespace Talneren.Diadoc
{
	internal class SignStorage
	{
		private readonly UserConnection _userConnection;

		public SignStorage(UserConnection uc)
		{
			_userConnection = uc;
		}

		/// <summary>
		/// The left join yields one row per attorney file and signature pair. Each row overwrites
		/// sign.PowerOfAttorney, so the last row read wins, and no rows leave it untouched.
		/// </summary>
		private void GetPowerOfAttorney(Signs sign, Guid entityId)
		{
			var select = new Select(_userConnection)
				.Column("m", "Data")
				.Column("m", "Size")
				.Column("s", "Data")
				.From("ValmevioPowerOfAttorneyFile").As("m")
				.LeftOuterJoin("ValmevioFileSignature").As("s").On("m", "Id").IsEqual("s", "FileId")
				.Where("m", "ValmevioPowerOfAttorneyId").IsEqual(Column.Parameter(entityId)) as Select;
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						// The Size column sets the array length, and the data is copied in one
						// call. For example, a Size of 2048 gives a 2048-byte array filled from
						// offset 0.
						int dataSize = reader.GetInt32(1);
						byte[] dataArray = new byte[dataSize];
						reader.GetBytes(0, 0, dataArray, 0, dataSize);

						// Calling GetBytes with a null buffer returns the total length of the
						// signature. It is called first so the array can be sized to fit; a file
						// with no signature row gives an empty signature.
						long sizeEncoded = reader.IsDBNull(2) ? 0 : reader.GetBytes(2, 0, null, 0, 0);
						byte[] dataArrayEncoded = new byte[sizeEncoded];
						if (sizeEncoded > 0) reader.GetBytes(2, 0, dataArrayEncoded, 0, (int)sizeEncoded);
						sign.PowerOfAttorney = new PowerOfAttorney() { Data = dataArray, Signature = dataArrayEncoded };
					}
				}
			}
		}

		/// <summary>
		/// Returns null instead of an empty list when the file has no unexported signatures.
		/// </summary>
		public List<Signs> GetSignForFile(Guid fileId, Guid documentId)
		{
			var result = new List<Signs>();
			Guid powerOfAttorneyId = Guid.Empty;
			var select = new Select(_userConnection)
				.From("ValmevioFileSignature")
				.Column("Id").Column("Data").Column("PowerOfAttorneyId")
				.Where("FileId").IsEqual(Column.Parameter(fileId))
				.And("IsExported").IsEqual(Column.Parameter(false)) as Select;
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						var sign = new Signs
						{
							Id = reader.GetGuid(0),
							Data = (byte[])reader[1],
							DocumentId = documentId
						};
						// This value is reassigned on every row, so a row without a power of
						// attorney gets Guid.Empty and skips the lookup.
						powerOfAttorneyId = reader.IsDBNull(2) ? Guid.Empty : reader.GetGuid(2);
						if (powerOfAttorneyId != Guid.Empty)
						{
							GetPowerOfAttorney(sign, powerOfAttorneyId);
						}
						result.Add(sign);
					}
				}
			}
			return result.Count > 0 ? result : null;
		}

		/// <summary>
		/// Returns an empty array when the current user has no SysAdminUnit row. If several rows
		/// were read, the last one would win.
		/// </summary>
		public byte[] GetSign()
		{
			byte[] signature = new byte[0];
			var select = new Select(_userConnection)
				.From("SysAdminUnit")
				.Column("CertData")
				.Where("Id").IsEqual(Column.Parameter(_userConnection.CurrentUser.Id)) as Select;
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						signature = (byte[])reader[0];
					}
				}
			}
			return signature;
		}
	}
}
