/*
 * Tracks one connected manager user: an ID, its socket and the set of driver IDs it owns. CS is a
 * public lock object for callers; the class itself takes no lock around the set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace LanveRix.External.MonasNet
{
    public class ManagerUser
    {
        private int FUserID;
        private Socket FUserConnection;
        private HashSet<int> FOwnership;
        public object CS = new object();

        /// <summary>
        /// Leaves Connection null and UserID 0.
        /// </summary>
        public ManagerUser()
        {
            FOwnership = new HashSet<int>();
        }

        public ManagerUser(int AUserID, Socket AConnection)
        {
            FUserConnection = AConnection;
            FUserConnection.Blocking = true;
            FUserID = AUserID;
            FOwnership = new HashSet<int>();
        }

        public Socket Connection
        {
            get { return FUserConnection; }
            set { FUserConnection = value; }
        }

        public int UserID
        {
            get { return FUserID; }
            set { FUserID = value; }
        }

        public bool HasOwnershipOver(int ADriverID)
        {
            return FOwnership.Contains(ADriverID);
        }

        public void SetOwnerOf(int ADriverID)
        {
            // Adding an already owned ID changes nothing.
            FOwnership.Add(ADriverID);
        }

        public void ReleaseOwnershipOver(int ADriverID)
        {
            if (FOwnership.Contains(ADriverID))
                FOwnership.Remove(ADriverID);
        }

        public List<int> GetOwnedDrivers()
        {
            // Returns a new list, so later ownership changes do not alter it; its order is not
            // defined.
            return FOwnership.ToList();
        }
    }
}
