namespace Router
{
    /// <summary>
    /// Route planning for the crews. Logic creates one; no route is planned yet.
    /// </summary>
    public class Router
    {
        public Router()
        {
        }
    }
}
