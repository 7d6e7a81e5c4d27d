/*
 * Declares how a document file is created from an id, a document id, a name and content.
 */
using System;
using BPMSoft.Core;
using Talneren.Diadoc;

namespace Talneren.Diadoc
{
	public interface IDocumentFileFactory
	{
		void CreateDocumentFile(Guid id, Guid documentId, string fileName, byte[] content);
	}
}
