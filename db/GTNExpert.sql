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
