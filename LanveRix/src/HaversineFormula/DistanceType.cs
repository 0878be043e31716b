/*
 * Distance units and a latitude/longitude pair for haversine distance calculations.
 */
namespace HaversineFormula
{
public enum DistanceType { Miles, Kilometers }; 
 public struct Position 
{ 
    public double Latitude; 
    public double Longitude; 
} 
} 
