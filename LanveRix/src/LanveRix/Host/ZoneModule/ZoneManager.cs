/*
 * Tracks, for each driver login, whether its last GPS position lies inside any of the polygon
 * zones assigned to it. It raises events when an unacquired driver leaves a zone, comes back, or
 * stays away too long, and fires motion start and end events once per acquisition. Callers feed in
 * driver lists, per-driver zone lists, zone polygons and positions. HandleZonePolygons then either
 * asks for last positions through OnRequestLastPositions or computes states at once. A one-second
 * timer re-evaluates every driver and is the only caller of the motion check. All state is guarded
 * by one static lock, and events are raised while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace LanveRix.Host.ZoneModule
{
    public class ZoneManager : IDisposable
    {
        /// <summary>
        /// Static, so every ZoneManager instance shares this one lock; property accessors, public
        /// handlers and the timer callback all serialize on it.
        /// </summary>
        private static readonly Object FCS = new Object();

        /// <summary>
        /// Raised by HandleZonePolygons before the first state calculation, so the subscriber can
        /// push positions back through HandleDriverPositions, which completes initialization.
        /// </summary>
        public event Action OnRequestLastPositions;  

        /// <summary>
        /// Stays false until CalculateDriverStates finishes its first pass; while false, zone
        /// events are suppressed, so the first computed states are taken silently as the starting
        /// point.
        /// </summary>
        private Boolean FInitialized;

        public TimeSpan DriverLeftZoneTimeout { get { lock (FCS) return FDriverLeftZoneTimeout; } set { lock (FCS) FDriverLeftZoneTimeout = value; } }

        public TimeSpan DriverReturnedToZoneTimeout { get { lock (FCS) return FDriverReturnedToZoneTimeout; } set { lock (FCS) FDriverReturnedToZoneTimeout = value; } }

        public TimeSpan DriverDidNotReturnToZoneTimeout { get { lock (FCS) return FDriverDidNotReturnToZoneTimeout; } set { lock (FCS) FDriverDidNotReturnToZoneTimeout = value; } }

        public Int32 MovementStartDistance { get { lock (FCS) return FMovementStartDistance; } set { lock (FCS) FMovementStartDistance = value; } }

        public Int32 MovementEndDistance { get { lock (FCS) return FMovementEndDistance; } set { lock (FCS) FMovementEndDistance = value; } }

        public Boolean MotionStartEnabled { get { lock (FCS) return FMotionStartEnabled; } set { lock (FCS) FMotionStartEnabled = value; } }

        public Boolean MotionEndEnabled { get { lock (FCS) return FMotionEndEnabled; } set { lock (FCS) FMotionEndEnabled = value; } }

        private TimeSpan FDriverLeftZoneTimeout = new TimeSpan();

        /// <summary>
        /// How long a driver must stay continuously inside a zone, after a timeout has started,
        /// before OnDriverReturnedToZone fires.
        /// </summary>
        private TimeSpan FDriverReturnedToZoneTimeout = new TimeSpan();

        /// <summary>
        /// Time a driver may stay outside after leaving before OnDriverDidNotReturnToZone fires;
        /// the check repeats each time this span passes again.
        /// </summary>
        private TimeSpan FDriverDidNotReturnToZoneTimeout = new TimeSpan();

        private Timer FTimeoutChecker = null;

        /// <summary>
        /// Keyed by driver login; each ZoneDriver holds its zone states, position and acquisition
        /// data.
        /// </summary>
        private Dictionary<string, ZoneDriver> FDrivers = null;

        /// <summary>
        /// Polygon vertices per zone id, Item1 compared with latitude and Item2 with longitude;
        /// only zones assigned to some known driver are kept.
        /// </summary>
        private Dictionary<Int32, List<Tuple<Double, Double>>> FZonePoints = null;

        /// <summary>
        /// Metres from the acquisition starting position at or beyond which OnDriverMotionStart
        /// fires; zero or less disables the check.
        /// </summary>
        private Int32 FMovementStartDistance;

        /// <summary>
        /// Metres from the destination at or within which OnDriverMotionEnd fires; zero or less
        /// disables the check.
        /// </summary>
        private Int32 FMovementEndDistance;

        private Boolean FMotionStartEnabled;

        private Boolean FMotionEndEnabled;


        public ZoneManager()
        {
            FZonePoints = new Dictionary<int, List<Tuple<Double, Double>>>();
            FDrivers = new Dictionary<String, ZoneDriver>();
            // System.Timers.Timer raises Elapsed on a thread-pool thread every second; the handler
            // takes FCS, so it cannot interleave with the public methods.
            FTimeoutChecker = new Timer(1000);
            FTimeoutChecker.AutoReset = true;
            FTimeoutChecker.Elapsed += FTimeoutChecker_Elapsed;
            FTimeoutChecker.Enabled = true;
        }

        /// <summary>
        /// Each tick recomputes zone membership for every driver and runs the timeout state
        /// machine, so timeouts expire even when no new GPS arrives.
        /// </summary>
        void FTimeoutChecker_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (FCS)
            {
                Dictionary<Int32, bool> LNewStates;

                foreach (var LDriverZones in FDrivers)
                {
                    LNewStates = new Dictionary<Int32, bool>();
                    GetNewStatesFor(LDriverZones.Key, LNewStates);
                    CheckStateAndGenerateEventsFor(LNewStates, LDriverZones.Value.Zones, LDriverZones.Key);
                    CheckMovementAndGenerateEventFor(LDriverZones.Value);
                }
            }
        }

        /// <summary>
        /// Stops further ticks by disposing the timer; drivers and event subscriptions are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            FTimeoutChecker.Dispose();
        }

        /// <summary>
        /// A duplicate login is ignored, so an existing driver keeps its zones and state.
        /// </summary>
        public void AddDriver(String ALogin)
        {
            lock (FCS)
            {
                if (FDrivers.ContainsKey(ALogin))
                    return;
                FDrivers.Add(ALogin, new ZoneDriver(ALogin));
            }
        }

        public void RemoveDriver(String ALogin)
        {
            lock (FCS)
            {
                if (!FDrivers.ContainsKey(ALogin))
                    return;
                FDrivers.Remove(ALogin);
            }
        }

        /// <summary>
        /// Makes the tracked set equal to ADrivers: missing logins get a fresh ZoneDriver, existing
        /// ones keep their state, and logins absent from the list are dropped.
        /// </summary>
        public void HandleDrivers(List<String> ADrivers)
        {
            lock (FCS)
            {
                foreach (var LDriver in ADrivers)
                {
                    if (!FDrivers.ContainsKey(LDriver))
                        FDrivers.Add(LDriver, new ZoneDriver(LDriver));
                }

                // Removals are gathered first because removing from a Dictionary while enumerating
                // it throws InvalidOperationException.
                List<String> LToRemove = new List<string>();
                foreach (var LDriver in FDrivers)
                {
                    if (!ADrivers.Contains(LDriver.Key))
                        LToRemove.Add(LDriver.Key);
                }

                foreach (var LName in LToRemove)
                {
                    FDrivers.Remove(LName);
                }
            }
        }

        /// <summary>
        /// Replaces each known driver's zones with the given id-to-name map, every zone starting as
        /// not inside, so a later position inside counts as entering rather than leaving. Unknown
        /// logins are skipped, so drivers must be added first.
        /// </summary>
        public void HandleZoneList(Dictionary<String, Dictionary<Int32, String>> AZones)
        {
            lock (FCS)
            {
                foreach (var LMessageZone in AZones)
                {
                    if (FDrivers.ContainsKey(LMessageZone.Key))
                    {
                        var LDriver = FDrivers[LMessageZone.Key];
                        LDriver.Zones.Clear();

                        foreach (var LZone in LMessageZone.Value)
                        {
                            LDriver.Zones.Add(LZone.Key, new State(LZone.Value, false));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polygons are filtered by current driver ownership, so HandleZoneList must run before
        /// this; otherwise the polygons are dropped until this is called again.
        /// </summary>
        public void HandleZonePolygons(Dictionary<Int32, List<Tuple<Double, Double>>> APolygons)
        {
            bool LInit = false;
           lock (FCS)
            {
                FZonePoints.Clear();
                foreach (var LPolygon in APolygons)
                {
                    // FirstOrDefault on a dictionary yields a default KeyValuePair whose Key is
                    // null when no driver lists this zone, which the next check relies on.
                    var LOwner = FDrivers.FirstOrDefault(ds => ds.Value.Zones.ContainsKey(LPolygon.Key));
                    if (LOwner.Key != null)
                    {
                        FZonePoints.Add(LPolygon.Key, LPolygon.Value);
                    }

                }
                // Copied under the lock; the event and CalculateDriverStates run after it is
                // released, and CalculateDriverStates takes it again itself.
                LInit = FInitialized;
            }




            // Before initialization, with a subscriber present, states wait for positions
            // delivered through HandleDriverPositions; with no subscriber, or once initialized,
            // they are recomputed immediately.
            if (!LInit && OnRequestLastPositions != null)
                OnRequestLastPositions();
            else
                CalculateDriverStates();
        }

        /// <summary>
        /// Positions for unknown logins are ignored; afterwards every driver is re-evaluated and
        /// the manager is marked initialized.
        /// </summary>
        public void HandleDriverPositions(Dictionary<String, Tuple<Double, Double>> APositions)
        {
            lock (FCS)
            {
                foreach (var LPos in APositions)
                {
                    if (FDrivers.ContainsKey(LPos.Key))
                        FDrivers[LPos.Key].Position = new GPS(LPos.Value.Item1, LPos.Value.Item2);
                }
            }
            CalculateDriverStates();
        }

        /// <summary>
        /// Updates one driver's position and runs only the zone state machine; motion start and end
        /// wait for the next timer tick.
        /// </summary>
        public void HandleGPS(String ADriver, Double ALatitude, Double ALongitude)
        {
            lock (FCS)
            {
                if (!FDrivers.ContainsKey(ADriver))
                    return;

                FDrivers[ADriver].Position = new GPS(ALatitude, ALongitude);

               Dictionary<Int32, bool> LNewStates = new Dictionary<Int32, bool>();

               GetNewStatesFor(ADriver, LNewStates);
               CheckStateAndGenerateEventsFor(LNewStates, FDrivers[ADriver].Zones, ADriver);
            }

        }

        /// <summary>
        /// Runs the zone state machine for every driver, then sets FInitialized, so events stay
        /// suppressed during the first pass.
        /// </summary>
        private void CalculateDriverStates()
        {
            lock (FCS)
            {
                foreach (var LDriverZones in FDrivers)
                {
                    Dictionary<Int32, bool> LNewStates = new Dictionary<Int32, bool>();
                   

                    GetNewStatesFor(LDriverZones.Key, LNewStates);
                    CheckStateAndGenerateEventsFor(LNewStates, LDriverZones.Value.Zones, LDriverZones.Key);


                }
                FInitialized = true;
            }
        }

        /// <summary>
        /// Fills AStates with zone id to inside flag using even-odd ray casting against each
        /// polygon. It leaves AStates empty for an unknown driver, a missing position, an exact
        /// (0,0) position or a driver with no zones, and an empty result makes the caller change no
        /// zone state.
        /// </summary>
        private void GetNewStatesFor(String ADriverName, Dictionary<Int32, Boolean> AStates)
        {
            if (AStates == null)
                AStates = new Dictionary<Int32, bool>();
            AStates.Clear();
            if (!FDrivers.ContainsKey(ADriverName))
                return;

            if (FDrivers[ADriverName].Position == null)
                return;

            Double LX = FDrivers[ADriverName].Position.Latitude;
            Double LY = FDrivers[ADriverName].Position.Longitude;
            if (LX == 0d && LY == 0d)
                return;

            List<Int32> LZones = FDrivers[ADriverName].Zones.Select(ds => ds.Key).ToList();
            if (LZones.Count == 0)
                return;



            Boolean LIsIn;
            List<Tuple<Double, Double>> LPoints;
            Int32 i, j;
            foreach (var LZone in LZones)
            {
                // A zone without a polygon is reported as outside.
                if (!FZonePoints.ContainsKey(LZone))
                {
                    AStates.Add(LZone, false);
                    continue;
                }

                LIsIn = false;
                LPoints = FZonePoints[LZone];

                // j trails i, so each pass tests edge (j,i), starting with the closing edge from
                // the last vertex back to the first.
                j = LPoints.Count - 1;
                for (i = 0; i < LPoints.Count; i++)
                {
                    // The half-open test on Item2 counts a vertex lying exactly at LY for only one
                    // of its two edges, so the ray is not counted twice there.
                    if ((LPoints[i].Item2 < LY && LPoints[j].Item2 >= LY) ||
                         (LPoints[j].Item2 < LY && LPoints[i].Item2 >= LY))
                    {
                        if (LPoints[j].Item2 - LPoints[i].Item2 != 0d)
                        {
                            // This is the Item1 where the edge crosses LY, and each crossing below
                            // LX flips the result. Example: for the square
                            // (0,0),(0,10),(10,10),(10,0) and point (5,5), edge (0,0)-(0,10)
                            // crosses at 0 < 5 and edge (10,10)-(10,0) crosses at 10, which is not
                            // below 5. One flip gives inside.
                            if (LPoints[i].Item1 + (LY - LPoints[i].Item2) / (LPoints[j].Item2 - LPoints[i].Item2) * (LPoints[j].Item1 - LPoints[i].Item1) < LX)
                            {
                                LIsIn = !LIsIn;
                            }
                        }
                    }
                    j = i;
                }

                AStates.Add(LZone, LIsIn);
            }
        }

        /// <summary>
        /// Applies the new flags to ACurrentStates, then drives a per-driver state machine over
        /// TimeoutStarted, ReleasedAt and InZoneAt. Leaving a zone starts a timeout, staying out
        /// past FDriverDidNotReturnToZoneTimeout reports no return, and coming back reports a
        /// return. Each event needs FInitialized and a subscriber.
        /// </summary>
        private void CheckStateAndGenerateEventsFor(Dictionary<Int32, Boolean> ANewStates, Dictionary<Int32, State> ACurrentStates, String ADriver)
        {
            if (ANewStates == null || ACurrentStates == null)
                return;

            // A driver counts as inside if any zone is flagged inside; the first such zone in
            // dictionary order supplies the name reported by OnDriverLeftZone.
            var LCurrentZoneState = ACurrentStates.FirstOrDefault(os => os.Value.DriverInsideZone);
            State LCurrentState = LCurrentZoneState.Value;

            String LCurrentZone = "";
            if (LCurrentState != null)
                LCurrentZone = LCurrentState.ZoneName;
            Boolean LCurrentIsOutside = LCurrentState == null;

            foreach (var LZone in ACurrentStates)
            {
                // Zones missing from ANewStates keep their flag, so an empty result leaves
                // everything unchanged.
                if (ANewStates.ContainsKey(LZone.Key) && ANewStates[LZone.Key] != LZone.Value.DriverInsideZone)
                {
                    var LZoneState = LZone.Value;
                    LZoneState.DriverInsideZone = ANewStates[LZone.Key];
                    LZoneState.StateTime = DateTime.Now;
                }
            }

            var LNewZoneState = ACurrentStates.FirstOrDefault(os => os.Value.DriverInsideZone);
            State LNewState = LNewZoneState.Value;

            Boolean LNewIsOutside = LNewState == null;

            if (!FDrivers.ContainsKey(ADriver))
                return;

            var LDriver = FDrivers[ADriver];

            LDriver.Outside = LNewIsOutside;

            // With no timeout running, only an unacquired driver going from inside some zone to no
            // zone starts one.
            if (!LDriver.TimeoutStarted)
            {                
                if (!LDriver.Acquired)
                {
                    if (!LCurrentIsOutside)
                    {
                        if (LNewIsOutside)
                        {
                            // Left the zone
                            if (FInitialized && OnDriverLeftZone != null)
                                OnDriverLeftZone(ADriver, LCurrentZone);
                            LDriver.TimeoutStarted = true;
                            LDriver.ReleasedAt = DateTime.Now;
                        }
                    }
                }
            }
            else if (!LDriver.Acquired && DateTime.Now - LDriver.ReleasedAt >= this.FDriverDidNotReturnToZoneTimeout)
            {
                // Reached once an unacquired driver's ReleasedAt is
                // FDriverDidNotReturnToZoneTimeout old. If the driver is still outside, the event
                // fires and the timer restarts, so it repeats every period; otherwise a return is
                // reported.
                LDriver.TimeoutStarted = false;
                if (LNewIsOutside)
                {
                    //Left the zone
                    if (FInitialized && OnDriverDidNotReturnToZone != null)
                        OnDriverDidNotReturnToZone(ADriver);
                    LDriver.TimeoutStarted = true;
                    LDriver.ReleasedAt = DateTime.Now;
                }
                else
                {
                    //Returned to the zone
                    if (FInitialized && OnDriverReturnedToZone != null)
                        OnDriverReturnedToZone(ADriver, LNewState.ZoneName);
                }
            }
            else
            {
                // A timeout is running but has not expired, or the driver is acquired. A return
                // now needs FDriverReturnedToZoneTimeout of continuous presence, and any outside
                // position clears InZoneAt. Example: with 30 s, first inside at t=0 sets InZoneAt
                // and a tick at t=30 s fires the return.
                if (LNewIsOutside)
                {
                    LDriver.InZoneAt = DateTime.MinValue;
                }
                else
                {
                    if (LDriver.InZoneAt != DateTime.MinValue)
                    {
                        if (DateTime.Now - LDriver.InZoneAt >= FDriverReturnedToZoneTimeout)
                        {
                            LDriver.TimeoutStarted = false;
                            //Returned to the zone
                            if (FInitialized && OnDriverReturnedToZone != null)
                                OnDriverReturnedToZone(ADriver, LNewState.ZoneName);
                        }
                    }
                    else
                    {
                        LDriver.InZoneAt = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first ';'-separated part of AName is the login. A second call while acquired is
        /// ignored, keeping the first starting position. The destination is kept only when both
        /// coordinates are non-zero, and the start is a copy of the current position.
        /// </summary>
        public void SetDriverAcquired(String AName, Double ALatitude, Double ALongitude)
        {
            lock (FCS)
            {
                if (String.IsNullOrWhiteSpace(AName))
                    return;

                var LParts = AName.Split(new Char[] { ';' });

                ZoneDriver LDriver;
                if (!FDrivers.TryGetValue(LParts[0], out LDriver))
                    return;

                if (LDriver.Acquired)
                    return;

                LDriver.Acquired = true;
                LDriver.AcquiredAt = DateTime.Now;
                if (ALatitude != 0d && ALongitude != 0d)
                    LDriver.DestinationPosition = new GPS(ALatitude, ALongitude);
                else
                    LDriver.DestinationPosition = null;

                if (LDriver.Position != null)
                    LDriver.StartingPosition = new GPS(LDriver.Position.Latitude, LDriver.Position.Longitude);
                else
                    LDriver.StartingPosition = null;

                #region required for GPS detection
                // Clearing both flags lets motion start and motion end each fire once for this
                // acquisition.
                LDriver.DetectedMovementEnd = false;
                LDriver.DetectedMovementStart = false;
                #endregion
            }
        }

        /// <summary>
        /// Applies even when the driver is not acquired; ReleasedAt is also the reference time for
        /// the did-not-return timeout.
        /// </summary>
        public void SetDriverReleased(String AName)
        {
            lock (FCS)
            {
                if (String.IsNullOrWhiteSpace(AName))
                    return;

                var LParts = AName.Split(new Char[] { ';' });

                ZoneDriver LDriver;
                if (!FDrivers.TryGetValue(LParts[0], out LDriver))
                    return;

                LDriver.Acquired = false;
                LDriver.ReleasedAt = DateTime.Now;

                LDriver.StartingPosition = null;
                LDriver.DestinationPosition = null;
                LDriver.DetectedMovementEnd = false;
                LDriver.DetectedMovementStart = false;
            }
        }

        /// <summary>
        /// Check that the driver change his position meter over the limit or lower.
        /// </summary>
        /// <param name="ADriver">Driver to check.</param>
        private void CheckMovementAndGenerateEventFor(ZoneDriver ADriver)
        {
            // Distances come from Haversine in kilometres, are multiplied by 1000 and rounded by
            // Convert.ToInt32 (ties to even) to whole metres. Example: 0.1504 km gives 150 m,
            // which meets a start threshold of 150. Each event fires at most once until the next
            // acquisition or release clears its flag.
            if (!ADriver.Acquired)
                return;

            // Both anchors are set by SetDriverAcquired; a missing start or destination disables
            // motion checks for this acquisition.
            if (ADriver.StartingPosition == null)
                return;

            if (ADriver.DestinationPosition == null)
                return;

            if (MotionStartEnabled && !ADriver.DetectedMovementStart && OnDriverMotionStart != null && MovementStartDistance > 0)
            {
                // Count the starting position into the calculation

                    HaversineFormula.Position LSPos = new HaversineFormula.Position() { Latitude = ADriver.StartingPosition.Latitude, Longitude = ADriver.StartingPosition.Longitude };
                    double LDistance = HaversineFormula.Haversine.Distance(LSPos,
                            new HaversineFormula.Position() { Latitude = ADriver.Position.Latitude, Longitude = ADriver.Position.Longitude }, HaversineFormula.DistanceType.Kilometers);
                    var LMeter = Convert.ToInt32(LDistance * 1000);
                    // Fires once the driver has moved at least MovementStartDistance metres from
                    // where it was when acquired.
                    if (LMeter >= MovementStartDistance)
                    {
                        ADriver.DetectedMovementStart = true;
                        OnDriverMotionStart(ADriver.DriverName);
                    }
            }

            if (MotionEndEnabled && !ADriver.DetectedMovementEnd && OnDriverMotionEnd != null && MovementEndDistance > 0)
            {
                HaversineFormula.Position LDPos = new HaversineFormula.Position() { Latitude = ADriver.DestinationPosition.Latitude, Longitude = ADriver.DestinationPosition.Longitude };
                double LDistance = HaversineFormula.Haversine.Distance(LDPos,
                    new HaversineFormula.Position() { Latitude = ADriver.Position.Latitude, Longitude = ADriver.Position.Longitude }, HaversineFormula.DistanceType.Kilometers);
                var LMeter = Convert.ToInt32(LDistance * 1000);
                // Fires once the driver is within MovementEndDistance metres of the destination.
                if (LMeter <= MovementEndDistance)
                {
                    ADriver.DetectedMovementEnd = true; 
                    OnDriverMotionEnd(ADriver.DriverName);
                }
            }
        }

        /// <summary>
        /// Arguments are the login and the name of the zone that was left.
        /// </summary>
        public event Action<String, String> OnDriverLeftZone;

        /// <summary>
        /// Arguments are the login and the name of the zone the driver is now inside.
        /// </summary>
        public event Action<String, String> OnDriverReturnedToZone;

        public event Action<String> OnDriverDidNotReturnToZone;

        public event Action<String> OnDriverMotionStart;

        public event Action<String> OnDriverMotionEnd;

        /// <summary>
        /// Per-zone record for one driver: its name, the inside flag and when that flag last
        /// changed.
        /// </summary>
        public class State
        {
            public String ZoneName;

            public Boolean DriverInsideZone;

            public DateTime StateTime;

            public State(String AZone, Boolean AState)
            {
                ZoneName = AZone;
                DriverInsideZone = AState;
                StateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// ZoneManager treats an exact (0,0) position as no fix when computing zone states.
        /// </summary>
        public class GPS
        {
            public Double Latitude;

            public Double Longitude;

            public GPS(Double ALatitude, Double ALongitude)
            {
                Latitude = ALatitude;
                Longitude = ALongitude;
            }
        }
    }
}
