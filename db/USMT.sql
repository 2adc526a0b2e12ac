-- The tables of the USMT database (UsmtDatabaseName) that the service writes and reads.
-- Information messages from the regions.
CREATE TABLE [dbo].[InformationMessage] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [RegionCode] INT NOT NULL,
    [RegionMessage_Id] BIGINT NOT NULL,
    [EventType_Id] BIGINT NOT NULL,
    [Content] NVARCHAR(MAX) NULL,
    [ReceiveDate] DATETIME NOT NULL
);

-- USMT's answers to them; the region marks an answer read when it takes it.
CREATE TABLE [dbo].[InformationMessageAnswer] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [RegionCode] INT NOT NULL,
    [RegionMessage_Id] BIGINT NOT NULL,
    [Content] NVARCHAR(MAX) NULL,
    [IsFound] BIT NOT NULL,
    [IsRead] BIT NOT NULL DEFAULT 0
);

-- Records uploaded by the regions, as XML of their columns.
CREATE TABLE [dbo].[UploadedRecord] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [RegionCode] INT NOT NULL,
    [ObjectType] NVARCHAR(50) NOT NULL,
    [Object_Id] BIGINT NOT NULL,
    [Data] NVARCHAR(MAX) NULL,
    [UploadDate] DATETIME NOT NULL
);
