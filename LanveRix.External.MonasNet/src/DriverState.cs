/*
 * Describes one driver status with its ID, name, priority, text and time in seconds, and the full
 * constructor builds a matching State whose ID is one less than this ID and whose colour follows
 * the priority. IDs 1 to 5 are fixed states: their setters override or ignore assigned values for
 * name, priority, text and time. Equality compares IDs only.
 */
using System;
using LanveRix.Data;

namespace LanveRix.External.MonasNet
{
    public class DriverState
    {
        private readonly int FID;
        private string FName;
        private short FPriority;
        private string FText;
        private int FTime;
        private State FState;

        public DriverState(int AID)
        {
            FID = AID;
            FState = null;
        }

        public DriverState(int AID, string AName, int APriority, string AText, int ATime)
        {
            FID = AID;
            FName = AName;
            // Convert.ToInt16 throws OverflowException for a priority outside the short range.
            FPriority = Convert.ToInt16(APriority);
            FText = AText;
            FTime = ATime;
            FState = new State(AID - 1, AName, TimeSpan.FromSeconds(ATime), ColorByPriority(FPriority));
        }

        public int ID
        {
            get { return FID; }
        }

        public State State
        {
            get { return FState; }
            set { FState = value; }
        }

        public string Name
        {
            get { return FName; }
            // Rules for fixed IDs: Name keeps its old value for IDs 1 to 5; Priority becomes 1 for
            // ID 1 and 5 for IDs 2 to 5; Text is cleared for IDs 1 to 4; Time is 0 for IDs 1 and
            // 5. None of these setters rebuilds State.
            set { FName = FID <= 5 ? FName : value; }
        }

        public short Priority
        {
            get { return FPriority; }
            set { FPriority = FID <= 5 ? Convert.ToInt16(FID == 1 ? 1 : 5) : value; }
        }

        public string Text
        {
            get { return FText; }
            set { FText = FID <= 4 ? "" : value; }
        }

        public int Time
        {
            get { return FTime; }
            set { FTime = FID == 1 || FID == 5 ? 0 : value; }
        }


        public static bool operator ==(DriverState AState1, DriverState AState2)
        {
            return AState1.FID == AState2.FID;
        }

        public static bool operator !=(DriverState AState1, DriverState AState2)
        {
            return AState1.FID != AState2.FID;
        }

        public static Colour ColorByPriority(int APriority)
        {
            // Priorities 1 to 5 run from green to red; any other value gets the priority 1 colour.
            switch (APriority)
            {
                case 1:
                    return new Colour(84, 185, 78);
                case 2:
                    return new Colour(140, 198, 63);
                case 3:
                    return new Colour(236, 192, 40);
                case 4:
                    return new Colour(238, 154, 35);
                case 5:
                    return new Colour(237, 31, 36);
                default:
                    return new Colour(84, 185, 78);
            }
        }
    }
}
