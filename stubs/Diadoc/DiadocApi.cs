// Stand-in for the Diadoc SDK client and the Diadoc service behind it. The service is local: it
// keeps organizations, their users, boxes and document types, and the messages, in the JSON file
// named by the setting DIADOC_STATE (see the README), and never goes to the network. The print-form
// renderer is a plain stand-in that lays out well-formed XML as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using Diadoc.Api.Cryptography;
using Diadoc.Api.Http;
using Diadoc.Api.Proto;
using Diadoc.Api.Proto.Documents;
using Diadoc.Api.Proto.Documents.Types;
using Diadoc.Api.Proto.Events;
using Diadoc.Api.Proto.PowersOfAttorney;

namespace Diadoc.Api
{
	public class DiadocApi
	{
		private class State
		{
			public List<Organization> Organizations { get; set; } = new List<Organization>();
			public List<Message> Messages { get; set; } = new List<Message>();
		}

		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
		{
			WriteIndented = true,
			PropertyNameCaseInsensitive = true,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			Converters = { new JsonStringEnumConverter() }
		};

		// One lock for the state file, the tokens and the print forms: the package calls the service
		// from a background task and its main loop at once.
		private static readonly object ServiceLock = new object();
		private static readonly Dictionary<string, string> LoginsByToken = new Dictionary<string, string>();
		private static readonly Dictionary<string, byte[]> PrintFormSources = new Dictionary<string, byte[]>();

		static DiadocApi()
		{
			// Diadoc's XML documents are often in windows-1251.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// All three arguments are ignored here, unlike the SDK's client, which sends its requests
		/// to the given API URL under the given client id.
		/// </summary>
		public DiadocApi(string apiClientId, string apiUrl, WinApiCrypt crypt)
		{
		}

		private static T Run<T>(Func<State, T> action, bool save = false)
		{
			lock (ServiceLock)
			{
				string path = Environment.GetEnvironmentVariable("DIADOC_STATE");
				State state = JsonSerializer.Deserialize<State>(File.ReadAllText(path), JsonOptions);
				T result = action(state);
				if (save)
				{
					File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions));
				}
				return result;
			}
		}

		private static bool Same(string first, string second)
		{
			return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsBox(Box box, string boxId)
		{
			return Same(box.BoxId, boxId) || Same(box.BoxIdGuid, boxId);
		}

		private static string Login(string token)
		{
			lock (ServiceLock)
			{
				return token != null && LoginsByToken.TryGetValue(token, out string login) ? login : throw new HttpClientException("Unknown token");
			}
		}

		private static Organization FindOrganization(State state, string boxId)
		{
			return state.Organizations.FirstOrDefault(o => o.Boxes.Any(b => IsBox(b, boxId)))
				?? throw new HttpClientException($"No box {boxId}");
		}

		/// <summary>
		/// The box, where the token's user belongs to its organization.
		/// </summary>
		private static Box FindMyBox(State state, string token, string boxId)
		{
			string login = Login(token);
			Organization organization = FindOrganization(state, boxId);
			if (!organization.Users.Any(u => u.Login == login))
			{
				throw new HttpClientException($"No access to box {boxId}");
			}
			return organization.Boxes.First(b => IsBox(b, boxId));
		}

		private static Message FindMessage(State state, Box box, string messageId)
		{
			return state.Messages.FirstOrDefault(m => Same(m.MessageId, messageId) && (IsBox(box, m.FromBoxId) || IsBox(box, m.ToBoxId)))
				?? throw new HttpClientException($"No message {messageId}");
		}

		private static Entity FindEntity(Message message, string entityId)
		{
			return message.Entities.FirstOrDefault(e => Same(e.EntityId, entityId) && !e.IsDeleted)
				?? throw new HttpClientException($"No entity {entityId}");
		}

		private static bool IsDocument(Entity entity)
		{
			return entity.EntityType == EntityType.Attachment && entity.AttachmentType != AttachmentType.PowerOfAttorney && !entity.IsDeleted;
		}

		private static Document ToDocument(Message message, Entity entity, Box box)
		{
			bool signedByRecipient = message.Entities.Any(s => s.EntityType == EntityType.Signature
				&& Same(s.ParentEntityId, entity.EntityId) && Same(s.SignerBoxId ?? message.FromBoxId, message.ToBoxId));
			return new Document
			{
				EntityId = entity.EntityId,
				MessageId = message.MessageId,
				DocumentNumber = entity.DocumentNumber ?? "",
				Title = entity.Title,
				FileName = entity.FileName,
				DocumentType = entity.DocumentType,
				Version = entity.Version,
				CounteragentBoxId = IsBox(box, message.FromBoxId) ? message.ToBoxId : message.FromBoxId,
				RecipientResponseStatus = signedByRecipient ? RecipientResponseStatus.WithRecipientSignature
					: entity.NeedRecipientSignature ? RecipientResponseStatus.WaitingForRecipientSignature : RecipientResponseStatus.RecipientSignatureNotRequired
			};
		}

		private static void AddSignature(Message message, string parentEntityId, byte[] signature, PowerOfAttorneyToPost powerOfAttorney, string signerBoxId)
		{
			var signatureEntity = new Entity
			{
				EntityId = Guid.NewGuid().ToString(),
				ParentEntityId = parentEntityId,
				EntityType = EntityType.Signature,
				SignerBoxId = signerBoxId,
				Content = new Content { Data = signature }
			};
			message.Entities.Add(signatureEntity);
			if (powerOfAttorney != null)
			{
				message.Entities.Add(new Entity
				{
					EntityId = Guid.NewGuid().ToString(),
					ParentEntityId = signatureEntity.EntityId,
					EntityType = EntityType.Attachment,
					AttachmentType = AttachmentType.PowerOfAttorney,
					Content = new Content { Data = powerOfAttorney.Content.Content.Content },
					Signature = powerOfAttorney.Content.Signature?.Content
				});
			}
		}

		/// <summary>
		/// A new token for a user of the state; a wrong login or password throws.
		/// </summary>
		public string Authenticate(string login, string password, string key, string id)
		{
			bool known = Run(state => state.Organizations.SelectMany(o => o.Users).Any(u => u.Login == login && u.Password == password));
			if (!known)
			{
				throw new HttpClientException("Wrong login or password");
			}
			string token = Guid.NewGuid().ToString("N");
			lock (ServiceLock)
			{
				LoginsByToken[token] = login;
			}
			return token;
		}

		/// <summary>
		/// The autoRegister flag is ignored here, while the SDK passes it on to the service.
		/// </summary>
		public OrganizationList GetMyOrganizations(string token, bool autoRegister)
		{
			string login = Login(token);
			return Run(state => new OrganizationList { Organizations = state.Organizations.Where(o => o.Users.Any(u => u.Login == login)).ToList() });
		}

		public Organization GetOrganizationByBoxId(string boxId)
		{
			return Run(state => FindOrganization(state, boxId));
		}

		/// <summary>
		/// Null when no organization has this INN and KPP.
		/// </summary>
		public Organization GetOrganizationByInnKpp(string inn, string kpp)
		{
			return Run(state => state.Organizations.FirstOrDefault(o => o.Inn == inn && o.Kpp == kpp));
		}

		public GetDocumentTypesResponseV2 GetDocumentTypesV2(string token, string boxId)
		{
			return Run(state =>
			{
				FindMyBox(state, token, boxId);
				return new GetDocumentTypesResponseV2 { DocumentTypes = FindOrganization(state, boxId).DocumentTypes };
			});
		}

		/// <summary>
		/// The box's documents of the filter's direction since its time, deleted ones left out.
		/// </summary>
		public DocumentList GetDocuments(string token, DocumentsFilter filter)
		{
			bool inbound = filter.FilterCategory == "Any.Inbound";
			if (!inbound && filter.FilterCategory != "Any.Outbound")
			{
				throw new HttpClientException($"Unknown filter category {filter.FilterCategory}");
			}
			return Run(state =>
			{
				Box box = FindMyBox(state, token, filter.BoxId);
				return new DocumentList
				{
					Documents = state.Messages
						.Where(m => IsBox(box, inbound ? m.ToBoxId : m.FromBoxId) && m.Timestamp >= filter.TimestampFrom)
						.SelectMany(m => m.Entities.Where(IsDocument).Select(e => ToDocument(m, e, box)))
						.ToList()
				};
			});
		}

		public Document GetDocument(string token, string boxId, string messageId, string entityId)
		{
			return Run(state =>
			{
				Box box = FindMyBox(state, token, boxId);
				Message message = FindMessage(state, box, messageId);
				Entity entity = FindEntity(message, entityId);
				return IsDocument(entity) ? ToDocument(message, entity, box) : throw new HttpClientException($"No document {entityId}");
			});
		}

		/// <summary>
		/// The withOriginalSignature flag is ignored here, while the SDK passes it on to the
		/// service.
		/// </summary>
		public Message GetMessage(string token, string boxId, string messageId, bool withOriginalSignature, bool injectEntityContent)
		{
			return Run(state =>
			{
				Message message = FindMessage(state, FindMyBox(state, token, boxId), messageId);
				if (!injectEntityContent)
				{
					message.Entities.Where(e => e.EntityType == EntityType.Attachment).ToList().ForEach(e => e.Content = null);
				}
				return message;
			});
		}

		public byte[] GetEntityContent(string token, string boxId, string messageId, string entityId)
		{
			return Run(state => FindEntity(FindMessage(state, FindMyBox(state, token, boxId), messageId), entityId).Content.Data);
		}

		public PowerOfAttorneyContent GetPowerOfAttorneyContent(string token, string boxId, string messageId, string entityId)
		{
			return Run(state =>
			{
				Entity entity = FindEntity(FindMessage(state, FindMyBox(state, token, boxId), messageId), entityId);
				return entity.AttachmentType == AttachmentType.PowerOfAttorney
					? new PowerOfAttorneyContent { Content = entity.Content.Data, Signature = entity.Signature }
					: throw new HttpClientException($"No power of attorney {entityId}");
			});
		}

		/// <summary>
		/// The document type is ignored here and only the content is kept, while the SDK sends the
		/// type so that the service can choose the print form.
		/// </summary>
		public string GeneratePrintFormFromAttachment(string token, DocumentType documentType, byte[] content)
		{
			Login(token);
			string id = Guid.NewGuid().ToString();
			lock (ServiceLock)
			{
				PrintFormSources[id] = content;
			}
			return id;
		}

		/// <summary>
		/// Lays out the content's XML elements as indented text lines; content that is not
		/// well-formed XML throws.
		/// </summary>
		public PrintFormResult GetGeneratedPrintForm(string token, string printFormId)
		{
			Login(token);
			byte[] content;
			lock (ServiceLock)
			{
				if (!PrintFormSources.TryGetValue(printFormId, out content))
				{
					throw new HttpClientException($"No print form {printFormId}");
				}
			}
			XDocument document;
			try
			{
				document = XDocument.Load(new MemoryStream(content));
			}
			catch (XmlException e)
			{
				throw new HttpClientException("The content is not XML: " + e.Message);
			}
			var text = new StringBuilder();
			foreach (XElement element in document.Descendants())
			{
				text.Append(' ', 2 * element.Ancestors().Count()).Append(element.Name.LocalName)
					.Append(string.Concat(element.Attributes().Select(a => $" {a.Name.LocalName}=\"{a.Value}\"")))
					.AppendLine(element.HasElements ? "" : " " + element.Value);
			}
			// This stub always reports the form as ready, with no delay. The Diadoc service can
			// instead answer with HasContent false and a RetryAfter delay while it is still
			// generating the form, so the caller has to ask again. It also returns the form as a
			// PDF rather than as text.
			return new PrintFormResult { HasContent = true, RetryAfter = 0, Content = new PrintFormContent { Bytes = Encoding.UTF8.GetBytes(text.ToString()) } };
		}

		/// <summary>
		/// Stores a message from the sender's box holding each document, its signature and the
		/// signature's power of attorney.
		/// </summary>
		public Message PostMessage(string token, MessageToPost messageToPost)
		{
			return Run(state =>
			{
				Box fromBox = FindMyBox(state, token, messageToPost.FromBoxId);
				Box toBox = FindOrganization(state, messageToPost.ToBoxId).Boxes.First(b => IsBox(b, messageToPost.ToBoxId));
				var message = new Message { MessageId = Guid.NewGuid().ToString(), FromBoxId = fromBox.BoxId, ToBoxId = toBox.BoxId, Timestamp = DateTime.Now };
				foreach (DocumentAttachment attachment in messageToPost.DocumentAttachments)
				{
					string fileName = attachment.Metadata.FirstOrDefault(i => i.Key == "FileName")?.Value;
					var document = new Entity
					{
						EntityId = Guid.NewGuid().ToString(),
						EntityType = EntityType.Attachment,
						AttachmentType = Enum.TryParse(attachment.TypeNamedId, out AttachmentType attachmentType) ? attachmentType : AttachmentType.Unknown,
						DocumentType = Enum.TryParse(attachment.TypeNamedId, out DocumentType documentType) ? documentType : DocumentType.Unknown,
						DocumentNumber = attachment.Metadata.FirstOrDefault(i => i.Key == "DocumentNumber")?.Value,
						Title = fileName,
						FileName = fileName,
						NeedRecipientSignature = attachment.NeedRecipientSignature,
						Content = new Content { Data = attachment.SignedContent.Content }
					};
					message.Entities.Add(document);
					if (attachment.SignedContent.Signature != null)
					{
						AddSignature(message, document.EntityId, attachment.SignedContent.Signature, attachment.SignedContent.PowerOfAttorney, fromBox.BoxId);
					}
				}
				state.Messages.Add(message);
				return message;
			}, true);
		}

		/// <summary>
		/// Stores the signatures, and their powers of attorney, of documents of the message.
		/// </summary>
		public MessagePatch PostMessagePatch(string token, MessagePatchToPost patchToPost)
		{
			return Run(state =>
			{
				Box box = FindMyBox(state, token, patchToPost.BoxId);
				Message message = FindMessage(state, box, patchToPost.MessageId);
				int storedCount = message.Entities.Count;
				foreach (DocumentSignature signature in patchToPost.Signatures)
				{
					if (!IsDocument(FindEntity(message, signature.ParentEntityId)))
					{
						throw new HttpClientException($"No document {signature.ParentEntityId}");
					}
					AddSignature(message, signature.ParentEntityId, signature.Signature, signature.PowerOfAttorney, box.BoxId);
				}
				return new MessagePatch { MessageId = message.MessageId, Entities = message.Entities.Skip(storedCount).ToList() };
			}, true);
		}

		/// <summary>
		/// After this the document is gone from GetDocuments and GetDocument.
		/// </summary>
		public void Delete(string token, string boxId, string messageId, string documentId)
		{
			Run(state =>
			{
				Entity entity = FindEntity(FindMessage(state, FindMyBox(state, token, boxId), messageId), documentId);
				return entity.IsDeleted = true;
			}, true);
		}
	}
}
