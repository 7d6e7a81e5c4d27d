/*
 * Imports documents received from Diadoc into BPMSoft records. InsertDocuments compares each
 * incoming DocumentInfo with the already stored ones by DiadocId. A stored document is only
 * updated when Diadoc now reports it signed. A new one gets its type mapped, a counterparty found
 * or created through AccountStorage, a Document record, its files and signatures, and
 * power-of-attorney records where a signature carries one. Every import or signing change raises a
 * Reminding, and all writes go through the UserConnection and DiadocSettings given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BPMSoft.Common;
using BPMSoft.Core;
using BPMSoft.Core.Configuration;
using BPMSoft.Core.DB;
using BPMSoft.Core.Entities;
using Diadoc.Api.Proto;
using System.Text;
using System.Text.RegularExpressions;

namespace Talneren.Diadoc;

public class BpmDocumentCreator
{
    private readonly UserConnection _userConnection;
    private readonly DocumentStorage _documentStorage;
    private readonly AccountStorage _accountStorage;
    private readonly IDocumentFileFactory _documentFileFactory;
    private readonly DiadocSettings _diadocSettings;

    public BpmDocumentCreator(UserConnection userConnection,  IDocumentFileFactory documentFileFactory, IValmevioFileLoader fileLoader, DiadocSettings diadocSettings)
    {
        _userConnection = userConnection;
        _documentFileFactory = documentFileFactory;
        _documentStorage = new DocumentStorage(_userConnection, fileLoader);
        _accountStorage = new AccountStorage(_userConnection);
        _diadocSettings = diadocSettings;
    }

    /// <summary>
    /// Finds an already stored power of attorney by the number parsed from its XML and returns its
    /// record Id; the caller treats Guid.Empty as none stored.
    /// </summary>
    private Guid GetPowerOfAttorney(Guid entityId) 
    {
        Select select = (Select)new Select(_userConnection)
            .Column("Id")
            .From("ValmevioPowerOfAttorney")
                .Where("PowerOfAttorneyId").IsEqual(Column.Parameter(entityId));

        return select.ExecuteScalar<Guid>();
    }

    /// <summary>
    /// Stores the signature both as raw bytes and as Base64 text, marked as exported;
    /// PowerOfAttorneyId is set only for a non-empty id, so an unlinked signature keeps the
    /// column's default.
    /// </summary>
    private void CreateFileSign(Guid fileId, byte[] signData, Guid powerOfAttorneyId)
    {
        EntitySchema fileSignature = _userConnection.EntitySchemaManager.GetInstanceByName("ValmevioFileSignature");
        Entity fileSignatureEntity = fileSignature.CreateEntity(_userConnection);
        fileSignatureEntity.UseAdminRights = false;
        fileSignatureEntity.SetDefColumnValues();
        fileSignatureEntity.SetColumnValue("Data", signData);
        fileSignatureEntity.SetColumnValue("Base64Data", System.Convert.ToBase64String(signData));
        if(powerOfAttorneyId != Guid.Empty) {
            fileSignatureEntity.SetColumnValue("PowerOfAttorneyId", powerOfAttorneyId);
        }
        fileSignatureEntity.SetColumnValue("FileId", fileId);
        fileSignatureEntity.SetColumnValue("IsExported", true);
        fileSignatureEntity.Save(false, true);
    }

    /// <summary>
    /// documentsWithDiadocId holds the documents already stored, matched by DiadocId.
    /// </summary>
    public void InsertDocuments(List<DocumentInfo> documents, List<DocumentInfo> documentsWithDiadocId)
    {
        foreach(DocumentInfo document in documents)
        {
            DocumentInfo existedDocument = documentsWithDiadocId.FirstOrDefault(x => x.DiadocId == document.DiadocId);
            
            if (existedDocument != null)
            {
                // Skips a stored document that is already marked signed, or whose incoming copy is
                // still unsigned; only the change from unsigned to signed gets through.
                if(existedDocument.SignedInDiadoc || !document.SignedInDiadoc)
                {
                    continue;
                }

                UpdateDocument(existedDocument.Id);

                // The localized caption is a format string filled with the document number; the
                // stored document's owner is notified rather than the settings owner.
                string caption = string.Format(GetLczStringValue("ValmevioDiadocIntegrationService", "SignedInDiadocNotificationCaption"), existedDocument.Number);
                
                CreateReminding(existedDocument.Id, caption, existedDocument.OwnerId);
                continue;
            }

            // The type has to be mapped before CreateDocumentWithFile, because CreateDocument
            // writes BPMStudioTypeValueId into TypeId.
            GetDocumentProperties(document);

            CreateDocumentWithFile(document, _diadocSettings);

            string caption1 = string.Format(GetLczStringValue("ValmevioDiadocIntegrationService", "ImportedFromDiadocNotificationCaption"), document.Number);
            CreateReminding(document.Id, caption1, _diadocSettings.OwnerId);
        }
    }

    /// <summary>
    /// Creates a notification about the document for ownerId, authored by the current user's
    /// contact and due now; the schema and notification type come from Constants.
    /// </summary>
    private void CreateReminding(Guid documentId, string caption, Guid ownerId)
    {
        EntitySchema reminding = _userConnection.EntitySchemaManager.GetInstanceByName("Reminding");
        Entity remindingEntity = reminding.CreateEntity(_userConnection);
        remindingEntity.UseAdminRights = false;
        remindingEntity.SetDefColumnValues();

        remindingEntity.SetColumnValue("SubjectId", documentId);
        remindingEntity.SetColumnValue("SubjectCaption", caption);
        remindingEntity.SetColumnValue("Description", caption);
        remindingEntity.SetColumnValue("ContactId", ownerId);
        remindingEntity.SetColumnValue("AuthorId", ((SysAdminUnit)_userConnection.CurrentUser).ContactId);
        remindingEntity.SetColumnValue("RemindTime", _userConnection.CurrentUser.GetCurrentDateTime()); 
        remindingEntity.SetColumnValue("SysEntitySchemaId", Constants.SysEntitySchemaId);
        remindingEntity.SetColumnValue("NotificationTypeId", Constants.NotificationTypeId);
        remindingEntity.Save(false, true);
    }

    /// <summary>
    /// Loads the stored Document with all its columns and sets only SignedInDiadoc to true.
    /// </summary>
    private void UpdateDocument(Guid documentId)
    {
        EntitySchema documentSchema = _userConnection.EntitySchemaManager.GetInstanceByName("Document");
        EntitySchemaQuery esq = new EntitySchemaQuery(documentSchema);
        esq.UseAdminRights = false;
        esq.AddAllSchemaColumns(false);

        Entity document = esq.GetEntity(_userConnection, documentId);
        document.SetColumnValue("SignedInDiadoc", true);
        document.Save(false, false);
    }

    /// <summary>
    /// Builds the Diadoc web link from the first box of the first organization that the API returns
    /// for the token. If either list is empty, FirstOrDefault yields null and the member access
    /// throws. The API is called once for each created document.
    /// </summary>
    private string GetDiadocUrl(Guid diadocDocumentId, Guid messageId)
    {
        DiadocContext diadocContext = DiadocContext.GetContext(_diadocSettings);
        Organization organization = diadocContext.diadocApi.GetMyOrganizations(diadocContext.diadocApiToken, true).Organizations.FirstOrDefault();
        string boxIdGuid = organization.Boxes.FirstOrDefault().BoxIdGuid;
        
        return $"https://diadoc.kontur.ru/" + boxIdGuid + $@"/Document/Show?letterId={messageId}&documentId={diadocDocumentId}";
    }

    /// <summary>
    /// Creates the Document record with the caller's Id, so files and signatures written later can
    /// refer to document.Id. Owner and our company come from the settings. AccountId is set only
    /// when a counterparty was found or created.
    /// </summary>
    public virtual void CreateDocument(DocumentInfo document, Guid accountId)
    {
        EntitySchema document1 = _userConnection.EntitySchemaManager.GetInstanceByName("Document");
        Entity documentEntity = document1.CreateEntity(_userConnection);

        documentEntity.UseAdminRights = false;
        documentEntity.SetDefColumnValues();
        documentEntity.SetColumnValue("Id", document.Id);
        documentEntity.SetColumnValue("TypeId", document.BPMStudioTypeValueId);
        documentEntity.SetColumnValue("OwnerId", _diadocSettings.OwnerId);
        documentEntity.SetColumnValue("LastMessageId", document.MessageId);
        documentEntity.SetColumnValue("Number", document.Number);
        documentEntity.SetColumnValue("IsSpecialDocument", document.IsSpecialDocument);
        documentEntity.SetColumnValue("IsDoubleTitleDocument", document.IsDoubleTitleDocument);
        documentEntity.SetColumnValue("DirectionId", document.DirectionId);
        if(accountId != Guid.Empty) {
            documentEntity.SetColumnValue("AccountId", accountId);
        }
        documentEntity.SetColumnValue("OurAccountId", _diadocSettings.OurCompanyId);
        documentEntity.SetColumnValue("DiadocDocumentId", document.DiadocId);
        documentEntity.SetColumnValue("SignedInDiadoc", document.SignedInDiadoc);
        documentEntity.SetColumnValue("LastMessageId", document.MessageId);
        documentEntity.SetColumnValue("DiadocDocumentUrl", GetDiadocUrl(document.DiadocId, document.MessageId));
        documentEntity.SetColumnValue("IsFromDiadoc", true);
        documentEntity.Save(false, true);
    }

    /// <summary>
    /// Maps the Diadoc type value through ValmevioDocumentTypesMapping. A missing row or a NULL
    /// mapped type both fall back to Constants.DefaultDocumentType; with several rows only the
    /// first is used.
    /// </summary>
    private void GetDocumentProperties(DocumentInfo documentInfo)
    {
        Select select = (Select)new Select(_userConnection)
            .From("ValmevioDocumentTypesMapping")
            .Column("DocumentTypeInBPMStudioId")
            .Where("DocumentTypeInDiadocValue").IsEqual(Column.Parameter(documentInfo.DiadocTypeValue));
        using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
        {
            using (var reader = select.ExecuteReader(dbExecutor))
            {
                if (reader.Read())
                {
                    documentInfo.BPMStudioTypeValueId = reader.IsDBNull(0) ? Constants.DefaultDocumentType : reader.GetGuid(0);
                    return;
                }
                documentInfo.BPMStudioTypeValueId = Constants.DefaultDocumentType;
            }
        }
    }

    /// <summary>
    /// Order matters: the account must exist before CreateDocument links it, and the Document
    /// before its files.
    /// </summary>
    private void CreateDocumentWithFile(DocumentInfo document, DiadocSettings settings)
    {
        Guid accountId = _accountStorage.GetAccountByInnKpp(document);

        CreateDocument(document, accountId);

        if (document.OriginalFile != null)
        {
            // The original file row is written before the main file, and its TempPrintFormFileId
            // holds document.File.Id.
            FillOriginalFileInfo(document);
        }

        _documentFileFactory.CreateDocumentFile(document.File.Id, document.Id, document.File.FileName, document.File.Content);
        
        if(document.IsSpecialDocument) 
        {
           // The Update matches DocumentFile rows by document.File.Id, so it can only take effect
           // after CreateDocumentFile above has run. For special documents the signatures are read
           // from, and attached to, the original file.
           AddOriginalFileId(document);

           foreach (Signs sign in document.OriginalFile.Signs)
            {
                if(sign.PowerOfAttorney != null) {
                    // Each power of attorney is matched by the number in its XML. For example, a
                    // signature whose POA XML contains НомДовер="<guid>" of an already stored
                    // record gets linked to that record. An unknown number gets a new record whose
                    // Id is sign.PowerOfAttorney.Id.
                    Guid poaId = this.GetPoaId(sign.PowerOfAttorney.Data);
                    Guid commonPoaId = Guid.Empty;
                    if(poaId != Guid.Empty) {
                        commonPoaId = this.GetPowerOfAttorney(poaId);
                    }
                    if(sign.PowerOfAttorney != null) 
                    {
                        if(commonPoaId == Guid.Empty) {
                            this.CreateFileSign(document.OriginalFile.Id, sign.Data, sign.PowerOfAttorney.Id);
                            this.CreatePowerOfAttorney(sign.PowerOfAttorney, poaId);
                        } else {
                            this.CreateFileSign(document.OriginalFile.Id, sign.Data, commonPoaId);
                        }
                    }
                } else {
                    this.CreateFileSign(document.OriginalFile.Id, sign.Data, Guid.Empty);
                }
            }
        }
        else
        {
            // Documents that are not special take their signatures from the main file, and the
            // power-of-attorney rules are the same as above.
            foreach (Signs sign in document.File.Signs)
            {
                if(sign.PowerOfAttorney != null) {
                    Guid poaId = this.GetPoaId(sign.PowerOfAttorney.Data);
                    Guid commonPoaId = Guid.Empty;
                    if(poaId != Guid.Empty) {
                        commonPoaId = this.GetPowerOfAttorney(poaId);
                    }
                    if(sign.PowerOfAttorney != null) 
                    {
                        if(commonPoaId == Guid.Empty) {
                            this.CreateFileSign(document.File.Id, sign.Data, sign.PowerOfAttorney.Id);
                            this.CreatePowerOfAttorney(sign.PowerOfAttorney, poaId);
                        } else {
                            this.CreateFileSign(document.File.Id, sign.Data, commonPoaId);
                        }
                    }
                } else {
                    this.CreateFileSign(document.File.Id, sign.Data, Guid.Empty);
                }
            }
        }
        
    }

    /// <summary>
    /// Decodes the bytes as UTF-8 and takes the quoted value of the first НомДовер attribute. If
    /// there is no match, or the value is not a GUID, the result is Guid.Empty; the caller then
    /// skips the lookup and always creates a new record.
    /// </summary>
    private Guid GetPoaId(byte[] bytes) {
        string v = Encoding.UTF8.GetString(bytes);
        var pattern = @"(?:\bНомДовер=\""([^\""]*)\"")";
        var r = new Regex(pattern);
        var m = r.Match(v);
        return System.Guid.TryParse(m.Groups[1].Value, out Guid poaId) ? poaId : Guid.Empty;
    }

    /// <summary>
    /// Writes three linked records. The power of attorney uses the incoming Id, with Name and
    /// PowerOfAttorneyId set to the parsed number, marked verified and not usable. Its XML is
    /// stored as a file named "&lt;number&gt;.xml", and the POA's own signature is attached to that
    /// file.
    /// </summary>
    private void CreatePowerOfAttorney(PowerOfAttorney powerOfAttorney, Guid poaId) 
    {
        EntitySchema poaSchema = _userConnection.EntitySchemaManager.GetInstanceByName("ValmevioPowerOfAttorney");
        Entity poaEntity = poaSchema.CreateEntity(_userConnection);
        poaEntity.UseAdminRights = false;
        poaEntity.SetDefColumnValues();
        poaEntity.SetColumnValue("Id", powerOfAttorney.Id);
        poaEntity.SetColumnValue("Name", poaId);
        poaEntity.SetColumnValue("PowerOfAttorneyId", poaId);
        poaEntity.SetColumnValue("IsCanUse", false);
        poaEntity.SetColumnValue("IsVerified", true);

        poaEntity.Save(false, true);

        Guid poaFileId = Guid.NewGuid();

        EntitySchema documentFileSchema = _userConnection.EntitySchemaManager.GetInstanceByName("ValmevioPowerOfAttorneyFile");
        Entity documentFileEntity = documentFileSchema.CreateEntity(_userConnection);
        documentFileEntity.UseAdminRights = false;
        documentFileEntity.SetDefColumnValues();
        documentFileEntity.SetColumnValue("Id", poaFileId);
        documentFileEntity.SetColumnValue("ValmevioPowerOfAttorneyId", powerOfAttorney.Id);
        documentFileEntity.SetColumnValue("Data", powerOfAttorney.Data);
        documentFileEntity.SetColumnValue("Name", poaId.ToString() + ".xml");
        documentFileEntity.Save(false, true);

        EntitySchema fileSignature = _userConnection.EntitySchemaManager.GetInstanceByName("ValmevioFileSignature");
        Entity fileSignatureEntity = fileSignature.CreateEntity(_userConnection);
        fileSignatureEntity.UseAdminRights = false;
        fileSignatureEntity.SetDefColumnValues();
        fileSignatureEntity.SetColumnValue("Data", powerOfAttorney.Signature);
        fileSignatureEntity.SetColumnValue("Base64Data", System.Convert.ToBase64String(powerOfAttorney.Signature));
        fileSignatureEntity.SetColumnValue("FileId", poaFileId);
        fileSignatureEntity.SetColumnValue("PowerOfAttorneyId", powerOfAttorney.Id);
        fileSignatureEntity.Save(false, true);
    }

    /// <summary>
    /// Links the main file row to the original file.
    /// </summary>
    public void AddOriginalFileId(DocumentInfo document)
    {
        new Update(_userConnection, "DocumentFile")
            .Set("OriginalFileId", Column.Parameter(document.OriginalFile.Id))
            .Where("Id").IsEqual(Column.Parameter(document.File.Id))
            .Execute();
    }

    /// <summary>
    /// Inserts the original file as a DocumentFile flagged IsOriginal, with Size taken from the
    /// content's byte length, so Content must not be null.
    /// </summary>
    public void FillOriginalFileInfo(DocumentInfo document)
    {
        new Insert(_userConnection)
            .Into("DocumentFile")
            .Set("Id", Column.Parameter(document.OriginalFile.Id))
            .Set("Data", Column.Parameter(document.OriginalFile.Content))
            .Set("Name", Column.Parameter(document.OriginalFile.FileName))
            .Set("Size", Column.Parameter(document.OriginalFile.Content.Length))
            .Set("TempPrintFormFileId", Column.Parameter(document.File.Id))
            .Set("IsOriginal", Column.Parameter(true))
            .Execute();
    }

    /// <summary>
    /// Reads LocalizableStrings.&lt;name&gt;.Value from the given schema's resources. When the
    /// current culture has no value, it falls back to the default culture.
    /// </summary>
    private string GetLczStringValue(string schema, string lczName)
    {
        string lcsPath = $"LocalizableStrings.{lczName}.Value";
        var lcs = new BPMSoft.Common.LocalizableString(_userConnection.Workspace.ResourceStorage, schema, lcsPath);
        string	value = lcs.Value ?? lcs.GetCultureValue(GeneralResourceStorage.DefCulture, false);

        return value;
    }

    private class DocumentPropertiesDto
    {
        public Guid BPMStudioType { get; set; }
    }
}
