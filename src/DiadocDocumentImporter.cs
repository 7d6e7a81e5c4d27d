/*
 * Imports documents from Diadoc into BPMSoft for every stored settings record. For each record it
 * logs in, then fetches inbound and outbound documents for the configured span of days and passes
 * them to BpmDocumentCreator together with the documents already stored for that company. Records
 * whose login yields no token are skipped without any report.
 */
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace Talneren.Diadoc
{
	public class DiadocDocumentImporter
    {
        private readonly DiadocSettingsStorage _diadocSettingsStorage;
        private readonly DocumentStorage _documentStorage;
        private readonly IDocumentFileFactory _documentFileFactory;
        private readonly IValmevioFileLoader _fileLoader;
        private BpmDocumentCreator _bpmClient;
        private UserConnection _userConnection;
        
        public DiadocDocumentImporter(UserConnection userConnection, 
                                      IDocumentFileFactory documentFileFactory,
                                      IValmevioFileLoader fileLoader)
        {
            _diadocSettingsStorage = new DiadocSettingsStorage(userConnection);
            _documentStorage = new DocumentStorage(userConnection, fileLoader);
            _fileLoader = fileLoader;
            _documentFileFactory = documentFileFactory;
            _userConnection = userConnection;
        }
        
        public void Import()
        {
            var allDiadocSettings = _diadocSettingsStorage.GetAllDiadocSettings();
            foreach (var diadocSettings in allDiadocSettings)
            {
                // A new creator is built for each record because it is bound to that record's
                // settings.
                _bpmClient = new BpmDocumentCreator(_userConnection, _documentFileFactory, _fileLoader, diadocSettings);

                //создаем контекст, это нужно для работы с диадоком.
                var diadocContext = DiadocContext.GetContext(diadocSettings);
                // A failed login skips only this settings record; the loop goes on with the next.
                if (string.IsNullOrEmpty(diadocContext.diadocApiToken)) continue;
                //типа помощник, работает с диадоком(методы доступа там всякие)
                var diadocClient = new DiadocApiClient(diadocContext.diadocApi, _userConnection);

                var diadocDocuments = _documentStorage.GetDiadocDocuments(diadocSettings.OurCompanyId);

                var documentsFromDiadocInbound = diadocClient.GetAllDiadocDocuments(diadocContext.diadocApiToken, diadocContext.diadocSettings, true);
                _bpmClient.InsertDocuments(documentsFromDiadocInbound, diadocDocuments);

                // Reread after the inbound pass so the documents it just inserted count as known
                // when outbound ones are inserted.
                diadocDocuments = _documentStorage.GetDiadocDocuments(diadocSettings.OurCompanyId);

                var documentsFromDiadocOutbound = diadocClient.GetAllDiadocDocuments(diadocContext.diadocApiToken, diadocContext.diadocSettings, false);
                _bpmClient.InsertDocuments(documentsFromDiadocOutbound, diadocDocuments);
            }
        }
        
    }
}
