using System;
using BPMSoft.Core;

namespace Talneren.Diadoc
{
	/// <summary>
	/// Reads file content from the platform's file storage.
	/// </summary>
	public class ValmevioFileLoader : IValmevioFileLoader
	{
		public byte[] LoadFile(Guid entitySchemaUId, Guid fileId)
		{
			return FileStorage.Read(entitySchemaUId, fileId);
		}
	}
}
