/*
 * Holds one document's data as DocumentStorage assembles it. GetDocument fills the type, number,
 * Diadoc ids, flags and files, while GetDiadocDocuments fills the Diadoc id, owner, signing flag,
 * number and account.
 */
using System;

namespace Talneren.Diadoc
{
	public class DocumentInfo
	{
		public Guid Id { get; set; }
		public Guid DiadocId { get; set; }
		public Guid BPMStudioTypeValueId { get; set; }
		public Guid OwnerId { get; set; }
		public Guid MessageId { get; set; }
		public Guid DirectionId { get; set; }
		public string Number { get; set; }
		public string DiadocTypeValue { get; set; }
		public bool SignedInDiadoc { get; set; }
		public bool IsFromDiadoc { get; set; }
		public bool IsSpecialDocument { get; set; }
		public bool IsDoubleTitleDocument { get; set; }
		public FileInfo File { get; set; }
		/// <summary>
		/// FillFilePart sets this only when File carries an OriginalFileId.
		/// </summary>
		public FileInfo OriginalFile { get; set; }
		public InnKppName Account { get; set; }
		public byte[] CertData { get; set; }
	}
}
