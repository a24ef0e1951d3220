/*
 * Signs a Google account in by POSTing a form to the client-login endpoint, then keeps the SID,
 * LSID and Auth values from the reply. It can later trade SID and LSID for a service token. The
 * constructor does the sign-in and retries up to three times, throwing if every attempt fails, so
 * any instance that exists has parsed a reply. GetToken returns the stored Auth value, and
 * GetToken2 makes one more request using the stored pair.
 */
using System;
using System.IO;
using System.Net;
using mChat.Core;
namespace CalvaVan.GoogleToken
{
    public class GoogleToken
    {

        #region Constants
        static string authUri = "https://www.google.com:443/accounts/ClientAuth";
        static string issueTokenUri = "https://www.google.com:443/accounts/IssueAuthToken";
        #endregion

        #region Fields
        /// <summary>
        /// Filled from the sign-in reply; any value missing from the reply stays null.
        /// </summary>
        string LSID;
        string SID;
        string auth;
        #endregion

        public GoogleToken(string email, string password, string source)
        {
            // Each failure, whether a network error, an HTTP error status raised by GetResponse,
            // or a parse error, is logged and uses up one of three attempts; success returns from
            // the constructor at once.
            int tries = 3;
            bool ok = false;
            while (tries > 0)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(authUri);
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    bool PersistentCookie = false;
                    // PersistentCookie formats as False; email, password and source are
                    // percent-escaped, so an & or = inside them cannot split the form fields.
                    string postData = string.Format("Email={0}&Passwd={1}&PersistentCookie={2}&source={3}&accountType=GOOGLE&service=mail", Uri.EscapeDataString(email), Uri.EscapeDataString(password), PersistentCookie, Uri.EscapeDataString(source));
                    byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(postData);
                    // The length is the UTF-8 byte count, not the character count, and it must be
                    // set before the request stream is opened.
                    req.ContentLength = requestBytes.Length;
                    Stream requestStream = req.GetRequestStream();
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                    requestStream.Close();
                    string str;
                    // Closing the response closes its stream and gives the connection back.
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    {
                        Stream responseStream = res.GetResponseStream();
                        str = new StreamReader(responseStream).ReadToEnd();
                    }
                    // Splitting on both CR and LF leaves empty entries, which match no key; for
                    // example, SID=a, LSID=b and Auth=c on separate lines give SID a, LSID b and
                    // auth c.
                    string[] keys = str.Split('\n', '\r');
                    foreach (string key in keys)
                    {
                        // An LSID= line does not start with sid=, so these checks don't clash; if
                        // a key repeats, its last value wins.
                        if (key.ToLower().StartsWith("sid="))
                        {
                            this.SID = key.Substring(4);
                        }
                        if (key.ToLower().StartsWith("lsid="))
                        {
                            this.LSID = key.Substring(5);
                        }
                        if (key.ToLower().StartsWith("auth="))
                        {
                            this.auth = key.Substring(5);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ConfigParser.Instance.Log("GOOGLE TOKEN EXCEPTION: " + ex.Message + "\r\n" + ex.StackTrace);
                    tries--;
                    continue;
                }
                return;

            }
            if (!ok)
            {
                // Reached only after the third failed attempt.
                throw new Exception("network or google server error");
            }

        }
        /// <summary>
        /// Sends an empty source field.
        /// </summary>
        public GoogleToken(string email, string password)
            : this(email, password, String.Empty)
        {

        }

        /// <summary>
        /// Needs SID and LSID from the sign-in, and Uri.EscapeDataString throws
        /// ArgumentNullException if either is null. There is no retry here, so network and HTTP
        /// errors reach the caller.
        /// </summary>
        public string GetToken2(string service)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(issueTokenUri);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            string postData = string.Format("SID={0}&LSID={1}&service={2}&session=true", Uri.EscapeDataString(SID), Uri.EscapeDataString(LSID), service);
            byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(postData);
            req.ContentLength = requestBytes.Length;
            Stream requestStream = req.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();

            string str;
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            {
                Stream responseStream = res.GetResponseStream();
                str = (new StreamReader(responseStream)).ReadToEnd();
            }
            // The whole reply body is the token; only leading and trailing line breaks are
            // removed.
            string token = str.Trim('\n', '\r');
            return token;
        }
        public string GetToken2()
        {
            return GetToken2("mail");
        }

        /// <summary>
        /// Returns the Auth value from the sign-in reply, or null if the reply had no Auth line.
        /// </summary>
        public string GetToken()
        {
            return this.auth;
        }


    }
}
