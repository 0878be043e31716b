/*
 * Keeps process-wide SQL text for the navigator tables in the davp database and their archive
 * copies in davp_archive, plus a mutable DriverCount starting at 1. Callers supply the @-named
 * parameters each query uses. Several queries hinge on NavigatorDrivers.EventId, the driver's
 * current NavigatorEvents row. Events assigned to a driver form a queue ordered by
 * TimeOfAssignment, and the current one is finished by archiving or cancelled by deletion.
 */
namespace LanveRix.External.MonasNet
{
    public static class Globals
    {
        public static int DriverCount = 1;

        public static string Query_GetStateTime =
                @"
SELECT DDRT.[reactionTime], DDRT.[isDefault] FROM davp.dbo.[NavigatorDrivers] ND
    LEFT JOIN davp.dbo.[NavigatorEvents] NE ON NE.[id] = ND.[EventId]
    LEFT JOIN davp.dbo.[events] DE ON DE.[id] = NE.[MonasEventId]
    LEFT JOIN davp.dbo.[driverReactionTimes] DDRT ON DDRT.[objectDbId] = DE.[objectdbid]
WHERE ND.[id] = @NavigatorDriver AND
    (
        ( @Time >= DDRT.[rangeStart] AND @Time <= DDRT.[rangeEnd] )
    OR
        ( DDRT.[isDefault] = 'Yes' )
    )
";

        /// <summary>
        /// No WHERE clause: clears GSM and GPS for every driver.
        /// </summary>
        public static string Query_LogOffAllDrivers = "UPDATE davp.dbo.[NavigatorDrivers] SET [GSM] = 0, [GPS] = 0";
        public static string Query_SetGsmState = "UPDATE davp.dbo.[NavigatorDrivers] SET [GSM] = @State WHERE [Id] = @NavigatorDriver";
        public static string Query_SetGpsState = "UPDATE davp.dbo.[NavigatorDrivers] SET [GPS] = @State WHERE [Id] = @NavigatorDriver";
        public static string Query_SaveGPS = @"
INSERT INTO davp_archive.dbo.[NavigatorDriverGPS] ([Time], [Latitude], [Longitude], [Heading], [Speed], [Altitude], [DriverId])
VALUES (@Time, @Latitude, @Longitude, @Heading, @Speed, @Altitude, @DriverId)
";

        /// <summary>
        /// Yields a row only when the driver's current event is also assigned to that driver.
        /// </summary>
        public static readonly string Query_GetMonasEventIdByDriverEvent = @"
SELECT NE.[MonasEventId] FROM davp.dbo.[NavigatorEvents] NE
    LEFT JOIN davp.dbo.[NavigatorDrivers] ND ON ND.[id] = @NavigatorDriver
WHERE NE.[AssignedDriverId] = ND.[id] AND NE.[id] = ND.[EventId]";

        /// <summary>
        /// Returns no id; Query_GetNavigatorEventIdByMonasAndDriver finds the row by the same pair
        /// and returns one row per matching insert.
        /// </summary>
        public static readonly string Query_AddNewNavigatorEvent = @"
INSERT INTO davp.dbo.[NavigatorEvents] ([MonasEventId], [AssignedDriverId]) 
VALUES (@MonasEvent, @NavigatorDriver)";

        public static readonly string Query_GetNavigatorEventIdByMonasAndDriver = @"
SELECT [id] FROM davp.dbo.[NavigatorEvents] 
WHERE [MonasEventId] = @MonasEvent AND [AssignedDriverId] = @NavigatorDriver";

        public static string Query_SetNewNavigatorEventIDForDriver = @"
UPDATE davp.dbo.[NavigatorDrivers] SET [EventId] = @NavigatorEvent WHERE [id] = @NavigatorDriver";


        public static readonly string Query_GetObjectImages = @"
SELECT [id], [imagename], [image] FROM davp.dbo.[objectimages] WHERE [objectid] = @ObjectID";

        /// <summary>
        /// Moves the driver's current event row into the archive with its id kept, using OUTPUT
        /// INTO while IDENTITY_INSERT is on; NavigatorDrivers.EventId is left unchanged, and a NULL
        /// EventId deletes nothing.
        /// </summary>
        public static readonly string Query_FinishEvent = @"
SET IDENTITY_INSERT davp_archive.dbo.[NavigatorEvents] ON

DECLARE @EventId int
SET @EventId = (SELECT [EventId] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = @NavigatorDriver)

DELETE FROM davp.dbo.[NavigatorEvents]
OUTPUT 
    DELETED.[id],
    DELETED.[MonasEventId],
    DELETED.[AssignedDriverId],
    DELETED.[TimeOfAssignment]
INTO davp_archive.dbo.[NavigatorEvents] ([id], [MonasEventId], [AssignedDriverId], [TimeOfAssignment])
WHERE [id] = @EventId

SET IDENTITY_INSERT davp_archive.dbo.[NavigatorEvents] OFF";


        public static readonly string Query_GetAllStates = @"SELECT * FROM davp.dbo.[NavigatorStates]";

        public static readonly string Query_GetNavigatorEventIdByDriver = @"
SELECT [EventId] from davp.dbo.[NavigatorDrivers] WHERE [id] = @NavigatorDriver";

        public static readonly string Query_GetNavigatorEventIdsByDriver = @"
SELECT [Id] from davp.dbo.[NavigatorEvents] WHERE [AssignedDriverId] = @NavigatorDriver";

        public static readonly string Query_SetNewEventID = @"UPDATE davp.dbo.[NavigatorDrivers] SET [EventID] = @NewID WHERE [id] = @NavigatorDriver";

        /// <summary>
        /// Lists the driver's assigned events other than the current one, oldest assignment first;
        /// when EventID is NULL every assigned event qualifies.
        /// </summary>
        public static readonly string Query_GetFirstQueueEventID = @"
SELECT NE.[id] AS 'EventID', NE.[MonasEventId] AS 'MonasID' FROM davp.dbo.[NavigatorDrivers] ND
JOIN davp.dbo.[NavigatorEvents] NE ON NE.[AssignedDriverId] = ND.[id] AND (ND.[EventID] IS NULL OR NE.[id] <> ND.[EventID])
WHERE ND.[id] = @NavigatorDriver
ORDER BY NE.[TimeOfAssignment]";

        /// <summary>
        /// Returns only the driver's current event, since ND must match both the assignment and
        /// EventId. NavigatorStates rows 2, 3 and 4 are joined as constants to supply confirmation,
        /// moving and arrival times. ObjectID shows '_' in receiver and line as '?' and adds hex
        /// object and group ids. The LEFT JOINs to objecttypes yield one row per type entry of the
        /// object.
        /// </summary>
        public static readonly string Query_GetEntity = @"
SELECT DO.[id]
    , REPLACE(DO.[receivernr], '_', '?') + ' - ' + REPLACE(DO.[linenr], '_', '?') + ' - ' + davp.dbo.Hex(DO.[objectid]) + ' - ' + davp.dbo.Hex(DO.[groupid]) 'ObjectID'
    , DE.[eventname] 'TypeName'
    , DO.[name] 'ObjectName'
    , DO.[address]
    , DC.[name] 'CityName'
    , DO.[latitude]
    , DO.[longitude]
    , NSC.[Time] AS 'ConfirmationTime'
    , NSF.[Time] AS 'ArrivedTime'
    , NSM.[Time] AS 'MovingTime'
    , ND.[id] AS 'DriverID'
    , NE.[MonasEventId] AS 'EventDbId'
    , DO.notes AS 'ObjectNotes'
FROM davp.dbo.[NavigatorEvents] NE
    LEFT JOIN davp.dbo.[NavigatorDrivers] ND ON ND.[id] = NE.[AssignedDriverId] AND ND.[EventId] = NE.[id]
    LEFT JOIN davp.dbo.[events] DE ON DE.[id] = NE.[MonasEventId]
    LEFT JOIN davp.dbo.[objects] DO ON DO.[id] = DE.[objectdbid]
    LEFT JOIN davp.dbo.[cities] DC ON DC.[id] = DO.[city]
    LEFT JOIN davp.dbo.[objecttypes] DOT ON DOT.[objectid] = DO.[id]
    LEFT JOIN davp.dbo.[objecttypenames] DTN ON DTN.[id] = DOT.[typeid]
    LEFT JOIN davp.dbo.[NavigatorStates] NSC ON NSC.[id] = 2
    LEFT JOIN davp.dbo.[NavigatorStates] NSM ON NSM.[id] = 3
    LEFT JOIN davp.dbo.[NavigatorStates] NSF ON NSF.[id] = 4
WHERE ND.[id] IS NOT NULL AND DE.[id] IS NOT NULL AND ND.[Name] = @DriverName
";

        /// <summary>
        /// Only relations whose driver and zone both exist.
        /// </summary>
        public static readonly string Query_GetAssignedZones = @"
SELECT
    ND.[name] AS 'DriverName',
    NZR.[zoneid] AS 'ZoneID',
    NZ.[name] AS 'ZoneName'
FROM davp.dbo.[NavigatorZoneRelations] NZR
    LEFT JOIN davp.dbo.[NavigatorDrivers] ND ON ND.[id] = NZR.[driverid]
    LEFT JOIN davp.dbo.[NavigatorZones] NZ ON NZ.[id] = NZR.[zoneid]
WHERE ND.[id] IS NOT NULL AND NZ.[id] IS NOT NULL";

        /// <summary>
        /// Points of all related zones come in one list ordered by position, so rows must be
        /// grouped by ZoneID.
        /// </summary>
        public static readonly string Query_GetAssignedZonePoints = @"
SELECT
    NZP.[zoneid] AS 'ZoneID',
    NZP.[latitude],
    NZP.[longitude]
FROM davp.dbo.[NavigatorZonePoints] NZP
WHERE NZP.[zoneid] IN (SELECT [zoneid] FROM davp.dbo.[NavigatorZoneRelations])
ORDER BY NZP.[position]";

        /// <summary>
        /// Both columns come from the driver's newest stored GPS row, the one with the highest Id.
        /// </summary>
        public static readonly string Query_GetLastDriverPositions = @"
SELECT ND.[Name],
(SELECT TOP 1 [Latitude] FROM davp_archive.dbo.[NavigatorDriverGPS] WHERE [DriverId] = ND.[id] ORDER BY [Id] DESC) AS 'Latitude',
(SELECT TOP 1 [Longitude] FROM davp_archive.dbo.[NavigatorDriverGPS] WHERE [DriverId] = ND.[id] ORDER BY [Id] DESC) AS 'Longitude'
 FROM davp.dbo.[NavigatorDrivers] ND";

        /// <summary>
        /// Both zone timeouts come from the same 'drivertimeouts' row: returned uses val2,
        /// did-not-return uses val1.
        /// </summary>
        public static readonly string Query_GetDriverReturnedToZoneEvent = @"
SELECT [val2] AS 'timeout' FROM davp.dbo.[variables]
WHERE [title] = 'drivertimeouts'";

        public static readonly string Query_GetDriverDidNotReturnToZoneEvent = @"
SELECT [val1] AS 'timeout' FROM davp.dbo.[variables]
WHERE [title] = 'drivertimeouts'";

        /// <summary>
        /// Motion start reads text and val1, motion end val2 and val3, of the 'detectDriverMotion'
        /// row.
        /// </summary>
        public static readonly string Query_GetDriverMotionStartSettings = @"
SELECT [text] AS 'enabled', [val1] AS 'distance' FROM davp.dbo.[variables] WHERE [title] = 'detectDriverMotion'";

        public static readonly string Query_GetDriverMotionEndSettings = @"
SELECT [val2] AS 'enabled', [val3] AS 'distance' FROM davp.dbo.[variables] WHERE [title] = 'detectDriverMotion'";

        /// <summary>
        /// MonasEventId is NULL for drivers with no current event.
        /// </summary>
        public static readonly string Query_GetAllDriverData = @"
SELECT ND.*, NE.[MonasEventId] FROM davp.dbo.[NavigatorDrivers] ND
    LEFT JOIN davp.dbo.[NavigatorEvents] NE ON NE.[id] = ND.[EventId]";

        public static readonly string Query_GetAllNotes = @"
SELECT [id], [text], [position] FROM davp.dbo.[NavigatorNotes] ORDER BY [position]";


        /// <summary>
        /// Deletes without archiving, unlike Query_FinishEvent.
        /// </summary>
        public static readonly string Query_CancelEvent = @"DELETE FROM davp.dbo.[NavigatorEvents] WHERE [id] = @EventID";

        /// <summary>
        /// The Monas event of the navigator event, if it still exists.
        /// </summary>
        public static readonly string Query_GetMonasEventId = @"SELECT DE.[id] FROM davp.dbo.events DE
JOIN davp.dbo.NavigatorEvents NE ON NE.[MonasEventId] = DE.[id] AND NE.[id] = @EventID";
    }
}
