/*
 * Parses a "name;password" string into Name and Password; a null or empty input, or a missing
 * part, leaves that field empty, and segments after the second are ignored, e.g. "a;b;c" gives a
 * and b.
 */
using System.Linq;

namespace LanveRix.External.MonasNet
{
    public class Login
    {
        private string FName;
        private string FPassword;

        public string Name
        {
            get { return FName; }
            set { FName = value; }
        }

        public string Password
        {
            get { return FPassword; }
            set { FPassword = value; }
        }

        public Login(string ALogin)
        {
            FName = "";
            FPassword = "";

            if (string.IsNullOrEmpty(ALogin))
                return;

            string[] HLogin = ALogin.Split(';');

            if (HLogin.Count() > 0)
                FName = HLogin[0];
            if (HLogin.Count() > 1)
                FPassword = HLogin[1];
        }

        public bool HasEmptyFields()
        {
            // True for input such as "a" or "a;".
            return FName.Equals(string.Empty) || FPassword.Equals(string.Empty);
        }
    }
}
