/*
 * Declares an empty type: the constructor does nothing and the class holds no members.
 */
using LanveRix.Host.ZoneModule;
using HaversineFormula;
using System.Timers;
using LanveRix.Data;

namespace LanveRix.Host.MotionModule
{
    public class MotionManager
    {

        public MotionManager()
        {

        }

        
    }
}
