/*
 * Holds one file signature's id, bytes, owning document and optional power of attorney.
 */
using System;

namespace Talneren.Diadoc
{
	public class Signs
	{
		public Guid Id { get; set; }
		public byte[] Data { get; set; }
		public Guid DocumentId { get; set; }
		public PowerOfAttorney PowerOfAttorney { get; set; }
	}
}
