/*
 * Holds a power-of-attorney file's bytes and signature bytes, as SignStorage loads them.
 */
using System;

namespace Talneren.Diadoc
{
	public class PowerOfAttorney
	{
		public Guid Id { get; set; }
		public byte[] Data { get; set; }
		public byte[] Signature { get; set; }
	}
}
