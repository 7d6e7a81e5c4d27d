/*
 * Writes the file's bytes to DocumentFile, then adds a ValmevioEntityMainFile row whose FileId is
 * the caller's id, so the given id must be the one passed to the first insert for the two rows to
 * match.
 */
using System;
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace Talneren.Diadoc
{
	/// <summary>
	/// Saves a document's file and marks it as the document's main file, as DocumentStorage reads it.
	/// </summary>
	public class DocumentFileFactory : IDocumentFileFactory
	{
		private readonly UserConnection _userConnection;

		public DocumentFileFactory(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// A null content throws at content.Length while the first insert is still being built, so
		/// in that case neither row is written.
		/// </summary>
		public void CreateDocumentFile(Guid id, Guid documentId, string fileName, byte[] content)
		{
			new Insert(_userConnection)
				.Into("DocumentFile")
				.Set("Id", Column.Parameter(id))
				.Set("DocumentId", Column.Parameter(documentId))
				.Set("Name", Column.Parameter(fileName))
				.Set("Data", Column.Parameter(content))
				.Set("Size", Column.Parameter(content.Length))
				.Set("TypeId", Column.Parameter(Constants.FileType))
				.Execute();

			new Insert(_userConnection)
				.Into("ValmevioEntityMainFile")
				.Set("Id", Column.Parameter(Guid.NewGuid()))
				.Set("FileId", Column.Parameter(id))
				.Execute();
		}
	}
}
