/*
 * Wraps one SQL Server connection to the davp database and provides the reads and writes a
 * driver-navigation service needs. These cover driver records, state definitions, event notes,
 * event assignment and queueing, GPS storage, zone geometry, and several timeout and distance
 * settings. A caller stores server, user name and password, calls ApplySettings to rebuild the
 * connection string, then calls Connect. LoadDrivers, LoadStates, LoadNotes and ReloadSingleDriver
 * return at once while FConnected is false. Every member that queries the connection, except
 * IsVersionCorrect and ReloadSingleDriver, first takes the static FCS lock, so database calls from
 * different threads run one at a time. Most members swallow exceptions and signal failure through
 * a default result such as 0, an empty string, false or an unchanged collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Linq;

using LanveRix.Data;

using Translator;

namespace LanveRix.External.MonasNet
{
    /// <summary>
    /// Each instance owns its own connection and credentials but shares the single FCS lock with
    /// every other instance, so two managers never query at the same moment either.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Static, so shared by all instances. C# lock is reentrant on the same thread, so a locked
        /// method can call another locking member, as LoadDrivers does with SaveDriverState and
        /// LogOffAllDrivers, without blocking itself.
        /// </summary>
        private static Object FCS = new Object();
        /// <summary>
        /// Builds the expected schema version as common.server.events. While the server and events
        /// parts hold 0, since nothing here assigns them, the result is "5.0.0", and
        /// IsVersionCorrect compares it as text with the version stored in the database.
        /// </summary>
        private string DatabaseVersion()
        {
            return FCommonDatabaseVersion.ToString() + "." +
                   FServerDatabaseVersion.ToString() + "." +
                   FEventsDatabaseVersion.ToString();
        }
        private short FServerDatabaseVersion;
        /// <summary>
        /// First of the three dot-separated numbers of the expected version.
        /// </summary>
        private short FCommonDatabaseVersion = 5;
        private short FEventsDatabaseVersion;
        /// <summary>
        /// Compared with the row counter in IsVersionCorrect.
        /// </summary>
        private short FVersionLayersSupported = 1;
        /// <summary>
        /// The one connection every query in this class runs on; its StateChange event keeps
        /// FConnected in step with it.
        /// </summary>
        private SqlConnection FMSConnection;
        /// <summary>
        /// Server, user name and password only reach the connection when MakeConnectionString runs
        /// inside ApplySettings; storing them alone leaves the live connection unchanged.
        /// </summary>
        private string FServer;
        private string FUserName;
        private string FPassword;
        /// <summary>
        /// Gate checked by LoadDrivers, LoadStates, LoadNotes and ReloadSingleDriver. It is set
        /// both by the StateChange handler and directly by Connect.
        /// </summary>
        private bool FConnected;
        /// <summary>
        /// Creates the connection without a connection string, so Connect returns false until
        /// ApplySettings has supplied one. Subscribing to StateChange here, before any Open, means
        /// every later state change updates FConnected.
        /// </summary>
        public DatabaseManager()
        {
            FMSConnection = new SqlConnection();
            FMSConnection.StateChange += FMSConnection_StateChange;
            FConnected = false;
        }

        /// <summary>
        /// Only Open sets the flag and only Closed or Broken clear it; intermediate states such as
        /// Connecting, Executing or Fetching leave it as it was.
        /// </summary>
        private void FMSConnection_StateChange(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Open) 
                FConnected = true;
            else if (e.CurrentState == ConnectionState.Closed || e.CurrentState == ConnectionState.Broken)
                FConnected = false;
        }
        /// <summary>
        /// Reads the first row whose title starts with navigatorDb and builds "text.val1.val2",
        /// writing 0 for each NULL column, then requires an exact string match with
        /// DatabaseVersion. Example: text 5, val1 0, val2 NULL gives "5.0.0", which matches while
        /// the expected version is 5.0.0. No row, or any error while reading, leaves the string
        /// empty and the method returns false.
        /// </summary>
        public bool IsVersionCorrect()
        {
            var LQuery = new SqlCommand("SELECT text, val1, val2, val3 FROM davp.dbo.variables WHERE title like 'navigatorDb%'");
            String LVersion = "";
            try
            {
                // Uses the shared connection as it stands. If Connect has not opened it,
                // ExecuteReader throws and the empty catch leaves LVersion empty, which fails the
                // comparison.
                LQuery.Connection = FMSConnection;
                using (SqlDataReader QResult = LQuery.ExecuteReader())
                {
                    Int32 LRecordCount = 0;
                    if (QResult.Read())
                    {
                        LRecordCount++;
                        if (LRecordCount > FVersionLayersSupported) return false;
                        if (Convert.IsDBNull(QResult["text"])) LVersion = "0";
                        else LVersion = QResult["text"].ToString();
                        if (Convert.IsDBNull(QResult["val1"])) LVersion += ".0";
                        else LVersion += "." + QResult["val1"].ToString();
                        if (Convert.IsDBNull(QResult["val2"])) LVersion += ".0";
                        else LVersion += "." + QResult["val2"].ToString();
                    }
                }
            }
            catch
            {
                
            }
            // The comparison is on text, so "5.0.0" and "5.00.0" count as different even though
            // the numbers agree.
            if (!LVersion.Equals(DatabaseVersion()))
                return false;
            else
                return true;
        }
        /// <summary>
        /// Opens the connection only when it is not already open, so a repeated call just returns
        /// true. Any failure, including a missing connection string, returns false. FConnected is
        /// also set directly here, so it is correct even when no StateChange event fires because
        /// the connection was already open.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (FMSConnection.State != ConnectionState.Open) FMSConnection.Open();
            }
            catch
            {
                FConnected = false;
                return false;
            }
            FConnected = true;
            return true;
        }
        /// <summary>
        /// Always targets the davp catalog with SQL authentication. MultipleActiveResultSets allows
        /// a second command on this connection while a reader is still open. Server, user name and
        /// password are inserted into the string exactly as stored.
        /// </summary>
        private String MakeConnectionString()
        {
            return String.Format("Data Source={0};Initial Catalog=davp;User ID={1};Password={2};MultipleActiveResultSets=true", FServer, FUserName, FPassword);
        }
        /// <summary>
        /// SqlConnection accepts a new ConnectionString only while closed. So any connection not
        /// already Closed or Broken is closed first, given the new string, and reopened only if it
        /// was Open before. A connection that was closed stays closed and still needs Connect.
        /// Returns false if closing, assigning or reopening throws.
        /// </summary>
        private Boolean OnSettingsChanged()
        {
            try
            {
                // Captured before Close because Close changes State. Close also fires StateChange,
                // which clears FConnected, and a successful reopen sets it again.
                ConnectionState LOldState = FMSConnection.State;
                if (FMSConnection.State != ConnectionState.Closed && FMSConnection.State != ConnectionState.Broken) FMSConnection.Close();
                FMSConnection.ConnectionString = MakeConnectionString();
                // Reopens with the new credentials; a failure here leaves the connection closed
                // and FConnected false.
                if (LOldState == ConnectionState.Open) FMSConnection.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Only stores the value. A null argument throws from Equals, and ApplySettings must follow
        /// for the new server to reach the connection.
        /// </summary>
        public void SetServer(string AServer)
        {
            if (AServer.Equals(FServer)) return;
            FServer = AServer;
        }
        /// <summary>
        /// Same pattern as SetServer: the value is stored, must not be null, and takes effect on
        /// ApplySettings.
        /// </summary>
        public void SetUsername(string AUserName)
        {
            if (AUserName.Equals(FUserName)) return;
            FUserName = AUserName;
        }
        /// <summary>
        /// Same pattern as SetServer: the value is stored, must not be null, and takes effect on
        /// ApplySettings.
        /// </summary>
        public void SetPassword(string APassword)
        {
            if (APassword.Equals(FPassword)) return;
            FPassword = APassword;
        }
        /// <summary>
        /// Applies all three stored settings at once; false means rebuilding or reopening the
        /// connection failed.
        /// </summary>
        public bool ApplySettings()
        {
            return OnSettingsChanged();
        }
        /// <summary>
        /// Reconciles the caller's dictionary with the driver table in place. Entries whose ID was
        /// not loaded are removed, surviving entries keep their object and receive fresh field
        /// values, and unseen IDs are added as the new Driver objects. Some loaded drivers have
        /// their state reset and written back before the merge. If the dictionary is empty after
        /// removals, all drivers are logged off before the new ones are added. An exception during
        /// reading leaves the dictionary untouched.
        /// </summary>
        public void LoadDrivers(SortedDictionary<int, Driver> ADrivers)
        {
            if (!FConnected) return;

            // Held for the whole load, including the nested SaveDriverState and LogOffAllDrivers
            // calls, which take the same lock again on this thread.
            lock (FCS)
            try
            {
                // LLoadedDrivers holds every accepted row keyed by driver ID; LDriversToSave
                // collects only those whose state was changed below.
                Dictionary<int, Driver> LLoadedDrivers = new Dictionary<int, Driver>();
                List<Driver> LDriversToSave = new List<Driver>();
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetAllDriverData, FMSConnection))
                {
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        // Captured before the loop. ADrivers is not changed while reading, so this
                        // flag and the Count test further down see the same value.
                        Boolean LNoDriversFound = ADrivers.Count == 0;
                        while (LResult.Read())
                        {
                            // A limit of 0 loads nothing. Otherwise the check at the end of the
                            // loop stops once as many drivers as Globals.DriverCount are loaded,
                            // and later rows are never read. Example: a limit of 10 with 25
                            // qualifying rows keeps the first 10 in query order.
                            if (Globals.DriverCount == 0) break;
                            int LID = Convert.ToInt32(LResult["ID"]);
                            string LName = LResult["Name"].ToString();
                            // Rows with an empty name or password are never added, so they do not
                            // count toward the limit.
                            if (String.IsNullOrEmpty(LName)) continue;
                            string LPassword = LResult["Password"].ToString();
                            if (String.IsNullOrEmpty(LPassword)) continue;
                            int LState = Convert.ToInt32(LResult["State"]);
                            // A NULL Active reads as false, a NULL StateTime as DateTime.MinValue,
                            // a NULL MonasEventId as 0 and a NULL Object as empty. ID and State
                            // have no NULL check, and Convert.ToInt32 rejects DBNull.
                            bool LActive = !Convert.IsDBNull(LResult["Active"]) && Convert.ToBoolean(LResult["Active"]);
                            DateTime LStateTime = Convert.IsDBNull(LResult["StateTime"]) ? DateTime.MinValue : Convert.ToDateTime(LResult["StateTime"]);
                            int LMonasEventId = Convert.IsDBNull(LResult["MonasEventId"]) ? 0 : Convert.ToInt32(LResult["MonasEventId"]);
                            string LObject = Convert.IsDBNull(LResult["Object"]) ? "" : LResult["Object"].ToString();
                            // The object is filled from the raw row first; the state adjustments
                            // below change d after it is already in LLoadedDrivers, so the stored
                            // object carries the adjusted state.
                            Driver d = new Driver(LID, LPassword);
                            d.Name = LName;
                            d.State = LState;
                            d.Active = LActive;
                            d.ActualStateTime = LStateTime;
                            d.MonasEventId = LMonasEventId;
                            d.Object = LObject;
                            // A repeated ID makes Add throw. The outer catch then abandons the
                            // whole load before anything is merged or saved.
                            LLoadedDrivers.Add(LID, d);
                            Boolean Modified = false;
                            // Applies only when the caller's dictionary was empty at the start: a
                            // driver in state 5 is moved to state 4.
                            if (LNoDriversFound && LState == 5)
                            {
                                d.State = 4;
                                Modified = true;
                            }
                            // Also applies only to an empty dictionary, and runs after the check
                            // above. A driver with no linked event and a state below 6 is reset to
                            // 1, so a state-5 driver without an event ends at 1, not 4. Example:
                            // State 3 with MonasEventId 0 becomes 1 and is saved; State 6 with no
                            // event is left alone.
                            if (ADrivers.Count == 0 && LMonasEventId == 0 && LState < 6)
                            {
                                d.State = 1;
                                Modified = true;
                            }
                            if (Modified)
                            {
                                LDriversToSave.Add(d);
                            }
                            if (LLoadedDrivers.Count >= Globals.DriverCount) break;
                        }
                    }
                }
                // Runs after the reader's using blocks have closed it, so no reader is open on the
                // connection during these updates. Each save also stamps the current time as
                // StateTime in the database; the in-memory ActualStateTime still holds the value
                // read.
                foreach (Driver DriverToSave in LDriversToSave)
                {
                    SaveDriverState(DriverToSave.ID, DriverToSave.State);
                }
                // Keys are copied to a list first because removing from a SortedDictionary while
                // enumerating its Keys would throw.
                List<int> LDriverKeys = ADrivers.Keys.ToList();
                foreach (Int32 Key in LDriverKeys)
                {
                    if (!LLoadedDrivers.ContainsKey(Key))
                    {
                        // A driver missing from the loaded set is dropped from the caller's
                        // dictionary. This includes a driver beyond the DriverCount limit and one
                        // with an empty name or password.
                        ADrivers.Remove(Key);
                    }
                    else
                    {
                        // Fields are copied onto the caller's existing object instead of replacing
                        // it, so anyone holding a reference to that Driver sees the update.
                        Driver d = LLoadedDrivers[Key];
                        ADrivers[Key].Name = d.Name;
                        ADrivers[Key].Password = d.Password;
                        ADrivers[Key].Active = d.Active;
                        ADrivers[Key].State = d.State;
                        ADrivers[Key].ActualStateTime = d.ActualStateTime;
                        ADrivers[Key].MonasEventId = d.MonasEventId;
                        ADrivers[Key].Object = d.Object;
                    }
                }
                // True when the caller started empty or when every earlier driver has vanished
                // from the table. In both cases all drivers are logged off before the loaded ones
                // are added.
                Boolean NoNavigatorsWasActive = ADrivers.Count == 0;
                if (NoNavigatorsWasActive == true)
                {
                    LogOffAllDrivers();
                }
                // Adds the freshly built objects for IDs the caller did not have, including any
                // whose state was reset above.
                foreach (KeyValuePair<Int32, Driver> d in LLoadedDrivers)
                {
                    if (!ADrivers.ContainsKey(d.Value.ID))
                        ADrivers.Add(d.Value.ID, d.Value);
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Looks the driver up by database ID but matches the caller's dictionary by name. On a
        /// match it updates that entry's ID, password and state and returns the name. Otherwise it
        /// returns an empty string: when not connected, when no row exists, when the name or
        /// password is empty, when the name is absent from the dictionary, or on any error.
        /// </summary>
        public String ReloadSingleDriver(Int32 ADriverID, ref Dictionary<String, Driver> ADrivers)
        {
            if (!FConnected) return "";
            try
            {
                // SELECT * means the Name, Password and State columns must exist in
                // NavigatorDrivers; State has no NULL check.
                SqlCommand LQuery = new SqlCommand(@"SELECT * FROM davp.dbo.NavigatorDrivers WHERE [id] = @NavigatorDriver");
                LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                LQuery.Connection = FMSConnection;
                using (SqlDataReader LResult = LQuery.ExecuteReader())
                {
                    if (LResult.Read())
                    {
                        string LName = LResult["Name"].ToString();
                        if (String.IsNullOrEmpty(LName)) return "";
                        string LPassword = LResult["Password"].ToString();
                        if (String.IsNullOrEmpty(LPassword)) return "";
                        int LState = Convert.ToInt32(LResult["State"]);
                        if (ADrivers.ContainsKey(LName))
                        { 
                            ADrivers[LName].ID = ADriverID;
                            ADrivers[LName].Password = LPassword;
                            ADrivers[LName].State = LState;
                        }
                        else return "";
                        return LName;
                    }
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Reconciles the caller's state dictionary with the state table using the same remove,
        /// update and add steps as LoadDrivers. For IDs 1 to 5 the database name is replaced by a
        /// fixed key, and ID 1 is passed through the translator. Other IDs keep their database
        /// name, or an empty string when it is NULL. Any error leaves the dictionary unchanged if
        /// it happens while reading.
        /// </summary>
        public void LoadStates(Dictionary<int, DriverState> AStates)
        {
            if (!FConnected) return;

            lock (FCS)
            try
            {
                Dictionary<int, DriverState> LLoadedDriverStates = new Dictionary<int, DriverState>();
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetAllStates, FMSConnection))
                {
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        while (LResult.Read())
                        {
                            int LID = Convert.ToInt32(LResult["ID"]);
                            string LName = Convert.IsDBNull(LResult["Name"]) ? "" : LResult["Name"].ToString();
                            // Priority and Time have no NULL check; a DBNull there throws, and the
                            // catch ends the reload before the merge.
                            Int16 LPriority = Convert.ToInt16(LResult["Priority"]);
                            String LText = Convert.IsDBNull(LResult["Text"]) ? "" : LResult["Text"].ToString();
                            int LTime = Convert.ToInt32(LResult["Time"]);
                            // The fixed names override whatever the Name column holds for these
                            // five IDs; only "idle" goes through Translation.TranslateText.
                            switch (LID)
                            {
                                case 1:
                                    LName = Translation.TranslateText("idle");
                                    break;
                                case 2:
                                    LName = "waitingForConfirmation";
                                    break;
                                case 3:
                                    LName = "movingToObject";
                                    break;
                                case 4:
                                    LName = "arrivedToObject";
                                    break;
                                case 5:
                                    LName = "confirmCompletion";
                                    break;
                            }
                            // Duplicate IDs make Add throw, so the whole reload is discarded by
                            // the catch.
                            LLoadedDriverStates.Add(LID, new DriverState(LID, LName, LPriority, LText, LTime));
                        }
                    }
                }

                // Walks the dictionary by position because entries are removed during the walk.
                // After a removal the index stays put and the count shrinks, so the loop always
                // ends. Example: 3 entries, one of them missing from the table, finishes with 2
                // entries after three passes.
                for (int LIndex = 0, LCount = AStates.Count; LIndex < LCount; )
                {
                    if (LLoadedDriverStates.ContainsKey(AStates.ElementAt(LIndex).Key))
                    {
                        // Updates the existing DriverState object, so references held elsewhere
                        // see the new values. The lookup uses the object's own ID, which assumes
                        // each entry's key equals its ID.
                        DriverState LState = AStates.ElementAt(LIndex).Value;
                        int LKeyIndex = LState.ID;
                        LState.Name = LLoadedDriverStates[LKeyIndex].Name;
                        LState.Priority = LLoadedDriverStates[LKeyIndex].Priority;
                        LState.Text = LLoadedDriverStates[LKeyIndex].Text;
                        LState.Time = LLoadedDriverStates[LKeyIndex].Time;
                        LState.State = LLoadedDriverStates[LKeyIndex].State;
                        LIndex++;
                    }
                    else
                    {
                        AStates.Remove(AStates.ElementAt(LIndex).Key);
                        LCount--;
                    }
                }
                // Adds the states the caller did not have yet, using the loaded objects
                // themselves.
                foreach (KeyValuePair<Int32, DriverState> d in LLoadedDriverStates)
                {
                    if (!AStates.ContainsKey(d.Key))
                        AStates.Add(d.Key, d.Value);
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Builds the Entity for the event assigned to the named driver. The first row supplies
        /// every scalar field, and every row contributes its TypeName to a comma-separated activity
        /// list. Confirmation and arrival times come from the row in seconds. The moving time comes
        /// from GetStateTime, falling back to the row's MovingTime when it returns 0. Returns null
        /// when there is no row or the read fails.
        /// </summary>
        public Entity GetDriverEvent(String AName)
        {
            Entity result = null;
            int DriverID = 0;
            int DefaultReactionTime = 0;
            lock (FCS)
            {
                // Declared outside the try so the catch below can close it after a failure.
                SqlDataReader LResult = null;
                try
                {
                    SqlCommand LQuery = new SqlCommand(Globals.Query_GetEntity, FMSConnection);
                    LQuery.Parameters.AddWithValue("DriverName", AName);
                    LResult = LQuery.ExecuteReader();
                    if (LResult.Read())
                    {
                        // Each optional column is checked with GetOrdinal and IsDBNull. An unknown
                        // column name throws, and the catch then returns null.
                        Int32 LId = LResult.IsDBNull(LResult.GetOrdinal("id")) ? 0 : Convert.ToInt32(LResult["id"]);
                        string LObjectDbID = LResult.IsDBNull(LResult.GetOrdinal("ObjectID")) ? "" : LResult["ObjectID"].ToString();
                        string LObjectName = LResult.IsDBNull(LResult.GetOrdinal("ObjectName")) ? "" : LResult["ObjectName"].ToString();
                        string LAddress = LResult.IsDBNull(LResult.GetOrdinal("address")) ? "" : LResult["address"].ToString();
                        string LCityName = LResult.IsDBNull(LResult.GetOrdinal("CityName")) ? "" : LResult["CityName"].ToString();
                        Location l = new Location();
                        l.Latitude = LResult.IsDBNull(LResult.GetOrdinal("latitude")) ? 0.0 : Convert.ToDouble(LResult["latitude"]);
                        l.Longitude = LResult.IsDBNull(LResult.GetOrdinal("longitude")) ? 0.0 : Convert.ToDouble(LResult["longitude"]);

                        // Defaults in seconds: 30 for confirmation and 300 for arrival, turned
                        // into TimeSpan values with FromSeconds below.
                        Int32 LConfirmationTime = LResult.IsDBNull(LResult.GetOrdinal("ConfirmationTime")) ? 30 : Convert.ToInt32(LResult["ConfirmationTime"]);
                        Int32 LArrivedTime = LResult.IsDBNull(LResult.GetOrdinal("ArrivedTime")) ? 300 : Convert.ToInt32(LResult["ArrivedTime"]);

                        // Kept outside the row block as the fallback moving time (600 seconds when
                        // NULL). DriverID has no NULL check and is passed to GetStateTime.
                        DefaultReactionTime = LResult.IsDBNull(LResult.GetOrdinal("MovingTime")) ? 600 : Convert.ToInt32(LResult["MovingTime"]);
                        DriverID = Convert.ToInt32(LResult["DriverID"]);
                        StringBuilder LActivities = new StringBuilder();
                        if (!LResult.IsDBNull(LResult.GetOrdinal("TypeName")))
                            LActivities.Append(LResult["TypeName"]);
                        Int32 LEventID = LResult.IsDBNull(LResult.GetOrdinal("EventDbId")) ? 0 : Convert.ToInt32(LResult["EventDbId"]);
                        String LObjectNotes = LResult.IsDBNull(LResult.GetOrdinal("ObjectNotes")) ? "" : LResult["ObjectNotes"].ToString();
                        // Later rows add only their activity name; a row with a NULL TypeName adds
                        // nothing. Example: TypeName values Fire, NULL, Alarm give "Fire, Alarm".
                        while (LResult.Read())
                        {
                            if (!LResult.IsDBNull(LResult.GetOrdinal("TypeName")))
                                LActivities.Append(", " + LResult["TypeName"]);
                        }

                        // A position of exactly 0,0 is treated as unknown, and null is passed
                        // instead of a Location.
                        result = new Entity(LId, LObjectDbID, LActivities.ToString(), LObjectName, LAddress, LCityName, (l.Longitude == 0.0 && l.Latitude == 0.0) ? null : l, LObjectNotes);
                        result.Times[CrewActivity.WaitingForConfirmation] = TimeSpan.FromSeconds(LConfirmationTime);
                        result.Times[CrewActivity.ArrivedToObject] = TimeSpan.FromSeconds(LArrivedTime);
                        result.EventDbId = LEventID;
                    }
                    LResult.Close();
                    LQuery.Dispose();
                }
                catch (Exception)
                {
                    // A failed read closes its reader too, so none is left open on the shared connection.
                    if (LResult != null) LResult.Close();
                }
            }
            // Runs after the lock block; GetStateTime takes the lock itself. Example: with
            // MovingTime NULL and no reaction time configured, GetStateTime returns 0, so the
            // moving time becomes 600 seconds.
            if (result != null)
            {
                int StateTime = GetStateTime(DriverID);
                if (StateTime == 0)
                    StateTime = DefaultReactionTime;
                result.Times[CrewActivity.MovingToObject] = TimeSpan.FromSeconds(StateTime);
            }
            return result;
        }
        /// <summary>
        /// Yields the persons linked to the object of the driver's current event. The query goes
        /// from the driver name to NavigatorDrivers, through its EventID to NavigatorEvents,
        /// through MonasEventId to events, and through objectdbid to corresppersons. As an
        /// iterator, nothing runs until enumeration starts. The lock and reader stay held until
        /// enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<Person> GetCorrespondingPeople(String ADriverName)
        {
            lock (FCS)
            {
                SqlDataReader LResult;
                try
                {
                    // The WHERE clause requires every joined id to be present, so a missing
                    // driver, NavigatorEvents row or events row yields no persons at all.
                    StringBuilder RealQuery = new StringBuilder();
                    RealQuery.Append("SELECT DP.[id], DP.[name] FROM davp.dbo.corresppersons DP\r\n");
                    RealQuery.Append("  LEFT JOIN davp.dbo.NavigatorDrivers ND ON ND.[name] = @DriverName\r\n");
                    RealQuery.Append("  LEFT JOIN davp.dbo.NavigatorEvents NE ON NE.[id] = ND.[EventID]\r\n");
                    RealQuery.Append("  LEFT JOIN davp.dbo.events DE ON DE.[id] = NE.[MonasEventId]\r\n");
                    RealQuery.Append("WHERE ND.[id] IS NOT NULL AND NE.[id] IS NOT NULL AND DE.[id] IS NOT NULL AND DP.[objectid] = DE.[objectdbid]");
                    SqlCommand LQuery = new SqlCommand(RealQuery.ToString());
                    LQuery.Parameters.AddWithValue("DriverName", ADriverName);
                    LQuery.Connection = FMSConnection;
                    LResult = LQuery.ExecuteReader();
                }
                catch
                {
                    // C# does not allow yield return inside a try that has a catch. So the query
                    // runs in this try/catch, and the rows are read in a separate try/finally. A
                    // failed query ends the sequence with no items.
                    yield break;
                }
                if (LResult == null) yield break;
                try
                {
                    while (LResult.Read())
                    {
                        Int32 LID = Convert.ToInt32(LResult["id"]);
                        string LName = LResult.IsDBNull(LResult.GetOrdinal("name")) ? "" : LResult["name"].ToString();
                        Person lUser = new Person(LID, LName);
                        yield return lUser;
                    }
                }
                finally
                {
                    // Runs when enumeration completes, when the caller stops early and disposes
                    // the enumerator, or when reading throws.
                    LResult.Close();
                }
            }
        }
        /// <summary>
        /// Writes the new state and the current local time as StateTime for one driver ID. Errors
        /// are swallowed, and an ID that matches no row goes unnoticed.
        /// </summary>
        public void SaveDriverState(Int32 ADriverID, Int32 AState)
        {
            lock (FCS)
            {
                // Update driver state
                SqlCommand LQuery = new SqlCommand("UPDATE davp.dbo.[NavigatorDrivers] SET [State] = @NewState, " +
                                                   "StateTime = @StateTime WHERE [id] = @NavigatorDriver");
                LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                LQuery.Parameters.AddWithValue("NewState", AState);
                LQuery.Parameters.AddWithValue("StateTime", DateTime.Now);
                LQuery.Connection = FMSConnection;
                try
                {
                    LQuery.ExecuteNonQuery();
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Matches by name rather than ID, so every row with that name gets the new LoggedIn value.
        /// </summary>
        public void SaveDriverLogin(String ADriverName, Boolean ALoggedIn)
        {
            lock (FCS)
            {
                try
                {
                    // Update driver state
                    using (SqlCommand LQuery = new SqlCommand("UPDATE davp.dbo.[NavigatorDrivers] SET [LoggedIn] = @NewStatus " +
                                                       "WHERE [Name] = @NavigatorDriver"))
                    {
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverName);
                        LQuery.Parameters.AddWithValue("NewStatus", ALoggedIn);
                        LQuery.Connection = FMSConnection;
                        LQuery.ExecuteNonQuery();
                    }
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Runs the shared log-off statement with no parameters. LoadDrivers calls it while already
        /// holding FCS.
        /// </summary>
        public void LogOffAllDrivers()
        {
            lock (FCS)
            try
            {
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_LogOffAllDrivers, FMSConnection))
                {
                    LQuery.ExecuteNonQuery();
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Sets the GSM flag for one driver. AddWithValue binds parameters by name, so the order in
        /// which State and NavigatorDriver are added does not matter.
        /// </summary>
        public void SetDriverGsmState(Int32 ADriverID, Boolean AState)
        {
            lock (FCS)
            {
                try
                {
                    // Update driver state
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_SetGsmState, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("State", AState);
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                        LQuery.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Same as SetDriverGsmState but for the GPS flag through Query_SetGpsState.
        /// </summary>
        public void SetDriverGpsState(Int32 ADriverID, Boolean AState)
        {
            lock (FCS)
            {
                try
                {
                    // Update driver state
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_SetGpsState, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                        LQuery.Parameters.AddWithValue("State", AState);
                        LQuery.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Runs Query_FinishEvent and then clears the driver's EventId inside one named
        /// transaction. It commits only when both statements succeed and rolls back otherwise.
        /// Errors in the two statements are swallowed after the rollback. An error from
        /// BeginTransaction itself is not caught here and reaches the caller.
        /// </summary>
        public void FinishEvent(Int32 ADriverID)
        {
            lock (FCS)
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = FMSConnection;

                    // Create the SqlTransaction
                    // By passing the (name) of the new transaction into the BeginTransaction
                    // method, you can locate the rollback in your debug information.
                    using (SqlTransaction trans = FMSConnection.BeginTransaction("FinishNavigatorEvent"))
                    {
                        // Assign the connection to the command object you're using.
                        // You must also assign the SqlTransaction object to the Transaction
                        // property.
                        cmd.Transaction = trans;

                        // Execute the commands.
                        try
                        {
                            cmd.CommandText = Globals.Query_FinishEvent;
                            cmd.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                            cmd.ExecuteNonQuery();
                            // The second statement binds NavigatorDriver again. Clearing first
                            // keeps the command from carrying the parameter twice.
                            cmd.Parameters.Clear();

                            cmd.CommandText = "UPDATE davp.dbo.[NavigatorDrivers] SET [EventId] = NULL WHERE [id] = @NavigatorDriver";
                            cmd.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                            cmd.ExecuteNonQuery();
                            // Committing after both statements makes the finished event and the
                            // cleared EventId visible together.
                            trans.Commit();
                        }
                        catch
                        {
                            // ... rollback for insert for back to previous point if exception
                            trans.Rollback();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the driver's reaction time in seconds for the current time of day. The first row
        /// whose isDefault is NULL or "No" wins at once. Otherwise the value of the last "Yes" row
        /// is used. Stored values are minutes and are multiplied by 60. Example: rows (Yes, 5) then
        /// (No, 12) return 720, and (Yes, 5) alone returns 300. No rows or an error returns 0,
        /// which GetDriverEvent treats as "use the default".
        /// </summary>
        public Int32 GetStateTime(Int32 ADriverID)
        {
            lock (FCS)
            {
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetStateTime, FMSConnection))
                {
                    try
                    {
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                        LQuery.Parameters.AddWithValue("Time", DateTime.Now.TimeOfDay.ToString("t"));
                        using (SqlDataReader LReader = LQuery.ExecuteReader())
                        {
                            if (LReader.HasRows)
                            {
                                Int32 LDefaultReactionTime = 0;
                                while (LReader.Read())
                                {
                                    if (Convert.IsDBNull(LReader["isDefault"]) || LReader["isDefault"].ToString().Equals("No"))
                                    {
                                        return Convert.ToInt32(LReader["reactionTime"]) * 60;
                                    }
                                    if (!Convert.IsDBNull(LReader["isDefault"]) && LReader["isDefault"].ToString().Equals("Yes"))
                                        LDefaultReactionTime = Convert.ToInt32(LReader["reactionTime"]);
                                }
                                // Reached only when no row had NULL or "No"; gives 0 when there
                                // was no "Yes" row either.
                                return LDefaultReactionTime * 60;
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes one position row for the driver from CurrentPosition. A driver without a position
        /// returns before any query runs.
        /// </summary>
        public void SaveGPS(Driver ADriver)
        {
            lock (FCS)
            {
                if (ADriver.CurrentPosition == null) return;
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_SaveGPS, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("Time", ADriver.CurrentPosition.TimeStamp);
                        LQuery.Parameters.AddWithValue("Latitude", ADriver.CurrentPosition.Latitude);
                        LQuery.Parameters.AddWithValue("Longitude", ADriver.CurrentPosition.Longitude);
                        LQuery.Parameters.AddWithValue("Heading", ADriver.CurrentPosition.Heading);
                        LQuery.Parameters.AddWithValue("Speed", ADriver.CurrentPosition.Speed);
                        LQuery.Parameters.AddWithValue("Altitude", ADriver.CurrentPosition.Altitude);
                        LQuery.Parameters.AddWithValue("DriverId", ADriver.ID);
                        LQuery.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Bulk-inserts prepared rows into the archive table. With no column mappings, SqlBulkCopy
        /// matches columns by position, so AData's column order must follow NavigatorDriverGPS. An
        /// empty table returns true without contacting the server, and any failure returns false.
        /// </summary>
        public Boolean SaveGPS(DataTable AData)
        {
            lock (FCS)
            {
                if (AData.Rows.Count == 0) return true;
                try
                {
                    using (SqlBulkCopy LBulkCopy = new SqlBulkCopy(FMSConnection))
                    {
                        // A three-part name, so the rows go to the davp_archive database on the
                        // same server as the connection.
                        LBulkCopy.DestinationTableName = "davp_archive.dbo.[NavigatorDriverGPS]";
                        LBulkCopy.WriteToServer(AData);
                        return true;
                    }
                }
                catch (Exception)
                { }
            }
            return false;
        }
        /// <summary>
        /// Assigns event AEventID to a driver inside one transaction. If the driver already has an
        /// active event, the new navigator event is only inserted, and AQueueEvent becomes true.
        /// Otherwise the new navigator event's ID is looked up and set as the driver's active
        /// event. An ID below 1 returns false before any query. Zero changed rows, a looked-up ID
        /// below 1, or any error roll back and return false.
        /// </summary>
        public Boolean SetNewEvent(Int32 ADriverID, Int32 AEventID, out Boolean AQueueEvent)
        {
            AQueueEvent = false;
            if (AEventID < 1) return false;
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LCommand = new SqlCommand())
                    {
                        LCommand.Connection = FMSConnection;
                        using (SqlTransaction LTransaction = FMSConnection.BeginTransaction("AssignDriverEventTran"))
                        {
                            LCommand.Transaction = LTransaction;
                            try
                            {
                                Boolean LNewActiveEvent = true; // Default drivers state

                                LCommand.Parameters.Clear();
                                LCommand.CommandText = Globals.Query_GetMonasEventIdByDriverEvent;
                                LCommand.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                                object LEventID = LCommand.ExecuteScalar();
                                // Any non-NULL result means the driver already has an active
                                // event, so the new one is queued instead of activated.
                                if (LEventID != null && !Convert.IsDBNull(LEventID))
                                    LNewActiveEvent = false;

                                LCommand.Parameters.Clear();
                                LCommand.CommandText = Globals.Query_AddNewNavigatorEvent; // Add new navigator event for driver
                                LCommand.Parameters.AddWithValue("MonasEvent", AEventID);
                                LCommand.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                                // Add new navigator event for driver without nullify current active event (if there is any)
                                Int32 LChangedCount = LCommand.ExecuteNonQuery();
                                // An insert that changed no rows aborts the whole assignment.
                                if (LChangedCount == 0)
                                {
                                    LTransaction.Rollback();
                                    return false;
                                }

                                if (LNewActiveEvent)
                                {
                                    // Parameters are not cleared before this lookup, so it runs
                                    // with the MonasEvent and NavigatorDriver values still bound
                                    // from the insert.
                                    LCommand.CommandText = Globals.Query_GetNavigatorEventIdByMonasAndDriver;
                                    // Convert.ToInt32 turns a null scalar into 0, so a missing row
                                    // takes the rollback path below.
                                    Int32 LNavigatorEventID = Convert.ToInt32(LCommand.ExecuteScalar());
                                    if (LNavigatorEventID < 1)
                                    {
                                        LTransaction.Rollback();
                                        return false;
                                    }

                                    LCommand.Parameters.Clear();
                                    LCommand.CommandText = Globals.Query_SetNewNavigatorEventIDForDriver;
                                    LCommand.Parameters.AddWithValue("NavigatorEvent", LNavigatorEventID);
                                    LCommand.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                                    LChangedCount = LCommand.ExecuteNonQuery();
                                    if (LChangedCount != 0) // Set new event id for driver as active
                                    {
                                        LTransaction.Commit();
                                        return true;
                                    }
                                    else
                                    {
                                        LTransaction.Rollback();
                                        return false;
                                    }
                                }
                                else
                                {
                                    // The queued event is committed without touching the driver's
                                    // active event.
                                    AQueueEvent = true;
                                    LTransaction.Commit();
                                    return true;
                                }
                            }
                            catch
                            {
                                // Rolls back and rethrows to the outer catch, which turns every
                                // error into a false result.
                                LTransaction.Rollback();
                                throw;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Yields one Picture for each row whose id and image are both non-NULL, with an empty name
        /// when imagename is NULL. Nothing runs until enumeration starts. The lock, command and
        /// reader stay held until the caller finishes or disposes the enumerator. There is no
        /// catch, so errors surface to the caller during enumeration.
        /// </summary>
        public IEnumerable<Picture> GetObjectImages(Int32 AObjectID)
        {
            lock (FCS)
            {
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetObjectImages, FMSConnection))
                {
                    LQuery.Parameters.AddWithValue("ObjectID", AObjectID);
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        while (LResult.Read())
                        {
                            if (Convert.IsDBNull(LResult["id"]) || Convert.IsDBNull(LResult["image"]))
                                continue;
                            Int32 id = Convert.ToInt32(LResult["id"]);
                            String ImageName = String.Empty;
                            if (!Convert.IsDBNull(LResult["imagename"])) 
                                ImageName = LResult["imagename"].ToString();
                            yield return new Picture(id, ImageName, (byte[])LResult["image"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the driver's current navigator event ID. It returns 0 when none is set, when the
        /// value is NULL, or when the query fails.
        /// </summary>
        public Int32 GetCurrentDriverEventID(Int32 ADriverID)
        {
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetNavigatorEventIdByDriver, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                        Object LResult = LQuery.ExecuteScalar();
                        if (LResult == null || Convert.IsDBNull(LResult)) return 0;
                        return Convert.ToInt32(LResult);
                    }
                }
                catch (Exception)
                { }
            }
            return 0;
        }
        /// <summary>
        /// Collects every navigator event ID for the driver in query order. After an error the list
        /// holds the IDs read before it, possibly none.
        /// </summary>
        public List<Int32> GetDriverEventIDs(Int32 ADriverID)
        {
            List<Int32> lResult = new List<int>();
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetNavigatorEventIdsByDriver, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                        using (SqlDataReader LResult = LQuery.ExecuteReader())
                        {
                            while (LResult.Read())
                            {
                                lResult.Add(Convert.ToInt32(LResult["id"]));
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
            return lResult;
        }
        /// <summary>
        /// Sets or clears the driver's event through Query_SetNewEventID; errors are swallowed.
        /// </summary>
        public void AssignNewEventID(Int32 ADriverID, Int32 AEventID)
        {
            try
            {
                lock (FCS)
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_SetNewEventID, FMSConnection))
                    {
                        // An AEventID of 0 is written as SQL NULL, which clears the driver's event
                        // instead of storing the number 0.
                        if (AEventID == 0)
                            LQuery.Parameters.AddWithValue("NewID", DBNull.Value);
                        else
                            LQuery.Parameters.AddWithValue("NewID", AEventID);
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                        LQuery.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Reads the first queued event for the driver. Each output stays 0 when there is no row,
        /// its column is NULL, or the query fails, so an AEventID of 0 means no queued event was
        /// found.
        /// </summary>
        public void GetIdOfTheFirstQueueEvent(Int32 ADriverID, out Int32 AEventID, out Int32 AMonasID)
        {
            AEventID = 0;
            AMonasID = 0;
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetFirstQueueEventID, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("NavigatorDriver", ADriverID);
                        using (SqlDataReader LResult = LQuery.ExecuteReader())
                        {
                            if (LResult.Read())
                            {
                                AEventID = Convert.IsDBNull(LResult["EventID"]) ? 0 : Convert.ToInt32(LResult["EventID"]);
                                AMonasID = Convert.IsDBNull(LResult["MonasID"]) ? 0 : Convert.ToInt32(LResult["MonasID"]);
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Refills the caller's list with (driver name, zone ID, zone name) triples. The list is
        /// cleared first, so after an error it holds only the triples read before the failure.
        /// </summary>
        public void GetAssignedZones(List<Tuple<String, Int32, String>> AZones)
        {
            lock (FCS)
            {
                AZones.Clear();
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetAssignedZones, FMSConnection))
                    {
                        using (SqlDataReader LResult = LQuery.ExecuteReader())
                        {
                            while (LResult.Read())
                            {
                                String LDriverName = Convert.IsDBNull(LResult["DriverName"]) ? "" : LResult["DriverName"].ToString();
                                Int32 LZoneID = Convert.IsDBNull(LResult["ZoneID"]) ? 0 : Convert.ToInt32(LResult["ZoneID"]);
                                String LZoneName = Convert.IsDBNull(LResult["ZoneName"]) ? "" : LResult["ZoneName"].ToString();
                                // Rows missing any of the three parts are dropped, and a zone ID
                                // of 0 counts as missing.
                                if (String.IsNullOrEmpty(LDriverName) || String.IsNullOrEmpty(LZoneName) || LZoneID == 0) continue;
                                AZones.Add(new Tuple<String, Int32, String>(LDriverName, LZoneID, LZoneName));
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Refills the caller's dictionary with each zone's points, keyed by zone ID, in the order
        /// the query returns them. The dictionary is cleared first.
        /// </summary>
        public void GetAssignedZonePoints(Dictionary<Int32, List<Tuple<Double, Double>>> APoints)
        {
            lock (FCS)
            {
                APoints.Clear();
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetAssignedZonePoints, FMSConnection))
                    {
                        using (SqlDataReader LResult = LQuery.ExecuteReader())
                        {
                            while (LResult.Read())
                            {
                                Int32 LZoneID = Convert.IsDBNull(LResult["ZoneID"]) ? 0 : Convert.ToInt32(LResult["ZoneID"]);
                                Double lat = Convert.IsDBNull(LResult["latitude"]) ? 0.0 : Convert.ToDouble(LResult["latitude"]);
                                Double lon = Convert.IsDBNull(LResult["longitude"]) ? 0.0 : Convert.ToDouble(LResult["longitude"]);
                                // A point at exactly 0,0 is treated as absent, as is zone ID 0;
                                // such rows are skipped.
                                if (lat == 0.0 && lon == 0.0) continue;
                                if (LZoneID == 0) continue;
                                // Creates the zone's list on its first point, and later points
                                // append to it. Example: rows (7,a), (7,b), (9,c) give 7 → [a, b]
                                // and 9 → [c].
                                if (!APoints.ContainsKey(LZoneID)) APoints.Add(LZoneID, new List<Tuple<Double, Double>>());
                                APoints[LZoneID].Add(new Tuple<Double, Double>(lat, lon));
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Refills the caller's dictionary with the latitude and longitude per driver name,
        /// skipping 0,0 positions and empty names.
        /// </summary>
        public void GetLastDriverPositions(Dictionary<String, Tuple<Double, Double>> APositions)
        {
            lock (FCS)
            {
                APositions.Clear();
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetLastDriverPositions, FMSConnection))
                    {
                        using (SqlDataReader LResult = LQuery.ExecuteReader())
                        {
                            while (LResult.Read())
                            {
                                String LDriverName = Convert.IsDBNull(LResult["Name"]) ? "" : LResult["Name"].ToString();
                                Double lat = Convert.IsDBNull(LResult["latitude"]) ? 0.0 : Convert.ToDouble(LResult["latitude"]);
                                Double lon = Convert.IsDBNull(LResult["longitude"]) ? 0.0 : Convert.ToDouble(LResult["longitude"]);
                                if (lat == 0.0 && lon == 0.0) continue;
                                // Add throws on a repeated name. That ends the load through the
                                // catch and keeps the entries added before it.
                                if (!String.IsNullOrEmpty(LDriverName)) APositions.Add(LDriverName, new Tuple<Double, Double>(lat, lon));
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Reports a timeout of 0 without querying the database.
        /// </summary>
        public void GetDriverLeftZoneSettings(out Int32 ATimeout)
        {
            ATimeout = 0;
        }
        /// <summary>
        /// Reads the timeout from the first row of Query_GetDriverReturnedToZoneEvent. It is 0 when
        /// there is no row, the value is NULL, or the query fails.
        /// </summary>
        public void GetDriverReturnedToZoneSettings(out Int32 ATimeout)
        {
            ATimeout = 0;
            lock (FCS)
            try
            {
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetDriverReturnedToZoneEvent, FMSConnection))
                {
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        if (LResult.Read())
                        {
                            ATimeout = Convert.IsDBNull(LResult["timeout"]) ? 0 : Convert.ToInt32(LResult["timeout"]);
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Same pattern as the returned-to-zone reader, from
        /// Query_GetDriverDidNotReturnToZoneEvent.
        /// </summary>
        public void GetDriverDidNotReturnToZoneSettings(out Int32 ATimeout)
        {
            ATimeout = 0;
            lock (FCS)
            try
            {
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetDriverDidNotReturnToZoneEvent, FMSConnection))
                {
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        if (LResult.Read())
                        {
                            ATimeout = Convert.IsDBNull(LResult["timeout"]) ? 0 : Convert.ToInt32(LResult["timeout"]);
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Reads the movement-start distance and switch from the first row. The switch is on only
        /// when the enabled column's text is exactly "Yes". With no row or on error, the outputs
        /// stay at 0 and false.
        /// </summary>
        public void GetMovementStartDistanceSettings(out Int32 ADistance, out Boolean AEnabled)
        {
            ADistance = 0;
            AEnabled = false;
            lock (FCS)
            try
            {
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetDriverMotionStartSettings, FMSConnection))
                {
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        if (LResult.Read())
                        {
                            ADistance = Convert.IsDBNull(LResult["distance"]) ? 0 : Convert.ToInt32(LResult["distance"]);
                            AEnabled = !Convert.IsDBNull(LResult["enabled"]) && LResult["enabled"].ToString() == "Yes";
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Same as the movement-start reader, from Query_GetDriverMotionEndSettings.
        /// </summary>
        public void GetMovementEndDistanceSettings(out Int32 ADistance, out Boolean AEnabled)
        {
            ADistance = 0;
            AEnabled = false;
            lock (FCS)
            try
            {
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetDriverMotionEndSettings, FMSConnection))
                {
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        if (LResult.Read())
                        {
                            ADistance = Convert.IsDBNull(LResult["distance"]) ? 0 : Convert.ToInt32(LResult["distance"]);
                            AEnabled = !Convert.IsDBNull(LResult["enabled"]) && LResult["enabled"].ToString() == "Yes";
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Reconciles the caller's note dictionary with the notes table. Notes gone from the table
        /// are removed, kept notes get the fresh text and position, and new notes are added as the
        /// loaded objects.
        /// </summary>
        public void LoadNotes(Dictionary<Int32, EventNote> ANotes)
        {
            if (!FConnected) return;

            lock (FCS)
            try
            {
                Dictionary<Int32, EventNote> LLoadedNotes = new Dictionary<Int32, EventNote>();
                using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetAllNotes, FMSConnection))
                {
                    using (SqlDataReader LResult = LQuery.ExecuteReader())
                    {
                        while (LResult.Read())
                        {
                            Int32 LID = Convert.ToInt32(LResult["ID"]);
                            String LText = Convert.IsDBNull(LResult["Text"]) ? "" : LResult["Text"].ToString();
                            Int32 LPosition = Convert.IsDBNull(LResult["position"]) ? -1 : Convert.ToInt32(LResult["position"]);
                            if (LPosition < 1) return;
                            LLoadedNotes.Add(LID, new EventNote(LID, LText, LPosition));
                        }
                    }
                }

                // Same position-based removal loop as LoadStates: the index advances only when an
                // entry is kept, and the count shrinks on each removal.
                for (int LIndex = 0, LCount = ANotes.Count; LIndex < LCount; )
                {
                    if (LLoadedNotes.ContainsKey(ANotes.ElementAt(LIndex).Key))
                    {
                        EventNote LNote = ANotes.ElementAt(LIndex).Value;
                        int LKeyIndex = LNote.ID;
                        LNote.Note = LLoadedNotes[LKeyIndex].Note;
                        LIndex++;
                    }
                    else
                    {
                        ANotes.Remove(ANotes.ElementAt(LIndex).Key);
                        LCount--;
                    }
                }
                // A second pass over the loaded notes sets the text again and also the position,
                // which the loop above does not copy. Notes added below are the loaded objects, so
                // they already carry both values.
                foreach (KeyValuePair<Int32, EventNote> LLoadedKeyVal in LLoadedNotes)
                {
                    if (ANotes.ContainsKey(LLoadedKeyVal.Key))
                    {
                        EventNote eventNote = ANotes[LLoadedKeyVal.Key];
                        if (!eventNote.Note.Equals(LLoadedKeyVal.Value.Note))
                        {
                            eventNote.Note = LLoadedKeyVal.Value.Note;
                        }
                        if (eventNote.Position != LLoadedKeyVal.Value.Position)
                        {
                            eventNote.Position = LLoadedKeyVal.Value.Position;
                        }
                    }
                }
                foreach (KeyValuePair<Int32, EventNote> d in LLoadedNotes)
                {
                    if (!ANotes.ContainsKey(d.Key))
                        ANotes.Add(d.Key, d.Value);
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Runs Query_CancelEvent for one navigator event ID; errors and zero affected rows are
        /// both silent.
        /// </summary>
        public void CancelEvent(Int32 ANavigatorEventId)
        {
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_CancelEvent, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("EventID", ANavigatorEventId);
                        LQuery.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Looks up the object linked to an event. ASuccess is true only when a row exists and its
        /// object ID is non-zero. Because of the LEFT JOIN, an event without a matching object
        /// still returns a row with NULL columns. Those become an empty name and ID 0, which
        /// reports failure.
        /// </summary>
        public void GetMonasEventObject(int AMonasEventID, out string AMonasObjectName, out int AMonasObjectID, out bool ASuccess)
        {
            ASuccess = false;
            AMonasObjectName = string.Empty;
            AMonasObjectID = 0;
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LQuery = new SqlCommand("SELECT DO.[name], DO.[id] FROM davp.dbo.[events] DE LEFT JOIN davp.dbo.[objects] DO ON DO.[id] = DE.[objectDbId] WHERE DE.[id] = @EventID", FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("EventID", AMonasEventID);
                        using (SqlDataReader LResult = LQuery.ExecuteReader())
                        {
                            // A return inside the using blocks still disposes the reader and
                            // command and releases the lock.
                            if (!LResult.Read()) return;
                            AMonasObjectName = Convert.IsDBNull(LResult["name"]) ? String.Empty : LResult["name"].ToString();
                            AMonasObjectID = Convert.IsDBNull(LResult["id"]) ? 0 : Convert.ToInt32(LResult["id"]);
                            if (AMonasObjectID == 0) return;
                            ASuccess = true;
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Writes the coordinates to the object row; ASuccess is true only when at least one row
        /// was updated.
        /// </summary>
        public void SetObjectCoordinates(Int32 AMonasObjectId, Double ALatitude, Double ALongitude, out Boolean ASuccess)
        {
            ASuccess = false;
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(@"UPDATE davp.dbo.[objects] SET Latitude = @Lat, Longitude = @Lon WHERE [id] = @ObjectID", FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("ObjectID", AMonasObjectId);
                        LQuery.Parameters.AddWithValue("Lat", ALatitude);
                        LQuery.Parameters.AddWithValue("Lon", ALongitude);
                        Int32 LChanged = LQuery.ExecuteNonQuery();
                        if (LChanged == 0) return;
                        ASuccess = true;
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Returns false when ExecuteScalar yields null, which happens when the query returns no
        /// rows. A row whose first column is NULL gives DBNull rather than null and still counts as
        /// present.
        /// </summary>
        public Boolean HasMonasEvent(Int32 AEventID)
        {
            lock (FCS)
            {
                try
                {
                    using (SqlCommand LQuery = new SqlCommand(Globals.Query_GetMonasEventId, FMSConnection))
                    {
                        LQuery.Parameters.AddWithValue("EventID", AEventID);
                        Object LResult = LQuery.ExecuteScalar();
                        if (LResult == null) return false;
                    }
                }
                catch (Exception)
                { }
            }
            return true;
        }
    }
}
