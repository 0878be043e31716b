using System;
using System.Collections.Generic;
using LanveRix.Data;

namespace LanveRix.External
{
    /// <summary>
    /// What the host's Logic needs of the system behind it: drivers, their states and events,
    /// and the zone and motion settings. Logins are "name;password", sessions the device's id.
    /// </summary>
    public interface IDataProvider
    {
        event Action<string, string, State> NewState;
        event Action<string, string, Entity> NewEntity;
        event Action<string, string, CrewActivity> NewCrewActivity;
        event Action<string, string> NewStates;
        event Action<List<string>> OnActiveDriversChange;
        event Action<Dictionary<string, Dictionary<int, string>>> OnZoneSelectionChange;
        event Action<Dictionary<int, List<Tuple<double, double>>>> OnZonesChange;
        event Action<string, double, double> OnGPSData;
        event Action OnZoneSettingsChange;
        event Action OnMotionSettingsChange;
        event Action<string, string> OnNewEventNotes;

        void Start();

        bool Login(string ALogin, string AUID);
        void Lost(string ALogin, string AUID);
        void SetGPS(string ALogin, Location loc);
        IEnumerable<Picture> GetEntityImages(Entity obj);
        State GetState(string ALogin, string AUID);
        IEnumerable<Person> GetPersons(string ALogin, string AUID, Entity entity);
        Entity GetEntity(string ALogin, string AUID);
        IEnumerable<State> GetStates(string ALogin, string AUID);
        void SetState(string ALogin, string AUID, State AState);
        CrewActivity GetCrewActivity(string ALogin, string AUID);
        void SetCrewActivity(string ALogin, string AUID, CrewActivity AState, DateTime start, DateTime end, int ATag);
        TimeSpan GetStateTimeStamp(string ALogin, string AUID, State AState);
        IDictionary<CrewActivity, Colour> GetActivityColours(string login, string session);
        IEnumerable<EventNote> GetEventNotes(string ALogin, string ASession);

        Dictionary<string, Tuple<double, double>> GetLastDriverPositions();
        TimeSpan GetDriverLeftZoneTimeout();
        TimeSpan GetDriverReturnedToZoneTimeout();
        TimeSpan GetDriverNotReturnedToZoneTimeout();
        int GetMovementStartDistance(out bool AEnabled);
        int GetMovementEndDistance(out bool AEnabled);

        void DriverLeftZone(string ADriverName, string AZoneName);
        void DriverReturnedToZone(string ADriverName, string AZoneName);
        void DriverDidNotReturnToZone(string ADriverName);
        void DriverStartedMoving(string ADriverName);
        void DriverFinishedMoving(string ADriverName);
    }
}
