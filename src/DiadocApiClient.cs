/*
 * Pulls documents from a Diadoc box for a recent span of days and turns each one into a
 * DocumentInfo with its content, signatures and counterparty details. GetAllDiadocDocuments splits
 * the fetched list into two groups. Non-invoice typed documents are handled on a background task,
 * and the rest are handled on the calling thread. Both paths read the document's message to
 * collect its signature and any power of attorney, build the record through FillDocument, and add
 * it to one shared list under a lock. The InCome field is set at the start of each fetch and read
 * by FillDocument, so fetches on one instance must not overlap.
 */
using BPMSoft.Core.DB;
using Diadoc.Api;
using Diadoc.Api.Proto;
using Diadoc.Api.Proto.Documents;
using Diadoc.Api.Proto.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talneren.Diadoc
{
	public class DiadocApiClient
    {
        /// <summary>
        /// Client for every remote call here: organizations, document lists, content, print forms
        /// and messages.
        /// </summary>
        private readonly global::Diadoc.Api.DiadocApi _diadocApi;
        /// <summary>
        /// Connection used only by the existence query against the Document table.
        /// </summary>
        private BPMSoft.Core.UserConnection _userConnection;
        /// <summary>
        /// Fixed direction id written into records fetched as outbound; InboundId is the one
        /// written for inbound fetches.
        /// </summary>
        private readonly Guid OutboundId = Guid.Parse("3cda53c8-5993-4b78-9a38-1229cdcc6181");
        private readonly Guid InboundId = Guid.Parse("0091843a-6f7d-4f9b-ad4e-17510ab43b44");
        /// <summary>
        /// Direction of the fetch in progress, read by FillDocument from both the calling thread
        /// and the background task.
        /// </summary>
        private bool InCome = false;
        public DiadocApiClient(DiadocApi diadocApi, BPMSoft.Core.UserConnection us)
        {
            _diadocApi = diadocApi;
            _userConnection = us;
        }


        /// <summary>
        /// Looks for a Document row whose DiadocDocumentId equals the entity id and whose
        /// OurAccountId is the given company. ExecuteScalar&lt;Guid&gt; yields Guid.Empty when no
        /// row matches, so any other id means the document is already stored. Guid.Parse throws if
        /// EntityId is not in GUID form.
        /// </summary>
        bool CheckDocumentExist(global::Diadoc.Api.Proto.Documents.Document document, Guid ourCompanyId)
        {
            var docId = (new Select(_userConnection)
                .Column("Id")
                .From("Document")
                .Where("DiadocDocumentId").IsEqual(Column.Parameter(Guid.Parse(document.EntityId)))
                .And("OurAccountId").IsEqual(Column.Parameter(ourCompanyId)) as Select)
                .ExecuteScalar<Guid>();
            return docId != Guid.Empty;
        }

        /// <summary>
        /// Builds the DocumentInfo record. Number falls back to Title when DocumentNumber is empty.
        /// IsSpecialDocument is true exactly when an original file is passed. Counterparty INN, KPP
        /// and full name come from three separate GetOrganizationByBoxId calls on the same box id.
        /// Each call gets a new Id, and the direction id is picked from InCome.
        /// </summary>
        DocumentInfo FillDocument(global::Diadoc.Api.Proto.Documents.Document document, FileInfo fileInfo, FileInfo originalFileInfo = null)
        {
            // Numeric DocumentType values for which the record starts out as a double-title
            // document; the two checks below can still clear the flag.
            List<int> specialDocsType = new List<int>
            {
                 19,
                 20,
                 35,
                 36,
                 41,
                 45,
                 49,
                 50
            };

            var result = new DocumentInfo
            {
                Number = (document.DocumentNumber == "" ? document.Title : document.DocumentNumber),
                File = fileInfo,
                OriginalFile = originalFileInfo == null ? null : originalFileInfo,
                IsSpecialDocument = !(originalFileInfo == null),
                IsDoubleTitleDocument = specialDocsType.Contains((int)document.DocumentType) ? true : false,
                SignedInDiadoc = document.RecipientResponseStatus == RecipientResponseStatus.WithRecipientSignature,
                DiadocId = Guid.Parse(document.EntityId),
                MessageId = Guid.Parse(document.MessageId),
                DiadocTypeValue = document.DocumentType.ToString(),
                Id = Guid.NewGuid(),
                DirectionId = (InCome ? InboundId : OutboundId),
                Account = new InnKppName()
                {
                    Inn = _diadocApi.GetOrganizationByBoxId(document.CounteragentBoxId).Inn,
                    Kpp = _diadocApi.GetOrganizationByBoxId(document.CounteragentBoxId).Kpp,
                    Name = _diadocApi.GetOrganizationByBoxId(document.CounteragentBoxId).FullName
                },
            };

            // Type 36 in version "v1" is not treated as double-title, even when an original file
            // is present. Example: type 36, Version "v1", with an original file gives
            // IsSpecialDocument true and IsDoubleTitleDocument false.
            if ((int)document.DocumentType == 36)
            {
                if (document.Version == "v1")
                {
                    result.IsDoubleTitleDocument = false;
                }
            }
            // Without an original file a document is never double-title, whatever its type.
            if (originalFileInfo == null)
            {
                result.IsDoubleTitleDocument = false;
            }
            return result;
        }


        /// <summary>
        /// Получить все документы, которые есть в Диадоке
        /// </summary>
        /// <param name="AuthToken">токен</param>
        /// <returns>Список документов</returns>
        public List<DocumentInfo> GetAllDiadocDocuments(string AuthToken, DiadocSettings diadocSettings, bool inCome = true)
        {
            // Filled by both the background task and the loop below, so every Add on it goes under
            // lock(docs).
            var docs = new List<DocumentInfo>();
            // Kept in the field so that FillDocument, called from both groups, writes the matching
            // direction id.
            InCome = inCome;
            // Set by the background task when print-form polling throws. While it is true, a
            // special document is stored as one raw file instead of a visual and original pair.
            var isMutant = false;
            // Only the first organization and its first box are used. With no box the method
            // returns null, not an empty list.
            var organizations = _diadocApi.GetMyOrganizations(AuthToken, true);
            var myOrg = organizations.Organizations.FirstOrDefault();
            var myBox = myOrg.Boxes.FirstOrDefault();
            if (myBox == null) return null;

            // Category comes from the direction flag, and the start time is now minus
            // UploadForLastDays. Example: with UploadForLastDays 7, documents from the last seven
            // days are requested.
            var documentList = _diadocApi.GetDocuments(AuthToken, new DocumentsFilter
            {
                BoxId = myBox.BoxId,
                FilterCategory = inCome ? "Any.Inbound" : "Any.Outbound",
                TimestampFrom = new Timestamp
                {
                    Ticks = DateTime.Now.AddDays(-diadocSettings.UploadForLastDays).Ticks
                }.DateTime,
            });

            // Every document whose type is neither Invoice nor -1 goes to the special group. The
            // query is lazy, so it is evaluated when the background task enumerates it.
            var specialDocuments = new List<global::Diadoc.Api.Proto.Documents.Document>(documentList.Documents).Where(x => x.DocumentType != DocumentType.Invoice && (int)x.DocumentType != -1); // документы с дополнительным титулом
            // The remaining documents, invoices and type -1, are handled on the calling thread.
            var normalDocuments = documentList.Documents.Except(specialDocuments);




            // Runs the special group on a pool thread while the normal loop below runs at the same
            // time. An exception thrown here surfaces at task.Wait as an AggregateException.
            Task task = Task.Run(() =>
            {
                using (var enumSpecDocs = specialDocuments.GetEnumerator())
                    while (enumSpecDocs.MoveNext())
                    {
                        var specDoc = enumSpecDocs.Current;

                        PrintFormResult generated = null;

                        //проверяем есть ли документ в системе, если нет то получаем содержимое и печатную форму
                        var entityContent = new byte[0];
                        // For an entity already stored for this company, nothing is fetched.
                        // entityContent stays an empty array and generated stays null.
                        if (!CheckDocumentExist(specDoc, diadocSettings.OurCompanyId))
                        {
                            entityContent = _diadocApi.GetEntityContent(AuthToken, myBox.BoxId, specDoc.MessageId, specDoc.EntityId);
                            var generationId = _diadocApi.GeneratePrintFormFromAttachment(AuthToken, specDoc.DocumentType, entityContent);
                            try
                            {
                                // Polls until the print form has content, sleeping RetryAfter
                                // seconds after each reply, including the final one. Example:
                                // RetryAfter 3 gives a 3000 ms wait per round.
                                do
                                {
                                    generated = _diadocApi.GetGeneratedPrintForm(AuthToken, generationId);
                                    Task.Delay(generated.RetryAfter * 1000).Wait();
                                } while (!generated.HasContent);
                            }
                            catch (Exception e)
                            {
                                // Any failure while polling sends this document down the
                                // single-file branch below.
                                isMutant = true;
                            }
                        }

                        // подписи
                        var allSigns = new List<Signs>();
                        var message = _diadocApi.GetMessage(AuthToken, myBox.BoxId, specDoc.MessageId, false, true);
                        // Takes the first Signature entity whose parent is this document. First
                        // throws when there is none, which ends the background task.
                        var signs = message.Entities.Where(s => s.EntityType == EntityType.Signature).Where(sign => sign.ParentEntityId == specDoc.EntityId)
                            .First().Content.Data;
                        //если есть доверенность к подписям
                        var power = message.Entities.Where(x => x.AttachmentType == AttachmentType.PowerOfAttorney);
                        // Only the first power-of-attorney attachment in the message is fetched.
                        // It goes into the single Signs entry together with the signature bytes.
                        if (power.Count() > 0)
                        {
                            var powerContent = _diadocApi.GetPowerOfAttorneyContent(AuthToken, myBox.BoxId, specDoc.MessageId, power.First().EntityId);
                            allSigns.Add(new Signs
                            {
                                Data = signs,
                                PowerOfAttorney = new PowerOfAttorney
                                {
                                    Id = Guid.NewGuid(),
                                    Data = powerContent.Content,
                                    Signature = powerContent.Signature
                                }
                            });
                        }
                        else
                        {
                            allSigns.Add(new Signs
                            {
                                Data = signs
                            });
                        }



                        // Stores the raw content under its Diadoc file name with the signatures.
                        // No original file is passed, so the record is neither special nor
                        // double-title.
                        if (isMutant)
                        {
                            var fileInfo = new FileInfo
                            {
                                Content = entityContent,
                                FileName = specDoc.FileName,
                                Id = Guid.NewGuid(),
                                Signs = allSigns
                            };
                            lock (docs)
                            {
                                docs.Add(FillDocument(specDoc, fileInfo, null));
                            }
                        }
                        else
                        {
                            //файл с визуализацией
                            var fileVisual = new FileInfo
                            {
                                Content = generated == null ? entityContent : generated.Content.Bytes,
                                FileName = specDoc.Title + ".pdf",
                                Id = Guid.NewGuid()
                            };

                            // обычный файл
                            var fileInfo = new FileInfo
                            {
                                FileName = specDoc.Title + ".xml",
                                Content = entityContent,
                                Id = Guid.NewGuid(),
                                Signs = allSigns
                            };

                            //сам документ
                            var resultSpecial = FillDocument(specDoc, fileVisual, fileInfo);

                            // resultSpecial has the PDF print form as File, or the raw content
                            // when no print form was produced, and the signed XML as OriginalFile,
                            // so FillDocument marks it special.
                            lock (docs)
                            {
                                docs.Add(resultSpecial);
                            }
                        }
                    }
            });


            // Обычные документы
            using (var enumNormDocs = normalDocuments.GetEnumerator())
                while (enumNormDocs.MoveNext())
                {
                    #region Заполнение обычных документов
                    // For these documents the content is always downloaded, whether or not the
                    // document is already stored.
                    var doc = enumNormDocs.Current;

                    // подписи
                    var allSigns = new List<Signs>();

                    // Same signature lookup as in the special group; First throws when the
                    // document has no signature.
                    var message = _diadocApi.GetMessage(AuthToken, myBox.BoxId, doc.MessageId, false, true);
                    var signs = message.Entities.Where(s => s.EntityType == EntityType.Signature)
                        .Where(sign => sign.ParentEntityId == doc.EntityId).First().Content.Data;

                    var power = message.Entities.Where(x => x.AttachmentType == AttachmentType.PowerOfAttorney);
                    // As in the special group, only the first power of attorney in the message is
                    // attached.
                    if (power.Count() > 0)
                    {
                        var powerContent = _diadocApi.GetPowerOfAttorneyContent(AuthToken, myBox.BoxId, doc.MessageId, power.First().EntityId);
                        allSigns.Add(new Signs
                        {
                            Data = signs,
                            PowerOfAttorney = new PowerOfAttorney
                            {
                                Id = Guid.NewGuid(),
                                Data = powerContent.Content,
                                Signature = powerContent.Signature
                            }
                        });
                    }
                    else
                    {
                        allSigns.Add(new Signs
                        {
                            Data = signs
                        });
                    }

                    // обычный файл
                    var fileInfo = new FileInfo
                    {
                        FileName = doc.FileName,
                        Content = _diadocApi.GetEntityContent(AuthToken, myBox.BoxId, doc.MessageId, doc.EntityId),
                        Id = Guid.NewGuid(),
                        Signs = allSigns
                    };
                    //сам документ
                    var result = FillDocument(doc, fileInfo);

                    // The background task may be adding to docs at the same moment.
                    lock (docs)
                    {
                        docs.Add(result);
                    }
                    #endregion
                }
            // Joins the background task so the list holds both groups before it is returned; the
            // two groups may be interleaved in it.
            task.Wait();
            return docs;
        }
    }
}
