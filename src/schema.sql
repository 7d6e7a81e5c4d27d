-- The package's tables on PostgreSQL: every table and column that the package reads or writes.
CREATE TABLE "SysAdminUnit" (
	"Id" uuid PRIMARY KEY,
	"ContactId" uuid,
	"CertData" bytea
);

CREATE TABLE "Account" (
	"Id" uuid PRIMARY KEY,
	"Name" text,
	"INN" text,
	"KPP" text
);

CREATE TABLE "SysAccountRight" (
	"Id" uuid PRIMARY KEY,
	"RecordId" uuid,
	"SysAdminUnitId" uuid,
	"Operation" integer NOT NULL DEFAULT 0,
	"RightLevel" integer NOT NULL DEFAULT 0,
	"SourceId" uuid
);

CREATE TABLE "Document" (
	"Id" uuid PRIMARY KEY,
	"TypeId" uuid,
	"Number" text,
	"OwnerId" uuid,
	"AccountId" uuid,
	"OurAccountId" uuid,
	"DirectionId" uuid,
	"DiadocDocumentId" uuid,
	"LastMessageId" uuid,
	"DiadocDocumentUrl" text,
	"SignedInDiadoc" boolean NOT NULL DEFAULT false,
	"IsFromDiadoc" boolean NOT NULL DEFAULT false,
	"IsSpecialDocument" boolean NOT NULL DEFAULT false,
	"IsDoubleTitleDocument" boolean NOT NULL DEFAULT false
);

CREATE TABLE "DocumentFile" (
	"Id" uuid PRIMARY KEY,
	"DocumentId" uuid,
	"TypeId" uuid,
	"Name" text,
	"Data" bytea,
	"Size" integer NOT NULL DEFAULT 0,
	"OriginalFileId" uuid,
	"TempPrintFormFileId" uuid,
	"IsOriginal" boolean NOT NULL DEFAULT false,
	"SysFileStorageId" uuid
);

CREATE TABLE "ValmevioEntityMainFile" (
	"Id" uuid PRIMARY KEY,
	"FileId" uuid
);

CREATE TABLE "Reminding" (
	"Id" uuid PRIMARY KEY,
	"SubjectId" uuid,
	"SubjectCaption" text,
	"Description" text,
	"ContactId" uuid,
	"AuthorId" uuid,
	"RemindTime" timestamp without time zone,
	"SysEntitySchemaId" uuid,
	"NotificationTypeId" uuid
);

CREATE TABLE "ValmevioDiadocIntegration" (
	"Id" uuid PRIMARY KEY,
	"ValmevioDiadocApiToken" text,
	"ValmevioLogin" text,
	"ValmevioPassword" text,
	"ValmevioUploadForLastDays" integer NOT NULL DEFAULT 0,
	"ValmevioAccountId" uuid,
	"ValmevioOwnerId" uuid,
	"IsActive" boolean NOT NULL DEFAULT false
);

CREATE TABLE "ValmevioDocumentTypesMapping" (
	"Id" uuid PRIMARY KEY,
	"DocumentTypeInDiadocValue" text,
	"DocumentTypeInBPMStudioId" uuid
);

CREATE TABLE "ValmevioFileSignature" (
	"Id" uuid PRIMARY KEY,
	"FileId" uuid,
	"Data" bytea,
	"Base64Data" text,
	"PowerOfAttorneyId" uuid,
	"IsExported" boolean NOT NULL DEFAULT false
);

CREATE TABLE "ValmevioPowerOfAttorney" (
	"Id" uuid PRIMARY KEY,
	"Name" text,
	"PowerOfAttorneyId" uuid,
	"IsCanUse" boolean NOT NULL DEFAULT false,
	"IsVerified" boolean NOT NULL DEFAULT false
);

CREATE TABLE "ValmevioPowerOfAttorneyFile" (
	"Id" uuid PRIMARY KEY,
	"ValmevioPowerOfAttorneyId" uuid,
	"Name" text,
	"Data" bytea,
	"Size" integer NOT NULL DEFAULT 0
);
