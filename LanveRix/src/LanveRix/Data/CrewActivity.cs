namespace LanveRix.Data
{
    /// <summary>
    /// The event workflow step of a crew; the value is the driver's state id minus one.
    /// </summary>
    public enum CrewActivity : byte
    {
        NoAction = 0,
        Received = 1,
        Started = 2,
        Finished = 3,
        WaitingForFinish = 4,

        WaitingForConfirmation = Received,
        MovingToObject = Started,
        ArrivedToObject = Finished
    }
}
