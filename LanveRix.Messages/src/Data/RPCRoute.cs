/*
 * Sends a route as an ordered list of locations: a leading count, then each location reduced to
 * its latitude and longitude as two doubles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(301)]
    public class RPCRoute : RPCMessage
    {
        public readonly List<Location> Routes;

        public RPCRoute()
        {
            this.Routes = new List<Location>();
        }

        public RPCRoute(IEnumerable<Location> enumerator)
        {
            this.Routes = new List<Location>(enumerator);
        }

        public RPCRoute(params Location[] parameters)
        {
            this.Routes = new List<Location>(parameters);
        }

        public sealed override void WriteData(RPCWriter w)
        {
            w.Write(this.Routes.Count);
            for (int i = 0; i < this.Routes.Count; i++)
            {
                // Only Latitude and Longitude are written, so any other data a Location holds is
                // not carried, and the reader builds each point from these two values alone.
                w.Write(this.Routes[i].Latitude);
                w.Write(this.Routes[i].Longitude);
            }
        }

        public sealed override void ReadData(RPCReader r)
        {
            int routecount = r.ReadInt32();
            for (int i = 0; i < routecount; i++)
            {
                double lat = r.ReadDouble();
                double lon = r.ReadDouble();
                // Points are appended in stream order, so the route keeps its order through the
                // round trip; for example, a count of 3 reads six doubles.
                this.Routes.Add(new Location(lat,lon));
            }
        }
    }
}
