// Example: opens the Monas provider's settings dialog, as the program that loads the provider
// does. OK saves MonasNetSettings.xml beside the provider and applies the changes.
using LanveRix.External.MonasNet;

namespace Examples
{
    static class ShowConfig
    {
        static void Main()
        {
            MonasNetProvider provider = new MonasNetProvider();
            provider.ShowConfig();
            provider.Dispose();
        }
    }
}
