/*
 * Lists the Diadoc document types for the context's token. Each type description's Title is copied
 * into Name and its Name into Value. The types come from the first box of the first organization
 * that GetMyOrganizations returns.
 */
using Diadoc.Api.Proto.Documents.Types;
using Diadoc.Api.Proto;
using System.Collections.Generic;
using System.Linq;

namespace Talneren.Diadoc
{
	public class DocumentTypesUtils
	{
		public List<DocumentTypesDto> GetDocumentTypes(DiadocContext diadocContext)
		{
			// Only the first organization and its first box are consulted, so types available in
			// any other box are not listed.
			Organization organization = diadocContext.diadocApi.GetMyOrganizations(diadocContext.diadocApiToken, true).Organizations.FirstOrDefault();
			Box box = organization.Boxes.FirstOrDefault();
			GetDocumentTypesResponseV2 documentTypesResponseV2 = diadocContext.diadocApi.GetDocumentTypesV2(diadocContext.diadocApiToken, box.BoxId);
			List<DocumentTypesDto> result = new List<DocumentTypesDto>();
			foreach (DocumentTypeDescriptionV2 documentTypeDescriptionV2 in documentTypesResponseV2.DocumentTypes)
			{
				result.Add(new DocumentTypesDto { Name = documentTypeDescriptionV2.Title, Value = documentTypeDescriptionV2.Name });
			}
			return result;
		}
	}
}
