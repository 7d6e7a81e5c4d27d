/*
 * Sends a stored document to a counterparty through Diadoc. SendDocument checks the settings, the
 * counterparty INN, and that the needed file and signatures exist. It then logs in and resolves
 * the counterparty by INN and KPP, returning a SendDocumentResult with an Error code at the first
 * failing step. SendMessageWithDocument either adds signatures to an existing Diadoc message, for
 * documents that came from Diadoc, or posts a new nonformalized message and writes the new ids and
 * web address back to the Document row.
 */
using BPMSoft.Core;
using BPMSoft.Core.DB;
using Diadoc.Api.Proto.Events;
using System;
using System.Linq;

namespace Talneren.Diadoc
{
	public class DiadocSender
    {
        private readonly DiadocSettingsStorage _diadocSettingsStorage;
        private readonly DocumentStorage _documentStorage;
        private readonly UserConnection _userConnection;
        private readonly AccountStorage _accountStorage;

        public DiadocSender(UserConnection userConnection,
                            IValmevioFileLoader fileLoader)
        {
            _userConnection = userConnection;
            _accountStorage = new AccountStorage(userConnection);
            _diadocSettingsStorage = new DiadocSettingsStorage(userConnection);
            _documentStorage = new DocumentStorage(userConnection, fileLoader);        }

        /// <summary>
        /// Only an exact empty string counts as missing; a null login, password or token passes
        /// this check.
        /// </summary>
        bool IsValidSettings(DiadocSettings DiadocSettings)
        {
            if (DiadocSettings.Login == string.Empty ||
                DiadocSettings.Password == string.Empty ||
                DiadocSettings.DiadocApiToken == string.Empty)
                return false;
            return true;
        }

        public SendDocumentResult SendDocument(Guid documentId, Guid accountId, bool needSign, Guid ourCompanyId)
        {

            try
            {
                // Settings are found through the company: first the settings id for ourCompanyId,
                // then the record itself.
                var diadocSettings = _diadocSettingsStorage.GetDiadocSettings(_diadocSettingsStorage.GetSettingIdByAccount(ourCompanyId));
                if (!IsValidSettings(diadocSettings))
                {
                    return new SendDocumentResult
                    {
                        Success = false,
                        ErrorCode = Error.InCorrectSettings,
                    };
                }

                //получаем информацию о контрагенте
                var accountInfo = _accountStorage.GetAccountInfo(accountId);
                // Like the settings check, only an empty string stops here; a null INN goes on to
                // the organization lookup.
                if (accountInfo.Inn == string.Empty)
                {
                    return new SendDocumentResult
                    {
                        Success = false,
                        ErrorCode = Error.EmptyInn,
                    };
                }
                // получаем документ с файлами и подписями по documentId
                var documentInfo = _documentStorage.GetDocumentWithSigns(documentId);

                // Without an original file, a special document fails as FileNotFound, and a plain
                // one needs both File and File.Signs. With an original file, only its Signs are
                // required.
                if (documentInfo.OriginalFile == null)
                {
                    if (documentInfo.IsSpecialDocument)
                    {
                        return new SendDocumentResult
                        {
                            Success = false,
                            ErrorCode = Error.FileNotFound,
                        };
                    }
                    else
                    {
                        if (documentInfo.File == null)
                        {
                            return new SendDocumentResult
                            {
                                Success = false,
                                ErrorCode = Error.FileNotFound,
                            };
                        }
                        if (documentInfo.File.Signs == null)
                        {
                            return new SendDocumentResult
                            {
                                Success = false,
                                ErrorCode = Error.SignsNotFound,
                            };
                        }
                    }
                   
                }
                else
                {
                    if (documentInfo.OriginalFile.Signs == null)
                    {
                        return new SendDocumentResult
                        {
                            Success = false,
                            ErrorCode = Error.SignsNotFound,
                        };
                    }
                }
              

                //подключения к диадок и получение документов

                var diadocContext = DiadocContext.GetContext(diadocSettings);
                // A missing token maps to LoginFailed; the context's Message is not passed on.
                var loginResult = string.IsNullOrEmpty(diadocContext.diadocApiToken) ? false : true;
                if (!loginResult)
                {
                    return new SendDocumentResult
                    {
                        Success = false,
                        ErrorCode = Error.LoginFailed,

                    };
                }

                // The counterparty is matched by INN and KPP; no match gives EmptyOrganization.
                var organization = diadocContext.diadocApi.GetOrganizationByInnKpp(accountInfo.Inn, accountInfo.Kpp);
                if (organization == null)
                {
                    return new SendDocumentResult
                    {
                        Success = false,
                        ErrorCode = Error.EmptyOrganization
                    };
                }

                // Success is reported once the send returns without throwing.
                SendMessageWithDocument(diadocContext, organization, documentInfo, needSign);
                return new SendDocumentResult
                {
                    Success = true,
                };
            }
            catch (Exception e)
            {
                // Any exception from the steps above, including those thrown by
                // SendMessageWithDocument, is reported as ErrorInDiadocApi with its message and
                // stack trace.
                return new SendDocumentResult
                {
                    Success = false,
                    ErrorCode = Error.ErrorInDiadocApi,
                    Message = e.Message + " \n " + e.StackTrace
                };
            }

        }

        public void SendMessageWithDocument(DiadocContext diadocContext, global::Diadoc.Api.Proto.Organization organization, DocumentInfo documentInfo, bool needSign)
        {
            // Both sides use only their first organization and first box.
            global::Diadoc.Api.Proto.Organization myOrganization = diadocContext.diadocApi.GetMyOrganizations(diadocContext.diadocApiToken, true).Organizations.FirstOrDefault();
            string myBox = myOrganization.Boxes.FirstOrDefault().BoxIdGuid;
            string toBox = organization.Boxes.FirstOrDefault().BoxIdGuid;

            // Documents that came from Diadoc only get signatures posted as a patch to their
            // existing message; all others are uploaded as a new message.
            if (documentInfo.IsFromDiadoc)
            {
                var patchToPost = new MessagePatchToPost()
                {
                    BoxId = myBox,
                    MessageId = documentInfo.MessageId.ToString(),
                };
                if (documentInfo.IsSpecialDocument)
                {
                    if (documentInfo.OriginalFile.Signs == null) throw new Exception("Signature is null");
                    var message = diadocContext.diadocApi.GetMessage(diadocContext.diadocApiToken, myBox, documentInfo.MessageId.ToString(), false, false);
                    // Each Signs entry of the original file becomes one DocumentSignature on the
                    // Diadoc entity, with its power of attorney when one is stored.
                    foreach (var sign in documentInfo.OriginalFile.Signs)
                    {
                        var newSign = new DocumentSignature
                        {
                            ParentEntityId = documentInfo.DiadocId.ToString(),
                            Signature = sign.Data,

                        };
                        if (sign.PowerOfAttorney != null)
                        {
                            newSign.PowerOfAttorney = new PowerOfAttorneyToPost()
                            {
                                Content = new global::Diadoc.Api.Proto.PowersOfAttorney.PowerOfAttorneySignedContent
                                {
                                    Content = new global::Diadoc.Api.Proto.Content_v3
                                    {
                                        Content = sign.PowerOfAttorney.Data
                                    },
                                    Signature = new global::Diadoc.Api.Proto.Content_v3
                                    {
                                        Content = sign.PowerOfAttorney.Signature
                                    }
                                },
                            };
                        }
                     
                        patchToPost.AddSignature(newSign);
                    }
                }
                else
                {
                    if (documentInfo.File.Signs == null) throw new Exception("Signature is null");
                    // For a plain document the signatures come from File instead of OriginalFile,
                    // built the same way.
                    foreach (var sign in documentInfo.File.Signs)
                    {
                        var newSign = new DocumentSignature
                        {
                            ParentEntityId = documentInfo.DiadocId.ToString(),
                            Signature = sign.Data,
                        };
                        if (sign.PowerOfAttorney != null)
                        {
                            newSign.PowerOfAttorney = new PowerOfAttorneyToPost()
                            {
                                Content = new global::Diadoc.Api.Proto.PowersOfAttorney.PowerOfAttorneySignedContent
                                {
                                    Content = new global::Diadoc.Api.Proto.Content_v3
                                    {
                                        Content = sign.PowerOfAttorney.Data
                                    },
                                    Signature = new global::Diadoc.Api.Proto.Content_v3
                                    {
                                        Content = sign.PowerOfAttorney.Signature
                                    }
                                },
                            };
                        }
                        patchToPost.AddSignature(newSign);
                    }
                   
                }

                // For this branch the Document row is not updated afterward.
                var patch = diadocContext.diadocApi.PostMessagePatch(diadocContext.diadocApiToken, patchToPost);
                var entity = patch.Entities.FirstOrDefault(e => string.IsNullOrEmpty(e.ParentEntityId));
            }
            else
            {
                // For a local document that already has Diadoc ids, the stored Diadoc copy is
                // looked up. If its file name differs from the local file name, that copy is
                // deleted before the new message is posted. An HttpClientException from either
                // call is ignored, and posting goes on.
                if(documentInfo.DiadocId != Guid.Empty && documentInfo.MessageId != Guid.Empty)
                {
                    try
                    {
                        var docDiadoc = diadocContext.diadocApi.GetDocument(diadocContext.diadocApiToken, myOrganization.Boxes.FirstOrDefault().BoxId, documentInfo.MessageId.ToString(), documentInfo.DiadocId.ToString());
                        // залил одного файла, а потом сфотографировал эти же документы, что бы отправить их самими как изображения. 
                        // получается что уже существует одно сообщение с другим началом файла. 
                        //костыль: проверяем диадок и удаляем файл, что бы заменить на новый.
                        if (docDiadoc.FileName != documentInfo.File.FileName)
                        {
                            diadocContext.diadocApi.Delete(diadocContext.diadocApiToken, myOrganization.Boxes.FirstOrDefault().BoxIdGuid
                           , documentInfo.MessageId.ToString(), documentInfo.DiadocId.ToString());
                        }
                    }
                    catch (global::Diadoc.Api.Http.HttpClientException e)
                    {

                    }
                }


                var messageToPost = new MessageToPost()
                {
                    FromBoxId = myOrganization.Boxes.FirstOrDefault().BoxIdGuid,
                    ToBoxId = organization.Boxes.FirstOrDefault().BoxIdGuid,
                };

                // One Nonformalized attachment carries the file content. Only the first Signs
                // entry supplies the signature and power of attorney, and both are null when there
                // are no signs. The FileName metadata sends the local file name.
                var attachment = new DocumentAttachment
                {
                    TypeNamedId = "Nonformalized",
                    SignedContent = new SignedContent
                    {
                        Content = documentInfo.File.Content,
                        Signature = documentInfo.File.Signs == null ? null : documentInfo.File.Signs.FirstOrDefault()?.Data,
                        PowerOfAttorney = documentInfo.File.Signs?.FirstOrDefault()?.PowerOfAttorney == null ? null :
                        new PowerOfAttorneyToPost()
                        {
                            Content = new global::Diadoc.Api.Proto.PowersOfAttorney.PowerOfAttorneySignedContent
                            {
                                Content = new global::Diadoc.Api.Proto.Content_v3
                                {
                                    Content = documentInfo.File.Signs.FirstOrDefault().PowerOfAttorney.Data
                                },
                                Signature = new global::Diadoc.Api.Proto.Content_v3
                                {
                                    Content = documentInfo.File.Signs.FirstOrDefault().PowerOfAttorney.Signature
                                }
                            },
                        }
                    },
                    NeedRecipientSignature = needSign,
                    Metadata = { new MetadataItem() { Key = "FileName", Value = documentInfo.File.FileName } }, //название документа, которое мы видим в конторе (иначе тип документа - наименование типов документов в едо)
                };
                messageToPost.DocumentAttachments.Add(attachment);

                var message = diadocContext.diadocApi.PostMessage(diadocContext.diadocApiToken, messageToPost);
                // The document entity is the one with no parent. Its id, the message id and our
                // box id are written back to the Document row.
                var document = message.Entities.FirstOrDefault(e => string.IsNullOrEmpty(e.ParentEntityId));


                UpdateDocument(documentInfo.Id, new Guid(document.EntityId), message.MessageId, myBox);
            }
        }

        /// <summary>
        /// Combines our box id, the message id and the document id into the web address of the
        /// document's page.
        /// </summary>
        string GetDiadocUrl(Guid diadocDocumentId, string messageId, string myBox)
        {
            return string.Format(
             "https://diadoc.kontur.ru/" + myBox + "/Document/" +
             string.Format( "Show?letterId={0}&documentId={1}", messageId, diadocDocumentId)) ;
        }

        /// <summary>
        /// Writes the new Diadoc document id, the message id parsed as a Guid, and the page address
        /// to the Document row with the given Id. new Guid throws if messageId is not in GUID form.
        /// </summary>
        void UpdateDocument(Guid documentId, Guid diadocDocumentId, string messageId, string myBox)
        {
            var updateDocument = new Update(_userConnection, "Document")
                .Set("DiadocDocumentId", Column.Parameter(diadocDocumentId))
                .Set("LastMessageId", Column.Parameter(new Guid(messageId)))
                .Set("DiadocDocumentUrl", Column.Parameter(GetDiadocUrl(diadocDocumentId, messageId, myBox)))
                .Where("Id").IsEqual(Column.Parameter(documentId));
            updateDocument.Execute();
        }
    }
}
