/*
 * Keeps a table of WebClient instances keyed by integer id and lets callers that pass UTF-8 text
 * as a pointer and byte length configure them and post JSON through them. A caller first registers
 * an id with AddSender, then sets the target with SetURL and a bearer token with SetAPI, and
 * finally calls Send, which uploads to the client's BaseAddress. Every access to the table goes
 * through the single Sync lock, so uploads for all ids run one at a time. Send reports its result
 * as an integer status code rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Tasker
{
    public static class Sender
    {
        /// <summary>
        /// Maps each id to its own client, so the URL and headers set for one id stay separate from
        /// the others.
        /// </summary>
        private static Dictionary<int, WebClient> Senders = new Dictionary<int, WebClient>();
        private static object Sync = new object();

        public static void AddSender(int AId)
        {
            lock (Sync)
            {
                // Adding an id that is already registered does nothing and keeps the existing
                // client and its settings.
                if (Senders.ContainsKey(AId))
                    return;
                Senders.Add(AId, new WebClient());
            }
        }

        public static void RemoveSender(int AId)
        {
            lock (Sync)
                if (Senders.ContainsKey(AId))
                    Senders.Remove(AId);
        }

        public static void SetURL(int AId, IntPtr AURL, int ALen)
        {
            string LAURL = string.Empty;
            try
            {
                byte[] utf8URL = new byte[ALen];
                Marshal.Copy(AURL, utf8URL, 0, ALen);
                // Callers hand over UTF-8 bytes, whatever the system's code page.
                LAURL = Encoding.UTF8.GetString(utf8URL);
            }
            catch
            {
                // If the copy or decoding fails, for example because ALen is negative, the URL
                // stays as it was and no error is reported.
                return;
            }

            lock (Sync)
                if (Senders.ContainsKey(AId))
                    Senders[AId].BaseAddress = LAURL;
        }

        public static void SetAPI(int AId, IntPtr AAPI, int ALen)
        {
            string LAAPI = string.Empty;
            try
            {
                byte[] utf8API = new byte[ALen];
                Marshal.Copy(AAPI, utf8API, 0, ALen);
                LAAPI = Encoding.UTF8.GetString(utf8API);
            }
            catch
            {
                return;
            }

            lock (Sync)
                if (Senders.ContainsKey(AId))
                    Senders[AId].Headers["Authorization"] = "Bearer " + LAAPI;
        }

        public static int Send(int AId, IntPtr AData, int ALen)
        {
            string LAJSON = string.Empty;
            try
            {
                byte[] utf8JSON = new byte[ALen];
                Marshal.Copy(AData, utf8JSON, 0, ALen);
                LAJSON = Encoding.UTF8.GetString(utf8JSON);
            }
            catch
            {
                // A buffer that cannot be read gives 400, the same code as an unregistered id.
                return 400;
            }

            lock (Sync)
            {
                if (!Senders.ContainsKey(AId))
                    return 400;

                try
                {
                    var LCurrent = Senders[AId];
                    Senders[AId].Headers["Content-Type"] = "application/json";
                    Senders[AId].Headers["Accept"] = "application/json";
                    LAJSON = EncodeNonAsciiCharacters(LAJSON);
                    LCurrent.UploadString(LCurrent.BaseAddress, LAJSON);
                }
                catch (Exception LException)
                {
                    // Takes the first parenthesised run of digits in the message as the status, so
                    // a message containing "(404)" gives 404; a message with no such run gives 0.
                    Regex LRegEx = new Regex(@"\(\d+\)");
                    if (LRegEx.IsMatch(LException.Message))
                    {
                        Match LMatch = LRegEx.Match(LException.Message);
                        string LCode = string.Empty;
                        try
                        {
                            if (LMatch.Captures[0] != null)
                            {
                                LCode = LMatch.Captures[0].Value;
                                return Convert.ToInt32(LCode.Replace("(", "").Replace(")", ""));
                            }
                            return 0;
                        }
                        catch
                        {
                            return 0;
                        }
                    }
                    return 0;
                }

                // If a non-public field named m_WebResponse exists and holds an HttpWebResponse,
                // its status code is returned; otherwise a successful upload falls through to 200.
                FieldInfo responseField = Senders[AId].GetType().GetField("m_WebResponse", BindingFlags.Instance | BindingFlags.NonPublic);
                if (responseField != null)
                {
                    HttpWebResponse webResponse = responseField.GetValue(Senders[AId]) as HttpWebResponse;
                    if (webResponse != null)
                    {
                        return (Int32)webResponse.StatusCode;
                    }
                }
            }

            return 200;
        }

        private static string EncodeNonAsciiCharacters(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                if (c > 127)
                {
                    // This character is too big for ASCII
                    string encodedValue = "\\u" + ((int)c).ToString("x4");
                    sb.Append(encodedValue);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
