/*
 * Runs the service's Import against the Diadoc state file that PackageTest seeds, then queries the
 * database to check the documents, accounts, account rights, files, signatures, reminders and
 * powers of attorney it writes. Each test first inserts settings rows and adds messages from
 * Beta's box to Alpha's to the state, since Import reads both when it runs. It then calls
 * Service.Import once or more and reads rows back through the base class helpers.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Talneren.Diadoc.Tests
{
	public class ImportTests : PackageTest
	{
		/// <summary>
		/// The TypeId both documents of the second test must get, because that test inserts no
		/// ValmevioDocumentTypesMapping row.
		/// </summary>
		private static readonly Guid DefaultDocumentType = new Guid("79908c5a-1be5-4130-827c-465c12822b0e");

		[Fact]
		public void Import_CreatesAnInvoiceWithItsFileSignatureNewAccountAndReminder()
		{
			// A single active settings row whose login and password match Alpha's user in the
			// state, so the import runs for CompanyA only.
			Settings(SettingsA, CompanyA, "alpha", "pa");
			Guid mappedType = Guid.NewGuid();
			// Maps the Diadoc type name "Invoice" to a fresh CRM type id, and the imported
			// document's TypeId must equal that id.
			Insert("ValmevioDocumentTypesMapping", new { Id = Guid.NewGuid(), DocumentTypeInDiadocValue = "Invoice", DocumentTypeInBPMStudioId = mappedType });
			string entityId = NewId();
			// From BoxB to BoxA, so for CompanyA the message is incoming; the signature's parent
			// id ties it to the document entity.
			AddMessage(BoxB, BoxA, Document(entityId, "Invoice", "INV-1", "invoice.xml", Bytes("invoice")), Signature(entityId, "sig-b"));

			Service.Import();

			// The entity id is a string in the state but a Guid column in the table, hence
			// Guid.Parse.
			object[] document = Rows("SELECT \"Id\", \"TypeId\", \"Number\", \"DirectionId\", \"OwnerId\", \"IsSpecialDocument\", \"DiadocDocumentUrl\", \"AccountId\" "
				+ "FROM \"Document\" WHERE \"DiadocDocumentId\" = @p0 AND \"OurAccountId\" = @p1", Guid.Parse(entityId), CompanyA).Single();
			// The slice takes TypeId, Number, DirectionId, OwnerId and IsSpecialDocument; OwnerId
			// comes from the settings row's ValmevioOwnerId.
			Assert.Equal(new object[] { mappedType, "INV-1", Inbound, Owner, false }, document[1..6]);
			// The link is built from Alpha's BoxIdGuid, not its BoxId, followed by the message id.
			Assert.StartsWith($"https://diadoc.kontur.ru/{BoxGuidA}/Document/Show?letterId=", (string)document[6]);
			// No Account row existed beforehand, so the import must create one from Beta's
			// organization in the state: FullName, Inn and Kpp.
			Assert.Equal(new object[] { "Beta", InnB, KppB }, Rows("SELECT \"Name\", \"INN\", \"KPP\" FROM \"Account\" WHERE \"Id\" = @p0", document[7]).Single());
			// The new account gets three rights rows, with operations 0, 1 and 2.
			Assert.Equal(new[] { 0, 1, 2 }, Rows("SELECT \"Operation\" FROM \"SysAccountRight\" WHERE \"RecordId\" = @p0 ORDER BY 1", document[7]).Select(r => (int)r[0]));
			// Columns 1 to 4 of SignedFiles are the file name, data, signature data and
			// IsExported; an imported signature is stored as already exported.
			Assert.Equal(new object[] { "invoice.xml", Bytes("invoice"), Bytes("sig-b"), true }, SignedFiles(document[0]).Single()[1..5]);
			// The reminder caption carries the document number and goes to the settings row's
			// owner.
			Assert.Equal(new object[] { "Document INV-1 is imported from Diadoc", Owner },
				Rows("SELECT \"SubjectCaption\", \"ContactId\" FROM \"Reminding\" WHERE \"SubjectId\" = @p0", document[0]).Single());
		}

		[Fact]
		public void Import_ChoosesTheFilesByContent_FindsTheAccount_DefaultsTheType_SkipsAFailedLogin()
		{
			// Inserted before CompanyA's row and with a wrong password, so its login fails; the
			// asserts below expect no document for CompanyB and CompanyA's import still done.
			Settings(Guid.NewGuid(), CompanyB, "beta", "wrong");
			Settings(SettingsA, CompanyA, "alpha", "pa");
			// An account that already has Beta's INN and KPP must be reused, which is why no
			// SysAccountRight rows appear.
			Guid account = Account(InnB, KppB);
			string xmlId = NewId(), scanId = NewId();
			string xml = "<Файл><Документ Номер=\"UPD-1\">Товар</Документ></Файл>";
			// The number 41 is none of the DocumentType members -1, 0 or 1, so the XML file is not
			// chosen by a known type.
			AddMessage(BoxB, BoxA, Document(xmlId, 41, "UPD-1", "upd.xml", Bytes(xml)), Signature(xmlId, "sig-xml"));
			AddMessage(BoxB, BoxA, Document(scanId, "Nonformalized", "SCAN-1", "scan.pdf", Bytes("%PDF")), Signature(scanId, "sig-scan"));

			Service.Import();

			Assert.Empty(Rows("SELECT 1 FROM \"Document\" WHERE \"OurAccountId\" = @p0", CompanyB));
			// count(*) comes back as a PostgreSQL bigint, which Npgsql gives as long, hence 0L.
			Assert.Equal(0L, Scalar<long>("SELECT count(*) FROM \"SysAccountRight\""));
			var documents = Rows("SELECT \"DiadocDocumentId\"::text, \"Id\", \"IsSpecialDocument\", \"IsDoubleTitleDocument\", \"TypeId\", \"AccountId\" FROM \"Document\" "
				+ "WHERE \"OurAccountId\" = @p0", CompanyA).ToDictionary(r => (string)r[0]);
			// Columns 4 and 5 are TypeId and AccountId, equal for both documents.
			Assert.All(documents.Values, d => Assert.Equal(new object[] { DefaultDocumentType, account }, d[4..6]));

			// The XML document is flagged both special and double-title, while the PDF scan below
			// is neither.
			Assert.Equal(new object[] { true, true }, documents[xmlId][2..4]);
			// Its main file is a generated print form named number + ".pdf"; the LEFT JOIN in
			// SignedFiles leaves its signature column null because it has no signature.
			object[] printForm = SignedFiles(documents[xmlId][1]).Single();
			Assert.Equal("UPD-1.pdf", printForm[1]);
			// The print form's bytes must hold the element name, attribute and text of the XML
			// content.
			Assert.Contains("Документ Номер=\"UPD-1\" Товар", System.Text.Encoding.UTF8.GetString((byte[])printForm[2]));
			Assert.Null(printForm[3]);
			// The original XML is a second DocumentFile reached through the print form's
			// OriginalFileId; it points back through TempPrintFormFileId and carries the
			// signature.
			object[] original = Rows("SELECT f.\"Name\", f.\"Data\", f.\"IsOriginal\", f.\"TempPrintFormFileId\", s.\"Data\" FROM \"DocumentFile\" f "
				+ "JOIN \"DocumentFile\" p ON p.\"OriginalFileId\" = f.\"Id\" JOIN \"ValmevioFileSignature\" s ON s.\"FileId\" = f.\"Id\" WHERE p.\"Id\" = @p0", printForm[0]).Single();
			// The original is renamed to number + ".xml" rather than keeping "upd.xml".
			Assert.Equal(new object[] { "UPD-1.xml", Bytes(xml), true, printForm[0], Bytes("sig-xml") }, original);

			// The scan keeps its own name and bytes as the main file and carries its signature
			// directly.
			Assert.Equal(new object[] { false, false }, documents[scanId][2..4]);
			Assert.Equal(new object[] { "scan.pdf", Bytes("%PDF"), Bytes("sig-scan") }, SignedFiles(documents[scanId][1]).Single()[1..4]);
		}

		[Fact]
		public void Import_FindsTheAccountOfACounterpartyWithoutKpp_AndSendSendsToIt()
		{
			// Edits the serialized state as text, so it depends on the exact form JsonSerializer
			// wrote in PackageTest (no spaces around the colon); it must run before Import reads
			// the file.
			File.WriteAllText(StatePath, File.ReadAllText(StatePath).Replace($"\"Kpp\":\"{KppB}\"", "\"Kpp\":null"));
			Settings(SettingsA, CompanyA, "alpha", "pa");
			string first = NewId(), second = NewId();
			AddMessage(BoxB, BoxA, Document(first, "Invoice", "INV-1", "1.xml", Bytes("1")), Signature(first, "s1"));
			AddMessage(BoxB, BoxA, Document(second, "Invoice", "INV-2", "2.xml", Bytes("2")), Signature(second, "s2"));

			Service.Import();

			// Single fails if the two messages produced two accounts, so the second import has to
			// find the account created for the first by INN with a null KPP.
			Guid account = Scalar<Guid>("SELECT \"Id\" FROM \"Account\" WHERE \"INN\" = @p0 AND \"KPP\" IS NULL", InnB);
			Assert.Equal(new[] { account, account }, Rows("SELECT \"AccountId\" FROM \"Document\"").Select(r => (Guid)r[0]));
			// The send must find Beta's organization for an account without KPP; CrmDocument gives
			// the document a main file and an unexported signature.
			SendDocumentResult result = Service.SendDocument(CrmDocument(CompanyA, account, "a.pdf", Bytes("a")), account, true, CompanyA);
			Assert.True(result.Success, result.Message);
		}

		[Fact]
		public void Import_StoresANewPowerOfAttorneyAndReusesOneStoredUnderItsNumber()
		{
			Settings(SettingsA, CompanyA, "alpha", "pa");
			string number = NewId(), first = NewId(), second = NewId();
			AddMessage(BoxB, BoxA, Document(first, "Invoice", "INV-1", "1.xml", Bytes("1")), Signature(first, "s1"), PowerOfAttorney(number));
			// The first Import stores the power of attorney, and the second message carries one
			// with the same number.
			Service.Import();
			AddMessage(BoxB, BoxA, Document(second, "Invoice", "INV-2", "2.xml", Bytes("2")), Signature(second, "s2"), PowerOfAttorney(number));
			Service.Import();

			// Exactly one row after both imports: Name is the number found in the content,
			// IsVerified true and IsCanUse false.
			object[] powerOfAttorney = Rows("SELECT \"Id\", \"Name\", \"IsVerified\", \"IsCanUse\" FROM \"ValmevioPowerOfAttorney\"").Single();
			Assert.Equal(new object[] { number, true, false }, powerOfAttorney[1..]);
			// Its file is named number + ".xml" and holds the entity's content; its signature row
			// links back to the stored power of attorney.
			Assert.Equal(new object[] { $"{number}.xml", Bytes($"<Доверенность НомДовер=\"{number}\"/>"), Bytes("poa-sig"), powerOfAttorney[0] },
				Rows("SELECT f.\"Name\", f.\"Data\", s.\"Data\", s.\"PowerOfAttorneyId\" FROM \"ValmevioPowerOfAttorneyFile\" f "
					+ "JOIN \"ValmevioFileSignature\" s ON s.\"FileId\" = f.\"Id\" WHERE f.\"ValmevioPowerOfAttorneyId\" = @p0", powerOfAttorney[0]).Single());
			foreach (string entityId in new[] { first, second })
			{
				Guid document = Scalar<Guid>("SELECT \"Id\" FROM \"Document\" WHERE \"DiadocDocumentId\" = @p0", Guid.Parse(entityId));
				// Column 5 of SignedFiles is PowerOfAttorneyId, so both documents' signatures must
				// point to the one stored row.
				Assert.Equal(powerOfAttorney[0], SignedFiles(document).Single()[5]);
			}
		}
	}
}
