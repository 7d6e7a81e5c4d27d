// Stand-in for the Diadoc SDK's types: only the members that the package uses, and the fields that
// the local service of DiadocApi.cs keeps in its state file. Not the SDK itself.
using System;
using System.Collections.Generic;
using Diadoc.Api.Proto.Documents.Types;
using Diadoc.Api.Proto.PowersOfAttorney;

namespace Diadoc.Api.Cryptography
{
	/// <summary>
	/// Plain stand-in for the crypto provider: signatures are kept as given and never checked.
	/// </summary>
	public class WinApiCrypt
	{
	}
}

namespace Diadoc.Api.Http
{
	/// <summary>
	/// What the service answers with an error.
	/// </summary>
	public class HttpClientException : Exception
	{
		public HttpClientException(string message) : base(message)
		{
		}
	}
}

namespace Diadoc.Api.Proto
{
	/// <summary>
	/// The SDK's enum has many more members than these three; a number outside them, as the tests
	/// send, still deserializes here as a bare value.
	/// </summary>
	public enum DocumentType
	{
		Unknown = -1,
		Nonformalized = 0,
		Invoice = 1
	}

	public class Organization
	{
		public string Inn { get; set; }
		public string Kpp { get; set; }
		public string FullName { get; set; }
		public List<Box> Boxes { get; set; } = new List<Box>();
		public List<User> Users { get; set; } = new List<User>();
		public List<DocumentTypeDescriptionV2> DocumentTypes { get; set; } = new List<DocumentTypeDescriptionV2>();
	}

	public class Box
	{
		public string BoxId { get; set; }
		public string BoxIdGuid { get; set; }
	}

	public class User
	{
		public string Login { get; set; }
		public string Password { get; set; }
	}

	public class OrganizationList
	{
		public List<Organization> Organizations { get; set; } = new List<Organization>();
	}

	public class Timestamp
	{
		public long Ticks { get; set; }
		public DateTime DateTime => new DateTime(Ticks);
	}

	public class Content_v3
	{
		public byte[] Content { get; set; }
	}

	public class PrintFormResult
	{
		public bool HasContent { get; set; }
		public int RetryAfter { get; set; }
		public PrintFormContent Content { get; set; }
	}

	public class PrintFormContent
	{
		public byte[] Bytes { get; set; }
	}
}

namespace Diadoc.Api.Proto.Documents
{
	public enum RecipientResponseStatus
	{
		RecipientSignatureNotRequired,
		WaitingForRecipientSignature,
		WithRecipientSignature
	}

	public class Document
	{
		public string EntityId { get; set; }
		public string MessageId { get; set; }
		public string DocumentNumber { get; set; }
		public string Title { get; set; }
		public string FileName { get; set; }
		public DocumentType DocumentType { get; set; }
		public string Version { get; set; }
		public string CounteragentBoxId { get; set; }
		public RecipientResponseStatus RecipientResponseStatus { get; set; }
	}

	public class DocumentList
	{
		public List<Document> Documents { get; set; } = new List<Document>();
	}

	public class DocumentsFilter
	{
		public string BoxId { get; set; }
		/// <summary>
		/// "Any.Inbound" or "Any.Outbound".
		/// </summary>
		public string FilterCategory { get; set; }
		public DateTime TimestampFrom { get; set; }
	}
}

namespace Diadoc.Api.Proto.Documents.Types
{
	public class DocumentTypeDescriptionV2
	{
		public string Name { get; set; }
		public string Title { get; set; }
	}

	public class GetDocumentTypesResponseV2
	{
		public List<DocumentTypeDescriptionV2> DocumentTypes { get; set; } = new List<DocumentTypeDescriptionV2>();
	}
}

namespace Diadoc.Api.Proto.PowersOfAttorney
{
	public class PowerOfAttorneySignedContent
	{
		public Content_v3 Content { get; set; }
		public Content_v3 Signature { get; set; }
	}

	public class PowerOfAttorneyContent
	{
		public byte[] Content { get; set; }
		public byte[] Signature { get; set; }
	}
}

namespace Diadoc.Api.Proto.Events
{
	public enum EntityType
	{
		Attachment,
		Signature
	}

	public enum AttachmentType
	{
		Unknown,
		Nonformalized,
		Invoice,
		PowerOfAttorney
	}

	public class Content
	{
		public byte[] Data { get; set; }
	}

	public class Message
	{
		public string MessageId { get; set; }
		public string FromBoxId { get; set; }
		public string ToBoxId { get; set; }
		public DateTime Timestamp { get; set; }
		public List<Entity> Entities { get; set; } = new List<Entity>();
	}

	/// <summary>
	/// A document, signature or power of attorney of a message. The document fields are kept on
	/// attachments; SignerBoxId on signatures (the sender's box when empty); Signature on powers of
	/// attorney.
	/// </summary>
	public class Entity
	{
		public string EntityId { get; set; }
		public string ParentEntityId { get; set; }
		public EntityType EntityType { get; set; }
		public AttachmentType AttachmentType { get; set; }
		public Content Content { get; set; }
		public DocumentType DocumentType { get; set; }
		public string DocumentNumber { get; set; }
		public string Title { get; set; }
		public string FileName { get; set; }
		public string Version { get; set; }
		public bool NeedRecipientSignature { get; set; }
		public bool IsDeleted { get; set; }
		public string SignerBoxId { get; set; }
		public byte[] Signature { get; set; }
	}

	public class MessagePatch
	{
		public string MessageId { get; set; }
		public List<Entity> Entities { get; set; } = new List<Entity>();
	}

	public class MetadataItem
	{
		public string Key { get; set; }
		public string Value { get; set; }
	}

	public class PowerOfAttorneyToPost
	{
		public PowerOfAttorneySignedContent Content { get; set; }
	}

	public class SignedContent
	{
		public byte[] Content { get; set; }
		public byte[] Signature { get; set; }
		public PowerOfAttorneyToPost PowerOfAttorney { get; set; }
	}

	public class DocumentAttachment
	{
		public string TypeNamedId { get; set; }
		public SignedContent SignedContent { get; set; }
		public bool NeedRecipientSignature { get; set; }
		public List<MetadataItem> Metadata { get; } = new List<MetadataItem>();
	}

	public class MessageToPost
	{
		public string FromBoxId { get; set; }
		public string ToBoxId { get; set; }
		public List<DocumentAttachment> DocumentAttachments { get; } = new List<DocumentAttachment>();
	}

	public class DocumentSignature
	{
		public string ParentEntityId { get; set; }
		public byte[] Signature { get; set; }
		public PowerOfAttorneyToPost PowerOfAttorney { get; set; }
	}

	public class MessagePatchToPost
	{
		public string BoxId { get; set; }
		public string MessageId { get; set; }
		public List<DocumentSignature> Signatures { get; } = new List<DocumentSignature>();

		/// <summary>
		/// AddSignature only appends to Signatures, the same list the getter returns.
		/// </summary>
		public void AddSignature(DocumentSignature signature)
		{
			Signatures.Add(signature);
		}
	}
}
