 /*
  * Bridges drivers' mobile clients, dispatcher clients connected through ClientManager, the SQL
  * database behind DatabaseManager and the link to the alarm system held in FMonasConnection.
  * Driver calls (login, GPS, state and crew activity changes) and dispatcher RPC messages all
  * change the same in-memory driver, state, timeout and note collections under the single
  * FCriticalSection lock. Most handlers decide inside the lock and queue outgoing messages or
  * raise events only after releasing it. Start must run after construction: it connects the
  * database, loads drivers, states and notes, and starts the state-timeout watcher and the batched
  * GPS writer threads, which Dispose stops.
  */
 namespace LanveRix.External.MonasNet
{
    using LanveRix;
    using LanveRix.Data;
    using LanveRix.External;
    using LanveRix.External.MonasNet.Messages;
    using global::External.MonasNet.Messages;
    using LanveRix.RPC;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// State IDs 1 to 5 map to CrewActivity values by subtracting one, and IDs above 5 are plain
    /// states with no crew activity; nearly every method below branches on that split.
    /// </summary>
    public class MonasNetProvider : IDataProvider, IDisposable
    {
        /// <summary>
        /// Owns the persisted settings; the constructor reads SQL connection details and the
        /// language from it, and Start reads the listening port.
        /// </summary>
        private SettingsManager FSettingsManager;
        private DatabaseManager FDBManager;
        private ClientManager FClientManager;
        /// <summary>
        /// Guards the driver maps, states, notes, timeout schedule, GPS batch table and the
        /// per-driver fields changed here; both worker threads take it too.
        /// </summary>
        private readonly object FCriticalSection = new object();
        /// <summary>
        /// Becomes true in Start only when the database connects and reports the expected version;
        /// both worker loops run only while it stays true, and Dispose clears it to end them.
        /// </summary>
        private bool FActive;
        private Thread FStateWatcher;
        private Thread FGPSWriter;
        /// <summary>
        /// Rows added by SetGPS pile up here until the GPSWriter thread saves them as one batch.
        /// </summary>
        private DataTable FBulkGPSTable;
        private MonasConnection FMonasConnection;
        /// <summary>
        /// Maps a due time to the driver IDs whose state timeout falls then; being sorted, its
        /// first entry is always the earliest due time, which StateWatcherWorker polls.
        /// </summary>
        private SortedDictionary<DateTime, List<int>> FStateTimeouts;
        /// <summary>
        /// Name-to-ID index over FDriversByID, rebuilt by ManageLists whenever drivers are
        /// reloaded.
        /// </summary>
        private Dictionary<string, int> FDriversByName;
        private SortedDictionary<int, Driver> FDriversByID;
        /// <summary>
        /// Keyed by state ID; lookups such as FStates[1] assume the idle state 1 is loaded.
        /// </summary>
        private Dictionary<int, DriverState> FStates;
        private Dictionary<int, EventNote> FNotes;
        public event Action<string, string, State> NewState;
        public event Action<string, string, Entity> NewEntity;
        public event Action<string, string, CrewActivity> NewCrewActivity;
        public event Action<string, string> NewStates;
        public event Action<List<string>> OnActiveDriversChange;
        public event Action<Dictionary<string, Dictionary<int, string>>> OnZoneSelectionChange;
        public event Action<Dictionary<int, List<Tuple<double, double>>>> OnZonesChange;
        public event Action<string, double, double> OnGPSData;
        public event Action OnZoneSettingsChange;
        public event Action OnMotionSettingsChange;
        public event Action<string, string> OnNewEventNotes;

        /// <summary>
        /// Settings load falls back from the saved settings to the registry and then to cleared
        /// defaults, and only then is the translation language loaded, because it comes from those
        /// settings.
        /// </summary>
        public MonasNetProvider()
        {
            this.FSettingsManager = new SettingsManager();
            this.FDBManager = new DatabaseManager();
            this.FDriversByName = new Dictionary<string, int>();
            this.FDriversByID = new SortedDictionary<int, Driver>();
            this.FStateTimeouts = new SortedDictionary<DateTime, List<int>>();
            this.FStates = new Dictionary<int, DriverState>();
            this.FNotes = new Dictionary<int, EventNote>();
            this.FClientManager = new ClientManager();
            this.FMonasConnection = new MonasConnection("TYPE=Navigation");
            Translator.Translation.SetRelativePath(@"Language");
            Translator.Translation.SetTranslationFile("ManagerServer.csv");
            if (!this.FSettingsManager.LoadSettings() && !this.FSettingsManager.LoadSettingsFromMonasRegistry())
                this.FSettingsManager.ClearSettings();
            Translator.Translation.LoadTranslationFor(this.FSettingsManager.Settings.Language);
            // The GPS table is built here so SetGPS can append rows even before Start launches the
            // writer thread.
            this.MakeGPSTable();
            this.FDBManager.SetServer(this.FSettingsManager.Settings.SQLServer);
            this.FDBManager.SetUsername(this.FSettingsManager.Settings.SQLUserName);
            this.FDBManager.SetPassword(this.FSettingsManager.Settings.SQLPassword);
        }

        /// <summary>
        /// Returns false for empty login or UID, for a login string with empty fields, or for
        /// credentials IsDriverCorrect rejects; otherwise the driver keeps the UID, is marked
        /// logged in, its GSM flag is saved and all dispatchers are told to refresh.
        /// </summary>
        public bool Login(string ALogin, string AUID)
        {
            if (string.IsNullOrEmpty(ALogin) || string.IsNullOrEmpty(AUID))
                return false;
            Login login = new Login(ALogin);
            if (login.HasEmptyFields())
                return false;
            bool isDriverCorrect = this.IsDriverCorrect(login);
            if (isDriverCorrect)
            {
                lock (FCriticalSection)
                {
                    // IsDriverCorrect has just confirmed the name is in the maps, so GetDriver
                    // returns a driver here.
                    Driver driver = this.GetDriver(login.Name);
                    driver.UID = AUID;
                    driver.LoggedIn = true;
                    this.FDBManager.SetDriverGsmState(driver.ID, true);
                }
                // Queued after the lock is released; the empty RPCDriverStateChanged acts as a
                // broadcast refresh signal rather than a change to one driver.
                this.FClientManager.QueueMessage(new RPCDriverStateChanged(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);
            }

            return isDriverCorrect;
        }

        /// <summary>
        /// Reverse of Login: after the same checks it clears both the logged-in and GPS flags in
        /// memory and in the database, then broadcasts a refresh.
        /// </summary>
        public void Lost(string ALogin, string AUID)
        {
            if (string.IsNullOrEmpty(ALogin) || string.IsNullOrEmpty(AUID))
                return;
            Login login = new Login(ALogin);
            if (login.HasEmptyFields())
                return;
            if (!this.IsDriverCorrect(login))
                return;
            lock (FCriticalSection)
            {
                Driver driver = this.GetDriver(login.Name);
                driver.LoggedIn = false;
                driver.GPSON = false;
                this.FDBManager.SetDriverGsmState(driver.ID, false);
                this.FDBManager.SetDriverGpsState(driver.ID, false);
            }

            this.FClientManager.QueueMessage(new RPCDriverStateChanged(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);
        }

        /// <summary>
        /// Stores a copy of the reported location on the driver and appends it to the GPS batch;
        /// the driver's GPS flag is saved only when the fix quality flips, so steady reports cause
        /// no database write.
        /// </summary>
        public void SetGPS(string ALogin, Location loc)
        {
            if (loc == null)
                return;
            int driverID = 0;
            string driverName = string.Empty;
            // Filled inside the lock so the broadcast and the OnGPSData event below can run
            // without holding it.
            Location position = new Location(0.0, 0.0);
            lock (FCriticalSection)
            {
                Login login = new Login(ALogin);
                if (!this.IsDriverCorrect(login))
                    return;
                Driver driver = this.GetDriver(login.Name);
                if (driver == null)
                    return;
                driver.CurrentPosition = loc.Copy();
                this.AddGPS(driver);
                driverID = driver.ID;
                driverName = driver.Name;
                position = loc.Copy();
                // Only SignalQuality.GSM_GPS counts as having a GPS fix; any other quality turns
                // GPSON off.
                bool hasGpsFix = loc.Quality == SignalQuality.GSM_GPS;
                if (driver.GPSON != hasGpsFix)
                {
                    driver.GPSON = hasGpsFix;
                    this.FDBManager.SetDriverGpsState(driver.ID, driver.GPSON);
                }
            }

            this.FClientManager.QueueMessage(new DriverGPSChanged(driverID, driverName, position), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);

			if (this.OnGPSData != null)
            {
                // A position with a zero latitude or longitude is still broadcast to dispatchers
                // but is not passed to OnGPSData listeners.
                if (position.Longitude != 0 && position.Latitude != 0)
                {
                    this.OnGPSData(driverName, position.Latitude, position.Longitude);
                }
            }
        }

        /// <summary>
        /// Encodes the bitmap as JPEG into memory and returns those bytes.
        /// </summary>
        public byte[] ImageToArray(Bitmap bmp)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                bmp.Save(memStream, ImageFormat.Jpeg);
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// Lazy iterator: the database is queried only when the caller enumerates, and a null
        /// entity yields nothing.
        /// </summary>
        public IEnumerable<Picture> GetEntityImages(Entity obj)
        {
            if (obj != null)
            {
                foreach (Picture item in this.FDBManager.GetObjectImages(obj.ID))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Returns the state the driver app should show: a built-in idle state when no states are
        /// loaded, state 1 for an unknown login, and state 1 also while the driver is in crew steps
        /// 2 to 5, since those are shown as activities instead.
        /// </summary>
        public State GetState(string ALogin, string AUID)
        {
            State state = null;
            int stateID = 1;
            int driverID = 0;
            lock (FCriticalSection)
            {
                Login login = new Login(ALogin);
                if (!this.IsDriverCorrect(login))
                {
                    if (this.FStates.Count == 0)
                        return new State(1, "* Idle *", TimeSpan.Zero, new Colour(0, 0xff, 0));
                    return this.FStates[1].State;
                }
                if (this.FStates.Count == 0)
                    return new State(1, "* Idle *", TimeSpan.Zero, new Colour(0, 0xff, 0));
                Driver driver = this.GetDriver(login.Name);
                driverID = driver.ID;
                stateID = driver.State;
                // Example: a driver in state 3 gets state 1 back; a driver in state 7 gets
                // FStates[7], and one whose state ID is no longer loaded also falls back to state
                // 1.
                if (!this.FStates.ContainsKey(stateID) || ((stateID <= 5) && (stateID >= 2)))
                    state = this.FStates[1].State;
                if (state == null)
                    state = this.FStates[stateID].State;
            }

            // For idle or plain states a CancelStateRequest for the driver's current state is
            // broadcast after the lock is released; crew states 2 to 5 send nothing.
            if ((stateID > 5) || (stateID == 1))
            {
                CancelStateRequest message = new CancelStateRequest(stateID, "", "", "", driverID);
                this.FClientManager.QueueMessage(message, 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Medium);
            }

            return state;
        }

        /// <summary>
        /// Returns the people for the given entity only when it is the event currently assigned to
        /// this driver; any other entity, a null one or a bad login gives an empty sequence.
        /// </summary>
        public IEnumerable<Person> GetPersons(string ALogin, string AUID, Entity entity)
        {
            lock (FCriticalSection)
            {
                if (entity == null)
                    return Enumerable.Empty<Person>();

                Login login = new Login(ALogin);
                if (!this.IsDriverCorrect(login))
                    return Enumerable.Empty<Person>();

                Entity e = this.FDBManager.GetDriverEvent(login.Name);
                if (e == null)
                    return Enumerable.Empty<Person>();

                if (e.ID != entity.ID)
                    return Enumerable.Empty<Person>();

                return this.FDBManager.GetCorrespondingPeople(login.Name);
            }
        }

        /// <summary>
        /// Looks up the driver's current event and also raises NewEntity with it before returning;
        /// a null result means no event or a rejected login.
        /// </summary>
        public Entity GetEntity(string ALogin, string AUID)
        {
            lock (FCriticalSection)
            {
                Login login = new Login(ALogin);
                if (!this.IsDriverCorrect(login))
                    return null;
                Entity entity = this.FDBManager.GetDriverEvent(login.Name);
                if ((entity != null) && this.NewEntity != null)
                {
                    this.NewEntity(ALogin, AUID, entity);
                }

                return entity;
            }
        }

        /// <summary>
        /// Lists the states a driver may pick: state 1 and every ID above 5, leaving out crew steps
        /// 2 to 5. The lock is taken when enumeration starts and held until it ends.
        /// </summary>
        public IEnumerable<State> GetStates(string ALogin, string AUID)
        {
            lock (FCriticalSection)
            {
                Login login = new Login(ALogin);
                if (!this.IsDriverCorrect(login))
                    yield break;
                foreach (KeyValuePair<int, DriverState> s in FStates)
                {
                    if ((s.Key <= 5) && (s.Key != 1))
                        continue;
                    yield return (s.Value.State);
                }
            }
        }

        /// <summary>
        /// Handles a driver choosing a state from GetStates. State 1 is applied at once; any other
        /// allowed state is not applied here but sent to the owning dispatcher as a StateRequest,
        /// or a CancelStateRequest if the driver is already in it.
        /// </summary>
        public void SetState(string ALogin, string AUID, State AState)
        {
            bool idleApplied = false;
            bool sendNewState = false;
            bool hasRequestedState = false;
            StateRequest stateRequest = null;
            CancelStateRequest cancelRequest = null;
            lock (FCriticalSection)
            {
                Login login;
                Driver driver;
                KeyValuePair<int, DriverState> newState;
                // Unknown state IDs are ignored before the login is checked.
                if (FStates.Where(s => s.Value.State.ID == AState.ID).Any() == false) return;
                login = new Login(ALogin);
                if (!this.IsDriverCorrect(login)) return;
                driver = this.GetDriver(login.Name);
                newState = FStates.Where(s => s.Value.State.ID == AState.ID).First();
                // Set before the guards below, so a request for the driver's current state is
                // remembered as already held.
                if (driver.State == newState.Value.ID) hasRequestedState = true;
                // While the driver works through crew steps 2 to 5, state picks are ignored, and
                // those steps themselves cannot be picked here.
                if ((driver.State >= 2) && (driver.State <= 5)) return;
                if ((newState.Value.ID < 6) && (newState.Value.ID > 1)) return;
                if (newState.Value.ID == 1)
                {
                    driver.State = 1;
                    // Going idle drops the driver's pending timeout and, unlike other states, is
                    // saved and announced to the driver immediately.
                    this.RemoveTimeout(driver.ID);
                    this.FDBManager.SaveDriverState(driver.ID, 1);
                    this.DoNewState(ALogin, AUID, this.FStates[1].State);
                    idleApplied = true;
                }
                else
                {
                    if (hasRequestedState == false)
                    {
                        sendNewState = true;
                        // The StateRequest carries both the current state and the requested one;
                        // HandleStateRequestOutcome later compares them to decide whether to apply
                        // the change.
                        stateRequest = new StateRequest(driver.State, FStates[newState.Value.ID].Name, FStates[newState.Value.ID].Text, login.Name, driver.ID, newState.Value.ID);
                    }
                    else cancelRequest = new CancelStateRequest(driver.State, string.Empty, string.Empty, driver.Name, driver.ID);
                }
            }
            if (idleApplied)
                this.FClientManager.QueueMessage(new RPCDriverStateChanged(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);
            if (sendNewState)
                this.FClientManager.QueueMessage(stateRequest, 0, null, MessageOperation.SendToOwner, MessageImportanceLevel.Medium);
            // Tied to hasRequestedState rather than to sendNewState, so a re-request of the
            // current state sends the CancelStateRequest built above.
            if (hasRequestedState)
                this.FClientManager.QueueMessage(cancelRequest, 0, null, MessageOperation.SendToOwner, MessageImportanceLevel.Medium);
        }

        /// <summary>
        /// Maps the driver's state to a crew activity by subtracting one, but only for loaded
        /// states 1 to 5; plain states above 5 and bad logins report NoAction.
        /// </summary>
        public CrewActivity GetCrewActivity(string ALogin, string AUID)
        {
            lock (FCriticalSection)
            {
                Login login = new Login(ALogin);
                if (!this.IsDriverCorrect(login))
                    return CrewActivity.NoAction;
                Driver driver = this.GetDriver(login.Name);
                int state = driver.State;
                if (!(this.FStates.ContainsKey(state) && (state <= 5)))
                    return CrewActivity.NoAction;

                return (CrewActivity)(driver.State - 1);
            }
        }

        /// <summary>
        /// Moves the driver one crew step forward when the driver app reports an activity. The
        /// start, end and tag values serve only the finish confirmation, where the tag is passed
        /// on.
        /// </summary>
        public void SetCrewActivity(string ALogin, string AUID, CrewActivity AState, DateTime start, DateTime end, int ATag)
        {
            RPCConfirmFinish confirmFinish = null;
            RPCDriverStateChanged message = null;
            bool finishConfirmation = false;
            lock (FCriticalSection)
            {
                Login login = new Login(ALogin);
                if (!this.IsDriverCorrect(login))
                    return;
                Entity e = this.FDBManager.GetDriverEvent(login.Name);
                // Nothing changes unless the driver has a current event.
                if ((e == null) || Convert.IsDBNull(e))
                    return;
                Driver driver = this.GetDriver(login.Name);
                CrewActivity driverState = (CrewActivity)(driver.State - 1);
                if (driverState == AState)
                    return;
                // NoAction is accepted only from a plain state above 5; any other activity must be
                // the next step. Example: a driver in state 3 (activity value 2) may report
                // activity value 3, which passes because driver.State equals (int)AState, and ends
                // in state 4.
                if (AState == CrewActivity.NoAction && driver.State < 6)
                    return;
                if (AState != CrewActivity.NoAction && driver.State != (int)AState)
                    return;
                ManagerUser owner = null;
                // The owning dispatcher's ID is looked up only for Received and goes into the
                // note; otherwise zero is sent as the user ID.
                if (AState == CrewActivity.Received)
                {
                    this.FClientManager.FindOwnership(driver.ID, out owner);
                }
                // The step from WaitingForFinish to Finished produces a user note; every other
                // step produces a driver note for the new state ID.
                if (driverState == CrewActivity.WaitingForFinish && AState == CrewActivity.Finished)
                {
                    GenerateUserNoteForEvent(driver.ID, driver.Name, (int)AState + 1, driver.MonasEventId, owner == null ? 0 : owner.UserID);
                }
                else
                    GenerateDriverNoteForEvent(driver.ID, driver.Name, (int)AState + 1, driver.MonasEventId, owner == null ? 0 : owner.UserID);
                driver.State = (int)AState + 1;
                this.FDBManager.SaveDriverState(driver.ID, driver.State);
                // The old timeout is removed before a new one is scheduled, so the driver sits in
                // at most the slot for its new state.
                this.RemoveTimeout(driver.ID);
                this.AddStateTimeout(driver.ID);
                message = new RPCDriverStateChanged(driver.ID, driver.State, login.Name);
                // Reaching the WaitingForFinish step asks the owning dispatcher to confirm the
                // finish; their RPCConfirmFinish reply is handled by HandleFinishConfirmation.
                if ((driver.State - 1) == (int)CrewActivity.WaitingForFinish)
                {
                    confirmFinish = new RPCConfirmFinish(driver.State, FStates[driver.State].Name, FStates[driver.State].Text, driver.Name, driver.ID, false, ATag);
                    finishConfirmation = true;
                }
                else if ((driver.State - 1) == (int)CrewActivity.NoAction)
                    this.DoNewState(ALogin, AUID, this.FStates[1].State);
            }
            this.DoNewActivity(ALogin, AUID, AState);
            this.FClientManager.QueueMessage(message, 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);
            if (finishConfirmation == true)
                this.FClientManager.QueueMessage(confirmFinish, 0, null, MessageOperation.SendToOwner, MessageImportanceLevel.Medium);
        }

        /// <summary>
        /// Valid only when name and password are non-empty, the name is in the name index, the
        /// driver is active and its password matches; it takes no lock itself.
        /// </summary>
        public bool IsDriverCorrect(Login ALogin)
        {
            if (string.IsNullOrEmpty(ALogin.Name) || string.IsNullOrEmpty(ALogin.Password))
                return false;
            if (!this.FDriversByName.ContainsKey(ALogin.Name))
                return false;
            Driver driverByName = this.GetDriver(ALogin.Name);
            if (driverByName == null)
                return false;
            if (!driverByName.Active)
                return false;
            return driverByName.IsPasswordCorrect(ALogin.Password);
        }

        /// <summary>
        /// Handlers are attached before any connection opens so no callback is lost. The worker
        /// threads are started even when the database check fails, but their loops exit at once
        /// because FActive stays false.
        /// </summary>
        public void Start()
        {
            this.FDBManager.ApplySettings();
            this.FMonasConnection.OnSettingsUpdated += this.SettingsUpdated;
            this.FClientManager.OnClientDisconnected += this.ManagerUserDisconnected;
            this.FClientManager.OnMessageCancelled += this.FClientManager_OnMessageCancelled;
            this.FMonasConnection.OnFeaturesUpdated += this.HandleDriverListChange;
            this.FClientManager.OnClientConnected += ManagerUserConnected;
            bool connectionOK = this.FDBManager.Connect();
            if (!connectionOK)
                MessageBox.Show(Translator.Translation.TranslateText("failedToConnectDB"), Translator.Translation.TranslateText("error"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
            {
                // FActive is true only if the connection worked and the schema version matches;
                // drivers, states and notes below are loaded only then.
                this.FActive = this.FDBManager.IsVersionCorrect();
                if (!this.FActive)
                    MessageBox.Show(Translator.Translation.TranslateText("wrongDbVersion"), Translator.Translation.TranslateText("error"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            this.FStateWatcher = new Thread(this.StateWatcherWorker);
            this.FStateWatcher.Name = "StateWatcher";
            this.FStateWatcher.Start();
            this.FGPSWriter = new Thread(this.WriteGPS);
            this.FGPSWriter.Name = "GPSWriter";
            this.FGPSWriter.Start();
            this.FMonasConnection.PerformPinging = true;
            this.FMonasConnection.Connect("127.0.0.1", 30004);
            if (this.FActive)
            {
                lock (FCriticalSection)
                {
                    // Drivers are marked logged off before loading, so login flags start clean
                    // after a restart.
                    this.FDBManager.LogOffAllDrivers();
                    FDBManager.LoadDrivers(FDriversByID);
                    this.FDBManager.LoadStates(this.FStates);
					this.FDBManager.LoadNotes(this.FNotes);
                    // Rebuilds the name index and timeout schedule from the freshly loaded drivers
                    // and states.
                    this.ManageLists();
                }

            }
            // Dispatcher messages are subscribed only after the lists are loaded, and the listener
            // starts last, so incoming messages find drivers in place.
            this.FClientManager.OnMessageReceived += this.ManagerMessageReceived;
            this.FClientManager.Start(FSettingsManager.Settings.ServerPort);
            this.FClientManager.PerformPinging = true;
        }

        /// <summary>
        /// Sends just the newly connected dispatcher the driver limit and the list of known driver
        /// IDs.
        /// </summary>
        private void ManagerUserConnected(ManagerUser AUser)
        {
            Feature_MaxDrivers featureMessage = new Feature_MaxDrivers(Globals.DriverCount);
            foreach (KeyValuePair<int, Driver> driverInfo in this.FDriversByID)
                featureMessage.AddDriver(driverInfo.Key);
            this.FClientManager.QueueMessage(featureMessage, AUser.UserID, AUser, MessageOperation.SendTo, MessageImportanceLevel.High);
        }

        /// <summary>
        /// A confirm-finish message that was cancelled, for example by being undelivered, is
        /// handled as a reply with no client, so the driver is still moved on according to the
        /// message's own finish flag.
        /// </summary>
        private void FClientManager_OnMessageCancelled(RPCMessage AMessage)
        {
            if (AMessage == null)
                return;
            if (AMessage is RPCConfirmFinish)
                this.HandleFinishConfirmation(null, AMessage as RPCConfirmFinish);
        }

        /// <summary>
        /// A settings update from the alarm system raises both the zone and the motion settings
        /// events.
        /// </summary>
        private void SettingsUpdated()
        {
            if (this.OnZoneSettingsChange != null)
                this.OnZoneSettingsChange();
            if (this.OnMotionSettingsChange != null)
                this.OnMotionSettingsChange();
        }

        /// <summary>
        /// Dispatches each dispatcher message by runtime type to its handler; despite the uneven
        /// indentation this is a single else-if chain, and types not listed are ignored.
        /// </summary>
        public void ManagerMessageReceived(ManagerUser AClient, RPCMessage AMessage)
        {
            if (AMessage is RPCDriverStateChanged)
                this.HandleDriverStateChange(AClient, AMessage as RPCDriverStateChanged);
            else
                if (AMessage is RPCConfirmFinish)
                    this.HandleFinishConfirmation(AClient, AMessage as RPCConfirmFinish);
                else
                    if (AMessage is StateRequest)
                        this.HandleStateRequestOutcome(AClient, AMessage as StateRequest);
                    else
                        if (AMessage is OwnershipRequest)
                            this.HandleOwnershipRequest(AClient, AMessage as OwnershipRequest);
                        else
                            if (AMessage is AssignEvent)
                                this.HandleAssignEvent(AClient, AMessage as AssignEvent);
                            else
                                if (AMessage is DriverListChanged)
                                    this.HandleDriverListChange();
                                else
                                    if (AMessage is StateListChanged)
                                        this.HandleStateListChange();
                                    else
                                        if (AMessage is UnassignEvent)
                                            this.HandleEventUnassignment(AClient, AMessage as UnassignEvent);
                                        else
                                            if (AMessage is ZoneListChanged)
                                                this.HandleZoneListChange();
											else
												if (AMessage is NoteListChanged)
													this.HandleNoteListChange();
												else
													if (AMessage is GenerateEventNote)
														this.HandleEventNoteGeneration(AMessage as GenerateEventNote);
											else
                                                if (AMessage is SetObjectCoordinates)
                                                    this.HandleSetObjectCoordinates(AClient, AMessage as SetObjectCoordinates);
                                                else
                                                    if (AMessage is CheckHealth)
                                                        this.HandleCheckHealth();
        }

        /// <summary>
        /// Copies the driver's last GPS position onto the object of the given event. The response
        /// is built at whichever step ends the attempt and sent to the requesting client from the
        /// finally block, so early returns still reply.
        /// </summary>
        private void HandleSetObjectCoordinates(ManagerUser AClient, SetObjectCoordinates AMessage)
        {
            Location position = null;
            SetObjectCoordinatesResponse response = null;
            try
            {
                lock (FCriticalSection)
                {
                    Driver d = this.GetDriver(AMessage.DriverID);
                    if(d == null)
                    {
                        response = new SetObjectCoordinatesResponse(0, 0, String.Empty, SetObjectCoordinateResult.DriverNotFound);
                        return;
                    }
                    // The position is copied inside the lock; the database calls below run without
                    // it.
                    if (d.CurrentPosition != null)
                        position = new Location(d.CurrentPosition.Latitude, d.CurrentPosition.Longitude);
                    else
                        position = new Location(0, 0);
                    // A driver with no position, or one at exactly 0,0, gets a GpsZero response
                    // and nothing is saved.
                    if (position.Latitude == 0 && position.Longitude == 0)
                    {
                        response = new SetObjectCoordinatesResponse(0, 0, String.Empty, SetObjectCoordinateResult.GpsZero);
                        return;
                    }
                }

                string objectNumber = string.Empty;
                bool getObjectResult = false;
                int objId = 0;
                FDBManager.GetMonasEventObject(AMessage.EventID, out objectNumber, out objId, out getObjectResult);
                if (!getObjectResult)
                {
                    response = new SetObjectCoordinatesResponse(0, 0, String.Empty, SetObjectCoordinateResult.FailedToRetrieveObjectID);
                    return;
                }

                getObjectResult = false;
                FDBManager.SetObjectCoordinates(objId, position.Latitude, position.Longitude, out getObjectResult);
                if (!getObjectResult)
                {
                    response = new SetObjectCoordinatesResponse(0, 0, String.Empty, SetObjectCoordinateResult.FailedToSaveCoordinates);
                    return;
                }
                // Only success carries the coordinates and the object number back; every failure
                // reply has zeroes and an empty number.
                response = new SetObjectCoordinatesResponse(position.Latitude, position.Longitude, objectNumber, SetObjectCoordinateResult.Success);
            }
            finally
            {
                if(response != null)
                    FClientManager.QueueMessage(response, AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
            }
        }

        /// <summary>
        /// Consistency pass over every known driver: queued events no longer present in the alarm
        /// system are cancelled, and a current event that vanished is unassigned as if a dispatcher
        /// had removed it.
        /// </summary>
        private void HandleCheckHealth()
        {
            List<int> driverIDs = new List<int>();
            int evId;
            List<int> ids;
            // Store reference to driver ids in a separate collection as we'll be modifying the primary one in the loop
            lock (this.FCriticalSection)
            {
                driverIDs = this.FDriversByID.Keys.ToList();
            }

            foreach (int driverId in driverIDs)
            {
                evId = this.FDBManager.GetCurrentDriverEventID(driverId);
                ids = this.FDBManager.GetDriverEventIDs(driverId);

                foreach (int id in ids)
                {
                    if (id != evId && !this.FDBManager.HasMonasEvent(id))
                    {
                        this.FDBManager.CancelEvent(id);
                    }
                }

                // An event ID of zero or less means the driver has no current event, so there is
                // nothing to check.
                if (evId > 0 && !this.FDBManager.HasMonasEvent(evId))
                {
                    // Passing no client skips the ownership handling inside
                    // HandleDriverStateChange.
                    this.UnassignEvent(driverId, evId, null);
                }
            }
        }

        /// <summary>
        /// A dispatcher must own the driver to unassign its event; if it does not, ownership is
        /// taken when possible (and the client told), otherwise the client gets a refusal and
        /// nothing is unassigned.
        /// </summary>
        private void HandleEventUnassignment(ManagerUser AClient, UnassignEvent AMessage)
        {
			lock (this.FCriticalSection)
			{
				Driver d = this.GetDriver(AMessage.DriverID);
				if (d == null)
				{
					return;
				}
				if (!AClient.HasOwnershipOver(d.ID))
				{
					if (FClientManager.TakeOwnershipOver(d.ID, AClient))
					{
						FClientManager.QueueMessage(new OwnershipRequest(d.ID, true, Operation.DriverOperation, OwneshipType.Take, 0), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
					}
					else
					{
						FClientManager.QueueMessage(new OwnershipRequest(d.ID, false, Operation.DriverOperation, OwneshipType.Change, 0), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
						return;
					}
				}
			}

			// Runs after the lock is released; UnassignEvent takes the lock itself.
			this.UnassignEvent(AMessage.DriverID, AMessage.EventID, AClient);
        }

        /// <summary>
        /// Removing the current event finishes it, returns the driver to state 1 and pulls the next
        /// queued event in as the new current one; removing any other event just cancels that
        /// queued event and broadcasts a refresh.
        /// </summary>
        private void UnassignEvent(int ADriver, int AEvent, ManagerUser AClient)
        {
            bool sendUpdateMessage = false;
            lock (FCriticalSection)
            {
                Driver d = this.GetDriver(ADriver);
                if (d == null)
                    return;
                
                int eventID = this.FDBManager.GetCurrentDriverEventID(d.ID);
                if (eventID == 0)
                    return;
                
                if (eventID == AEvent)
                {
                    this.FDBManager.FinishEvent(d.ID);
                    // State 1 is passed through HandleDriverStateChange so notes, timeouts,
                    // ownership release and driver events follow the same path as a normal change.
                    this.HandleDriverStateChange(AClient, new RPCDriverStateChanged(ADriver, 1, d.Name));
                    int newEventID = 0;
                    int monasID = 0;
                    this.FDBManager.GetIdOfTheFirstQueueEvent(d.ID, out newEventID, out monasID);
                    
                    // The wait runs while FCriticalSection is held, so every other locked
                    // operation waits for it too.
                    Thread.Sleep(1000); // this delay is required here to 
                    // give the GPS time to throw away anything it was working on at the time
                    
                    this.FDBManager.AssignNewEventID(d.ID, newEventID);
                    // The same Name;Password login string the driver events use elsewhere in this
                    // class.
                    string login = d.Name + ";" + d.Password;
                    Entity eventFromDB = this.FDBManager.GetDriverEvent(d.Name);
                    // When the next queued event exists the driver goes to state 2 (Received) and
                    // the app gets the new entity; otherwise the driver stays in state 1 with no
                    // event ID.
                    if (eventFromDB != null)
                    {
                        d.MonasEventId = eventFromDB.EventDbId;
                        this.HandleDriverStateChange(AClient, new RPCDriverStateChanged(ADriver, 2, d.Name));
                        this.DoNewEntity(login, d.UID, eventFromDB);
                    }
                    else
                    {
                        d.MonasEventId = 0;
                        this.HandleDriverStateChange(AClient, new RPCDriverStateChanged(ADriver, 1, d.Name));
                    }
                }
                else
                {
                    this.FDBManager.CancelEvent(AEvent);
                    sendUpdateMessage = true;
                }
            }
            if (sendUpdateMessage)
            {
                // Sent to all clients; the client ID is filled in only when a dispatcher started
                // the removal.
                this.FClientManager.QueueMessage(new RPCDriverStateChanged(), AClient == null ? 0 : AClient.UserID, AClient, MessageOperation.SendToAll, MessageImportanceLevel.Medium);
            }
        }

		/// <summary>
		/// Reloads event notes from the database and raises OnNewEventNotes with null arguments as
		/// a general refresh signal.
		/// </summary>
		private void HandleNoteListChange()
		{
			lock (this.FCriticalSection)
			{
				FDBManager.LoadNotes(FNotes);
			}

			if(OnNewEventNotes != null)
				this.OnNewEventNotes(null, null);
		}

        /// <summary>
        /// Reloads states, tells every dispatcher to reload too, then raises NewStates with null
        /// arguments.
        /// </summary>
        private void HandleStateListChange()
        {
            lock (FCriticalSection)
                this.FDBManager.LoadStates(this.FStates);

            this.FClientManager.QueueMessage(new StateListChanged(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);

            if (this.NewStates != null)
            NewStates(null, null);
        }

        /// <summary>
        /// Also attached to the alarm connection's feature updates in Start, so both that and a
        /// dispatcher message rebuild the driver lists.
        /// </summary>
        private void HandleDriverListChange()
		{
			Feature_MaxDrivers featureMessage;
			lock (this.FCriticalSection)
			{
				this.FDBManager.LoadDrivers(this.FDriversByID);
				this.ManageLists();
			}

			// The driver limit and ID list are sent to all dispatchers first, then the
			// list-changed notice.
			featureMessage = new Feature_MaxDrivers(Globals.DriverCount);
			foreach(KeyValuePair<int, Driver> driverInfo in this.FDriversByID)
			{
				featureMessage.AddDriver(driverInfo.Key);
			}

			this.FClientManager.QueueMessage(featureMessage, 0, null, MessageOperation.SendToAll, MessageImportanceLevel.High);
			this.FClientManager.QueueMessage(new DriverListChanged(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);
        }

        /// <summary>
        /// Central path for moving a driver to a state ID: saves it, reschedules its timeout,
        /// writes an alarm-system note, broadcasts a refresh and tells the driver app. AClient is
        /// null for internal calls, which skips the ownership checks.
        /// </summary>
        private void HandleDriverStateChange(ManagerUser AClient, RPCDriverStateChanged AMessage)
        {
            if (AMessage.DriverName.Equals(string.Empty))
                return;
            bool driverFinished = false;
            string login = string.Empty;
            string uid = string.Empty;
            lock (FCriticalSection)
            {
                if (!this.FDriversByName.ContainsKey(AMessage.DriverName))
                    return;
                Driver driver = this.GetDriver(AMessage.DriverName);
                uid = driver.UID;
                // Example: StateID 2 gives the activity value 1, which is compared with
                // CrewActivity.Received below.
                CrewActivity driverState = (CrewActivity)(AMessage.StateID - 1);
                if (AClient != null)
                {
                    // A dispatcher sending Received must win ownership of the driver; if another
                    // owns it, the sender is told so and nothing changes.
                    if ((driverState == CrewActivity.Received) && !this.FClientManager.TakeOwnershipOver(driver.ID, AClient))
                    {
                        this.FClientManager.QueueMessage(new OwnershipRequest(driver.ID, false, Operation.StateOperation, OwneshipType.Change, 0), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                        return;
                    }
                    if (driverState == CrewActivity.Received)
                    {
                        this.FClientManager.QueueMessage(new OwnershipRequest(driver.ID, true, Operation.StateOperation, OwneshipType.Take, 0), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                        // When the driver is already in crew steps 2 to 5, sending Received only
                        // takes ownership and does not change the state.
                        if ((driver.State > 1) && (driver.State < 6))
                            return;
                    }
                }
                if (driver.State == AMessage.StateID)
                    return;
                // Going back from state 5 to 4 writes the rejected-finish user note; all other
                // changes write the driver note for the new state, which is nothing for states
                // outside 2 to 5.
                if (driver.State == 5 && AMessage.StateID == 4)
                {
                    GenerateUserNoteForEvent(AMessage.DriverID, AMessage.DriverName, AMessage.StateID, driver.MonasEventId, AClient == null ? 0 : AClient.UserID);
                }
                else
                    GenerateDriverNoteForEvent(AMessage.DriverID, AMessage.DriverName, AMessage.StateID, driver.MonasEventId, AClient == null ? 0 : AClient.UserID);
                driver.State = AMessage.StateID;
                login = driver.Name + ";" + driver.Password;
                this.RemoveTimeout(driver.ID);
                this.FDBManager.SaveDriverState(AMessage.DriverID, AMessage.StateID);
                // Returning to state 1 ends the driver's work on the event, so the dispatcher's
                // ownership is released and the app is later told it has no entity.
                if ((AMessage.StateID - 1) == (int)CrewActivity.NoAction)
                {
                    driverFinished = true;
                    if (AClient != null)
                        AClient.ReleaseOwnershipOver(driver.ID);
                }

                this.AddStateTimeout(driver.ID);
            }
            this.FClientManager.QueueMessage(new RPCDriverStateChanged(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);
            if (driverFinished)
                DoNewEntity(login, uid, null);
            // Plain states above 5 give the app NoAction plus that state; crew states give the
            // matching activity with state 1.
            if (AMessage.StateID > 5)
            {
                DoNewActivity(login, uid, CrewActivity.NoAction);
                DoNewState(login, uid, FStates[AMessage.StateID].State);
            }
            else
            {
                DoNewActivity(login, uid, (CrewActivity)(AMessage.StateID - 1));
                DoNewState(login, uid, FStates[1].State);
            }
        }

        /// <summary>
        /// Handles a dispatcher's answer, or a synthesized one, to the finish confirmation; it acts
        /// only while the driver is in state 5.
        /// </summary>
        public void HandleFinishConfirmation(ManagerUser AClient, RPCConfirmFinish AMessage)
        {
            if (AMessage.DriverName.Equals(string.Empty)) return;
            Driver driver = null;
            lock (FCriticalSection)
            {
                if (!this.FDriversByName.ContainsKey(AMessage.DriverName))
                    return;
                driver = this.GetDriver(AMessage.DriverName);
                if (driver.State != 5)
                    return;
            }
            if (AMessage.DoFinish)
            {
                // Confirmed: the event is finished, the driver goes to state 1 and the first
                // queued event, if any, becomes current with the driver in state 2.
                this.FDBManager.FinishEvent(AMessage.DriverID);
                this.HandleDriverStateChange(null, new RPCDriverStateChanged(AMessage.DriverID, 1, AMessage.DriverName));
                int newEventID = 0;
                int monasID = 0;
                this.FDBManager.GetIdOfTheFirstQueueEvent(driver.ID, out newEventID, out monasID);
                // Unlike UnassignEvent, this wait and the steps around it run outside
                // FCriticalSection.
                Thread.Sleep(1000); // this delay is required here to give the GPS time to throw away anything it was working on at the time
                this.FDBManager.AssignNewEventID(driver.ID, newEventID);
                string login = driver.Name + ";" + driver.Password;
                Entity ev = this.FDBManager.GetDriverEvent(driver.Name);
                if (ev != null)
                {
                    driver.MonasEventId = ev.EventDbId;
                    this.HandleDriverStateChange(null, new RPCDriverStateChanged(AMessage.DriverID, 2, AMessage.DriverName));
                    this.DoNewEntity(login, driver.UID, ev);
                }
                else
                    driver.MonasEventId = 0;
            }
            else
            {
                // Not confirmed: the driver is sent back to state 4, which HandleDriverStateChange
                // records with the rejected-finish user note.
                RPCDriverStateChanged rpc = new RPCDriverStateChanged(AMessage.DriverID, 4, AMessage.DriverName);
                this.HandleDriverStateChange(AClient, rpc);
            }
        }

        public void DoNewActivity(string ALogin, string AUID, CrewActivity AState)
        {
            if (this.NewCrewActivity != null)
                this.NewCrewActivity(ALogin, AUID, AState);
        }

        /// <summary>
        /// After the entity, the driver app also gets a state: state 1 when the entity is null,
        /// otherwise the result of GetState, which may itself queue a CancelStateRequest. Both fire
        /// only when NewEntity has subscribers.
        /// </summary>
        public void DoNewEntity(string ALogin, string AUID, Entity AEvent)
        {
            if (this.NewEntity != null)
            {
                this.NewEntity(ALogin, AUID, AEvent);
                if (AEvent == null)
                    this.NewState(ALogin, AUID, FStates[1].State);
                else
                    this.NewState(ALogin, AUID, GetState(ALogin, AUID));
            }
        }

        public void DoNewState(string ALogin, string AUID, State AState)
        {
            if (this.NewState != null)
                this.NewState(ALogin, AUID, AState);
        }

        /// <summary>
        /// Resolves a name through the name index and then the ID map; null when either step
        /// misses.
        /// </summary>
        public Driver GetDriver(string AName)
        {
            if (!FDriversByName.ContainsKey(AName))
                return null;
            int driverID = FDriversByName[AName];
            return GetDriver(driverID);
        }

        public Driver GetDriver(int AID)
        {
            if (!FDriversByID.ContainsKey(AID))
                return null;
            return FDriversByID[AID];
        }

        /// <summary>
        /// Brings the derived lists in line with FDriversByID after a load: the name index, the
        /// timeout schedule, and the active-driver, zone and motion events. Callers hold
        /// FCriticalSection.
        /// </summary>
        private void ManageLists()
        {
            if (this.FDriversByID.Count == 0)
            {
                this.FDriversByName.Clear();
                this.FStateTimeouts.Clear();
            }

			// Names are collected first and removed afterwards because a dictionary cannot change
			// while it is enumerated.
			List<string> removalKeys = new List<string>();
            foreach (KeyValuePair<string, int> driverByName in FDriversByName)
            {
                if (!FDriversByID.ContainsKey(driverByName.Value))
				{
					removalKeys.Add(driverByName.Key);
					continue;
				}
                
                // A renamed driver drops its old name here and gets the new name added in the next
                // loop.
                if (!FDriversByID[driverByName.Value].Name.Equals(driverByName.Key))
				{
					removalKeys.Add(driverByName.Key);
				}
            }

            foreach (string key in removalKeys)
            {
                FDriversByName.Remove(key);
            }

            foreach (KeyValuePair<int, Driver> driverInfo in FDriversByID)
            {
                if (FDriversByName.ContainsKey(driverInfo.Value.Name))
                    FDriversByName[driverInfo.Value.Name] = driverInfo.Value.ID;
                else
                    FDriversByName.Add(driverInfo.Value.Name, driverInfo.Value.ID);
            }

            List<DateTime> emptykeys = new List<DateTime>();
            foreach (var pair in FStateTimeouts)
            {
                var driverIDs = pair.Value;
                // Walking backwards keeps the remaining indexes valid while entries are removed.
                for (int i = driverIDs.Count - 1; i > -1; i--)
                {
                    if (!FDriversByID.ContainsKey(driverIDs[i]))
                        driverIDs.RemoveAt(i);
                    else
                        if (this.FDriversByID[driverIDs[i]].State == 1)
                            driverIDs.RemoveAt(i);
                }
                if (driverIDs.Count == 0)
                    emptykeys.Add(pair.Key);
            }
            foreach (DateTime emptyKey in emptykeys)
            {
                FStateTimeouts.Remove(emptyKey);
            }
			
            List<int> addingDrivers = new List<int>(); // missing driver IDs
            foreach (KeyValuePair<int, Driver> driver in FDriversByID)
            {
                var driverID = driver.Key;
                bool contains = false;
                foreach (var pair in this.FStateTimeouts) // check state timeouts
                {
                    contains = pair.Value.Contains(driverID);
                    if (contains) break;
                }
                if (!contains)
                    addingDrivers.Add(driverID);
            }
            foreach (int driver in addingDrivers) // adds missing drivers state timeouts
            {
                // AddStateTimeout schedules nothing when the driver's state is not loaded or has
                // no time set.
                AddStateTimeout(driver);
            }

			if (OnActiveDriversChange != null)
			{
				// Only active drivers are reported to OnActiveDriversChange, by name.
				var selectorList = (from d in FDriversByID
							    where d.Value.Active == true
							    select d.Value.Name).ToList();

				this.OnActiveDriversChange(selectorList);
			}

            PerformZoneEvents();

            this.HandleMotionSettingsChange();
        }

        /// <summary>
        /// Schedules the driver's next timeout at the end of its current state period. A state with
        /// time zero gets no timeout, which also keeps the modulo below from dividing by zero.
        /// </summary>
        public void AddStateTimeout(int ADriverID)
        {
            Driver d = this.GetDriver(ADriverID);
            if (d == null)
                return;

            int driverState = d.State;
            if (!this.FStates.ContainsKey(driverState))
                return;

            int driverStateTime = this.FStates[driverState].Time;

            // The Started step uses the time stored for the driver's current event, falling back
            // to state 3's configured time when that is zero.
            if ((driverState - 1) == (int)CrewActivity.Started) // if started then use the state time of the current event
            {
                driverStateTime = this.FDBManager.GetStateTime(d.ID);
                if (driverStateTime == 0)
                    driverStateTime = this.FStates[3].Time;
            }

            if (driverStateTime == default(int))
                return;

            TimeSpan sinceStateTime = DateTime.Now - d.ActualStateTime;
            // Timeouts repeat on period boundaries measured from ActualStateTime. Example: a
            // 300-second period and 720 seconds since then gives 720 % 300 = 120, so the timeout
            // is due in 300 - 120 = 180 seconds.
            long secondsIntoPeriod = (Convert.ToInt64(sinceStateTime.TotalSeconds) % driverStateTime);
            DateTime dueTime = DateTime.Now.AddSeconds(driverStateTime - secondsIntoPeriod);

            // Drivers due at exactly the same instant share one slot, and a driver already in that
            // slot is not added twice.
            if (FStateTimeouts.ContainsKey(dueTime))
            {
                var list = FStateTimeouts[dueTime];
                if (list.Contains(ADriverID))
                    return;
                list.Add(ADriverID);
            }
            else
            {
                List<int> driverIDlist = new List<int>();
                driverIDlist.Add(ADriverID);
                FStateTimeouts.Add(dueTime, driverIDlist);
            }
        }

        /// <summary>
        /// Polls about once a second for the earliest slot; when it is due, each driver in it gets
        /// a StateTimeout sent to its owner and is rescheduled for its next period.
        /// </summary>
        private void StateWatcherWorker()
        {
            List<StateTimeout> messages = new List<StateTimeout>();
            while (this.FActive)
            {
                lock (FCriticalSection)
                {
                    if (this.FStateTimeouts.Count > 0)
                    {
                        if (FStateTimeouts.First().Key <= DateTime.Now)
                        {
                            var timeoutDriverIDs = FStateTimeouts.First().Value;
                            foreach (int timeoutDriverID in timeoutDriverIDs)
                            {
                                Driver driver = this.GetDriver(timeoutDriverID);
                                if (driver != null)
                                    messages.Add(new StateTimeout(driver.State, FStates[driver.State].Name, FStates[driver.State].Text, driver.Name, driver.ID));
                            }
                            // Removing with re-add starts the next period for every driver in the
                            // slot.
                            RemoveTimeout(FStateTimeouts.First().Key, true);
                        }
                    }
                }

                if (messages.Count > 0)
                {
                    foreach (StateTimeout message in messages)
                        this.FClientManager.QueueMessage(message, 0, null, MessageOperation.SendToOwner, MessageImportanceLevel.Medium);
                    messages.Clear();
                    // Skipping the sleep after sending lets several due slots drain one per pass
                    // without a one-second gap between them.
                    continue;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Drops one whole slot. With AWithReAdd each of its drivers has StateTime set to now and
        /// gets a fresh timeout.
        /// </summary>
        private void RemoveTimeout(DateTime ATimeout, bool AWithReAdd)
        {
            if (!this.FStateTimeouts.ContainsKey(ATimeout))
                return;
            List<int> driverList = this.FStateTimeouts[ATimeout];
            this.FStateTimeouts.Remove(ATimeout);
            if (AWithReAdd) // used by the state timeout method
            {
                foreach (int id in driverList)
                {
                    Driver d = this.GetDriver(id);
                    d.StateTime = DateTime.Now;
                    this.AddStateTimeout(id);
                }
            }
        }

        /// <summary>
        /// Removes the driver from the first slot that holds it, and also drops any empty slot met
        /// on the way; every removal ends with a break, so the loop never continues over a
        /// dictionary it has just changed.
        /// </summary>
        private void RemoveTimeout(int ADriverID)
        {
            foreach (var pair in FStateTimeouts) // find the collection that contains the driver
            {
                bool wasRemoved = false;
                if (pair.Value.Contains(ADriverID))
                {
                    pair.Value.Remove(ADriverID);
                    wasRemoved = true;
                }
                if (pair.Value.Count == 0) // the collection is empty remove it
                {
                    this.FStateTimeouts.Remove(pair.Key);
                    break;
                }
                if (wasRemoved)
                    break;
            }
        }

        /// <summary>
        /// Applies the owning dispatcher's answer to a StateRequest. A message whose StateID
        /// differs from NewStateID leaves the driver where it is and re-sends the current state and
        /// activity to the app; an equal pair applies the new state.
        /// </summary>
        private void HandleStateRequestOutcome(ManagerUser AClient, StateRequest AMessage)
        {
            if (AMessage.StateID != AMessage.NewStateID)
            {
                Driver d = this.GetDriver(AMessage.DriverID);
                if (d == null) return;
                // Crew steps below 6 go to the app as activity with idle state 1, plain states as
                // NoAction with that state.
                if(AMessage.StateID < 6)
                {
                    this.DoNewState(d.Name + ";" + d.Password, d.UID, FStates[1].State);
                    this.DoNewActivity(d.Name + ";" + d.Password, d.UID, (CrewActivity)(AMessage.StateID - 1));
                }
                else
                {
                    this.DoNewActivity(d.Name + ";" + d.Password, d.UID, CrewActivity.NoAction);
                    this.DoNewState(d.Name + ";" + d.Password, d.UID, FStates[AMessage.StateID].State);
                }
                return;
            }

            this.HandleDriverStateChange(AClient, new RPCDriverStateChanged(AMessage.DriverID, AMessage.NewStateID, AMessage.DriverName));
       }

        /// <summary>
        /// Builds the in-memory batch table for GPS rows; Id is an auto-increment primary key local
        /// to this table.
        /// </summary>
        private void MakeGPSTable()
        {
            FBulkGPSTable = new DataTable();

            DataColumn dcIdx = new DataColumn();
            dcIdx.DataType = typeof(int);
            dcIdx.AutoIncrement = true;
            dcIdx.ColumnName = "Id";

            DataColumn dcTS = new DataColumn();
            dcTS.ColumnName = "TimeOfRecord";
            dcTS.DataType = typeof(DateTime);

            DataColumn dcTime = new DataColumn();
            dcTime.DataType = typeof(DateTime);
            dcTime.ColumnName = "Time";

            DataColumn dcLat = new DataColumn();
            dcLat.ColumnName = "Latitude";
            dcLat.DataType = typeof(double);

            DataColumn dcLon = new DataColumn();
            dcLon.ColumnName = "Longitude";
            dcLon.DataType = typeof(double);

            DataColumn dcHeading = new DataColumn();
            dcHeading.ColumnName = "Heading";
            dcHeading.DataType = typeof(float);

            DataColumn dcSpeed = new DataColumn();
            dcSpeed.ColumnName = "Speed";
            dcSpeed.DataType = typeof(float);

            DataColumn dcAltitude = new DataColumn();
            dcAltitude.ColumnName = "Altitude";
            dcAltitude.DataType = typeof(float);

            DataColumn dcDriverID = new DataColumn();
            dcDriverID.ColumnName = "DriverId";
            dcDriverID.DataType = typeof(int);

            this.FBulkGPSTable.Columns.Add(dcIdx);
            this.FBulkGPSTable.Columns.Add(dcTS);
            this.FBulkGPSTable.Columns.Add(dcTime);
            this.FBulkGPSTable.Columns.Add(dcLat);
            this.FBulkGPSTable.Columns.Add(dcLon);
            this.FBulkGPSTable.Columns.Add(dcHeading);
            this.FBulkGPSTable.Columns.Add(dcSpeed);
            this.FBulkGPSTable.Columns.Add(dcAltitude);
            this.FBulkGPSTable.Columns.Add(dcDriverID);

            DataColumn[] keyColumns = new DataColumn[1];
            keyColumns[0] = dcIdx;
            this.FBulkGPSTable.PrimaryKey = keyColumns;
        }

        /// <summary>
        /// Appends the driver's current position as one row; the caller holds FCriticalSection.
        /// AcceptChanges marks the row as unchanged right away.
        /// </summary>
        private void AddGPS(Driver ADriver)
        {
            if (ADriver.CurrentPosition == null)
                return;
            DataRow row = this.FBulkGPSTable.NewRow();
            row["TimeOfRecord"] = DateTime.Now;
            row["Time"] = ADriver.CurrentPosition.TimeStamp.ToString();
            row["Latitude"] = ADriver.CurrentPosition.Latitude;
            row["Longitude"] = ADriver.CurrentPosition.Longitude;
            row["Heading"] = ADriver.CurrentPosition.Heading;
            row["Speed"] = ADriver.CurrentPosition.Speed;
            row["Altitude"] = ADriver.CurrentPosition.Altitude;
            row["DriverId"] = ADriver.ID;
            this.FBulkGPSTable.Rows.Add(row);
            this.FBulkGPSTable.AcceptChanges();
        }

        /// <summary>
        /// Every 500 ms saves the whole batch. Rows are cleared only when the save succeeds, so
        /// after a failure the same rows are tried again with any new ones added.
        /// </summary>
        private void WriteGPS()
        {
            while (this.FActive)
            {
                lock (FCriticalSection)
                {
                    if (this.FDBManager.SaveGPS(this.FBulkGPSTable))
                        this.FBulkGPSTable.Rows.Clear();
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Take requests are granted or refused back to the requester; a grant also sends every
        /// other client a Change with the ownership flag false for that driver. Any other request
        /// type releases the client's ownership.
        /// </summary>
        private void HandleOwnershipRequest(ManagerUser AClient, OwnershipRequest AMessage)
        {
            lock (FCriticalSection)
            {
                if (AMessage.RequestType == OwneshipType.Take)
                {
                    if (this.FClientManager.TakeOwnershipOver(AMessage.DriverID, AClient))
                    {
                        AMessage.OwnershipAllowed = true;
                        FClientManager.QueueMessage(AMessage, AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                        this.FClientManager.QueueMessage(new OwnershipRequest(AMessage.DriverID, false, AMessage.PendingOperation, OwneshipType.Change, 0), AClient.UserID, null, MessageOperation.SendToAllExcept, MessageImportanceLevel.High);
                    }
                    else
                    {
                        AMessage.OwnershipAllowed = false;
                        FClientManager.QueueMessage(AMessage, AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                    }
                }
                else
                {
                    AClient.ReleaseOwnershipOver(AMessage.DriverID);
                }
            }
        }

        /// <summary>
        /// Assigns an alarm-system event to a driver for a dispatcher that owns, or can take, the
        /// driver. A free driver gets the event now and moves to state 2; a busy one has it queued.
        /// Each outcome is reported back as an AssignEvent with a result.
        /// </summary>
        private void HandleAssignEvent(ManagerUser AClient, AssignEvent AMessage)
        {
            bool send = false;
            bool reSend = false;
            bool taken = false;
            string loginString = string.Empty;
            Entity eventObj = null;
            string aUID = string.Empty;
			string aDriverName = string.Empty;
            int aUserID = 0;

            lock (FCriticalSection)
            {
                Driver d = this.GetDriver(AMessage.DriverId);
                if (d == null)
                {
                    return;
                }

                aUID = d.UID;
                aDriverName = d.Name;

                if (AClient != null)
                {
                    if (!this.FClientManager.TakeOwnershipOver(d.ID, AClient))
                    {
                        FClientManager.QueueMessage(new OwnershipRequest(d.ID, false, Operation.StateOperation, OwneshipType.Change, 0), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                        FClientManager.QueueMessage(new AssignEvent(AMessage, AssignmentResult.Taken), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                        return;
                    }
                }
                else
                    return;

                bool isDriverTaken = false;
                // isDriverTaken reports whether the driver already had a current event, in which
                // case the database queues the new event instead.
                bool resultOK = this.FDBManager.SetNewEvent(d.ID, AMessage.MonasEventId, out isDriverTaken);
                if (!resultOK)
                {
                    FClientManager.QueueMessage(new AssignEvent(AMessage, AssignmentResult.Failed), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                    return;
                }

                if (!isDriverTaken)
                {
                    d.MonasEventId = AMessage.MonasEventId;
                    loginString = d.Name + ";" + d.Password;
                    eventObj = this.FDBManager.GetDriverEvent(d.Name);
                    aUID = d.UID;
                    send = true;

                    FClientManager.QueueMessage(new AssignEvent(AMessage, AssignmentResult.OK), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                }
                else
                {
                    taken = true; reSend = true;
                    aUserID = AClient.UserID;
                    FClientManager.QueueMessage(new AssignEvent(AMessage, AssignmentResult.Queued), AClient.UserID, AClient, MessageOperation.SendTo, MessageImportanceLevel.High);
                }
            }
            if (send)
            {
                // Runs outside the lock and passes the client, so HandleDriverStateChange confirms
                // ownership again before moving the driver to state 2.
                this.HandleDriverStateChange(AClient, new RPCDriverStateChanged(AMessage.DriverId, 2, aDriverName));
                this.DoNewEntity(loginString, aUID, eventObj);
                this.DoNewActivity(loginString, aUID, CrewActivity.Received);
            }

            if (reSend)
            {
                FClientManager.QueueMessage(new RPCDriverStateChanged(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Medium);
            }
            if (taken)
            {
                // A queued event produces a note naming the dispatcher who queued it.
                EventAddedToQueue_Note(aDriverName, AMessage.DriverId, AMessage.MonasEventId, aUserID);
            }
        }

        /// <summary>
        /// Opens the settings dialog pre-filled with current values. On OK it saves all values,
        /// then applies only what changed: translation language, database connection settings, and
        /// the listening port, which restarts the client listener.
        /// </summary>
        public void ShowConfig()
        {
            using (SettingsFrm sFrm = new SettingsFrm())
            {
                Translator.Translation.TranslateControls(sFrm);
                sFrm.Text = Translator.Translation.TranslateText("monasMSproviderSettingsTitle");
                sFrm.SQLServer = this.FSettingsManager.Settings.SQLServer;
                sFrm.SQLUser = this.FSettingsManager.Settings.SQLUserName;
                sFrm.SQLPass = this.FSettingsManager.Settings.SQLPassword;
                sFrm.ServerPort = this.FSettingsManager.Settings.ServerPort;
                sFrm.Language = this.FSettingsManager.Settings.Language;
                if (sFrm.ShowDialog() == DialogResult.OK)
                {
                    bool portChanged = !(this.FSettingsManager.Settings.ServerPort == sFrm.ServerPort);
                    // Any change to server, password or user name counts as a database settings
                    // change.
                    bool sqlPassChanged = !(this.FSettingsManager.Settings.SQLServer.Equals(sFrm.SQLServer) && this.FSettingsManager.Settings.SQLPassword.Equals(sFrm.SQLPass)) || !this.FSettingsManager.Settings.SQLUserName.Equals(sFrm.SQLUser);
                    bool langChanged = !this.FSettingsManager.Settings.Language.Equals(sFrm.Language);
                    this.FSettingsManager.Settings.SQLServer = sFrm.SQLServer;
                    this.FSettingsManager.Settings.SQLUserName = sFrm.SQLUser;
                    this.FSettingsManager.Settings.SQLPassword = sFrm.SQLPass;
                    this.FSettingsManager.Settings.ServerPort = sFrm.ServerPort;
                    this.FSettingsManager.Settings.Language = sFrm.Language;
                    this.FSettingsManager.SaveSettings();
                    if (langChanged)
                        Translator.Translation.LoadTranslationFor(sFrm.Language);
                    if (sqlPassChanged)
                    {
                        this.FDBManager.SetServer(this.FSettingsManager.Settings.SQLServer);
                        this.FDBManager.SetUsername(this.FSettingsManager.Settings.SQLUserName);
                        this.FDBManager.SetPassword(this.FSettingsManager.Settings.SQLPassword);
                        this.FDBManager.ApplySettings();
                    }
                    if (portChanged)
                    {
                        this.FClientManager.Stop();
                        this.FClientManager.Start(this.FSettingsManager.Settings.ServerPort);
                    }
                }
            }
        }

        /// <summary>
        /// Time since the driver's ActualStateTime, or zero for an unset time, empty arguments or a
        /// rejected login.
        /// </summary>
        public TimeSpan GetStateTimeStamp(string ALogin, string AUID, State AState)
        {
            if (string.IsNullOrEmpty(ALogin) || string.IsNullOrEmpty(AUID)) return TimeSpan.Zero;
            Login login = new Login(ALogin);
            if (login.HasEmptyFields())
                return TimeSpan.Zero;
            if (IsDriverCorrect(login))
            {
                lock (FCriticalSection)
                {
                    Driver driver = this.GetDriver(login.Name);
                    if (driver.ActualStateTime == DateTime.MinValue)
                        return TimeSpan.Zero;
                    return (DateTime.Now - driver.ActualStateTime);
                }
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// FActive is cleared under the lock so both worker loops end at their next check; the join
        /// waits for their current pass and sleep to finish before the client listener is stopped.
        /// </summary>
        public void Dispose()
        {
            lock (FCriticalSection)
            {
                this.FActive = false;
            }
            if (this.FMonasConnection != null)
                this.FMonasConnection.Dispose();
            if ((this.FStateWatcher != null) && this.FStateWatcher.IsAlive)
                this.FStateWatcher.Join();
            if ((this.FGPSWriter != null) && this.FGPSWriter.IsAlive)
                this.FGPSWriter.Join();
            this.FClientManager.Active = false;
            this.FClientManager.Stop();
        }

        /// <summary>
        /// Fixed colour table: NoAction has one colour and every other activity shares a second;
        /// the login and session arguments are not used.
        /// </summary>
        public IDictionary<CrewActivity, Colour> GetActivityColours(string login, string session)
        {
            Dictionary<CrewActivity, Colour> result = new Dictionary<CrewActivity, Colour>();
            result[CrewActivity.NoAction] = new Colour(84, 185, 78);
            result[CrewActivity.Received] = new Colour(237, 31, 36);
            result[CrewActivity.Started] = new Colour(237, 31, 36);
            result[CrewActivity.Finished] = new Colour(237, 31, 36);
            result[CrewActivity.WaitingForFinish] = new Colour(237, 31, 36);
            return result;
        }

        /// <summary>
        /// For every driver the disconnected dispatcher owned that is waiting in state 5, a
        /// confirm-finish message is synthesized for state 5 and run through
        /// HandleFinishConfirmation as if that client had answered.
        /// </summary>
        private void ManagerUserDisconnected(ManagerUser AClient)
        {
            List<int> ownedDrivers = AClient.GetOwnedDrivers();
            foreach (int id in ownedDrivers)
            {
                Driver d = this.GetDriver(id);
                if (d == null) continue;

                if (d.State == 5)
                {
                    RPCConfirmFinish message = new RPCConfirmFinish(5, "", "", d.Name, id, false);
                    HandleFinishConfirmation(AClient, message);
                }
            }
        }

        /// <summary>
        /// Fills the name-to-coordinates dictionary from the database on each call.
        /// </summary>
        public Dictionary<string, Tuple<double, double>> GetLastDriverPositions()
        {
            Dictionary<string, Tuple<double, double>> result = new Dictionary<string, Tuple<double, double>>();
            this.FDBManager.GetLastDriverPositions(result);
            return result;
        }

        public TimeSpan GetDriverLeftZoneTimeout()
        {
            int seconds = 0;
            FDBManager.GetDriverLeftZoneSettings(out seconds);
            return TimeSpan.FromSeconds(seconds);
        }

        public TimeSpan GetDriverReturnedToZoneTimeout()
        {
            int seconds = 0;
            FDBManager.GetDriverReturnedToZoneSettings(out seconds);
            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Unlike the two settings above, read in seconds, this one is stored in minutes.
        /// </summary>
        public TimeSpan GetDriverNotReturnedToZoneTimeout()
        {
            int minutes = 0;
            FDBManager.GetDriverDidNotReturnToZoneSettings(out minutes);
			return TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Sends a left-zone message to the alarm system for drivers in states 1 to 5; plain states
        /// above 5, unknown drivers and any exception while sending produce no message.
        /// </summary>
        public void DriverLeftZone(string ADriverName, string AZoneName)
        {
            if (this.FMonasConnection == null) return;
            try
            {
                Driver d = GetDriver(ADriverName);
                if (d == null) return;
                if (d.State > 5) return;
                // Placeholders 3 to 6 put the driver's receiver, line, object number and subgroup
                // first, followed by its ID and the hex-encoded driver and zone names; the message
                // ends with a full stop.
                string message = string.Format("1;3;{3};{4};{5};{6};{0};{1};{2}.", d.ID, Common.Common.ToHex(ADriverName), Common.Common.ToHex(AZoneName), d.Receiver, d.Line, d.ObjectNumber, d.Subgroup);
                this.FMonasConnection.Send(message);
            }
            catch (Exception)
            {
                return;
            }
        }

        public void DriverReturnedToZone(string ADriverName, string AZoneName)
        {
            if (this.FMonasConnection == null) return;
            try
            {
                Driver d = GetDriver(ADriverName);
                if (d == null) return;
                if (d.State > 5) return;
                // Same layout as the left-zone message, differing only in the second field.
                string message = string.Format("1;5;{3};{4};{5};{6};{0};{1};{2}.", d.ID, Common.Common.ToHex(ADriverName), Common.Common.ToHex(AZoneName), d.Receiver, d.Line, d.ObjectNumber, d.Subgroup);
                this.FMonasConnection.Send(message);
            }
            catch (Exception)
            {
                return;
            }
        }

        public void DriverDidNotReturnToZone(string ADriverName)
        {
            if (this.FMonasConnection == null) return;
            try
            {
                Driver d = GetDriver(ADriverName);
                if (d == null) return;
                if (d.State > 5) return;
                // Without a zone name the placeholders are numbered one lower than in the zone
                // messages.
                string message = string.Format("1;4;{2};{3};{4};{5};{0};{1}.", d.ID, Common.Common.ToHex(ADriverName), d.Receiver, d.Line, d.ObjectNumber, d.Subgroup);
                this.FMonasConnection.Send(message);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Each zone event is raised only when it has subscribers, and the assigned zones and zone
        /// points are read from the database only then.
        /// </summary>
        private void PerformZoneEvents()
        {
            if (this.OnZoneSelectionChange != null)
            {
                List<Tuple<string, int, string>> data = new List<Tuple<string, int, string>>();
                FDBManager.GetAssignedZones(data);
                Dictionary<string, Dictionary<int, string>> resultGrouped = new Dictionary<string, Dictionary<int, string>>();
                foreach (Tuple<string, int, string> item in data)
                {
                    // Groups rows by their first item into ID-to-name maps; a repeated ID under
                    // the same first item makes Dictionary.Add throw.
                    if (!resultGrouped.ContainsKey(item.Item1))
                        resultGrouped.Add(item.Item1, new Dictionary<int, string>());
                    resultGrouped[item.Item1].Add(item.Item2, item.Item3);
                }
                this.OnZoneSelectionChange(resultGrouped);
            }

            if (this.OnZonesChange != null)
            {
                Dictionary<int, List<Tuple<double, double>>> result = new Dictionary<int, List<Tuple<double, double>>>();
                FDBManager.GetAssignedZonePoints(result);
                this.OnZonesChange(result);
            }

            if (this.OnZoneSettingsChange != null)
                this.OnZoneSettingsChange();
        }

        private void HandleZoneListChange()
        {
            PerformZoneEvents();
        }

        private void HandleMotionSettingsChange()
        {
            if (this.OnMotionSettingsChange != null)
                this.OnMotionSettingsChange();
        }

        /// <summary>
        /// AEnabled and the distance both come from the database settings.
        /// </summary>
        public int GetMovementStartDistance(out bool AEnabled)
        {
            AEnabled = false;
            int distance = 0;
            FDBManager.GetMovementStartDistanceSettings(out distance, out AEnabled);
            return distance;
        }

        public int GetMovementEndDistance(out bool AEnabled)
        {
            AEnabled = false;
            int distance = 0;
            FDBManager.GetMovementEndDistanceSettings(out distance, out AEnabled);
            return distance;
        }

        /// <summary>
        /// Sent only for drivers with a current alarm-system event, which goes into the message.
        /// </summary>
        public void DriverStartedMoving(string ADriverName)
        {
            if (this.FMonasConnection == null) return;
            Driver d = GetDriver(ADriverName);
            if (d == null) return;
            if (d.MonasEventId == 0) return;
            string zoneString = string.Format("1;1;0;0;0;0;{0};{1};{2}.", d.ID, Common.Common.ToHex(ADriverName), d.MonasEventId);
            this.FMonasConnection.Send(zoneString);
        }

        public void DriverFinishedMoving(string ADriverName)
        {
            Driver d = GetDriver(ADriverName);
            if (d == null) return;
            string login = d.Name + ";" + d.Password;
            // Reports Finished through the usual crew-activity path, so it takes effect only when
            // the driver's state allows that step; the message below is sent regardless.
            this.SetCrewActivity(login, d.UID, CrewActivity.Finished, DateTime.Now, DateTime.Now, 0);

            if (this.FMonasConnection == null) return;
            if (d.MonasEventId == 0) return;
            string zoneString = string.Format("1;2;0;0;0;0;{0};{1};{2}.", d.ID, Common.Common.ToHex(ADriverName), d.MonasEventId);
            this.FMonasConnection.Send(zoneString);
        }

		/// <summary>
		/// Returns the loaded notes ordered by Position, or nothing for a rejected login; the lock
		/// is held while enumerating.
		/// </summary>
		public IEnumerable<EventNote> GetEventNotes(string ALogin, string ASession)
		{
			lock (this.FCriticalSection)
			{
				Login login = new Login(ALogin);
				if (!this.IsDriverCorrect(login))
					yield break;
				foreach (KeyValuePair<int, EventNote> note in this.FNotes.OrderBy(n => n.Value.Position))
				{
					yield return(note.Value);
				}
			}
		}

		/// <summary>
		/// Maps crew states 2 to 5 to their driver notes; only the Received note carries the
		/// dispatcher's user ID, and any other state ID sends nothing.
		/// </summary>
		private void GenerateDriverNoteForEvent(int ADriverID, string ADriver, int AStateID, int AMonasEvent, int AUserID)
        {
            if (FMonasConnection == null) return;
            switch (AStateID)
            {
                case 2:
                    this.DriverReceivedEvent_Note(ADriver, ADriverID, AMonasEvent, AUserID);
                    break;
                case 3:
                    this.DriverAcceptedEvent_Note(ADriver, ADriverID, AMonasEvent);
                    break;
                case 4:
                    this.DriverReachedObject_Note(ADriver, ADriverID, AMonasEvent);
                    break;
                case 5:
                    this.DriverInspectedObject_Note(ADriver, ADriverID, AMonasEvent);
                    break;
            }
        }

        /// <summary>
        /// Only the return to state 4 has a user note, the rejected finish.
        /// </summary>
        private void GenerateUserNoteForEvent(int ADriverID, string ADriver, int AStateID, int AMonasEvent, int AUserID)
        {
            if (FMonasConnection == null) return;
            switch (AStateID)
            {
                case 4:
                    this.UserRejectedFinish_Note(ADriver, ADriverID, AMonasEvent, AUserID);
                    break;
            }
        }

        /// <summary>
        /// Each note message starts with the same leading field, a note kind that differs per
        /// method, an optional user ID and three zero fields, then the driver ID, hex-encoded name
        /// and event ID, ending with a full stop.
        /// </summary>
        private void DriverAcceptedEvent_Note(string ADriver, int ADriverID, int AMonasEvent)
        {
            string message = string.Format("1;6;0;0;0;0;{0};{1};{2}.", ADriverID, Common.Common.ToHex(ADriver), AMonasEvent);
            this.FMonasConnection.Send(message);
        }
        private void DriverReachedObject_Note(string ADriver, int ADriverID, int AMonasEvent)
        {
            string message = string.Format("1;7;0;0;0;0;{0};{1};{2}.", ADriverID, Common.Common.ToHex(ADriver), AMonasEvent);
            this.FMonasConnection.Send(message);
        }
        private void DriverInspectedObject_Note(string ADriver, int ADriverID, int AMonasEvent)
        {
            string message = string.Format("1;8;0;0;0;0;{0};{1};{2}.", ADriverID, Common.Common.ToHex(ADriver), AMonasEvent);
            this.FMonasConnection.Send(message);
        }
        private void DriverReceivedEvent_Note(string ADriver, int ADriverID, int AMonasEvent, int AUserID)
        {
            string message = string.Format("1;9;{3};0;0;0;{0};{1};{2}.", ADriverID, Common.Common.ToHex(ADriver), AMonasEvent, AUserID);
            this.FMonasConnection.Send(message);
        }
        private void UserRejectedFinish_Note(string ADriver, int ADriverID, int AMonasEvent, int AUserID)
        {
            string message = string.Format("1;10;{3};0;0;0;{0};{1};{2}.", ADriverID, Common.Common.ToHex(ADriver), AMonasEvent, AUserID);
            this.FMonasConnection.Send(message);
        }
        /// <summary>
        /// Turns a dispatcher's note request into an alarm-system message; an unknown driver ID
        /// leaves the name empty, and an unknown note type sends nothing.
        /// </summary>
        private void HandleEventNoteGeneration(GenerateEventNote AMessage)
        {
            if (FMonasConnection == null) return;
            string driverName = string.Empty;
            lock (FCriticalSection)
            {
                Driver d = GetDriver(AMessage.DriverId);
                if (d != null)
                    driverName = d.Name;
            }
            string message = string.Empty;
            switch (AMessage.Type)
            {
                case GenerateEventNote.NoteType.CrewComment:
                    message = string.Format("1;11;{3};0;0;0;{0};{1};{2}.", AMessage.DriverId, Common.Common.ToHex(driverName), AMessage.MonasEventId, AMessage.MonasUserId);
                    break;
                case GenerateEventNote.NoteType.CrewPause:
                    message = string.Format("1;12;{3};0;0;0;{0};{1};{2}.", AMessage.DriverId, Common.Common.ToHex(driverName), AMessage.MonasEventId, AMessage.MonasUserId);
                    break;
                case GenerateEventNote.NoteType.DispatcherComment:
                    message = string.Format("1;13;{3};0;0;0;{0};{1};{2}.", AMessage.DriverId, Common.Common.ToHex(driverName), AMessage.MonasEventId, AMessage.MonasUserId);
                    break;
                default:
                    return;
            }
            FMonasConnection.Send(message);
        }

        /// <summary>
        /// Written when HandleAssignEvent queues an event for a driver who already had one.
        /// </summary>
        private void EventAddedToQueue_Note(string ADriver, int ADriverID, int AMonasEvent, int AUserID)
        {
            string message = string.Format("1;14;{3};0;0;0;{0};{1};{2}.", ADriverID, Common.Common.ToHex(ADriver), AMonasEvent, AUserID);
            FMonasConnection.Send(message);
        }
    }
}
