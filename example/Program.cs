// Host example: does the platform's part and no more. It opens a UserConnection for the user
// BPMSOFT_USER on the database BPMSOFT_DB and calls one operation of the package's service.
using System;
using BPMSoft.Core;
using Talneren.Diadoc;

if (args.Length == 0)
{
	Console.Error.WriteLine("usage: import | send <documentId> <accountId> <needSign> <ourCompanyId> | types <settingId>");
	return 2;
}
var userConnection = new UserConnection(Environment.GetEnvironmentVariable("BPMSOFT_DB"), Guid.Parse(Environment.GetEnvironmentVariable("BPMSOFT_USER")));
var service = new ValmevioDiadocIntegrationService(userConnection);
switch (args[0])
{
	case "import":
		service.Import();
		Console.WriteLine("Imported");
		return 0;
	case "send":
		SendDocumentResult result = service.SendDocument(Guid.Parse(args[1]), Guid.Parse(args[2]), bool.Parse(args[3]), Guid.Parse(args[4]));
		Console.WriteLine($"Success: {result.Success}");
		Console.WriteLine($"ErrorCode: {result.ErrorCode}");
		Console.WriteLine($"Message: {result.Message}");
		return result.Success ? 0 : 1;
	case "types":
		foreach (DocumentTypesDto type in service.GetDocumentTypes(Guid.Parse(args[1])))
		{
			Console.WriteLine($"{type.Value}\t{type.Name}");
		}
		return 0;
	default:
		Console.Error.WriteLine($"unknown operation {args[0]}");
		return 2;
}
