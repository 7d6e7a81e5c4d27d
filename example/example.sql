-- Rows for trying the host example on the database of setup-db.sh: a platform user, the settings
-- row of our company Alpha, the account of the counterparty Beta, and a document of ours to send,
-- with its main file and a signature.
INSERT INTO "SysAdminUnit" ("Id", "ContactId") VALUES
	('a0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000001');
INSERT INTO "ValmevioDiadocIntegration" ("Id", "ValmevioDiadocApiToken", "ValmevioLogin", "ValmevioPassword",
	"ValmevioUploadForLastDays", "ValmevioAccountId", "ValmevioOwnerId", "IsActive") VALUES
	('5e000000-0000-0000-0000-000000000001', 'client-id', 'alpha', 'alpha-password', 3650,
	'ac000000-0000-0000-0000-00000000000a', 'c0000000-0000-0000-0000-000000000001', true);
INSERT INTO "Account" ("Id", "Name", "INN", "KPP") VALUES
	('ac000000-0000-0000-0000-00000000000a', 'Alpha LLC', '7700000001', '770001001'),
	('ac000000-0000-0000-0000-00000000000b', 'Beta LLC', '7800000002', '780001001');
INSERT INTO "Document" ("Id", "TypeId", "Number", "OwnerId", "AccountId", "OurAccountId") VALUES
	('d0000000-0000-0000-0000-000000000001', '79908c5a-1be5-4130-827c-465c12822b0e', 'CONTRACT-1',
	'c0000000-0000-0000-0000-000000000001', 'ac000000-0000-0000-0000-00000000000b', 'ac000000-0000-0000-0000-00000000000a');
INSERT INTO "DocumentFile" ("Id", "DocumentId", "TypeId", "Name", "Data", "Size") VALUES
	('f0000000-0000-0000-0000-000000000001', 'd0000000-0000-0000-0000-000000000001', '529bc2f8-0ee0-df11-971b-001d60e938c6',
	'contract.pdf', convert_to('%PDF-1.4 contract', 'UTF8'), 17);
INSERT INTO "ValmevioEntityMainFile" ("Id", "FileId") VALUES
	('e0000000-0000-0000-0000-000000000001', 'f0000000-0000-0000-0000-000000000001');
INSERT INTO "ValmevioFileSignature" ("Id", "FileId", "Data", "Base64Data") VALUES
	('50000000-0000-0000-0000-000000000001', 'f0000000-0000-0000-0000-000000000001', convert_to('signature of Alpha', 'UTF8'),
	encode(convert_to('signature of Alpha', 'UTF8'), 'base64'));
