-- The tables and columns of the GTNExpert database that the service's jobs use.
CREATE TABLE [dbo].[DbVersionSet] (
    [Id] BIGINT NOT NULL PRIMARY KEY,
    [RegionCode] INT NULL,
    [ComputerService] NVARCHAR(255) NULL
);

CREATE TABLE [dbo].[RegionOptionSet] (
    [Id] BIGINT NOT NULL PRIMARY KEY,
    [ValueData] NVARCHAR(MAX) NULL
);

CREATE TABLE [dbo].[WindowsGTNExpertServiceState] (
    [Id] BIGINT NOT NULL PRIMARY KEY,
    [XML] NVARCHAR(MAX) NULL
);

CREATE TABLE [dbo].[InspectorateSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Code] INT NOT NULL,
    [Name] NVARCHAR(255) NULL,
    [INN] NVARCHAR(12) NULL,
    [KPP] NVARCHAR(9) NULL,
    [LongPrintName] NVARCHAR(500) NULL,
    [OGRN] NVARCHAR(15) NULL
);

CREATE TABLE [dbo].[InspectorSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Surname] NVARCHAR(100) NULL,
    [Firstname] NVARCHAR(100) NULL,
    [Middlename] NVARCHAR(100) NULL,
    [Inspectorate_Id] BIGINT NULL
);

CREATE TABLE [dbo].[NetMachineSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [NetNumber] INT NOT NULL,
    [MachineName] NVARCHAR(255) NULL,
    [Inspectorate_Id] BIGINT NULL,
    [User_Id] BIGINT NULL
);

CREATE TABLE [dbo].[NotificationSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Inspectorate_Id] BIGINT NULL,
    [Inspector_Id] BIGINT NULL,
    [Text] NVARCHAR(MAX) NULL,
    [NotificationType_Id] INT NOT NULL,
    [NotificationTypeForGrouping_Id] INT NOT NULL,
    [CreationDate] DATETIME NOT NULL
);

CREATE TABLE [dbo].[OptionTypeSet] (
    [Id] BIGINT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(500) NULL
);

CREATE TABLE [dbo].[AdministrativeViolationViewSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Inspectorate_Id] BIGINT NULL,
    [Person_Id] BIGINT NULL,
    [PersonName] NVARCHAR(500) NULL,
    [ResolutionSerieNumber] NVARCHAR(50) NULL,
    [FineSum] DECIMAL(18,2) NULL,
    [MaxPerfomanceDate] DATETIME NULL,
    [IsPaid] BIT NOT NULL
);

CREATE TABLE [dbo].[EPGUStatementViewSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PguId] NVARCHAR(50) NULL,
    [Inspectorate] INT NOT NULL,
    [ServiceGroup] INT NOT NULL,
    [ServiceCodeName] NVARCHAR(500) NULL,
    [FullName] NVARCHAR(500) NULL,
    [LeftImplementationPeriod] INT NULL
);

CREATE TABLE [dbo].[SMEVQuestionSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Type] NVARCHAR(100) NULL,
    [QueryDate] DATETIME NOT NULL,
    [IsGotResult] BIT NOT NULL,
    [ResultText] NVARCHAR(MAX) NULL,
    [ShortResultText] NVARCHAR(500) NULL,
    [Inspector_Id] BIGINT NULL,
    [IsNotified] BIT NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[AttractionViewSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Inspectorate_Id] BIGINT NULL,
    [Person_Id] BIGINT NULL,
    [PersonName] NVARCHAR(500) NULL,
    [AttractionType] NVARCHAR(255) NULL,
    [AttractionMark] NVARCHAR(255) NULL,
    [WorkNumber] NVARCHAR(100) NULL,
    [AttractionGrz] NVARCHAR(50) NULL,
    [TechnicalEndCheckupDate] DATETIME NULL,
    [DateEndRegistration] DATETIME NULL,
    [DateEndPlacement] DATETIME NULL,
    [CurrentCertificateEndDate] DATETIME NULL,
    [DateSuspension] DATETIME NULL
);

CREATE TABLE [dbo].[PersonSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(500) NULL,
    [BirthDate] DATETIME NULL,
    [Snils] NVARCHAR(14) NULL
);

CREATE TABLE [dbo].[CarSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Mark] NVARCHAR(255) NULL,
    [CarName] NVARCHAR(255) NULL,
    [WorkNumber] NVARCHAR(100) NULL,
    [IssuedGrz] NVARCHAR(50) NULL,
    [Person_Id] BIGINT NULL,
    [Inspectorate_Id] BIGINT NULL,
    [RegistrationDate] DATETIME NULL,
    [RegistrationEndDate] DATETIME NULL,
    [DeregistrationDate] DATETIME NULL,
    [TechnicalEndCheckupDate] DATETIME NULL,
    [OdopmSendDate] DATETIME NULL
);

CREATE VIEW [dbo].[CarViewSet] AS
SELECT c.[Id], c.[Id] AS [Car_Id], c.[Person_Id], c.[Inspectorate_Id], i.[Code] AS [InspectorateCode], p.[Name] AS [PersonName],
    c.[Mark], c.[CarName], c.[WorkNumber], c.[IssuedGrz], c.[RegistrationDate], c.[RegistrationEndDate], c.[DeregistrationDate],
    c.[TechnicalEndCheckupDate]
FROM [dbo].[CarSet] c
LEFT JOIN [dbo].[PersonSet] p ON p.[Id] = c.[Person_Id]
LEFT JOIN [dbo].[InspectorateSet] i ON i.[Id] = c.[Inspectorate_Id];

CREATE TABLE [dbo].[DeregistrationReasonSet] (
    [Id] BIGINT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(255) NULL
);

CREATE TABLE [dbo].[CarDeregistrationOperationSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Car_Id] BIGINT NOT NULL,
    [DeregistrationReason_Id] BIGINT NULL,
    [Inspector_Id] BIGINT NOT NULL,
    [OperationDate] DATETIME NOT NULL,
    [Person_Id] BIGINT NULL,
    [OperationType_Id] BIGINT NOT NULL,
    [Note] NVARCHAR(MAX) NULL
);

CREATE TABLE [dbo].[CertificateIssueOperationSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Person_Id] BIGINT NULL,
    [Inspectorate_Id] BIGINT NULL,
    [Serie] NVARCHAR(10) NULL,
    [Number] NVARCHAR(20) NULL,
    [Categories] NVARCHAR(100) NULL,
    [IssueDate] DATETIME NULL,
    [EndDate] DATETIME NULL
);

CREATE VIEW [dbo].[vwRegisterCertificate] AS
SELECT o.[Id], o.[Person_Id], p.[Name] AS [Fullname], p.[BirthDate], o.[Inspectorate_Id], o.[Serie], o.[Number], o.[Categories],
    o.[IssueDate], o.[EndDate]
FROM [dbo].[CertificateIssueOperationSet] o
LEFT JOIN [dbo].[PersonSet] p ON p.[Id] = o.[Person_Id];

CREATE TABLE [dbo].[GEPSMessageSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Type] NVARCHAR(50) NOT NULL,
    [Object_Id] BIGINT NOT NULL,
    [EventDate] DATETIME NULL,
    [SMEVQuestion_Id] BIGINT NULL,
    [SendDate] DATETIME NOT NULL,
    [Status] NVARCHAR(500) NULL
);

CREATE TABLE [dbo].[SMEVLogSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Date] DATETIME NOT NULL,
    [Type] NVARCHAR(100) NULL,
    [Message] NVARCHAR(MAX) NULL
);

CREATE TABLE [dbo].[EPGUStatementStatusSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PguId] NVARCHAR(50) NULL,
    [Status] INT NULL,
    [StatusChangeDate] DATETIME NULL,
    [PackageId] NVARCHAR(100) NULL
);

CREATE TABLE [dbo].[USMTInformationMessageSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [EventType_Id] BIGINT NULL,
    [Content] NVARCHAR(MAX) NULL,
    [IsSent] BIT NOT NULL DEFAULT 0,
    [USMTDeletedRecords_Id] BIGINT NULL,
    [USMTObject_Id] BIGINT NULL,
    [PguId] NVARCHAR(50) NULL,
    [Answer] NVARCHAR(MAX) NULL,
    [IsFound] BIT NULL
);

CREATE TABLE [dbo].[USMTDeletedRecordsSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ObjectType] NVARCHAR(50) NOT NULL,
    [Object_Id] BIGINT NOT NULL,
    [Reason] NVARCHAR(500) NULL,
    [IsAutomatic] BIT NOT NULL,
    [CreateDate] DATETIME NOT NULL,
    [Status] INT NOT NULL
);

CREATE TABLE [dbo].[USMTCarRestrictionAboutRegistrationSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Status] INT NOT NULL
);

CREATE TABLE [dbo].[USMTWrittenOrStealingSpecialDocumentSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Status] INT NOT NULL
);

CREATE TABLE [dbo].[USMTUnavailableDocumentsSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Status] INT NOT NULL
);

CREATE TABLE [dbo].[USMTExcludeDateFromTheRegistrySet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Status] INT NOT NULL
);

-- Records sent to USMT by the scheduled upload; ObjectType is Car, TempRegistration, AdmPractice, Certificate, TempCertificate or SpecialDocument.
CREATE TABLE [dbo].[USMTUploadSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ObjectType] NVARCHAR(50) NOT NULL,
    [Object_Id] BIGINT NOT NULL,
    [UploadDate] DATETIME NOT NULL,
    [IsConfirmed] BIT NOT NULL
);

-- More tables the upload reads (with CarSet, AdministrativeViolationViewSet, CertificateIssueOperationSet); it sends every column.
CREATE TABLE [dbo].[TemporaryRegistrationSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Car_Id] BIGINT NULL
);

CREATE TABLE [dbo].[TempCertificateSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Number] NVARCHAR(50) NULL
);

CREATE TABLE [dbo].[SpecialDocumentSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Number] NVARCHAR(50) NULL
);

CREATE TABLE [dbo].[EPGUCarRegistrationStatementSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PguId] NVARCHAR(50) NULL,
    [RequestResultUSMT] NVARCHAR(MAX) NULL,
    [RequestStatusCodeUSMT] INT NULL
);

CREATE TABLE [dbo].[EPGUCertificateIssueStatementSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PguId] NVARCHAR(50) NULL,
    [RequestResultUSMT] NVARCHAR(MAX) NULL,
    [RequestStatusCodeUSMT] INT NULL
);

-- The SMEV service stand-in (stubs/SmevService): the answers put in for it, and the calls it got.
CREATE TABLE [dbo].[SmevServiceAnswerSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Operation] NVARCHAR(100) NOT NULL,
    [Name] NVARCHAR(255) NULL,
    [Text] NVARCHAR(MAX) NULL,
    [Question_Id] BIGINT NULL,
    [Fault] BIT NOT NULL DEFAULT 0,
    [IsSent] BIT NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[SmevServiceCallSet] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Operation] NVARCHAR(100) NOT NULL,
    [Arguments] NVARCHAR(MAX) NULL,
    [CallDate] DATETIME NOT NULL
);
