/*
 * Declares loading of a file's bytes by entity schema UId and file Id.
 */
using System;
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace Talneren.Diadoc
{
	public interface IValmevioFileLoader
	{
		byte[] LoadFile(Guid entitySchemaUId, Guid fileId);
	}

}
