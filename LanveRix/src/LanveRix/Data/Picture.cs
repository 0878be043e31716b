namespace LanveRix.Data
{
    /// <summary>
    /// An image of the event's object as stored.
    /// </summary>
    public class Picture
    {
        public readonly int ID;
        public readonly string Name;
        public readonly byte[] Data;

        public Picture(int id, string name, byte[] data)
        {
            ID = id;
            Name = name;
            Data = data;
        }
    }
}
