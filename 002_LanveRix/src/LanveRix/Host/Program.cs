using System;
using LanveRix.External;

namespace LanveRix.Host
{
	class Program
	{
		public static void Main()
		{
			Server server = new Server();
            server.Start(22000);
            Console.ReadLine();
		}
	}
}
