/*
 * Checks SendDocument, which posts a CRM document with its signatures to the Diadoc state, and
 * GetDocumentTypes. Each SendTests instance creates Beta's account and active settings for both
 * companies with the right passwords, so a document sent by one company can be imported by the
 * other in the same test. Results are read from SendDocumentResult, from database rows, and from
 * the raw state JSON, where byte arrays appear as base64.
 */
using System;
using System.IO;
using System.Linq;
using BPMSoft.Core.Entities;
using Xunit;

namespace Talneren.Diadoc.Tests
{
	public class SendTests : PackageTest
	{
		/// <summary>
		/// The account with Beta's INN and KPP that documents are sent to.
		/// </summary>
		private readonly Guid _accountB;

		public SendTests()
		{
			_accountB = Account(InnB, KppB);
			Settings(SettingsA, CompanyA, "alpha", "pa");
			Settings(Guid.NewGuid(), CompanyB, "beta", "pb");
		}

		/// <summary>
		/// Single fails unless CompanyB holds exactly one imported document with one signed file,
		/// so a resend must replace the earlier document rather than add one.
		/// </summary>
		private object[] Received() => Rows("SELECT d.\"DirectionId\", f.\"Name\", f.\"Data\", s.\"Data\" FROM \"Document\" d JOIN \"DocumentFile\" f ON f.\"DocumentId\" = d.\"Id\" "
			+ "JOIN \"ValmevioFileSignature\" s ON s.\"FileId\" = f.\"Id\" WHERE d.\"OurAccountId\" = @p0", CompanyB).Single();

		[Fact]
		public void Send_PostsANewDocumentWritesItsIdsBack_AndTheCounterpartyImportsIt()
		{
			Guid document = CrmDocument(CompanyA, _accountB, "contract.pdf", Bytes("contract"));
			// Clears AccountId on every document, so the counterparty is given only by the
			// argument.
			Exec("UPDATE \"Document\" SET \"AccountId\" = NULL");

			SendDocumentResult result = Service.SendDocument(document, _accountB, true, CompanyA);

			Assert.True(result.Success, result.Message);
			object[] sent = Rows("SELECT \"DiadocDocumentId\", \"LastMessageId\", \"DiadocDocumentUrl\" FROM \"Document\" WHERE \"Id\" = @p0", document).Single();
			// The link has the box guid, then the message id as letterId and the document id as
			// documentId.
			Assert.Equal($"https://diadoc.kontur.ru/{BoxGuidA}/Document/Show?letterId={sent[1]}&documentId={sent[0]}", sent[2]);
			Service.Import();
			// After CompanyB imports, its document is inbound with the same file and the "sig-a"
			// signature CrmDocument made.
			Assert.Equal(new object[] { Inbound, "contract.pdf", Bytes("contract"), Bytes("sig-a") }, Received());
			// Both companies hold the document under the same DiadocDocumentId.
			Assert.Equal(sent[0], Scalar<Guid>("SELECT \"DiadocDocumentId\" FROM \"Document\" WHERE \"OurAccountId\" = @p0", CompanyB));
		}

		[Fact]
		public void Send_AgainUnderAnotherFileNameDeletesTheOldDocument_WithTheContentOfTheFileStorage()
		{
			Guid document = CrmDocument(CompanyA, _accountB, "scan-1.pdf", Bytes("first"));
			Assert.True(Service.SendDocument(document, _accountB, false, CompanyA).Success);
			Guid file = Scalar<Guid>("SELECT \"Id\" FROM \"DocumentFile\" WHERE \"DocumentId\" = @p0", document);
			// Stored content lives under the files folder, in a subfolder named after the
			// DocumentFile schema's UId, in a file named after the file id.
			string folder = Path.Combine(Folder, new EntitySchemaManager().GetItemByName("DocumentFile").UId.ToString());
			Directory.CreateDirectory(folder);
			File.WriteAllBytes(Path.Combine(folder, file.ToString()), Bytes("second"));
			// With Data null and a SysFileStorageId set, the second send has to read "second" from
			// that path and use the new name.
			Exec("UPDATE \"DocumentFile\" SET \"Name\" = @p0, \"Data\" = NULL, \"SysFileStorageId\" = @p1 WHERE \"Id\" = @p2", "scan-2.pdf", Guid.NewGuid(), file);

			Assert.True(Service.SendDocument(document, _accountB, false, CompanyA).Success);

			Service.Import();
			Assert.Equal(new object[] { "scan-2.pdf", Bytes("second") }, Received()[1..3]);
		}

		[Fact]
		public void Send_OfADocumentFromDiadocPostsItsSignatures_AndTheSenderImportsItAsSigned()
		{
			Guid document = CrmDocument(CompanyA, _accountB, "act.xml", Bytes("<Акт><Сумма>100</Сумма></Акт>"));
			Assert.True(Service.SendDocument(document, _accountB, true, CompanyA).Success);
			Service.Import();
			// Just after the first import, the sender's document is not yet signed and has no
			// reminder.
			Assert.False(Scalar<bool>("SELECT \"SignedInDiadoc\" FROM \"Document\" WHERE \"Id\" = @p0", document));
			Assert.Empty(Rows("SELECT 1 FROM \"Reminding\" WHERE \"SubjectId\" = @p0", document));
			// The XML comes in for CompanyB as a special document; received[2] is the
			// OriginalFileId of its file row, so Beta's signature below goes on the original.
			object[] received = Rows("SELECT d.\"Id\", d.\"AccountId\", f.\"OriginalFileId\" FROM \"Document\" d JOIN \"DocumentFile\" f ON f.\"DocumentId\" = d.\"Id\" "
				+ "WHERE d.\"OurAccountId\" = @p0 AND d.\"IsSpecialDocument\"", CompanyB).Single();
			Guid powerOfAttorney = Guid.NewGuid(), powerOfAttorneyFile = Guid.NewGuid();
			Insert("ValmevioPowerOfAttorney", new { Id = powerOfAttorney, Name = "B-1" });
			// Beta's power of attorney with a file that carries its own signature, and Beta's
			// signature of the document linked to it.
			Insert("ValmevioPowerOfAttorneyFile", new { Id = powerOfAttorneyFile, ValmevioPowerOfAttorneyId = powerOfAttorney, Data = Bytes("poa-b"), Size = 5 });
			Insert("ValmevioFileSignature", new { Id = Guid.NewGuid(), FileId = powerOfAttorneyFile, Data = Bytes("poa-sig-b") });
			Insert("ValmevioFileSignature", new { Id = Guid.NewGuid(), FileId = received[2], Data = Bytes("sig-b"), PowerOfAttorneyId = powerOfAttorney });

			// CompanyB sends back to the account its import assigned, and the same document id is
			// used.
			SendDocumentResult result = Service.SendDocument((Guid)received[0], (Guid)received[1], false, CompanyB);

			Assert.True(result.Success, result.Message);
			string state = File.ReadAllText(StatePath);
			// The state must hold Beta's signature, the power of attorney's file and that file's
			// signature, each as base64.
			Assert.All(new[] { "sig-b", "poa-b", "poa-sig-b" }, s => Assert.Contains(Convert.ToBase64String(Bytes(s)), state));
			Service.Import();
			// Once Alpha imports Beta's signature, its document is flagged signed and the owner
			// gets a reminder.
			Assert.True(Scalar<bool>("SELECT \"SignedInDiadoc\" FROM \"Document\" WHERE \"Id\" = @p0", document));
			Assert.Equal(new object[] { "Document D-1 is signed in Diadoc", Owner },
				Rows("SELECT \"SubjectCaption\", \"ContactId\" FROM \"Reminding\" WHERE \"SubjectId\" = @p0", document).Single());
		}

		[Fact]
		public void Send_WithAPowerOfAttorneyWhoseFileHasNoSignature()
		{
			Guid document = CrmDocument(CompanyA, _accountB, "a.pdf", Bytes("a")), powerOfAttorney = Guid.NewGuid();
			Insert("ValmevioPowerOfAttorney", new { Id = powerOfAttorney, Name = "A-1" });
			Insert("ValmevioPowerOfAttorneyFile", new { Id = Guid.NewGuid(), ValmevioPowerOfAttorneyId = powerOfAttorney, Data = Bytes("poa-a"), Size = 5 });
			// Links every signature row, here only CrmDocument's, to a power of attorney whose
			// file has no signature row.
			Exec("UPDATE \"ValmevioFileSignature\" SET \"PowerOfAttorneyId\" = @p0", powerOfAttorney);

			SendDocumentResult result = Service.SendDocument(document, _accountB, true, CompanyA);

			Assert.True(result.Success, result.Message);
			// The send still succeeds and carries the power of attorney's file content.
			Assert.Contains(Convert.ToBase64String(Bytes("poa-a")), File.ReadAllText(StatePath));
		}

		[Fact]
		public void Send_ReturnsTheErrorCodeOfEachFailedCheck()
		{
			Guid document = CrmDocument(CompanyA, _accountB, "a.pdf", Bytes("a"));
			// Runs the SQL and then sends; changes pile up, so each step also undoes the previous
			// failure.
			void Expect(Error code, string sql, params object[] args)
			{
				Exec(sql, args);
				Assert.Equal(code, Service.SendDocument(document, _accountB, true, CompanyA).ErrorCode);
			}
			const string SetSettings = "UPDATE \"ValmevioDiadocIntegration\" SET \"ValmevioLogin\" = @p0, \"ValmevioPassword\" = @p1 WHERE \"Id\" = @p2";
			// Checks run in order: empty login gives InCorrectSettings, wrong password
			// LoginFailed, empty INN EmptyInn, and a KPP that matches no state organization
			// EmptyOrganization.
			Expect(Error.InCorrectSettings, SetSettings, "", "pa", SettingsA);
			Expect(Error.LoginFailed, SetSettings, "alpha", "wrong", SettingsA);
			// The joined statements share one list, so @p3 follows on from @p0 to @p2.
			Expect(Error.EmptyInn, SetSettings + "; UPDATE \"Account\" SET \"INN\" = @p3", "alpha", "pa", SettingsA, "");
			Expect(Error.EmptyOrganization, "UPDATE \"Account\" SET \"INN\" = @p0, \"KPP\" = @p1", InnB, "000000000");
			// With KPP restored and every signature already exported, there is nothing to send:
			// SignsNotFound.
			Expect(Error.SignsNotFound, "UPDATE \"Account\" SET \"KPP\" = @p0; UPDATE \"ValmevioFileSignature\" SET \"IsExported\" = true", KppB);
			// A special document, and then a normal one with no main file mark, both give
			// FileNotFound.
			Expect(Error.FileNotFound, "UPDATE \"Document\" SET \"IsSpecialDocument\" = true");
			Expect(Error.FileNotFound, "UPDATE \"Document\" SET \"IsSpecialDocument\" = false; DELETE FROM \"ValmevioEntityMainFile\"");
			// A company id with no settings row gives ErrorInDiadocApi.
			Assert.Equal(Error.ErrorInDiadocApi, Service.SendDocument(document, _accountB, true, Guid.NewGuid()).ErrorCode);
		}
	}

	public class DocumentTypesTests : PackageTest
	{
		[Fact]
		public void GetDocumentTypes_ListsTheTypesOfTheSettingsRowsBox()
		{
			Settings(SettingsA, CompanyA, "alpha", "pa");

			// Takes the settings row id, not a company id.
			var types = Service.GetDocumentTypes(SettingsA);

			// Value holds the type's Name and Name its Title, in the state's order; only Alpha's
			// types are listed.
			Assert.Equal(new[] { "Invoice Счёт-фактура", "Nonformalized Неформализованный" }, types.Select(t => t.Value + " " + t.Name));
		}
	}
}
