/*
 * Holds one DocumentFile row: its ids, name, content bytes, storage reference and loaded
 * signatures.
 */
using System;
using System.Collections.Generic;

namespace Talneren.Diadoc
{
	public class FileInfo
	{
		public Guid Id { get; set; }
		public Guid OriginalFileId { get; set; }
		public string FileName { get; set; }
		public Guid FileStorageId { get; set; }
		public byte[] Content { get; set; }
		public List<Signs> Signs { get; set; }
	}
}
