/*
 * Pairs a Diadoc document type's title (Name) with its type name (Value).
 */
using Diadoc.Api.Proto;
using Diadoc.Api.Proto.Documents.Types;

namespace Talneren.Diadoc
{
	public class DocumentTypesDto
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
