namespace LanveRix.Data
{
    /// <summary>
    /// What the device's position rests on: the GSM cell alone, or a GPS fix.
    /// </summary>
    public enum SignalQuality : byte
    {
        GSM = 0,
        GSM_GPS = 1
    }
}
