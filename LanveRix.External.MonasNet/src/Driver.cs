/*
 * Holds one driver's session data: ID, credentials, login and GPS flags, current position, status
 * with its change times, and an object code. The object code is kept as four separate parts parsed
 * from a dash-separated string. The Object property rebuilds the code from those parts, while
 * Receiver, Line, ObjectNumber and Subgroup expose each part and report "0" for an empty one.
 * Assigning State stamps both StateTime and ActualStateTime with the current local time.
 */
using System;
using LanveRix.Data;

namespace LanveRix.External.MonasNet
{
    public class Driver
    {
        private int FID;
        private string FUID;
        private string FName;
        private string FPassword;
        private int FState;
        private DateTime FStateTime;
        private bool FLoggedIn;
        private Location FCurrentPosition;
        private string FReceiverNr;
        private string FLineNr;
        private string FObjectNr;
        private string FSubgroupNr;

        public Driver(int AID, string APassword)
        {
            FID = AID;
            FName = "";
            FPassword = APassword;
            FState = 0;
            FStateTime = DateTime.MinValue;
            ActualStateTime = FStateTime;
            FLoggedIn = false;
            FUID = "";
            FCurrentPosition = null;
            GPSON = false;
            Active = false;
            MonasEventId = 0;

            // Runs the setter with an empty string, which splits into a single element and so sets
            // all four parts to empty; the getters below call Equals on these fields and need them
            // non-null.
            Object = String.Empty;
        }

        public int MonasEventId { get; set; }

        public bool GPSON { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Returns empty unless the receiver, line and object parts are all non-empty; an empty
        /// subgroup is written as 0, e.g. parts 12, 3, 4 and none give "12-3-4-0".
        /// </summary>
        public string Object {
            get {
                if (FReceiverNr.Equals(String.Empty))
                    return String.Empty;
                if (FLineNr.Equals(String.Empty))
                    return String.Empty;
                if (FObjectNr.Equals(String.Empty))
                    return String.Empty;

                string result = FReceiverNr + "-" + FLineNr + "-" + FObjectNr;
                if (FSubgroupNr.Equals(String.Empty))
                    return result + "-0";

                return result + "-" + FSubgroupNr;
            }
            set {
                // Fewer than three segments clears every part. Leading zeros are stripped, so
                // "0012-003-0004" stores 12, 3 and 4, and an all-zero segment such as "000"
                // becomes empty, which makes the getter return an empty string. Segments past the
                // fourth are ignored.
                string[] HExploded = value.Split('-');

                if (HExploded.Length < 3) {
                    FReceiverNr = String.Empty;
                    FLineNr = String.Empty;
                    FObjectNr = String.Empty;
                    FSubgroupNr = String.Empty;
                    return;
                }

                FReceiverNr = HExploded[0].TrimStart('0');
                FLineNr = HExploded[1].TrimStart('0');
                FObjectNr = HExploded[2].TrimStart('0');

				if (HExploded.Length < 4) {
					FSubgroupNr = String.Empty;
					return;
				}

				FSubgroupNr = HExploded[3].TrimStart('0');

            }
        }

        public string Name
        {
            get { return FName; }
            set { FName = value; }
        }

        public int ID
        {
            get { return FID; }
            set { FID = value; }
        }

        public int State
        {
            get { return FState; }
            set
            {
                // Both times are set even when the new value equals the old one.
                FState = value;
                FStateTime = DateTime.Now;
                ActualStateTime = DateTime.Now;
            }
        }

        public bool IsPasswordCorrect(string APassword)
        {
            // Ordinal, case-sensitive comparison.
            return FPassword.Equals(APassword);
        }

        public string Password
        {
            get { return FPassword; }
            set { FPassword = value; }
        }

        public DateTime StateTime
        {
            get { return FStateTime; }
            set { FStateTime = value; }
        }


        public DateTime ActualStateTime { get; set; }


        public bool LoggedIn
        {
            get { return FLoggedIn; }
            set { FLoggedIn = value; }
        }

        public String UID
        {
            get { return FUID; }
            set { FUID = value; }
        }

        public Location CurrentPosition
        {
            get { return FCurrentPosition; }
            set { FCurrentPosition = value; }
        }

        public string Receiver
        {
            get { return FReceiverNr.Equals(string.Empty) ? "0" : FReceiverNr; }
        }

        public string Line
        {
            get { return FLineNr.Equals(string.Empty) ? "0" : FLineNr; }
        }

        public string ObjectNumber
        {
            get { return FObjectNr.Equals(string.Empty) ? "0" : FObjectNr; }
        }

        public string Subgroup
        {
            get { return FSubgroupNr.Equals(string.Empty) ? "0" : FSubgroupNr; }
        }
    }
}
