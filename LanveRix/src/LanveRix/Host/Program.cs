/*
 * Creates the server and data provider and wires them through Logic before either starts. It then
 * listens on port 22000 with pinging and shuts down when Enter is pressed.
 */
using System;
using LanveRix.External;
using LanveRix.External.MonasNet;

namespace LanveRix.Host
{
	class Program
	{
		public static void Main()
		{
			Server server = new Server();
            MonasNetProvider provider = new MonasNetProvider();
            Logic logic = new Logic(server, provider);
            provider.Start();
            server.Start(22000);
            server.EnablePinging();
            Console.ReadLine();
            logic.Dispose();
            server.Dispose();
		}
	}
}
