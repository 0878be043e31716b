/*
 * Holds the server port and address, SQL server credentials and language as public fields; the
 * constructor sets them to zero or empty, so unset values are never null.
 */
using System;

namespace LanveRix.External.MonasNet
{
    public class ManagerConfig
    {
        public ushort ServerPort;
        public String ServerIP;
        public String SQLServer;
        public String SQLUserName;
        public String SQLPassword;
        public String Language;

        public ManagerConfig()
        {
            ServerPort = 0;
            ServerIP = string.Empty;
            SQLPassword = string.Empty;
            SQLUserName = string.Empty;
            SQLServer = string.Empty;
            Language = string.Empty;
        }
    }
}
