/*
 * Gives each operation a fresh worker built per call on the one UserConnection, with the file
 * loader made once in the constructor and shared by the importer and the sender. GetDocumentTypes
 * first loads the stored settings, then builds a Diadoc context from them and reads the types
 * through it.
 */
using System;
using System.Collections.Generic;
using BPMSoft.Core;

namespace Talneren.Diadoc
{
	/// <summary>
	/// The package's configuration service, which the platform calls: one operation for each job,
	/// each creating the classes that do it.
	/// </summary>
	public class ValmevioDiadocIntegrationService
	{
		private readonly UserConnection _userConnection;
		private readonly IValmevioFileLoader _fileLoader;

		public ValmevioDiadocIntegrationService(UserConnection userConnection)
		{
			_userConnection = userConnection;
			_fileLoader = new ValmevioFileLoader();
		}

		public void Import()
		{
			new DiadocDocumentImporter(_userConnection, new DocumentFileFactory(_userConnection), _fileLoader).Import();
		}

		public SendDocumentResult SendDocument(Guid documentId, Guid accountId, bool needSign, Guid ourCompanyId)
		{
			return new DiadocSender(_userConnection, _fileLoader).SendDocument(documentId, accountId, needSign, ourCompanyId);
		}

		public List<DocumentTypesDto> GetDocumentTypes(Guid settingId)
		{
			// The settingId picks the stored settings from which the Diadoc context below is
			// built.
			DiadocSettings diadocSettings = new DiadocSettingsStorage(_userConnection).GetDiadocSettings(settingId);
			return new DocumentTypesUtils().GetDocumentTypes(DiadocContext.GetContext(diadocSettings));
		}
	}
}
