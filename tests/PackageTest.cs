/*
 * Base class whose constructor xUnit runs for every test: it points the service at a fresh
 * temporary folder and state file through the BPMSOFT_FILES and DIADOC_STATE environment
 * variables, truncates the tables, writes the JSON state and builds the service on a new user. The
 * helpers run SQL through Npgsql with positional parameters @p0, @p1, … and build anonymous
 * objects that AddMessage serializes into the state's Messages array. Environment variables and
 * tables are shared by the whole process, which is why the assembly attribute turns off parallel
 * test runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BPMSoft.Core;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talneren.Diadoc.Tests
{
	/// <summary>
	/// Each test starts on empty tables, a Diadoc state of two organizations, Alpha (ours) and Beta,
	/// with no messages, and a file storage folder of its own.
	/// </summary>
	public abstract class PackageTest
	{
		/// <summary>
		/// BoxGuidA is the value the tests expect in Diadoc document links; Beta's BoxIdGuid is
		/// random.
		/// </summary>
		protected const string BoxA = "alpha@diadoc", BoxGuidA = "6f1d1c2e-0a4b-4c55-9a37-1b9f0e7a0001", BoxB = "beta@diadoc";
		protected const string InnA = "7700000001", KppA = "770001001", InnB = "7800000002", KppB = "780001001";
		protected static readonly Guid FileType = new Guid("529BC2F8-0EE0-DF11-971B-001D60E938C6");
		protected static readonly Guid Inbound = new Guid("0091843a-6f7d-4f9b-ad4e-17510ab43b44");
		/// <summary>
		/// BPMSOFT_DB overrides the local default connection string.
		/// </summary>
		protected static readonly string Connection = Environment.GetEnvironmentVariable("BPMSOFT_DB")
			?? "Host=localhost;Username=postgres;Password=postgres;Database=diadoc";
		/// <summary>
		/// Instance fields, so every test gets new company, owner and settings ids.
		/// </summary>
		protected readonly Guid CompanyA = Guid.NewGuid(), CompanyB = Guid.NewGuid(), Owner = Guid.NewGuid(), SettingsA = Guid.NewGuid();
		protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;
		protected readonly string StatePath;
		protected readonly ValmevioDiadocIntegrationService Service;

		protected PackageTest()
		{
			CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
			StatePath = Path.Combine(Folder, "state.json");
			// Set before the service is built below and before any Import or send reads the state
			// file.
			Environment.SetEnvironmentVariable("BPMSOFT_FILES", Folder);
			Environment.SetEnvironmentVariable("DIADOC_STATE", StatePath);
			// One TRUNCATE empties all the listed tables in a single statement.
			Exec("TRUNCATE \"SysAdminUnit\", \"Account\", \"SysAccountRight\", \"Document\", \"DocumentFile\", \"ValmevioEntityMainFile\", \"Reminding\", "
				+ "\"ValmevioDiadocIntegration\", \"ValmevioDocumentTypesMapping\", \"ValmevioFileSignature\", \"ValmevioPowerOfAttorney\", \"ValmevioPowerOfAttorneyFile\"");
			// The property names follow the Proto classes' members (Organization, Box, User,
			// DocumentTypeDescriptionV2); Alpha has two document types and Beta one, and Messages
			// starts empty for AddMessage to fill.
			File.WriteAllText(StatePath, JsonSerializer.Serialize(new
			{
				Organizations = new[]
				{
					new { Inn = InnA, Kpp = KppA, FullName = "Alpha", Boxes = new[] { new { BoxId = BoxA, BoxIdGuid = BoxGuidA } },
						Users = new[] { new { Login = "alpha", Password = "pa" } },
						DocumentTypes = new[] { new { Name = "Invoice", Title = "Счёт-фактура" }, new { Name = "Nonformalized", Title = "Неформализованный" } } },
					new { Inn = InnB, Kpp = KppB, FullName = "Beta", Boxes = new[] { new { BoxId = BoxB, BoxIdGuid = Guid.NewGuid().ToString() } },
						Users = new[] { new { Login = "beta", Password = "pb" } }, DocumentTypes = new[] { new { Name = "Invoice", Title = "" } } }
				},
				Messages = new object[0]
			}));
			// The user the UserConnection is opened as, inserted with a random contact.
			Guid user = Guid.NewGuid();
			Insert("SysAdminUnit", new { Id = user, ContactId = Guid.NewGuid() });
			Service = new ValmevioDiadocIntegrationService(new UserConnection(Connection, user));
		}

		/// <summary>
		/// UTF-8, so the Cyrillic text in the state and XML survives the round trip to bytes.
		/// </summary>
		protected static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

		protected static string NewId() => Guid.NewGuid().ToString();

		protected static List<object[]> Rows(string sql, params object[] args)
		{
			using var connection = new NpgsqlConnection(Connection);
			connection.Open();
			using var command = new NpgsqlCommand(sql, connection);
			for (int i = 0; i < args.Length; i++)
			{
				command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
			}
			using var reader = command.ExecuteReader();
			var rows = new List<object[]>();
			while (reader.Read())
			{
				var row = new object[reader.FieldCount];
				reader.GetValues(row);
				rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
			}
			return rows;
		}

		/// <summary>
		/// Single throws unless exactly one row comes back, and the cast throws if the column's
		/// type differs, for example long from count(*).
		/// </summary>
		protected static T Scalar<T>(string sql, params object[] args) => (T)Rows(sql, args).Single()[0];

		/// <summary>
		/// Reuses Rows and drops the result; a string of several statements joined by semicolons
		/// goes through as one command sharing one parameter list.
		/// </summary>
		protected static void Exec(string sql, params object[] args) => Rows(sql, args);

		protected static void Insert(string table, object row)
		{
			var properties = row.GetType().GetProperties();
			Exec($"INSERT INTO \"{table}\" ({string.Join(", ", properties.Select(p => $"\"{p.Name}\""))}) "
				+ $"VALUES ({string.Join(", ", properties.Select((p, i) => "@p" + i))})", properties.Select(p => p.GetValue(row)).ToArray());
		}

		/// <summary>
		/// An active settings row for the given company, always with Owner as owner and a 30-day
		/// window; AddMessage timestamps messages one hour back, inside that window.
		/// </summary>
		protected void Settings(Guid id, Guid company, string login, string password) => Insert("ValmevioDiadocIntegration", new
		{
			Id = id, ValmevioDiadocApiToken = "client-id", ValmevioLogin = login, ValmevioPassword = password,
			ValmevioUploadForLastDays = 30, ValmevioAccountId = company, ValmevioOwnerId = Owner, IsActive = true
		});

		/// <summary>
		/// The name is always "Beta", whatever INN and KPP are given.
		/// </summary>
		protected static Guid Account(string inn, string kpp)
		{
			Guid id = Guid.NewGuid();
			Insert("Account", new { Id = id, Name = "Beta", INN = inn, KPP = kpp });
			return id;
		}

		/// <summary>
		/// A document of ours with its main file and an unexported signature of that file.
		/// </summary>
		protected Guid CrmDocument(Guid company, Guid account, string fileName, byte[] content)
		{
			// The document gets a random TypeId, number "D-1" and Owner; the file's content is
			// kept in the Data column.
			Guid document = Guid.NewGuid(), file = Guid.NewGuid();
			Insert("Document", new { Id = document, TypeId = Guid.NewGuid(), Number = "D-1", OwnerId = Owner, AccountId = account, OurAccountId = company });
			Insert("DocumentFile", new { Id = file, DocumentId = document, TypeId = FileType, Name = fileName, Data = content });
			// Marks the file as the document's main one; the signature row is inserted without an
			// IsExported value.
			Insert("ValmevioEntityMainFile", new { Id = Guid.NewGuid(), FileId = file });
			Insert("ValmevioFileSignature", new { Id = Guid.NewGuid(), FileId = file, Data = Bytes("sig-a") });
			return document;
		}

		/// <summary>
		/// Adds an incoming message to the Diadoc state, as a person would write it.
		/// </summary>
		protected void AddMessage(string fromBox, string toBox, params object[] entities)
		{
			// Rereads and rewrites the whole state file, so edits made to it earlier in a test are
			// kept.
			JsonNode state = JsonNode.Parse(File.ReadAllText(StatePath));
			// Entities is object[], so each element is serialized by its runtime type and keeps
			// all its anonymous properties; byte arrays become base64 strings.
			state["Messages"].AsArray().Add(JsonSerializer.SerializeToNode(new
			{
				MessageId = NewId(), FromBoxId = fromBox, ToBoxId = toBox, Timestamp = DateTime.Now.AddHours(-1), Entities = entities
			}));
			File.WriteAllText(StatePath, state.ToJsonString());
		}

		/// <summary>
		/// The type is written as given, either a name such as "Invoice" or a bare number such as
		/// 41; Title is set to the number too.
		/// </summary>
		protected static object Document(string id, object type, string number, string fileName, byte[] content) => new
		{
			EntityId = id, EntityType = "Attachment", DocumentType = type, DocumentNumber = number, Title = number,
			FileName = fileName, Version = "v2", Content = new { Data = content }
		};

		/// <summary>
		/// The parent id ties the signature to a document entity of the same message.
		/// </summary>
		protected static object Signature(string parentId, string data) => new
		{
			EntityId = NewId(), ParentEntityId = parentId, EntityType = "Signature", Content = new { Data = Bytes(data) }
		};

		/// <summary>
		/// The number appears only inside the XML content, and the signature bytes are always
		/// "poa-sig".
		/// </summary>
		protected static object PowerOfAttorney(string number) => new
		{
			EntityId = NewId(), EntityType = "Attachment", AttachmentType = "PowerOfAttorney",
			Content = new { Data = Bytes($"<Доверенность НомДовер=\"{number}\"/>") }, Signature = Bytes("poa-sig")
		};

		/// <summary>
		/// The document's main file, a row for each of its signatures.
		/// </summary>
		protected static List<object[]> SignedFiles(object documentId) => Rows(
			"SELECT f.\"Id\", f.\"Name\", f.\"Data\", s.\"Data\", s.\"IsExported\", s.\"PowerOfAttorneyId\" FROM \"DocumentFile\" f "
			+ "JOIN \"ValmevioEntityMainFile\" m ON m.\"FileId\" = f.\"Id\" LEFT JOIN \"ValmevioFileSignature\" s ON s.\"FileId\" = f.\"Id\" "
			+ "WHERE f.\"DocumentId\" = @p0", documentId);
	}
}
