/*
 * Builds DocumentInfo objects from the Document and DocumentFile tables and attaches signatures
 * through SignStorage. GetDocument runs FillDocumentPart and then FillFilePart on a fresh object,
 * and GetDocumentWithSigns builds on that result to choose which file's signatures to load. File
 * rows go through ExecuteFileSelect. When a row references file storage, its content is replaced
 * by the bytes the injected IValmevioFileLoader returns. GetDiadocDocuments lists one company's
 * documents that already carry a Diadoc id, each with the INN and KPP of its account.
 */
using BPMSoft.Core;
using BPMSoft.Core.DB;
using System; 
using System.Collections.Generic;
using System.Data;

namespace Talneren.Diadoc
{
	internal class DocumentStorage
	{
		private readonly UserConnection _userConnection;
		private readonly IValmevioFileLoader _fileLoader;

		public DocumentStorage(UserConnection userConnection, IValmevioFileLoader fileLoader)
		{
			_userConnection = userConnection;
			_fileLoader = fileLoader;
		}

		/// <summary>
		/// If no Document row matches, documentInfo is left as it was. TypeId, Number and both
		/// flags are read without null checks, and only DiadocDocumentId and LastMessageId fall
		/// back to Guid.Empty.
		/// </summary>
		public void FillDocumentPart(DocumentInfo documentInfo, Guid documentId)
		{
			var select = new Select(_userConnection)
				.From("Document")
				.Column("TypeId").Column("Number")
				.Column("DiadocDocumentId").Column("LastMessageId")
				.Column("IsFromDiadoc").Column("IsSpecialDocument")
				.Where("Id").IsEqual(Column.Parameter(documentId)) as Select;

			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						documentInfo.BPMStudioTypeValueId = reader.GetGuid(0);
						documentInfo.Number = reader.GetString(1);
						documentInfo.DiadocId = reader.IsDBNull(2) ? Guid.Empty : reader.GetGuid(2);
						documentInfo.MessageId = reader.IsDBNull(3) ? Guid.Empty : reader.GetGuid(3);
						documentInfo.IsFromDiadoc = reader.GetBoolean(4);
						documentInfo.IsSpecialDocument = reader.GetBoolean(5); 
					}
				}
			}
		}

		/// <summary>
		/// Takes the file marked as main for the document that also has the Constants.FileType
		/// type. With no such file, File and OriginalFile stay null.
		/// </summary>
		public void FillFilePart(DocumentInfo documentInfo, Guid documentId)
		{
			// The inner join limits candidates to files listed in ValmevioEntityMainFile, and
			// Top(1) keeps one of them if several qualify.
			var select = new Select(_userConnection).Top(1)
				.Column("DocumentFile", "Id")
				.Column("DocumentFile", "Name")
				.Column("DocumentFile", "Data")
				.Column("DocumentFile", "OriginalFileId")
				.Column("DocumentFile", "SysFileStorageId")
				.From("DocumentFile")
				.Join(JoinType.Inner, "ValmevioEntityMainFile").On("DocumentFile", "Id").IsEqual("ValmevioEntityMainFile", "FileId")
				.Where("DocumentFile", "DocumentId").IsEqual(Column.Parameter(documentId))
				.And("DocumentFile", "TypeId").IsEqual(Column.Parameter(Constants.FileType)) as Select;

			documentInfo.File = ExecuteFileSelect(select);
			if (documentInfo.File == null) return;
			// A file that has a SysFileStorageId gets its bytes from the loader, keyed by the
			// DocumentFile schema UId and the file Id. The bytes read from the Data column are
			// then discarded.
			if (documentInfo.File.FileStorageId != Guid.Empty)
			{
				byte[] content = _fileLoader.LoadFile(_userConnection.EntitySchemaManager.GetItemByName("DocumentFile").UId, documentInfo.File.Id);
				documentInfo.File.Content = content;
			}

			if(documentInfo.File.OriginalFileId != Guid.Empty)
			{
				// The original file is looked up by Id alone, with no main-file or type filter.
				Select selectOrigin = new Select(_userConnection)
					.Column("Id")
					.Column("Name")
					.Column("Data")
					.Column("OriginalFileId")
					.Column("SysFileStorageId")
					.From("DocumentFile")
					.Where("Id").IsEqual(Column.Parameter(documentInfo.File.OriginalFileId)) as Select;

				documentInfo.OriginalFile = ExecuteFileSelect(selectOrigin);
				if (documentInfo.OriginalFile.FileStorageId != Guid.Empty)
				{
					byte[] content = _fileLoader.LoadFile(_userConnection.EntitySchemaManager.GetItemByName("DocumentFile").UId, documentInfo.OriginalFile.Id);
					documentInfo.OriginalFile.Content = content;
				}
			}
		}

		/// <summary>
		/// Expects the select's columns in the order Id, Name, Data, OriginalFileId,
		/// SysFileStorageId. It maps only the first row and returns null when there is none.
		/// </summary>
		public FileInfo ExecuteFileSelect(Select select)
		{
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						FileInfo result = new FileInfo();
						result.Id = reader.GetGuid(0);
						result.FileName = reader.GetString(1);
						// A NULL Data column becomes a one-element array holding a zero byte, so
						// Content is never null when set here.
						result.Content = reader.IsDBNull(2) ? new byte[1] : (byte[])reader[2];
						result.OriginalFileId = reader.IsDBNull(3) ? Guid.Empty : reader.GetGuid(3);
						result.FileStorageId = reader.IsDBNull(4) ? Guid.Empty : reader.GetGuid(4);
						return result;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The Document row is read before the file rows, so IsSpecialDocument is already set when
		/// GetDocumentWithSigns decides which file to use. Both parts run even if the Document row
		/// is missing.
		/// </summary>
		public DocumentInfo GetDocument(Guid documentId)
		{
			var info = new DocumentInfo();
			info.Id = documentId;
			FillDocumentPart(info, documentId);
			FillFilePart(info, documentId);

			return info;
		}

		/// <summary>
		/// Special documents take their signatures from the original file and others from the main
		/// file. Signs stays null when there are no unexported signatures, and there are none to read
		/// when the file that holds them is missing.
		/// </summary>
		public DocumentInfo GetDocumentWithSigns(Guid documentId)
		{
			var signStorage = new SignStorage(_userConnection);
			var docInfo = GetDocument(documentId);
			if (docInfo.File == null || (docInfo.IsSpecialDocument && docInfo.OriginalFile == null)) return docInfo;
			if(docInfo.IsSpecialDocument)
			{
				// Signatures are read against the original file's Id but are tagged with this
				// document's Id.
				var signs = signStorage.GetSignForFile(docInfo.OriginalFile.Id, documentId);
				docInfo.OriginalFile.Signs = signs;
			}
			else
			{
				var signs = signStorage.GetSignForFile(docInfo.File.Id, documentId);
				docInfo.File.Signs = signs;
			}
			return docInfo;
		}

		/// <summary>
		/// Returns null when the account row is missing. NULL INN or KPP values become null
		/// strings, and Name is never filled here.
		/// </summary>
		private InnKppName FillInnKppFields(Guid accountId)
		{
			var select = new Select(_userConnection)
				.Column("INN").Column("KPP")
				.From("Account")
				.Where("Id").IsEqual(Column.Parameter(accountId)) as Select;
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						return new InnKppName { Inn = reader.IsDBNull(0) ? null : reader.GetString(0), Kpp = reader.IsDBNull(1) ? null : reader.GetString(1) };
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Lists documents already linked to Diadoc for our company. Runs one extra account query
		/// for each document read that has an account, while the outer reader is still open.
		/// </summary>
		public List<DocumentInfo> GetDiadocDocuments(Guid ourCompanyId)
		{
			var result = new List<DocumentInfo>();
			// Only rows that have a DiadocDocumentId and belong to the given OurAccountId are
			// selected.
			var select = new Select(_userConnection)
				.From("Document")
				.Column("DiadocDocumentId").Column("Id")
				.Column("SignedInDiadoc").Column("OwnerId")
				.Column("Number").Column("AccountId")
				.Where("DiadocDocumentId").Not().IsNull()
				.And("OurAccountId").IsEqual(Column.Parameter(ourCompanyId)) as Select;
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						// SignedInDiadoc, OwnerId and Number are read without null checks. Only
						// AccountId is guarded, and a NULL there leaves Account null instead of
						// running the account query.
						var result1 = new DocumentInfo
						{
							DiadocId = reader.GetGuid(0),
							Id = reader.GetGuid(1),
							SignedInDiadoc = reader.GetBoolean(2),
							OwnerId = reader.GetGuid(3),
							Number = reader.GetString(4),
							Account = reader.IsDBNull(5) ? null : FillInnKppFields(reader.GetGuid(5))
						};
						result.Add(result1);
					}
				}
			}
			return result;
		}
	}
}
