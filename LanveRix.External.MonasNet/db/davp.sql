-- Schema of the two databases the Monas provider uses (SQL Server), with the rows the code
-- expects: the navigatorDb version row (5.0.0) and the workflow states 1 to 5.
CREATE DATABASE davp
GO
CREATE DATABASE davp_archive
GO
USE davp
GO
CREATE FUNCTION dbo.Hex (@value int) RETURNS nvarchar(8) AS BEGIN RETURN FORMAT(@value, 'X') END
GO
CREATE TABLE davp.dbo.[variables] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [title] nvarchar(100) NOT NULL,
    [text] nvarchar(255) NULL,
    [val1] nvarchar(255) NULL,
    [val2] nvarchar(255) NULL,
    [val3] nvarchar(255) NULL
)
CREATE TABLE davp.dbo.[NavigatorDrivers] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [Name] nvarchar(100) NOT NULL,
    [Password] nvarchar(100) NOT NULL,
    [State] int NOT NULL DEFAULT 1,
    [StateTime] datetime NULL,
    [Active] bit NOT NULL DEFAULT 1,
    [Object] nvarchar(50) NULL,
    [EventId] int NULL,
    [GSM] bit NOT NULL DEFAULT 0,
    [GPS] bit NOT NULL DEFAULT 0,
    [LoggedIn] bit NOT NULL DEFAULT 0
)
CREATE TABLE davp.dbo.[NavigatorEvents] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [MonasEventId] int NOT NULL,
    [AssignedDriverId] int NOT NULL,
    [TimeOfAssignment] datetime NOT NULL DEFAULT (GETDATE())
)
CREATE TABLE davp.dbo.[NavigatorStates] (
    [id] int NOT NULL PRIMARY KEY,
    [Name] nvarchar(100) NULL,
    [Priority] int NOT NULL DEFAULT 1,
    [Text] nvarchar(255) NULL,
    [Time] int NOT NULL DEFAULT 0
)
CREATE TABLE davp.dbo.[NavigatorNotes] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [text] nvarchar(255) NULL,
    [position] int NULL
)
CREATE TABLE davp.dbo.[NavigatorZones] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [name] nvarchar(100) NULL
)
CREATE TABLE davp.dbo.[NavigatorZonePoints] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [zoneid] int NOT NULL,
    [latitude] float NULL,
    [longitude] float NULL,
    [position] int NOT NULL
)
CREATE TABLE davp.dbo.[NavigatorZoneRelations] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [driverid] int NOT NULL,
    [zoneid] int NOT NULL
)
CREATE TABLE davp.dbo.[cities] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [name] nvarchar(100) NULL
)
CREATE TABLE davp.dbo.[objects] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [receivernr] nvarchar(10) NULL,
    [linenr] nvarchar(10) NULL,
    [objectid] int NULL,
    [groupid] int NULL,
    [name] nvarchar(100) NULL,
    [address] nvarchar(255) NULL,
    [city] int NULL,
    [latitude] float NULL,
    [longitude] float NULL,
    [notes] nvarchar(1000) NULL
)
CREATE TABLE davp.dbo.[objecttypenames] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [name] nvarchar(100) NULL
)
CREATE TABLE davp.dbo.[objecttypes] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [objectid] int NOT NULL,
    [typeid] int NOT NULL
)
CREATE TABLE davp.dbo.[objectimages] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [objectid] int NOT NULL,
    [imagename] nvarchar(255) NULL,
    [image] varbinary(max) NULL
)
CREATE TABLE davp.dbo.[corresppersons] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [objectid] int NOT NULL,
    [name] nvarchar(100) NULL
)
CREATE TABLE davp.dbo.[events] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [objectdbid] int NULL,
    [eventname] nvarchar(100) NULL
)
CREATE TABLE davp.dbo.[driverReactionTimes] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [objectDbId] int NOT NULL,
    [reactionTime] int NOT NULL,
    [isDefault] nvarchar(3) NOT NULL DEFAULT 'No',
    [rangeStart] nvarchar(5) NULL,
    [rangeEnd] nvarchar(5) NULL
)
CREATE TABLE davp_archive.dbo.[NavigatorEvents] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [MonasEventId] int NOT NULL,
    [AssignedDriverId] int NOT NULL,
    [TimeOfAssignment] datetime NOT NULL
)
CREATE TABLE davp_archive.dbo.[NavigatorDriverGPS] (
    [Id] int IDENTITY(1,1) PRIMARY KEY,
    [TimeOfRecord] datetime NULL,
    [Time] datetime NULL,
    [Latitude] float NULL,
    [Longitude] float NULL,
    [Heading] real NULL,
    [Speed] real NULL,
    [Altitude] real NULL,
    [DriverId] int NOT NULL
)
INSERT INTO davp.dbo.[variables] ([title], [text], [val1], [val2]) VALUES ('navigatorDbVersion', '5', '0', '0')
INSERT INTO davp.dbo.[NavigatorStates] ([id], [Name], [Priority], [Text], [Time]) VALUES (1, 'Idle', 1, '', 0)
INSERT INTO davp.dbo.[NavigatorStates] ([id], [Name], [Priority], [Text], [Time]) VALUES (2, 'Received', 5, '', 30)
INSERT INTO davp.dbo.[NavigatorStates] ([id], [Name], [Priority], [Text], [Time]) VALUES (3, 'Moving to object', 5, '', 600)
INSERT INTO davp.dbo.[NavigatorStates] ([id], [Name], [Priority], [Text], [Time]) VALUES (4, 'Arrived at object', 5, '', 300)
INSERT INTO davp.dbo.[NavigatorStates] ([id], [Name], [Priority], [Text], [Time]) VALUES (5, 'Confirm completion', 5, '', 0)
GO
