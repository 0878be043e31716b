/*
 * Carries an optional login name and an optional session string. Two flags come first, then only
 * the strings whose flags mark them as present.
 */
using System;
using LanveRix.RPC;
using LanveRix.Data;
namespace LanveRix.Messages
{
    [RPCID(2)]
    public class RPCLogin : RPCMessage
    {
        private string login;
        private string session;

        public RPCLogin() { }
        public RPCLogin(string login,string session)
        {
            this.login = login;
            this.session = session;
        }

        public sealed override void WriteData(RPCWriter w)
        {
            // IsNullOrEmpty treats an empty string like null, so an empty string is sent as absent
            // and never reaches the reader as an empty string.
            bool loginIsNull = String.IsNullOrEmpty(this.login);
            bool sessionIsNull = String.IsNullOrEmpty(this.session);
            
            w.Write(loginIsNull);
            w.Write(sessionIsNull);
            if(!loginIsNull)
                w.Write(this.login);
            if(!sessionIsNull)
                w.Write(this.session);
        }

        public sealed override void ReadData(RPCReader r)
        {
            // Both flags come before both strings, so both must be read before either string. A
            // true flag means that string was absent, and its field keeps its prior value.
            bool loginIsNull = r.ReadBoolean();
            bool sessionIsNull = r.ReadBoolean();
            if(!loginIsNull)
                this.login = r.ReadString();
            if(!sessionIsNull)
                this.session = r.ReadString();
        }

        public string Login
        {
            get { return login; }
            set { login = value; }
        }
        public string Session
        {
            get { return session; }
            set { session = value; }
        }
    }
}
