using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Security.Cryptography;
using mChat.Network;
using mChat.Core;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip.Compression;
using mChat.common;
using CalvaVan.GoogleToken;
using System.IO;

namespace mChat.Plugins.Jabber
{
    // <summary>
    // Primary connector
    // </summary>
    public class ServerConnector
    {
        public string unmodified_username = String.Empty;
        string username = String.Empty;
        public string servername = String.Empty;
        ushort serverport = 5222;

        public bool DeliveryRequest, UseCDATA, DisableSASL, UseNonSASL_Plaintext, UseProxy, WarnPLAIN, WriteLog, EnableConsole, DeliverySilence, CreateAccount, LoadRoster, UseCompression = true, UseDMD5 = true, UsePLAIN = true, UseXGT = true, UseNonSASL_SHA1 = true, bJKeepAlive, Buben, WriteGChistory;
        public string settings_proxyaddress = String.Empty, settings_proxylogin = String.Empty, settings_proxypass = String.Empty, settings_proxytype = String.Empty;

        public string SoftwareName = "mChat";
        string OSVer = Environment.OSVersion.ToString();
        public string JVer = "1.4.11";
        public bool ShowVersion = true;
        public bool ShowSystemMes = true;
        public bool FakeIdent;
        public string FakeSoft = "mChat (Jabber v2.0.0)";
        public string FakeVer = "2.0.0";
        public string FakeOS = "WindowsCE 7.0";

        //<history maxchars="#" maxstanzas="#" seconds="#" since="CCYY-MM-DDThh:mm:ssZ"/>
        public string Hist_maxchars = String.Empty, Hist_maxstanzas = String.Empty, Hist_seconds = String.Empty, Hist_since = String.Empty;

        /// <summary>
        /// Passed as the keep-alive socket option value; any nonzero value turns keep-alive on.
        /// </summary>
        public int KAPeriod = 60000;
        /// <summary>
        /// Milliseconds a write may take before the connection is dropped.
        /// </summary>
        public int TimeOut = 30000;
        /// <summary>
        /// Sent as the presence priority; sbyte matches the −128..127 range XMPP allows.
        /// </summary>
        public sbyte jpriority = 5;
        public byte Fragz = 5;
        public string ResourceField = "mChat";
        public string ManualRegField = String.Empty;
        public string ActiveList = String.Empty;

        public long lFileSizeLimit;
        public bool CloseConnection;
        public bool Online;

        public string OnlineSt = String.Empty;
        public string AwaySt = String.Empty;
        public string XASt = String.Empty;
        public string DNDSt = String.Empty;
        public string ChatSt = String.Empty;

        /// <summary>
        /// Filled from replies: DTL holds the service list, DTL2 registration fields, DTL_muc rooms
        /// and DTL_userlist room occupants.
        /// </summary>
        public List<DoubleTextList> DTL = new List<DoubleTextList>();
        public List<DoubleTextList> DTL2 = new List<DoubleTextList>();
        public List<DoubleTextList> DTL_muc = new List<DoubleTextList>();
        public List<DoubleTextList> DTL_userlist = new List<DoubleTextList>();

        TcpClient client;
        NetworkStream netstream;
        /// <summary>
        /// Buffer for a single read: 196608 bytes, i.e. 3 × 65536 (192 KiB). It is reused for every
        /// read, so only the bytes up to the last count are valid.
        /// </summary>
        byte[] datain = new byte[196608];

        bool NeedToCompress;
        Inflater Inflata = new Inflater();
        Deflater Deflata = new Deflater(9);
        // Keeps the bytes of a character that a read or chunk boundary splits for the next read.
        Decoder Utf8Decoder = Encoding.UTF8.GetDecoder();
        ulong iID;

        /// <summary>
        /// Bare lowercased JID → Hashtable of resource → ResourceList. Filled from presences and
        /// emptied on disconnect.
        /// </summary>
        public Hashtable ContactsHashTable = new Hashtable();

        ulong Temp_UnpackedSize;
        ulong Temp_PackedSize;

        /// <summary>
        /// Stanza text from reads that did not parse yet; it is put in front of the next read.
        /// </summary>
        string sFragPacket = String.Empty;
        byte btFragPacket = 0;

        mChat.Core.mChatProtocolStatus Jindex;
        public mChat.Core.mChatProtocolPlugin owner;

        string jstring = "Jabber", jconfstring = "Conference's error";


        /// <summary>
        /// Conference service domain → the join or room-list packet waiting until disco#info
        /// confirms the service supports MUC. There is one packet per service, so a newer request
        /// replaces the waiting one.
        /// </summary>
        Hashtable ProveMeYouAreDaGC = new Hashtable();
        /// <summary>
        /// Confirmed conference service domains; the values are unused. A JID whose domain is in
        /// this table is treated as a room.
        /// </summary>
        Hashtable ItsReallyDaGC = new Hashtable();

        /// <summary>
        /// Room bare JID → the nick the user currently has in that room.
        /// </summary>
        public Hashtable ActiveRooms = new Hashtable();
        /// <summary>
        /// Room bare JID → the nick asked for at join, until a presence with that nick confirms it.
        /// </summary>
        Hashtable TemporaryNickRooms = new Hashtable();

        System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer();

        int diallercount;
        DateTime dtNow = DateTime.Now;
        DateTime dtLast = DateTime.Now;
        /// <summary>
        /// Both are 20 s: the window for repeated dial-failure reports and for the empty-read check
        /// in ReadFromServ.
        /// </summary>
        TimeSpan tsMinDialInterval = new TimeSpan(0, 0, 20);
        TimeSpan tsMinimalInterval = new TimeSpan(0, 0, 20);

        // <summary>
        // Construct connector with specific params
        // </summary>
        public ServerConnector()
        {
            // The timer guards writes. SendToServ starts it and a completed write stops it, so a
            // tick means a write took longer than TimeOut and the connection is dropped.
            tmr.Tick += new EventHandler(tmr_Tick);
            tmr.Interval = TimeOut;
        }

        // <summary>
        // Connect to server
        // </summary>
        public void Connect(mChat.Core.mChatProtocolStatus index)
        {
            // Connecting and logging in block, so they run on a background thread. That thread
            // neither holds the window's thread nor keeps the process alive.
            Jindex = index;
            System.Threading.Thread connect_thread = new System.Threading.Thread(new System.Threading.ThreadStart(ConnectToServer));
            connect_thread.Priority = System.Threading.ThreadPriority.BelowNormal;
            connect_thread.Start();
            connect_thread.IsBackground = true;
        }
        public void Connect()
        {
            // Reconnecting from Offline comes back as Online; any other last status is kept.
            if (Jindex == mChat.Core.mChatProtocolStatus.Offline)
            {
                Connect(mChat.Core.mChatProtocolStatus.Online);
                return;
            }
            Connect(Jindex);
        }

        // <summary>
        // Server connecter
        // </summary>
        private void ConnectToServer()
        {
            // jabber_connectservername overrides the host to dial, optionally as host:port. The
            // stream's to attribute and the SASL realm stay the JID's domain.
            string connect_serv = ConfigParser.Instance.ReadConfigValue("jabber_connectservername", "");
            int atpos;
            try
            {
                this.CloseConnection = false;
                this.username = ConfigParser.Instance.ReadConfigValue("jabber_username", "");
                atpos = username.IndexOf("@");
                if (atpos > 0)
                {
                    servername = username.Remove(0, atpos + 1).ToLower();
                    //to send in header
                    this.unmodified_username = username.Substring(0, atpos);
                    this.username = this.unmodified_username.ToLower();
                }
                else
                {
                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]wrongjid"), this.jstring);
                    return;
                }
                if (connect_serv == "")
                {
                    connect_serv = servername;
                    serverport = 5222;
                }
                else
                    if (connect_serv.IndexOf(":") >= 0)
                    {
                        // host:port is split at the first colon. A port that does not parse ends
                        // in the settings-error message below; without a port, 5222 is used.
                        serverport = (ushort)Convert.ToInt32(connect_serv.Remove(0, connect_serv.IndexOf(":") + 1));
                        connect_serv = connect_serv.Substring(0, connect_serv.IndexOf(":"));
                    }
                    else
                    {
                        serverport = 5222;
                    }
            }
            catch
            {
                MessageBox.Show("Ошибка в настройках", this.jstring);
                return;
            }

            {

                #region Proxy usage
                try
                {
                    if (UseProxy)
                    {
                        client = new TcpClient();
                        System.Net.Sockets.Socket sock_connection = null;
                        string proxy_port = String.Empty;
                        // The setting keeps its "host:port" form for the next connect.
                        string proxy_host = String.Empty;
                        int I = this.settings_proxyaddress.IndexOf(":");
                        // Only an address with a port, and with the colon not first, is accepted.
                        if (I > 0)
                        {
                            string[] proxy_split = this.settings_proxyaddress.Split(new char[] { ':' });
                            proxy_port = proxy_split[1];
                            proxy_host = proxy_split[0];
                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]setproxyport"), this.jstring + " - Proxy");
                            return;
                        }
                        // Only socks5 and http proxies are handled. Any other type leaves the
                        // socket null and reports the proxy error.
                        if (this.settings_proxytype.ToLower() == "socks5")
                        {
                            sock_connection = Proxies.ConnectViaSocks5Proxy(connect_serv, serverport, proxy_host, Int32.Parse(proxy_port), this.settings_proxylogin, this.settings_proxypass);
                        }

                        if (this.settings_proxytype.ToLower() == "http")
                        {
                            sock_connection = Proxies.ConnectViaHTTPProxy(connect_serv, serverport, proxy_host, Int32.Parse(proxy_port), this.settings_proxylogin, this.settings_proxypass);
                        }
                        if (sock_connection != null)
                        {
                            client.Client = sock_connection;
                            // A nonzero option value turns on TCP keep-alive for the socket.
                            if (this.bJKeepAlive)
                            {
                                client.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, KAPeriod);
                            }
                            netstream = client.GetStream();
                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]proxyerror"), this.jstring + " - Proxy");
                            return;
                        }
                    }
                    else
                    {
                        client = new TcpClient(connect_serv, serverport);
                        if (this.bJKeepAlive)
                        {
                            client.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, KAPeriod);
                        }
                        netstream = client.GetStream();
                    }

                }
                catch
                {
                    //Report about network fail!
                    if (((dtNow = DateTime.Now) - dtLast) > this.tsMinDialInterval)
                    {
                        // Dial failures are reported at most once per burst. The count restarts
                        // only when more than tsMinDialInterval (20 s) has passed since the
                        // previous failure, and dtLast moves with every failure. Example: failures
                        // at 0 s, 10 s and 25 s report only the first; another at 50 s is reported
                        // again.
                        this.diallercount = 0;
                    }
                    this.diallercount++;
                    if (this.diallercount < 2)
                    {
                        mChat.Core.mChatNetworkErrorMessage an_error = new mChat.Core.mChatNetworkErrorMessage();
                        an_error.status = mChat.Core.mChatNetworkStatus.Error;
                        an_error.message = "[error]network";
                        an_error.protocol = owner.GetProtocolID();
                        mChat.Core.Global.NotifyQueue.onNetworkError(an_error);
                        this.dtLast = dtNow;
                        return;
                    }
                    this.dtLast = dtNow;
                    return;
                }
                #endregion
                // Every exit from here, including the returns after error messages and exceptions
                // from reads, passes through the finally block below, which calls Interrupt. The
                // returns above this point skip it.
                try
                {
                    // Raised once TCP is connected, before any XMPP exchange.
                    if (OnConnected != null) OnConnected(this, null);

                    /*Начело*/
                    string Outgoing = "<stream:stream xmlns=\"jabber:client\" xmlns:stream=\"http://etherx.jabber.org/streams\" to=\"" + servername + "\" version=\"1.0\">";
                    // Opening stream header. Its to attribute is the JID's domain even when
                    // another host was dialled.
                    SendToServ(Outgoing);
                    string Incoming = ReadFromServ();
                    // The features may come in a second read after the stream header; only one
                    // extra read is tried.
                    if (Incoming.IndexOf("stream:features") < 0)
                    {
                        Incoming += ReadFromServ();
                    }
                    // The server's stream element stays open for the whole session, so a closing
                    // tag is appended to let the header and features load. A reply that already
                    // ends with the stream close means the server refused the stream.
                    if (!Incoming.EndsWith("</stream:stream>"))
                    {
                        Incoming += "</stream:stream>";
                    }
                    else
                    {
                        MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]startserverror"), this.jstring);
                        return;
                    }
                    XmlDocument doc = new XmlDocument();
                    // No external DTD or entity is fetched while loading server text.
                    doc.XmlResolver = null;
                    doc.LoadXml(Incoming);
                    XmlNode root = doc.DocumentElement;
                    /*End of Начало*/

                    /*Can compress - zlib?*/
                    bool can_compress = false;
                    // Names are looked up with their prefix, as the server writes them. root is
                    // the server's stream element.
                    XmlNode MeComp = root["stream:features"]["compression"];
                    if (MeComp != null)
                    {
                        for (int i = 0; i < MeComp.ChildNodes.Count; i++)
                        {
                            if (MeComp.ChildNodes[i].InnerText == "zlib")
                            {
                                can_compress = true;
                            }
                        }
                    }
                    /*End of Can compress - zlib?*/

                    /*Use compression*/
                    if (can_compress & this.UseCompression)
                    {
                        Outgoing = "<compress xmlns=\"http://jabber.org/protocol/compress\"><method>zlib</method></compress>";
                        SendToServ(Outgoing);
                        Incoming = ReadFromServ();

                        doc.LoadXml(Incoming);
                        if (doc.DocumentElement.Name == "compressed")
                        {
                            // From here on every send and read goes through the zlib streams, so
                            // the new stream header below already travels compressed.
                            NeedToCompress = true;
                            if (OnCompressed != null) OnCompressed(this, null);
                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]querycompresserror"), this.jstring);
                            return;
                        }

                        /*re-Начало*/
                        Outgoing = "<stream:stream xmlns=\"jabber:client\" xmlns:stream=\"http://etherx.jabber.org/streams\" to=\"" + servername + "\" version=\"1.0\">";
                        // After <compressed/> the stream restarts on top of zlib, and the server
                        // sends a fresh features list.
                        SendToServ(Outgoing);
                        Incoming = ReadFromServ();
                        if (Incoming.IndexOf("stream:features") < 0)
                        {
                            Incoming += ReadFromServ();
                        }
                        if (!Incoming.EndsWith("</stream:stream>"))
                        {
                            Incoming += "</stream:stream>";
                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]compressionerror"), this.jstring);
                            return;
                        }
                        doc.LoadXml(Incoming);
                        /*re-end Начало*/
                    }
                    /*End of Use compression*/
                    bool UseDMD5_one = false, UsePLAIN_one = false, UseXGT_one = false, UseNonSASL = false;
                    string server_id = string.Empty;

                    // The offered mechanisms are tried below in a fixed order: DIGEST-MD5, then
                    // X-GOOGLE-TOKEN, then PLAIN. Each is used only when the server offers it and
                    // its setting is on.
                    XmlNode MeMech = root["stream:features"]["mechanisms"];
                    if (MeMech != null)
                    {
                        for (int i = 0; i < MeMech.ChildNodes.Count; i++)
                        {
                            if (MeMech.ChildNodes[i].InnerText == "DIGEST-MD5")
                            {
                                UseDMD5_one = true;
                            }
                            if (MeMech.ChildNodes[i].InnerText == "PLAIN")
                            {
                                UsePLAIN_one = true;
                            }
                            if (MeMech.ChildNodes[i].InnerText == "X-GOOGLE-TOKEN")
                            {
                                UseXGT_one = true;
                            }
                        }
                    }

                    XmlNode MeAuthMtd = root["stream:features"]["auth"];
                    if (MeAuthMtd != null)
                    {
                        for (int i = 0; i < MeAuthMtd.Attributes.Count; i++)
                        {
                            // The iq-auth feature allows non-SASL login. Its digest needs the
                            // stream id, taken from the stream header.
                            if (MeAuthMtd.Attributes.Item(i).Name == "xmlns" & MeAuthMtd.Attributes.Item(i).Value == "http://jabber.org/features/iq-auth")
                            {
                                UseNonSASL = true;
                                if (root.Attributes["id"] != null)
                                {
                                    server_id = root.Attributes["id"].Value;
                                }
                            }
                        }
                    }

                    // In-band registration runs before login, with the configured username and
                    // password. On success the login goes on with the new account.
                    if (this.CreateAccount)
                    {
                        ServiceRegisterRequest(servername);
                        Incoming = ReadFromServ();

                        ServiceRegister(servername, this.username, ConfigParser.Instance.ReadConfigValue("jabber_userpass", ""));
                        Incoming = ReadFromServ();

                        // The reply's type decides. result goes on; error stops with a conflict or
                        // failure message; any other type, or none, is shown raw and stops.
                        doc.LoadXml(Incoming);
                        root = doc.DocumentElement;

                        string jtype = string.Empty;
                        for (int j = 0; j < root.Attributes.Count; j++)
                        {
                            if (root.Attributes.Item(j).Name == "type")
                            {
                                jtype = root.Attributes.Item(j).Value;
                            }
                        }

                        if (jtype != "")
                        {
                            if (jtype == "result")
                            {
                                if (OnRegistrationCompleted != null) OnRegistrationCompleted(this, null);
                            }
                            else
                            {
                                if (jtype == "error")
                                {
                                    if (root["error"] != null)
                                    {
                                        if (root["error"]["conflict"] != null)
                                        {
                                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]nameconflict"), "j_register");
                                        }
                                        return;
                                    }
                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]regfails"), "j_register");
                                    return;
                                }
                                else
                                {
                                    MessageBox.Show(jtype, "j_register");
                                    return;
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show(root.OuterXml, "j_register");
                            return;
                        }
                    }

                    // SASL is used unless DisableSASL is set. The non-SASL path below runs only in
                    // that case.
                    if (!this.DisableSASL)
                    {
                        /*login-dmd5*/
                        if (UseDMD5_one & this.UseDMD5)
                        {
                            SendToServ("<auth xmlns=\"urn:ietf:params:xml:ns:xmpp-sasl\" mechanism=\"DIGEST-MD5\"/>");
                            // IsLogin keeps the challenge out of the log and the console contact.
                            Incoming = ReadFromServ(true);
                            // A reply that closes the stream has no start tag in this read. The
                            // added start tag lets it load as one document instead of throwing.
                            if (Incoming.EndsWith("</stream:stream>"))
                            {
                                Incoming = "<stream:stream> " + Incoming;
                            }
                            doc.LoadXml(Incoming);
                            root = doc.DocumentElement;
                            if (root.Name == "failure")
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]md5error"), jstring);
                                return;
                            }
                            //<challenge xmlns="urn:ietf:params:xml:ns:xmpp-sasl">
                            byte[] incbytes = Convert.FromBase64String(root.InnerText);
                            string incstring = Encoding.UTF8.GetString(incbytes, 0, incbytes.Length);
                            string passfound = ConfigParser.Instance.ReadConfigValue("jabber_userpass", "");
                            string outgoing = "<response xmlns=\"urn:ietf:params:xml:ns:xmpp-sasl\">";
                            string nonce = "";
                            // The nonce may be quoted with " or '. Both nonce=" and nonce=' are 7
                            // characters long, so tegpos lands on the first nonce character. With
                            // neither form present, the nonce stays empty and is still hashed.
                            int tegpos = incstring.IndexOf("nonce=\"");
                            if (tegpos >= 0)
                            {
                                tegpos = tegpos + 7;
                                int quotpos = incstring.IndexOf("\"", tegpos);
                                nonce = incstring.Substring(tegpos, quotpos - tegpos);
                            }
                            else
                            {
                                tegpos = incstring.IndexOf("nonce='");
                                if (tegpos >= 0)
                                {
                                    tegpos = tegpos + 7;
                                    int quotpos = incstring.IndexOf("'", tegpos);
                                    nonce = incstring.Substring(tegpos, quotpos - tegpos);
                                }
                            }
                            // The cnonce is 32 random bytes written as 64 lowercase hex
                            // characters. The same string goes into HA1, the response value and
                            // the cnonce field, so it must stay the same across all three.
                            incbytes = new byte[32];
                            RandomNumberGenerator rand = RandomNumberGenerator.Create();
                            rand.GetBytes(incbytes);
                            string bincstr = BytesToHex(incbytes);
                            string resp_val = "";
                            string digest_uri = "xmpp/" + servername;
                            // A2 for the first response is "AUTHENTICATE:xmpp/<domain>". The
                            // server's rspauth is checked further down against the same formula
                            // with an empty method, ":xmpp/<domain>".
                            string A2 = "AUTHENTICATE:" + digest_uri;
                            incbytes = ComputeHash(A2);
                            A2 = BytesToHex(incbytes);

                            // Start of the DIGEST-MD5 HA1. The inner value is the MD5 of
                            // "username:realm:password", using the lowered username and the JID's
                            // domain as realm. Its 16 raw bytes, not hex, are joined with
                            // ":nonce:cnonce" and hashed again. Example: a 12-character nonce and
                            // the 64-character cnonce give a 16 + 1 + 12 + 1 + 64 = 94-byte
                            // buffer.
                            string temp_pass = this.username + ":" + servername + ":" + passfound;

                            incbytes = ComputeHash(temp_pass);
                            temp_pass = ":" + nonce + ":" + bincstr;
                            byte[] temp_arr = Encoding.ASCII.GetBytes(temp_pass);
                            byte[] comp_arr = new byte[incbytes.Length + temp_arr.Length];

                            System.Array.Copy(incbytes, comp_arr, incbytes.Length);
                            System.Array.Copy(temp_arr, 0, comp_arr, incbytes.Length, temp_arr.Length);

                            MD5 md5 = new MD5CryptoServiceProvider();
                            incbytes = md5.ComputeHash(comp_arr);
                            string HA1 = BytesToHex(incbytes);

                            // Response value: MD5 hex of HA1:nonce:nc:cnonce:qop:HA2. nc is fixed
                            // at 00000001 because only one response is sent for this nonce.
                            temp_pass = HA1 + ":" + nonce + ":00000001:" + bincstr + ":auth:" + A2;
                            incbytes = ComputeHash(temp_pass);
                            resp_val = BytesToHex(incbytes);

                            // The field list repeats every value hashed above. nc, qop, charset
                            // and response are unquoted; the others are quoted. Changing a value
                            // here without changing the hash input makes the server reject the
                            // login.
                            string decoded = "username=\"" + this.username + "\",realm=\"" + servername + "\",digest-uri=\"" + digest_uri + "\",nonce=\"" + nonce + "\",cnonce=\"" + bincstr + "\",nc=00000001,qop=auth,charset=utf-8,response=" + resp_val;

                            byte[] encbytes = System.Text.Encoding.UTF8.GetBytes(decoded);
                            outgoing = outgoing + Convert.ToBase64String(encbytes) + "</response>";
                            // Sent as a login packet because the response is derived from the
                            // password, so it is neither logged nor shown in the console.
                            SendToServ(outgoing, true);
                            Incoming = ReadFromServ();

                            // A stream close at this point means the server ended the session
                            // after the response.
                            if (Incoming.EndsWith("</stream:stream>"))
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]wrongcred"), jstring);
                                return;
                            }

                            //<challenge xmlns="urn:ietf:params:xml:ns:xmpp-sasl">
                            //<success xmlns="urn:ietf:params:xml:ns:xmpp-sasl"/>
                            doc.LoadXml(Incoming);
                            root = doc.DocumentElement;
                            if (root.Name == "failure")
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]wrongcred"), jstring);
                                return;
                            }

                            // Some servers answer with a challenge that carries rspauth instead of
                            // a success element. That case needs an empty response, sent below,
                            // before authentication completes.
                            bool LogWillNotWork = false;

                            if (root.Name == "challenge")
                            {
                                LogWillNotWork = true;
                            }

                            incbytes = Convert.FromBase64String(root.InnerText);
                            incstring = Encoding.UTF8.GetString(incbytes, 0, incbytes.Length);

                            // "rspauth=<hex>" is reduced to the hex so it compares with the
                            // locally computed value.
                            if (incstring.StartsWith("rspauth="))
                            {
                                incstring = incstring.Replace("rspauth=", "");
                            }

                            A2 = ":" + digest_uri;
                            incbytes = ComputeHash(A2);
                            A2 = BytesToHex(incbytes);

                            temp_pass = HA1 + ":" + nonce + ":00000001:" + bincstr + ":auth:" + A2;
                            incbytes = ComputeHash(temp_pass);
                            resp_val = BytesToHex(incbytes);

                            // The server's value must equal the one computed from the same HA1; on
                            // a mismatch the login stops here.
                            if (incstring != resp_val)
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]md5wrongservresp"), jstring);
                                return;
                            }

                            // The empty response goes out only after the rspauth check; its reply
                            // is read and not examined.
                            if (LogWillNotWork)
                            {
                                outgoing = "<response xmlns='urn:ietf:params:xml:ns:xmpp-sasl'/>";
                                SendToServ(outgoing);
                                Incoming = ReadFromServ();
                            }
                        }
                        else if (UseXGT_one & this.UseXGT)
                        {
                            string gtoklogin = this.username.ToLower();
                            // The X-GOOGLE-TOKEN payload is NUL, user@domain, NUL, token,
                            // base64-encoded below. Fetching the token is the only step here that
                            // can throw, and any failure ends the login.
                            string gtokpass = "\x0000" + gtoklogin + "@" + servername + "\x0000";
                            try
                            {
                                GoogleToken gtoken = new GoogleToken(gtoklogin + "@" + servername, ConfigParser.Instance.ReadConfigValue("jabber_userpass", ""), ResourceField);
                                gtokpass += gtoken.GetToken();
                            }
                            catch
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]xgtserverror"), jstring);
                                return;
                            }
                            SendToServ("<auth xmlns=\"urn:ietf:params:xml:ns:xmpp-sasl\" mechanism=\"X-GOOGLE-TOKEN\">" + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(gtokpass)) + "</auth>", true);
                            Incoming = ReadFromServ(true);
                            doc.LoadXml(Incoming);
                            root = doc.DocumentElement;
                            if (root.Name != "success")
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]xgterror"), jstring);
                                return;
                            }

                        }
                        else if (UsePLAIN_one & this.UsePLAIN)
                        {
                            if (this.WarnPLAIN)
                            {
                                DialogResult mDr = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]plainwarn"), jstring, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                                if (mDr == DialogResult.No)
                                {
                                    return;
                                }
                            }

                            /*login-plain-sasl*/
                            string Outgoing_2 = "<auth xmlns=\"urn:ietf:params:xml:ns:xmpp-sasl\" mechanism=\"PLAIN\">";
                            Outgoing_2 = Outgoing_2 + Convert.ToBase64String(Encoding.UTF8.GetBytes(ConfigParser.Instance.ReadConfigValue("jabber_username", "").ToLower() + "\x0000" + this.username + "\x0000" + ConfigParser.Instance.ReadConfigValue("jabber_userpass", ""))) + "</auth>";
                            SendToServ(Outgoing_2, true);
                            Incoming = ReadFromServ(false);
                            if (Incoming.EndsWith("</stream:stream>"))
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]wrongcred"), jstring);
                                return;
                            }
                            doc.LoadXml(Incoming);
                            root = doc.DocumentElement;
                            if (root.Name == "failure")
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]wrongcred"), jstring);
                                return;
                            }


                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]cantauth"), jstring + " - SASL");
                            return;
                        }

                        /*Начало после ловли fail*/
                        Outgoing = "<stream:stream xmlns=\"jabber:client\" xmlns:stream=\"http://etherx.jabber.org/streams\" to=\"" + servername + "\" version=\"1.0\">";
                        // After SASL success the stream restarts, and the new features say whether
                        // resource binding and a session are expected.
                        SendToServ(Outgoing);
                        Incoming = ReadFromServ();
                        if (Incoming.IndexOf("stream:features") < 0)
                        {
                            Incoming += ReadFromServ();
                        }
                        if (!Incoming.EndsWith("</stream:stream>"))
                        {
                            Incoming += "</stream:stream>";
                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]errorafterauth"), jstring);
                            return;
                        }
                        doc.LoadXml(Incoming);
                        root = doc.DocumentElement;
                        /*End of Начало после ловли fail*/

                        /*Resource*/
                        bool had_bind = false, had_session = false;

                        if (root["stream:features"]["bind"] != null)
                        {
                            had_bind = true;
                        }

                        if (root["stream:features"]["session"] != null)
                        {
                            had_session = true;
                        }
                        if (had_bind)
                        {
                            // ResourceField goes in a CDATA section so the resource text needs no
                            // escaping. The replies to bind and session are read and not checked.
                            Outgoing = "<iq type=\"set\" id=\"" + GetNextID() + "\"><bind xmlns=\"urn:ietf:params:xml:ns:xmpp-bind\"><resource><![CDATA[" + ResourceField + "]]></resource></bind></iq>";
                            SendToServ(Outgoing);

                            Incoming = ReadFromServ();
                        }
                        /*End of Resource*/

                        /*Session*/
                        if (had_session)
                        {
                            Outgoing = "<iq to=\"" + servername + "\" type=\"set\" id=\"" + GetNextID() + "\"> <session xmlns=\"urn:ietf:params:xml:ns:xmpp-session\"/></iq>";
                            SendToServ(Outgoing);

                            Incoming = ReadFromServ();
                        }
                    }
                    else
                    {
                        // Non-SASL login uses the SHA-1 digest when the server offers it and the
                        // setting allows. Otherwise it falls back to plaintext, if that is
                        // allowed.
                        if (UseNonSASL & (this.UseNonSASL_SHA1 | this.UseNonSASL_Plaintext))
                        {
                            SendToServ("<iq type=\"get\" to=\"" + servername + "\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:auth\"/></iq>");
                            Incoming = ReadFromServ();
                            doc.LoadXml(Incoming);
                            root = doc.DocumentElement;

                            if (root.Attributes["type"] != null)
                            {
                                if (root.Name == "iq" & root.Attributes["type"].Value == "result")
                                {
                                    if (root["query"] != null)
                                    {
                                        if (root["query"]["digest"] != null & this.UseNonSASL_SHA1)
                                        {
                                            // digest is the lowercase hex SHA-1 of the stream id
                                            // followed by the password, 40 characters long.
                                            byte[] digestBytes = Encoding.UTF8.GetBytes(server_id + ConfigParser.Instance.ReadConfigValue("jabber_userpass", ""));
                                            SHA1 sha = new SHA1CryptoServiceProvider();
                                            byte[] hash = sha.ComputeHash(digestBytes);
                                            string digest = BytesToHex(hash);
                                            SendToServ("<iq type=\"set\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:auth\"><username><![CDATA[" + this.username + "]]></username><digest>" + digest + "</digest><resource><![CDATA[" + ResourceField + "]]></resource></query></iq>");
                                        }
                                        else if (this.UseNonSASL_Plaintext)
                                        {
                                            if (this.WarnPLAIN)
                                            {
                                                DialogResult mDr = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]plainwarn"), jstring, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                                                if (mDr == DialogResult.No)
                                                {
                                                    return;
                                                }
                                            }
                                            SendToServ("<iq type=\"set\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:auth\"><username><![CDATA[" + this.username + "]]></username><password><![CDATA[" + ConfigParser.Instance.ReadConfigValue("jabber_userpass", "") + "]]></password><resource><![CDATA[" + ResourceField + "]]></resource></query></iq>", true);
                                        }
                                        else
                                        {
                                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]cantauth"), jstring + " - non-SASL");
                                            return;
                                        }
                                        Incoming = ReadFromServ();
                                        doc.LoadXml(Incoming);
                                        root = doc.DocumentElement;
                                        if (root.Attributes["type"] != null)
                                        {
                                            if (!(root.Name == "iq" & root.Attributes["type"].Value == "result"))
                                            {
                                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]nonsaslerror"), jstring);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]nonsaslerror"), jstring);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]nonsaslerror"), jstring);
                                        return;
                                    }
                                }
                                else
                                {
                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]nonsaslerror"), jstring);
                                    return;
                                }
                            }
                            else
                            {
                                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]nonsaslerror"), jstring);
                                return;
                            }
                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]cantauth"), jstring);
                            return;
                        }
                    }

                    /*Loading Roster*/
                    if (LoadRoster)
                    {
                        SendToServ("<iq xmlns=\"jabber:client\" type=\"get\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:roster\" /></iq>");
                        // A roster can span many reads, so text is gathered until it parses as one
                        // document.
                        Incoming = String.Empty;
                        while (true)
                        {
                            Incoming += ReadFromServ();
                            try
                            {
                                doc.LoadXml(Incoming);
                                break;
                            }
                            catch
                            {
                            }
                        }

                        root = doc.DocumentElement;

                        string jtype = string.Empty;
                        for (int j = 0; j < root.Attributes.Count; j++)
                        {
                            if (root.Attributes.Item(j).Name == "type")
                            {
                                jtype = root.Attributes.Item(j).Value;
                            }
                        }
                        if (jtype == "result")
                        {
                            if (root["query"] != null)
                            {
                                if (root["query"]["item"] != null)
                                {
                                    XmlNodeList rosterlist = root["query"].ChildNodes;
                                    for (int m = 0; m < rosterlist.Count; m++)
                                    {
                                        string jid = string.Empty, name = string.Empty;
                                        for (int p = 0; p < rosterlist[m].Attributes.Count; p++)
                                        {
                                            if (rosterlist[m].Attributes.Item(p).Name == "jid")
                                            {
                                                jid = rosterlist[m].Attributes.Item(p).Value.ToLower();
                                            }
                                            if (rosterlist[m].Attributes.Item(p).Name == "name")
                                            {
                                                name = rosterlist[m].Attributes.Item(p).Value;
                                            }
                                        }

                                        // Items without a name show their JID. Contacts already in
                                        // the list are left unchanged, and new ones are marked as
                                        // not auto-added.
                                        if (name == "")
                                        {
                                            name = jid;
                                        }

                                        ContactItem cont = Global.Contacts.Find(jid, owner.GetProtocolID());
                                        if (cont == null)
                                        {
                                            cont = new ContactItem();
                                            cont.DisplayName = name;
                                            cont.ID = jid;
                                            cont.status = 0;
                                            cont.options["AutoAdded"] = bool.FalseString;
                                            cont.owner = this.owner;
                                            cont.options["Proto"] = owner.GetProtocolID();
                                            if (rosterlist[m]["group"] != null)
                                            {
                                                cont.options["GroupName"] = rosterlist[m]["group"].InnerText;
                                            }
                                            Global.Contacts.Add(cont);
                                        }
                                    }
                                    // RosterReceived is sent only when the reply held at least one
                                    // item.
                                    mChat.Core.mChatProtocolStatusMessage pstatus = new mChat.Core.mChatProtocolStatusMessage();
                                    pstatus.status = mChat.Core.mChatProtocolState.RosterReceived;
                                    mChat.Core.Global.NotifyQueue.onProtocolNotify(pstatus);
                                }
                            }
                        }
                    }
                    /*End of Loading Roster*/

                    if (ActiveList != "")
                    {
                        SetActiveList(ActiveList);
                    }

                    /*Set online*/
                    Online = true;
                    // Online must be true first, because SendStatus sends nothing while it is
                    // false.
                    SendStatus(Jindex);
                    /*End of Set online*/

                    InfiniteReceiving();
                }
                catch (Exception ex)
                {
                    if (WriteLog)
                    {
                        ALog(ex.Message);
                    }
                }
                finally
                {
                    Interrupt();
                }
            }
        }

        // <summary>
        // Event-handle (use network error)
        // </summary>
        private void connector_OnNetworkError(object Sender, object args)
        {
            if (OnNetworkError != null) OnNetworkError(this, null);
        }

        // <summary>
        // Interrupt
        // </summary>
        public void Interrupt()
        {
            try
            {
                // CloseConnection makes the receive loop stop at its next pass. Interrupt can run
                // several times for one disconnect (the finally block, the timer, a failed write,
                // a stream close); every step tolerates repetition, and any error is swallowed.
                CloseConnection = true;
                // The closing tag is sent only while the session is online, and a failure to send
                // it does not stop the teardown.
                if (Online & netstream != null)
                {
                    try
                    {
                        SendToServ("</stream:stream>");
                    }
                    catch
                    {
                    }
                    Online = false;
                }
                if (NeedToCompress)
                {
                    // The ratio covers both directions, since sends and reads both add to the two
                    // counters. Example: 10000 bytes unpacked and 2500 packed give (7500 × 100) /
                    // 10000 = 75%.
                    this.ALog(ConfigParser.Instance.GetLangValue("[plug.jabber]unpdata") + " " + Temp_UnpackedSize.ToString() + ".\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]pdata") + " " + Temp_PackedSize.ToString() + ".\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]cratio") + " " + (((Temp_UnpackedSize - Temp_PackedSize) * 100UL) / Temp_UnpackedSize) + "%.\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]cnote"));
                    Temp_UnpackedSize = 0;
                    Temp_PackedSize = 0;
                    NeedToCompress = false;
                }
                if (netstream != null)
                {
                    netstream.Close();
                }
                if (client != null)
                {
                    client.Close();
                }

                // zlib and UTF-8 decoder state belong to one stream. Resetting them means the next
                // connection starts with fresh compression, inflation and character state.
                Deflata.Reset();
                Inflata.Reset();
                Utf8Decoder.Reset();
                iID = 0;

                // Partial stanza text from this connection must not be joined to the next one.
                this.sFragPacket = String.Empty;
                this.btFragPacket = 0;

                tmr.Enabled = false;
                // Resources, joined rooms and pending nicks are per session. The confirmed and
                // pending service tables are not cleared here.
                this.ContactsHashTable.Clear();

                this.ActiveRooms.Clear();
                this.TemporaryNickRooms.Clear();

                if (OnCloseConnection != null) OnCloseConnection(this, null);

                mChat.Core.mChatProtocolStatusMessage mychangestatus = new mChat.Core.mChatProtocolStatusMessage();
                mychangestatus.status = mChat.Core.mChatProtocolState.StatusChanged;
                mychangestatus.data = mChat.Core.mChatProtocolStatus.Offline;
                mychangestatus.protocol = owner.GetProtocolID();

                mChat.Core.Global.NotifyQueue.onProtocolNotify(mychangestatus);
            }
            catch
            {
            }
        }

        // <summary>
        // Get data from server
        // </summary>
        private void InfiniteReceiving()
        {
            while (true)
            {
                // The flag is seen only between reads. A read in progress blocks until data
                // arrives or the stream is closed; closing makes it throw, which ends the session
                // through ConnectToServer's handlers.
                if (CloseConnection)
                {
                    return;
                }
                if (client != null & netstream != null)
                {
                    string incomming = this.ReadFromServ();
                    PrimaryParser(incomming);
                }
                else
                {
                    break;
                }
            }
        }

        // <summary>
        // Parser for data
        // </summary>
        private void PrimaryParser(string responseData)
        {
            if (responseData == "")
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            bool nowNeedDCC = false;
            // A read that opens the stream has no closing tag yet; appending one lets that part
            // load.
            if (responseData.StartsWith("<stream:stream") & !(responseData.EndsWith("</stream:stream>")))
            {
                responseData += "</stream:stream>";
            }
            else
                if (!(responseData.StartsWith("<stream:stream")) & responseData.EndsWith("</stream:stream>"))
            {
                // A read ending in the 16-character stream close means the server is closing.
                // Every trailing close tag is cut off so the stanzas before it still parse, and
                // the connection is torn down after they are handled.
                while (responseData.EndsWith("</stream:stream>"))
                {
                    responseData = responseData.Remove(responseData.Length - 16, 16);
                }
                nowNeedDCC = true;
            }

            string ownMessage = String.Empty;

            // All stanzas of one read are wrapped in a made-up root, so a read holding several
            // stanzas loads as one document. Text kept from a read that did not parse is put in
            // front of this one.
            if (sFragPacket != "")
            {
                ownMessage = "<ownrootnode>" + sFragPacket + responseData + "</ownrootnode>";
            }
            else
            {
                ownMessage = "<ownrootnode>" + responseData + "</ownrootnode>";
            }

            bool xml_ok = true;

            try
            {
                doc.LoadXml(ownMessage);

                sFragPacket = "";
                btFragPacket = 0;
            }
            catch (Exception ex)
            {
                xml_ok = false;

                if (this.WriteLog)
                {
                    ALog(ex.Message);
                }

                // On a parse failure nothing from this read is dispatched. The whole text is kept
                // and tried again together with the next read. Example: read 1 "<message
                // ...><body>hel" fails; read 2 "lo</body></message>" then parses as the joined
                // stanza.
                sFragPacket += responseData;
            }

            if (xml_ok)
            {
                XmlNodeList nodelList = doc.DocumentElement.ChildNodes;
                for (int nodeCounter = 0; nodeCounter < nodelList.Count; nodeCounter++)
                {
                    // Each stanza is handled on its own. An exception in one is reported, and the
                    // rest of the batch still runs.
                    try
                    {
                        this.SecondaryParser(nodelList[nodeCounter]);
                    }
                    catch (Exception exc)
                    {
                        if (!WriteLog)
                        {
                            this.ALog(nodelList[nodeCounter].OuterXml);
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]analizeerror") + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]logged") + "\r\n" + exc.Message, this.jstring + "-Analize");
                        }
                        else
                        {
                            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]analizeerror"), this.jstring + "-Analize");
                        }
                    }
                }
            }               
            
            // Teardown comes after dispatch, so stanzas that arrived together with the stream
            // close are still processed.
            if (nowNeedDCC)
            {
                nowNeedDCC = false;
                this.Interrupt();
            }
        }

        // <summary>
        // Secondary data analizer
        // </summary>
        private void SecondaryParser(XmlNode root)
        {
            string dataForCall1 = string.Empty, dataForCall2 = string.Empty, dataForCall3 = string.Empty, dataForCall4 = string.Empty, dataForCall5 = string.Empty;
            for (int j = 0; j < root.Attributes.Count; j++)
            {
                if (root.Attributes.Item(j).Name == "from")
                {
                    dataForCall3 = root.Attributes.Item(j).Value;
                    dataForCall1 = dataForCall3;
                    if (dataForCall1.IndexOf("/") >= 0)
                    {
                        dataForCall2 = dataForCall1.Substring(dataForCall1.IndexOf("/") + 1);
                        dataForCall1 = dataForCall1.Substring(0, dataForCall1.IndexOf("/")).ToLower();
                        dataForCall3 = dataForCall1 + "/" + dataForCall2;
                    }
                    else
                    {
                        dataForCall1 = dataForCall1.ToLower();
                        dataForCall3 = dataForCall1;
                    }
                }
                if (root.Attributes.Item(j).Name == "type")
                {
                    dataForCall4 = root.Attributes.Item(j).Value;
                }
                if (root.Attributes.Item(j).Name == "id")
                {
                    dataForCall5 = root.Attributes.Item(j).Value;
                }
            }

            #region Message
            if (root.Name == "message")
            {
                XmlNode jsig = root["body"];
                XmlNode jtopic = root["subject"];

                if (jsig != null | jtopic != null)
                {
                    ContactItem cont = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                    bool userUnavailable = false;
                    if (cont == null)
                    {
                        cont = new ContactItem();
                        cont.DisplayName = dataForCall1;
                        cont.ID = dataForCall1;
                        cont.status = 0;
                        cont.options["AutoAdded"] = bool.TrueString;
                        cont.owner = this.owner;
                        cont.options["Proto"] = owner.GetProtocolID();
                        Global.Contacts.Add(cont);
                    }
                    else
                        if (cont.status != 0)
                    {
                        userUnavailable = true;
                    }

                    mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                    string recvtime = String.Empty;
                    if (root["x"] != null)
                    {
                        for (int jl = 0; jl < root.ChildNodes.Count; jl++)
                        {
                            if ((root.ChildNodes[jl].Name == "x") && (root.ChildNodes[jl].Attributes["xmlns"] != null && root.ChildNodes[jl].Attributes["xmlns"].Value == "jabber:x:delay"))
                            {
                                XmlNode tempxml = root.ChildNodes[jl];
                                if (tempxml.Name != "x")
                                {
                                    break;
                                }
                                for (int jz = 0; jz < tempxml.Attributes.Count; jz++)
                                {
                                    if (tempxml.Attributes.Item(jz).Name == "stamp")
                                    {
                                        try
                                        {
                                            string stttm = tempxml.Attributes.Item(jz).Value;
                                            if (stttm.IndexOf("-") < 0)
                                            {
                                                // Stamps without dashes come as CCYYMMDDThh:mm:ss.
                                                // The dash at 6 goes in before the one at 4, because
                                                // inserting at 4 first would shift the later
                                                // position: CCYYMMDDThh:mm:ss → CCYYMM-DDThh:mm:ss →
                                                // CCYY-MM-DDThh:mm:ss. ToLocalTime treats the
                                                // unmarked parsed value as UTC.
                                                stttm = stttm.Insert(6, "-");
                                                stttm = stttm.Insert(4, "-");
                                            }
                                            recvtime = ConfigParser.Instance.GetLangValue("[plug.jabber]offlinepream") + " " + DateTime.Parse(stttm).ToLocalTime().ToString(ConfigParser.Instance.GetLangValue("[plug.jabber]offlinedtformat"));
                                        }
                                        catch
                                        {
                                            recvtime = "DateTime parsing error!";
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                    //Incoming single message
                    if (dataForCall4 == "chat")
                    {
                        // A chat message whose sender's domain is a confirmed conference service
                        // is a private message from a room occupant. It is kept under the full
                        // room/nick JID, in the Group-Chats group and marked DenySave, apart from
                        // the room's own contact.
                        int d_pos = dataForCall1.IndexOf("@");
                        if (d_pos > 0)
                        {
                            string SomeDomain = dataForCall1.Substring(d_pos + 1);
                            if (this.ItsReallyDaGC.Contains(SomeDomain))
                            {
                                cont = Global.Contacts.Find(dataForCall3, owner.GetProtocolID());
                                if (cont == null)
                                {
                                    cont = new ContactItem();
                                    cont.DisplayName = dataForCall2;
                                    cont.ID = dataForCall3;
                                    cont.status = 0;
                                    cont.options["DenySave"] = bool.TrueString;
                                    cont.options["GroupName"] = "Group-Chats";
                                    cont.owner = this.owner;
                                    cont.options["Proto"] = owner.GetProtocolID();
                                    Global.Contacts.Add(cont);
                                }

                                mChat.Core.mChatMessage gcmsg = new mChat.Core.mChatMessage();
                                gcmsg.frommsg = cont;
                                if (jtopic != null)
                                {
                                    gcmsg.msgtext = gcmsg.msgtext + "Subject: " + jtopic.InnerText;
                                    if (jsig != null)
                                    {
                                        gcmsg.msgtext = gcmsg.msgtext + "\r\n" + jsig.InnerText;
                                    }
                                }
                                else
                                    if (jsig != null)
                                {
                                    gcmsg.msgtext += jsig.InnerText;
                                }
                                if (dataForCall4 == "error")
                                {
                                    gcmsg.msgtime = ConfigParser.Instance.GetLangValue("[plug.jabber]deliveryerror") + " " + DateTime.Now.ToShortTimeString();
                                    gcmsg.type = mChat.Core.mChatMessageType.Notification;
                                }
                                else
                                {
                                    gcmsg.msgtime = DateTime.Now.ToShortTimeString();
                                }
                                gcmsg.direction = mChat.Core.mChatMessageDirection.In;
                                mChat.Core.Global.NotifyQueue.onIncomingMessage(gcmsg);

                                return;
                            }
                        }
                    }

                    // Room messages, or every message when Buben is set, start with the sender's
                    // resource, which in a room is the occupant's nick.
                    if ((dataForCall4 == "groupchat") | this.Buben)
                    {
                        msg.msgtext = "From: " + dataForCall2 + "\r\n";
                    }
                    else
                    {
                        msg.msgtext = String.Empty;
                    }

                    if (!this.WriteGChistory && dataForCall4 == "groupchat")
                    {
                        msg.DenyWriteToHistory = true;
                    }
                    msg.frommsg = cont;
                    //fill msgtext body
                    if (jtopic != null)
                    {
                        msg.msgtext = msg.msgtext + "Subject: " + jtopic.InnerText;
                        if (jsig != null)
                        {
                            msg.msgtext = msg.msgtext + "\r\n" + jsig.InnerText;
                        }
                    }
                    else
                        if (jsig != null)
                    {
                        msg.msgtext += jsig.InnerText;
                    }

                    // In a room, the user's current nick is the ActiveRooms value. Own messages
                    // and messages that do not contain that nick are delivered silently, so only
                    // messages mentioning the nick notify.
                    if (dataForCall4 == "groupchat" && this.ActiveRooms.Contains(dataForCall1))
                    {
                        string active_nick = (string)this.ActiveRooms[dataForCall1];
                        if (dataForCall2 == active_nick)
                        {
                            msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                        }
                        else
                            if (msg.msgtext.IndexOf(active_nick) < 0)
                        {
                            msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                        }
                    }

                    if (dataForCall4 == "error")
                    {
                        //Отправка не удалась
                        msg.msgtime = ConfigParser.Instance.GetLangValue("[plug.jabber]deliveryerror") + " " + DateTime.Now.ToShortTimeString();
                        msg.type = mChat.Core.mChatMessageType.Notification;
                    }
                    else if (recvtime == "")
                    {
                        msg.msgtime = DateTime.Now.ToShortTimeString();
                    }
                    else
                    {
                        msg.msgtime = recvtime;
                    }

                    msg.direction = mChat.Core.mChatMessageDirection.In;

                    mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);


                    // A delivered receipt goes back only when all of these hold: the contact was
                    // already known and its status is not 0; the message asked for one in
                    // jabber:x:event; it is neither an error nor a room message; and
                    // DeliverySilence is off. The to and id values are escaped because they come
                    // from the sender.
                    if (!(root["x"] == null) & userUnavailable)
                    {
                        for (int i = 0; i < root.ChildNodes.Count; i++)
                        {
                            if ((root.ChildNodes[i].Name == "x") && (root.ChildNodes[i].Attributes["xmlns"] != null && root.ChildNodes[i].Attributes["xmlns"].Value == "jabber:x:event"))
                            {
                                XmlNode Ydelivered = root.ChildNodes[i]["delivered"];
                                if ((dataForCall4 != "error" & dataForCall4 != "groupchat") & Ydelivered != null & !(this.DeliverySilence))
                                {
                                    SendToServ("<message to=\"" + System.Security.SecurityElement.Escape(dataForCall3) + "\"><x xmlns=\"jabber:x:event\"><delivered/><id>" + System.Security.SecurityElement.Escape(dataForCall5) + "</id></x></message>");
                                }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Stanzas with neither body nor subject are either delivery errors or
                    // jabber:x:event receipts. Both become notices only for a known contact;
                    // everything else is dropped.
                    if (dataForCall4 == "error")
                    {
                        //Message delivery error
                        ContactItem cont = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                        if (cont != null)
                        {
                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                            msg.frommsg = cont;
                            msg.msgtime = ConfigParser.Instance.GetLangValue("[plug.jabber]deliveryerror") + " " + dataForCall5;
                            msg.type = mChat.Core.mChatMessageType.Notification;
                            msg.direction = mChat.Core.mChatMessageDirection.In;
                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                            return;
                        }
                    }
                    else
                        if (root["x"] != null)
                        {
                            for (int i = 0; i < root.ChildNodes.Count; i++)
                            {
                                if ((root.ChildNodes[i].Name == "x") && (root.ChildNodes[i].Attributes["xmlns"] != null && root.ChildNodes[i].Attributes["xmlns"].Value == "jabber:x:event"))
                                {
                                    XmlNode Yid = root.ChildNodes[i]["id"];
                                    if (Yid != null)
                                    {
                                        ContactItem cont = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                                        if (cont != null)
                                        {
                                            mChat.Core.mChatContactInfo jci = new mChat.Core.mChatContactInfo();
                                            if (dataForCall4 == "error")
                                            {
                                                jci.other = ConfigParser.Instance.GetLangValue("[plug.jabber]deliveryerror") + " " + Yid.InnerText;
                                            }
                                            else
                                            {
                                                jci.other = ConfigParser.Instance.GetLangValue("[plug.jabber]deliverysucces") + " " + Yid.InnerText;
                                            }
                                            jci.ci = cont;
                                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                                            msg.info = jci;
                                            msg.msgtime = DateTime.Now.ToShortTimeString();
                                            msg.type = mChat.Core.mChatMessageType.Info;
                                            msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                                            msg.frommsg = jci.ci;
                                            msg.msgtext = "info reply";
                                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                                            return;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    return;
                }
            }
            #endregion
            #region Presence
            else
                if (root.Name == "presence")
                {
                    string jshow = string.Empty;
                    string jstatus = string.Empty;

                    XmlNode Jfshow = root["show"];
                    if (Jfshow != null)
                    {
                        jshow = Jfshow.InnerText;
                    }

                    XmlNode Jfstatus = root["status"];
                    if (Jfstatus != null)
                    {
                        jstatus = Jfstatus.InnerText;
                    }

                    if (dataForCall4.Length > 0)
                    {
                        if (dataForCall4 == "unavailable")
                        {
                            //we receive Type="unavailable"
                            string renamenick = string.Empty;
                            if (root["x"] != null)
                            {
                                XmlNode jxml = root["x"]["nickname"];
                                if (jxml != null)
                                {
                                    renamenick = jxml.InnerText;
                                }
                            }

                            // The contact goes offline only when its last resource leaves. For a
                            // room, each unavailable presence removes one occupant.
                            if (ContactsHashTable.Contains(dataForCall1))
                            {
                                Hashtable contactshash_temp = (Hashtable)ContactsHashTable[dataForCall1];
                                if (contactshash_temp.Contains(dataForCall2))
                                {
                                    contactshash_temp.Remove(dataForCall2);
                                    if (contactshash_temp.Count == 0)
                                    {
                                        ContactsHashTable.Remove(dataForCall1);
                                        // renamenick, when the presence carried a nickname,
                                        // becomes the display name only while the contact still
                                        // shows its bare ID.
                                        SetIndex(dataForCall1, mChat.Core.mChatProtocolStatus.Offline, renamenick);
                                    }
                                    if (IsGCRoom(dataForCall1))
                                    {
                                        ContactItem cit = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                                        if (cit != null)
                                        {
                                            mChat.Core.mChatContactInfo gcci = new mChat.Core.mChatContactInfo();
                                            gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]cameout") + ". " + jstatus;
                                            if (root["x"] != null)
                                            {
                                                string aff_s = string.Empty, nick_s = string.Empty, reason_s = string.Empty, actor_s = string.Empty;
                                                bool ban_b = false, renam_b = false, nonot_b = false, affil_b = false, serv_b = false, shtdwn_b = false;
                                                for (int jl = 0; jl < root.ChildNodes.Count; jl++)
                                                {
                                                    if ((root.ChildNodes[jl].Name == "x") && (root.ChildNodes[jl].Attributes["xmlns"] != null && root.ChildNodes[jl].Attributes["xmlns"].Value.StartsWith("http://jabber.org/protocol/muc#")))
                                                    {
                                                        for (int jz = 0; jz < root.ChildNodes[jl].ChildNodes.Count; jz++)
                                                        {
                                                            if (root.ChildNodes[jl].ChildNodes[jz].Name == "item")
                                                            {
                                                                XmlNode tempxml = root.ChildNodes[jl].ChildNodes[jz];
                                                                if (tempxml.Attributes["affiliation"] != null)
                                                                {
                                                                    aff_s = tempxml.Attributes["affiliation"].Value;
                                                                }
                                                                if (tempxml.Attributes["nick"] != null)
                                                                {
                                                                    nick_s = tempxml.Attributes["nick"].Value;
                                                                }
                                                                if (tempxml["reason"] != null)
                                                                {
                                                                    reason_s = tempxml["reason"].InnerText;
                                                                }
                                                                if (tempxml["actor"] != null)
                                                                {
                                                                    XmlNode tempxml2 = tempxml["actor"];
                                                                    if (tempxml2.Attributes["jid"] != null)
                                                                    {
                                                                        actor_s = tempxml2.Attributes["jid"].Value;
                                                                    }
                                                                }
                                                            }
                                                            else
                                                                if ((root.ChildNodes[jl].ChildNodes[jz].Name == "status" && root.ChildNodes[jl].ChildNodes[jz].Attributes["code"] != null))
                                                            {
                                                                switch (root.ChildNodes[jl].ChildNodes[jz].Attributes["code"].Value)
                                                                {
                                                                    // These flags are set from status codes, and the
                                                                    // text chosen below tests them in this order: 307
                                                                    // gives the kicked text, 301 the banned text, 303
                                                                    // the renamed text with the new nick, 321 the
                                                                    // affiliation text, 322 the members-only text and
                                                                    // 332 the shutdown text.
                                                                    case "307":
                                                                        ban_b = true;
                                                                        break;
                                                                    case "301":
                                                                        renam_b = true;
                                                                        break;
                                                                    case "303":
                                                                        nonot_b = true;
                                                                        break;
                                                                    case "321":
                                                                        affil_b = true;
                                                                        break;
                                                                    case "322":
                                                                        serv_b = true;
                                                                        break;
                                                                    case "332":
                                                                        shtdwn_b = true;
                                                                        break;
                                                                }
                                                            }
                                                        }

                                                        // When the leaving occupant is the user's own nick
                                                        // and the leave is not a nick change (303), the user
                                                        // is out of the room. Its occupant table is dropped,
                                                        // the room is shown offline, the list is cleared and
                                                        // the room leaves ActiveRooms.
                                                        if (ActiveRooms.Contains(dataForCall1) && dataForCall2 == (string)ActiveRooms[dataForCall1] && !(nonot_b))
                                                        {
                                                            if (this.ContactsHashTable.Contains(dataForCall1))
                                                            {
                                                                this.ContactsHashTable[dataForCall1] = new Hashtable();
                                                                this.ContactsHashTable.Remove(dataForCall1);
                                                                this.SetIndex(dataForCall1, mChat.Core.mChatProtocolStatus.Offline, "");
                                                                mChat.Core.ContactIFace ciface = (mChat.Core.ContactIFace)cit["interface"];
                                                                if (ciface != null && ciface.dialog != null)
                                                                {
                                                                    fenlerenGroupChatDialog imGc = (fenlerenGroupChatDialog)ciface.dialog.messagelog;
                                                                    imGc.ClearNodes();
                                                                }
                                                            }
                                                            this.ActiveRooms.Remove(dataForCall1);
                                                        }
                                                        // Only the first MUC x element is read.
                                                        break;
                                                    }
                                                }
                                                if (ban_b)
                                                {
                                                    gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]kicked") + actor_s + ". \"" + reason_s + "\"";
                                                }
                                                else
                                                    if (renam_b)
                                                {
                                                    gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]banned") + actor_s + ". \"" + reason_s + "\"";
                                                }
                                                else
                                                    if (nonot_b)
                                                {
                                                    gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]renamed") + " " + nick_s;
                                                }
                                                else
                                                    if (affil_b)
                                                {
                                                    gcci.other = ConfigParser.Instance.GetLangValue("[plug.jabber]affilchanged") + " " + dataForCall2 + ": " + aff_s;
                                                }
                                                else
                                                    if (serv_b)
                                                {
                                                    gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]memberonly");
                                                }
                                                else
                                                    if (shtdwn_b)
                                                {
                                                    gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]shutdown");
                                                }
                                            }
                                            if (this.ShowSystemMes)
                                            {
                                                gcci.ci = cit;
                                                mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                                                msg.info = gcci;
                                                msg.msgtime = DateTime.Now.ToShortTimeString();
                                                msg.type = mChat.Core.mChatMessageType.Info;
                                                msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                                                msg.frommsg = gcci.ci;
                                                msg.msgtext = "info reply";
                                                mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                                            }

                                            mChat.Core.ContactIFace ciface2 = (mChat.Core.ContactIFace)cit["interface"];
                                            if (ciface2 != null && ciface2.dialog != null)
                                            {
                                                fenlerenGroupChatDialog imGc = (fenlerenGroupChatDialog)ciface2.dialog.messagelog;
                                                imGc.RemoveNode(dataForCall2);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // An unavailable presence from a JID with no known resources just
                                // marks it offline.
                                SetIndex(dataForCall1, mChat.Core.mChatProtocolStatus.Offline, renamenick);
                                return;
                            }
                        }
                        else if (dataForCall4 == "result")
                        {
                            return;
                        }
                        else if (dataForCall4 == "error")
                        {
                            // Only errors that carry both an x and an error child, with the x in a
                            // MUC namespace, are shown. For 406 and 409 the pending join nick is
                            // dropped, so a later presence with that nick is no longer taken as
                            // the user's own.
                            if (!(root["x"] == null) & !(root["error"] == null))
                            {
                                bool error_fromMUC = false;
                                for (int jl = 0; jl < root.ChildNodes.Count; jl++)
                                {
                                    if ((root.ChildNodes[jl].Name == "x") && (root.ChildNodes[jl].Attributes["xmlns"] != null && root.ChildNodes[jl].Attributes["xmlns"].Value.StartsWith("http://jabber.org/protocol/muc#")))
                                    {
                                        error_fromMUC = true;
                                        break;
                                    }
                                }

                                if (error_fromMUC)
                                {
                                    for (int jl = 0; jl < root.ChildNodes.Count; jl++)
                                    {
                                        if ((root.ChildNodes[jl].Name == "error" && root.ChildNodes[jl].Attributes["code"] != null))
                                        {
                                            switch (root.ChildNodes[jl].Attributes["code"].Value)
                                            {
                                                case "401":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error401"), jconfstring);
                                                    break;
                                                case "403":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error403"), jconfstring);
                                                    break;
                                                case "404":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error404"), jconfstring);
                                                    break;
                                                case "405":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error405"), jconfstring);
                                                    break;
                                                case "406":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error406"), jconfstring);
                                                    if (this.TemporaryNickRooms.Contains(dataForCall1))
                                                    {
                                                        this.TemporaryNickRooms.Remove(dataForCall1);
                                                    }
                                                    break;
                                                case "407":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error407"), jconfstring);
                                                    break;
                                                case "409":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error409"), jconfstring);
                                                    if (this.TemporaryNickRooms.Contains(dataForCall1))
                                                    {
                                                        this.TemporaryNickRooms.Remove(dataForCall1);
                                                    }
                                                    break;
                                                case "503":
                                                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]error503"), jconfstring);
                                                    break;
                                            }
                                            // Only the first error element with a code is
                                            // reported.
                                            return;
                                        }
                                    }
                                    return;
                                }
                            }
                        }
                        else if (dataForCall4 == "subscribe")
                        {
                            //запросос подписки
                            ContactItem cont = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                            if (cont == null)
                            {
                                cont = new ContactItem();
                                cont.DisplayName = dataForCall1;
                                cont.ID = dataForCall1;
                                cont.status = 0;
                                cont.options["AutoAdded"] = bool.TrueString;
                                cont.owner = this.owner;
                                cont.options["Proto"] = owner.GetProtocolID();
                                Global.Contacts.Add(cont);
                            }

                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                            msg.frommsg = cont;
                            msg.msgtext = ConfigParser.Instance.GetLangValue("[plug.jabber]subscrreq");
                            msg.msgtime = DateTime.Now.ToShortTimeString();
                            msg.direction = mChat.Core.mChatMessageDirection.In;
                            msg.DenyWriteToHistory = true;
                            msg.type = mChat.Core.mChatMessageType.Notification;
                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);

                            return;
                        }

                        else if (dataForCall4 == "subscribed")
                        {
                            //подписали меня
                            ContactItem cont = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                            if (cont == null)
                            {
                                cont = new ContactItem();
                                cont.DisplayName = dataForCall1;
                                cont.ID = dataForCall1;
                                cont.status = 0;
                                cont.options["AutoAdded"] = bool.TrueString;
                                cont.owner = this.owner;
                                cont.options["Proto"] = owner.GetProtocolID();
                                Global.Contacts.Add(cont);
                            }

                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                            msg.frommsg = cont;
                            msg.msgtext = ConfigParser.Instance.GetLangValue("[plug.jabber]subscrgar");
                            msg.msgtime = DateTime.Now.ToShortTimeString();
                            msg.direction = mChat.Core.mChatMessageDirection.In;
                            msg.DenyWriteToHistory = true;
                            msg.type = mChat.Core.mChatMessageType.Notification;
                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);

                            return;
                        }
                        else if (dataForCall4 == "unsubscribed")
                        {
                            //удалил меня из контактов

                            ContactItem cont = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                            if (cont == null)
                            {
                                cont = new ContactItem();
                                cont.DisplayName = dataForCall1;
                                cont.ID = dataForCall1;
                                cont.status = 0;
                                cont.options["AutoAdded"] = bool.TrueString;
                                cont.owner = this.owner;
                                cont.options["Proto"] = owner.GetProtocolID();
                                Global.Contacts.Add(cont);
                            }

                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                            msg.frommsg = cont;
                            msg.msgtext = ConfigParser.Instance.GetLangValue("[plug.jabber]subscrden");
                            msg.msgtime = DateTime.Now.ToShortTimeString();
                            msg.direction = mChat.Core.mChatMessageDirection.In;
                            msg.DenyWriteToHistory = true;
                            msg.type = mChat.Core.mChatMessageType.Notification;
                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);

                            return;
                        }
                    }
                    else
                    {
                        mChat.Core.mChatProtocolStatus mystatus = mChat.Core.mChatProtocolStatus.Online;

                        // "occupied" and "invisible" are not among the standard show values but
                        // are still mapped when a peer sends them. Anything unknown or absent
                        // counts as Online.
                        switch (jshow)
                        {
                            case "away":
                                mystatus = mChat.Core.mChatProtocolStatus.Away;
                                break;
                            //mChatProtocolStatus.NotAvailable
                            case "xa":
                                mystatus = mChat.Core.mChatProtocolStatus.NotAvailable;
                                break;
                            //mChatProtocolStatus.Occupied
                            case "occupied":
                                mystatus = mChat.Core.mChatProtocolStatus.Occupied;
                                break;
                            //mChatProtocolStatus.DoNotDisturb
                            case "dnd":
                                mystatus = mChat.Core.mChatProtocolStatus.DoNotDisturb;
                                break;
                            //mChatProtocolStatus.FreeForChat
                            case "chat":
                                mystatus = mChat.Core.mChatProtocolStatus.FreeForChat;
                                break;
                            //mChatProtocolStatus.Invisible
                            case "invisible":
                                mystatus = mChat.Core.mChatProtocolStatus.Invisible;
                                break;
                            default:
                                mystatus = mChat.Core.mChatProtocolStatus.Online;
                                break;
                        }

                        ResourceList rl = new ResourceList();
                        rl.Status_mChat = mystatus;
                        rl.Status = jshow;
                        rl.ExtStatus = jstatus;
                        bool First = false, ResourceListIsChanged = false, confserv_available = false, isGC = false;

                        if (root["x"] != null)
                        {
                            for (int jl = 0; jl < root.ChildNodes.Count; jl++)
                            {
                                if ((root.ChildNodes[jl].Name == "x") && (root.ChildNodes[jl].Attributes["xmlns"] != null && root.ChildNodes[jl].Attributes["xmlns"].Value.StartsWith("http://jabber.org/protocol/muc#")))
                                {
                                    for (int jz = 0; jz < root.ChildNodes[jl].ChildNodes.Count; jz++)
                                    {
                                        if (root.ChildNodes[jl].ChildNodes[jz].Name == "item")
                                        {
                                            XmlNode tempx = root.ChildNodes[jl].ChildNodes[jz];
                                            if (tempx.Attributes["affiliation"] != null)
                                            {
                                                rl.Affiliation = tempx.Attributes["affiliation"].Value;
                                            }
                                            if (tempx.Attributes["role"] != null)
                                            {
                                                rl.Role = tempx.Attributes["role"].Value;
                                            }

                                            if (tempx.Attributes["jid"] != null)
                                            {
                                                rl.RealJID4muc = tempx.Attributes["jid"].Value;
                                            }
                                        }
                                        else
                                            if ((root.ChildNodes[jl].ChildNodes[jz].Name == "status" && root.ChildNodes[jl].ChildNodes[jz].Attributes["code"] != null))
                                        {
                                            switch (root.ChildNodes[jl].ChildNodes[jz].Attributes["code"].Value)
                                            {
                                                // 110 marks the presence that describes the user's
                                                // own occupant. 210 means the service assigned the
                                                // nick: that resource is stored as the user's nick
                                                // in ActiveRooms and, if a join is pending, in
                                                // TemporaryNickRooms.
                                                case "110":
                                                    //My own
                                                    First = true;
                                                    break;
                                                case "210":
                                                    //Дефолт не тот
                                                    confserv_available = true;
                                                    if (this.ActiveRooms.Contains(dataForCall1))
                                                    {
                                                        this.ActiveRooms[dataForCall1] = dataForCall2;
                                                    }
                                                    else
                                                    {
                                                        this.ActiveRooms.Add(dataForCall1, dataForCall2);
                                                    }

                                                    if (this.TemporaryNickRooms.Contains(dataForCall1))
                                                    {
                                                        this.TemporaryNickRooms[dataForCall1] = dataForCall2;
                                                    }

                                                    break;
                                            }
                                        }
                                    }
                                    // Any MUC x element marks this as a room presence. Such
                                    // presences do not set the room contact's status from show at
                                    // the end of the method.
                                    ResourceListIsChanged = true;
                                    break;
                                }
                            }
                        }

                        if (ContactsHashTable.Contains(dataForCall1))
                        {
                            Hashtable contactshash_temp = (Hashtable)ContactsHashTable[dataForCall1];
                            if (contactshash_temp.Contains(dataForCall2))
                            {
                                // show_change separates a change of affiliation or role, reported
                                // as a moderator action, from an occupant's own change of show or
                                // status text.
                                bool show_change = false;
                                ResourceList rl_temp = (ResourceList)contactshash_temp[dataForCall2];

                                rl_temp.Status_mChat = rl.Status_mChat;
                                rl_temp.Status = rl.Status;
                                rl_temp.ExtStatus = rl.ExtStatus;
                                if ((rl_temp.Affiliation != rl.Affiliation) || (rl_temp.Role != rl.Role))
                                {
                                    show_change = true;
                                }
                                rl_temp.Affiliation = rl.Affiliation;
                                rl_temp.Role = rl.Role;
                                rl_temp.RealJID4muc = rl.RealJID4muc;
                                contactshash_temp[dataForCall2] = rl_temp;
                                if (this.IsGCRoom(dataForCall1))
                                {
                                    ContactItem cit = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                                    if (cit != null)
                                    {
                                        string temp_RealJID = string.Empty, temp_status = string.Empty, temp_extststus = string.Empty, temp_aff = string.Empty, temp_role = string.Empty;
                                        if (rl.RealJID4muc != "")
                                        {
                                            temp_RealJID = " (" + rl.RealJID4muc + ")";
                                        }
                                        if (rl.Status != "")
                                        {
                                            temp_status = " " + rl.Status;
                                        }
                                        if (rl.ExtStatus != "")
                                        {
                                            temp_extststus = " " + rl.ExtStatus;
                                        }
                                        if (rl.Affiliation != "")
                                        {
                                            temp_aff = " " + rl.Affiliation;
                                        }
                                        if (rl.Role != "")
                                        {
                                            temp_role = ", " + rl.Role;
                                        }
                                        if (this.ShowSystemMes)
                                        {
                                            mChat.Core.mChatContactInfo gcci = new mChat.Core.mChatContactInfo();
                                            if (show_change)
                                            {
                                                gcci.other = ConfigParser.Instance.GetLangValue("[plug.jabber]moderchst") + " " + dataForCall2 + temp_RealJID + temp_status + temp_extststus + temp_aff + temp_role;
                                            }
                                            else
                                            {
                                                gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]selfchst") + temp_RealJID + temp_status + temp_extststus + temp_aff + temp_role;
                                            }
                                            gcci.ci = cit;
                                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                                            msg.info = gcci;
                                            msg.msgtime = DateTime.Now.ToShortTimeString();
                                            msg.type = mChat.Core.mChatMessageType.Info;
                                            msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                                            msg.frommsg = gcci.ci;
                                            msg.msgtext = "info reply";
                                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                                        }
                                        // First makes the occupant list mark this occupant as the
                                        // user.
                                        if (ActiveRooms.Contains(dataForCall1) && (string)ActiveRooms[dataForCall1] == dataForCall2)
                                        {
                                            First = true;
                                        }
                                        mChat.Core.ContactIFace ciface = (mChat.Core.ContactIFace)cit["interface"];
                                        if (ciface != null && ciface.dialog != null)
                                        {
                                            fenlerenGroupChatDialog imGc = (fenlerenGroupChatDialog)ciface.dialog.messagelog;
                                            // Roles map to list groups 0, 1 and 2 for moderator,
                                            // participant and visitor. Any other role, such as
                                            // none, is not added to the list.
                                            switch (rl_temp.Role)
                                            {
                                                case "moderator":
                                                    imGc.AddToNode(0, rl_temp.Affiliation, rl_temp.Status, First, dataForCall2);
                                                    break;
                                                case "participant":
                                                    imGc.AddToNode(1, rl_temp.Affiliation, rl_temp.Status, First, dataForCall2);
                                                    break;
                                                case "visitor":
                                                    imGc.AddToNode(2, rl_temp.Affiliation, rl_temp.Status, First, dataForCall2);
                                                    break;
                                            }
                                        }
                                    }
                                }
                                ContactsHashTable[dataForCall1] = contactshash_temp;
                            }
                            else
                            {
                                contactshash_temp.Add(dataForCall2, rl);
                                if (this.IsGCRoom(dataForCall1))
                                {
                                    ContactItem gcnodes = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                                    if (gcnodes != null)
                                    {


                                        string temp_RealJID = string.Empty, temp_status = string.Empty, temp_extststus = string.Empty, temp_aff = string.Empty, temp_role = string.Empty;
                                        if (rl.RealJID4muc != "")
                                        {
                                            temp_RealJID = " (" + rl.RealJID4muc + ")";
                                        }
                                        if (rl.Status != "")
                                        {
                                            temp_status = " " + rl.Status;
                                        }
                                        if (rl.ExtStatus != "")
                                        {
                                            temp_extststus = " " + rl.ExtStatus;
                                        }
                                        if (rl.Affiliation != "")
                                        {
                                            temp_aff = " " + rl.Affiliation;
                                        }
                                        if (rl.Role != "")
                                        {
                                            temp_role = ", " + rl.Role;
                                        }
                                        // The first presence carrying the nick asked for at join
                                        // confirms it, and that nick becomes the user's nick for
                                        // the room.
                                        if (this.TemporaryNickRooms.Contains(dataForCall1))
                                        {
                                            if (dataForCall2 == (string)this.TemporaryNickRooms[dataForCall1])
                                            {
                                                if (this.ActiveRooms.Contains(dataForCall1))
                                                {
                                                    this.ActiveRooms[dataForCall1] = dataForCall2;
                                                }
                                                else
                                                {
                                                    this.ActiveRooms.Add(dataForCall1, dataForCall2);
                                                }
                                                First = true;
                                            }
                                        }

                                        string jabber_reason = string.Empty;
                                        if (this.ShowSystemMes)
                                        {
                                            mChat.Core.mChatContactInfo gcci = new mChat.Core.mChatContactInfo();
                                            if (confserv_available)
                                            {
                                                jabber_reason = ". " + ConfigParser.Instance.GetLangValue("[plug.jabber]renamedbyservice");
                                            }

                                            gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]camein") + temp_RealJID + temp_status + temp_extststus + temp_aff + temp_role + jabber_reason;
                                            gcci.ci = gcnodes;
                                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                                            msg.info = gcci;
                                            msg.msgtime = DateTime.Now.ToShortTimeString();
                                            msg.type = mChat.Core.mChatMessageType.Info;
                                            msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                                            msg.frommsg = gcci.ci;
                                            msg.msgtext = "info reply";
                                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                                        }
                                        mChat.Core.ContactIFace ciface = (mChat.Core.ContactIFace)gcnodes["interface"];
                                        if (ciface != null && ciface.dialog != null)
                                        {
                                            fenlerenGroupChatDialog imGc = (fenlerenGroupChatDialog)ciface.dialog.messagelog;
                                            switch (rl.Role)
                                            {
                                                case "moderator":
                                                    imGc.AddToNode(0, rl.Affiliation, rl.Status, First, dataForCall2);
                                                    break;
                                                case "participant":
                                                    imGc.AddToNode(1, rl.Affiliation, rl.Status, First, dataForCall2);
                                                    break;
                                                case "visitor":
                                                    imGc.AddToNode(2, rl.Affiliation, rl.Status, First, dataForCall2);
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {


                            Hashtable contactshash_temp = new Hashtable();
                            contactshash_temp.Add(dataForCall2, rl);
                            ContactsHashTable.Add(dataForCall1, contactshash_temp);
                            if (this.IsGCRoom(dataForCall1))
                            {
                                ContactItem gcnodes = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                                if (gcnodes == null)
                                {
                                    gcnodes = new ContactItem();
                                    int lt = dataForCall1.IndexOf("@");
                                    if (lt > 0)
                                    {
                                        gcnodes.DisplayName = dataForCall1.Substring(0, lt);
                                    }
                                    else
                                    {
                                        gcnodes.DisplayName = dataForCall1;
                                    }
                                    gcnodes.ID = dataForCall1;
                                    gcnodes.status = 0;
                                    gcnodes.owner = this.owner;
                                    gcnodes.options["Proto"] = owner.GetProtocolID();
                                    gcnodes.options["GroupName"] = "Group-Chats";
                                    gcnodes.options["IPrefix"] = owner.GetProtocolID() + "GC";
                                    gcnodes.options["viewstyle"] = owner.GetProtocolID() + "GC";
                                    Global.Contacts.Add(gcnodes);
                                }
                                // IPrefix and viewstyle are set again on an existing contact, so a
                                // room already present as a plain contact is shown as a room.
                                isGC = true;
                                gcnodes.options["IPrefix"] = owner.GetProtocolID() + "GC";
                                gcnodes.options["viewstyle"] = owner.GetProtocolID() + "GC";
                                string temp_RealJID = string.Empty, temp_status = string.Empty, temp_extststus = string.Empty, temp_aff = string.Empty, temp_role = string.Empty;
                                if (rl.RealJID4muc != "")
                                {
                                    temp_RealJID = " (" + rl.RealJID4muc + ")";
                                }
                                if (rl.Status != "")
                                {
                                    temp_status = " " + rl.Status;
                                }
                                if (rl.ExtStatus != "")
                                {
                                    temp_extststus = " " + rl.ExtStatus;
                                }
                                if (rl.Affiliation != "")
                                {
                                    temp_aff = " " + rl.Affiliation;
                                }
                                if (rl.Role != "")
                                {
                                    temp_role = ", " + rl.Role;
                                }
                                if (this.TemporaryNickRooms.Contains(dataForCall1))
                                {
                                    if (dataForCall2 == (string)this.TemporaryNickRooms[dataForCall1])
                                    {
                                        if (this.ActiveRooms.Contains(dataForCall1))
                                        {
                                            this.ActiveRooms[dataForCall1] = dataForCall2;
                                        }
                                        else
                                        {
                                            this.ActiveRooms.Add(dataForCall1, dataForCall2);
                                        }
                                        First = true;
                                    }
                                }

                                string jabber_reason = string.Empty;
                                if (this.ShowSystemMes)
                                {
                                    mChat.Core.mChatContactInfo gcci = new mChat.Core.mChatContactInfo();
                                    if (confserv_available)
                                    {
                                        jabber_reason = ". " + ConfigParser.Instance.GetLangValue("[plug.jabber]renamedbyservice");
                                    }

                                    gcci.other = dataForCall2 + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]camein") + temp_RealJID + temp_status + temp_extststus + temp_aff + temp_role + jabber_reason;
                                    gcci.ci = gcnodes;
                                    mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                                    msg.info = gcci;
                                    msg.msgtime = DateTime.Now.ToShortTimeString();
                                    msg.type = mChat.Core.mChatMessageType.Info;
                                    msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                                    msg.frommsg = gcci.ci;
                                    msg.msgtext = "info reply";
                                    mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                                }
                                mChat.Core.ContactIFace ciface = (mChat.Core.ContactIFace)gcnodes["interface"];
                                if (ciface != null && ciface.dialog != null)
                                {
                                    fenlerenGroupChatDialog imGc = (fenlerenGroupChatDialog)ciface.dialog.messagelog;
                                    // The first occupant of a newly tracked room starts a fresh
                                    // occupant list.
                                    imGc.ClearNodes();
                                    switch (rl.Role)
                                    {
                                        case "moderator":
                                            imGc.AddToNode(0, rl.Affiliation, rl.Status, First, dataForCall2);
                                            break;
                                        case "participant":
                                            imGc.AddToNode(1, rl.Affiliation, rl.Status, First, dataForCall2);
                                            break;
                                        case "visitor":
                                            imGc.AddToNode(2, rl.Affiliation, rl.Status, First, dataForCall2);
                                            break;
                                    }
                                }
                            }
                        }
                        // A room presence sets the room contact Online only when the room is first
                        // seen. Presences from ordinary contacts set the status from show; with
                        // several resources, the latest presence decides.
                        if ((isGC | ResourceListIsChanged))
                        {
                            if (isGC)
                            {
                                SetIndex(dataForCall1, mChat.Core.mChatProtocolStatus.Online, "");
                            }
                        }
                        else
                        {
                            SetIndex(dataForCall1, mystatus, "");
                            return;
                        }
                    }
                }
            #endregion
            #region IQ
            else
                    if (root.Name == "iq")
                {
                    string jiqt = string.Empty;
                    XmlNode Jnode = root["query"];
                    if (Jnode != null)
                    {
                        for (int j = 0; j < Jnode.Attributes.Count; j++)
                        {
                            if (Jnode.Attributes.Item(j).Name == "xmlns")
                            {
                                jiqt = Jnode.Attributes.Item(j).Value;
                            }
                        }

                        if (jiqt == "jabber:iq:version")
                        {
                            if (ShowVersion & dataForCall4 == "get")
                            {
                                // With FakeIdent set, no reply is sent unless both the name and
                                // the version are non-empty. The os element is left out when
                                // FakeOS is empty.
                                if (FakeIdent)
                                {
                                    if (FakeSoft == "" | FakeVer == "")
                                    {
                                        return;
                                    }

                                    string forXML_OS = string.Empty, forXML_Soft = string.Empty, forXML_Ver = string.Empty;

                                    // A CDATA section keeps the text as it is. Otherwise the text
                                    // is assigned through InnerText, so OuterXml carries &, < and
                                    // > escaped.
                                    if (this.UseCDATA)
                                    {
                                        forXML_Soft = "<name><![CDATA[" + this.FakeSoft + "]]></name>";
                                        forXML_Ver = "<version><![CDATA[" + this.FakeVer + "]]></version>";
                                    }
                                    else
                                    {
                                        XmlDocument osdoc;

                                        osdoc = new XmlDocument();
                                        osdoc.LoadXml("<name></name>");
                                        osdoc.DocumentElement.InnerText = FakeSoft;
                                        forXML_Soft = osdoc.DocumentElement.OuterXml;

                                        osdoc = new XmlDocument();
                                        osdoc.LoadXml("<version></version>");
                                        osdoc.DocumentElement.InnerText = FakeVer;
                                        forXML_Ver = osdoc.DocumentElement.OuterXml;
                                    }


                                    if (FakeOS != "")
                                    {
                                        if (this.UseCDATA)
                                        {
                                            forXML_OS = "<os><![CDATA[" + this.FakeOS + "]]></os>";
                                        }
                                        else
                                        {
                                            XmlDocument osdoc;

                                            osdoc = new XmlDocument();
                                            osdoc.LoadXml("<os></os>");
                                            osdoc.DocumentElement.InnerText = FakeOS;
                                            forXML_OS = osdoc.DocumentElement.OuterXml;
                                        }
                                    }

                                    // The reply goes to the full JID and id of the request; both
                                    // are escaped because they come from the peer.
                                    SendToServ("<iq type=\"result\" to=\"" + System.Security.SecurityElement.Escape(dataForCall3) + "\" id=\"" + System.Security.SecurityElement.Escape(dataForCall5) + "\"><query xmlns=\"jabber:iq:version\">" + forXML_Soft + forXML_Ver + forXML_OS + "</query></iq>");
                                    return;
                                }
                                else
                                {
                                    SendToServ("<iq type=\"result\" to=\"" + System.Security.SecurityElement.Escape(dataForCall3) + "\" id=\"" + System.Security.SecurityElement.Escape(dataForCall5) + "\"><query xmlns=\"jabber:iq:version\"><name>" + SoftwareName + "</name><version>" + JVer + "</version><os>" + OSVer + "</os></query></iq>");
                                    return;
                                }
                            }
                            else
                                if (dataForCall4 == "result")
                            {
                                ContactItem forme = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                                if (forme != null)
                                {
                                    mChat.Core.mChatContactInfo jci = new mChat.Core.mChatContactInfo();
                                    jci.other = "Client info:\r\nR: " + dataForCall2;
                                    if (Jnode["name"] != null)
                                    {
                                        jci.other = jci.other + "\r\nName: " + Jnode["name"].InnerText;
                                    }
                                    if (Jnode["version"] != null)
                                    {
                                        jci.other = jci.other + "\r\nVersion: " + Jnode["version"].InnerText;
                                    }
                                    if (Jnode["os"] != null)
                                    {
                                        jci.other = jci.other + "\r\nOS: " + Jnode["os"].InnerText;
                                    }
                                    jci.ci = forme;
                                    mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                                    msg.info = jci;
                                    msg.msgtime = DateTime.Now.ToShortTimeString();
                                    msg.type = mChat.Core.mChatMessageType.Info;
                                    msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                                    msg.frommsg = jci.ci;
                                    msg.msgtext = "info reply";
                                    mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                                    return;
                                }
                            }
                        }
                        else if (jiqt == "jabber:iq:last")
                        {
                            if (dataForCall4 == "result")
                            {
                                ContactItem forme = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                                if (forme != null)
                                {
                                    mChat.Core.mChatContactInfo jci = new mChat.Core.mChatContactInfo();
                                    jci.other = "Last activity info:\r\nR: " + dataForCall2;
                                    if (Jnode.Attributes["seconds"] != null)
                                    {
                                        try
                                        {
                                            // seconds is the idle time; e.g. "3725" shows as
                                            // 01:02:05. A value that is not an Int32 is shown raw.
                                            TimeSpan Idletm = new TimeSpan(0, 0, Convert.ToInt32(Jnode.Attributes["seconds"].Value));
                                            jci.other = jci.other + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]idle") + " " + Idletm.ToString() + ".";
                                        }
                                        catch
                                        {
                                            jci.other = jci.other + " [Time parsing error] " + Jnode.Attributes["seconds"].Value + "seconds.";
                                        }
                                    }
                                    if (Jnode.InnerText != "")
                                    {
                                        jci.other = jci.other + "\r\nLast status message: " + Jnode.InnerText;
                                    }
                                    jci.ci = forme;
                                    mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                                    msg.info = jci;
                                    msg.msgtime = DateTime.Now.ToShortTimeString();
                                    msg.type = mChat.Core.mChatMessageType.Info;
                                    msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                                    msg.frommsg = jci.ci;
                                    msg.msgtext = "info reply";
                                    mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                                    return;
                                }
                            }
                        }
                        else if (jiqt == "http://jabber.org/protocol/disco#items")
                        {
                            //https://list.jabber.ru
                            //<iq to="list.jabber.ru" from="list.jabber.ru" type="result" id="J_1">
                            //<query xmlns="http://jabber.org/protocol/disco#items">
                            //<item jid="public.list.jabber.ru" name="List of Public Groups on List.Jabber.Ru"/>
                            //<item jid="search.list.jabber.ru" name="Search service for list.jabber.ru"/>
                            //<item jid="private.list.jabber.ru" name="List of Private Groups on List.Jabber.Ru"/>
                            //<item jid="groupchat" name="Chat rooms. Channels. Communities."/>
                            //</query></iq>

                            if (Jnode["item"] != null)
                            {
                                // The sender decides which list is filled. A bare domain that is a
                                // confirmed conference service gives the room list, a room JID
                                // gives the occupant list, and anything else gives the service
                                // list. The list is replaced, not appended to, so its event sees
                                // only this reply.
                                bool it_is_gc = false, it_is_gcuserlist = false;
                                if (dataForCall1.IndexOf("@") < 0)
                                {
                                    if (this.ItsReallyDaGC.Contains(dataForCall1))
                                    {
                                        it_is_gc = true;
                                    }
                                }
                                else
                                {
                                    if (this.IsGCRoom(dataForCall1))
                                    {
                                        it_is_gcuserlist = true;
                                    }
                                }
                                if (it_is_gc)
                                {
                                    this.DTL_muc = new List<DoubleTextList>();
                                }
                                else if (it_is_gcuserlist)
                                {
                                    this.DTL_userlist = new List<DoubleTextList>();
                                }
                                else
                                {
                                    this.DTL = new List<DoubleTextList>();
                                }
                                XmlNodeList nl = Jnode.ChildNodes;
                                for (int i = 0; i < nl.Count; i++)
                                {
                                    DoubleTextList jsmth = new DoubleTextList();
                                    for (int j = 0; j < nl[i].Attributes.Count; j++)
                                    {
                                        if (nl[i].Attributes.Item(j).Name == "jid")
                                        {
                                            jsmth.text1 = nl[i].Attributes.Item(j).Value;
                                        }
                                        if (nl[i].Attributes.Item(j).Name == "name")
                                        {
                                            jsmth.text2 = nl[i].Attributes.Item(j).Value;
                                        }
                                    }
                                    // Items without a name show their JID.
                                    if (jsmth.text2 == "")
                                    {
                                        jsmth.text2 = jsmth.text1;
                                    }

                                    if (it_is_gc)
                                    {
                                        this.DTL_muc.Add(jsmth);
                                    }
                                    else if (it_is_gcuserlist)
                                    {
                                        this.DTL_userlist.Add(jsmth);
                                    }
                                    else
                                    {
                                        this.DTL.Add(jsmth);
                                    }
                                }
                                if (it_is_gc)
                                {
                                    if (OnMUCDiscovered != null) OnMUCDiscovered(this, null);
                                }
                                else if (it_is_gcuserlist)
                                {
                                    if (OnUserListDiscovered != null) OnUserListDiscovered(this, null);
                                }
                                else
                                {
                                    if (OnServiceDiscovered != null) OnServiceDiscovered(this, null);
                                }
                            }
                        }
                        else if (jiqt == "http://jabber.org/protocol/disco#info")
                        {
                            //check if iswhat we wanted
                            if (!(Jnode["feature"] == null) & this.ProveMeYouAreDaGC.Count > 0)
                            {
                                //<query xmlns="http://jabber.org/protocol/disco#info">
                                //<identity category="gateway" type="icq" name="ICQ Transport"/>
                                //<feature var="http://jabber.org/protocol/disco#info"/>
                                //<feature var="http://jabber.org/protocol/disco#items"/>
                                //<feature var="http://jabber.org/protocol/muc"/>
                                //<feature var="jabber:iq:conference"/>
                                //</query>
                                //</iq>
                                XmlNodeList nl = Jnode.ChildNodes;
                                // A disco#info reply matters only while some join or room listing
                                // waits for its service. The muc feature, from a JID without @,
                                // confirms the service: the waiting packet is sent and the wait is
                                // dropped.
                                for (int j = 0; j < nl.Count; j++)
                                {
                                    // A confirming reply from a service that nothing waits for is
                                    // ignored and the service is not recorded.
                                    if ((nl[j].Name == "feature") && (nl[j].Attributes["var"].Value == "http://jabber.org/protocol/muc") && (dataForCall1.IndexOf("@") < 0))
                                    {
                                        if (!(this.ProveMeYouAreDaGC.Contains(dataForCall1)))
                                        {
                                            return;
                                        }
                                        if (!(this.ItsReallyDaGC.Contains(dataForCall1)))
                                        {
                                            this.ItsReallyDaGC.Add(dataForCall1, "");
                                        }
                                        this.SendToServ((string)this.ProveMeYouAreDaGC[dataForCall1]);
                                        this.ProveMeYouAreDaGC.Remove(dataForCall1);
                                        break;
                                    }
                                }
                            }
                        }
                        else if (jiqt == "jabber:iq:register")
                        {
                            //это транспорт - надо регистрировать
                            this.DTL2 = new List<DoubleTextList>();
                            // An existing registration is reported and no form is raised.
                            if (Jnode["registered"] != null)
                            {
                                //вы уже зарегистрированы
                                string rmessg = string.Empty;
                                if (Jnode["username"] != null)
                                {
                                    rmessg = ConfigParser.Instance.GetLangValue("[plug.jabber]transpregged") + " " + Jnode["username"].InnerText;
                                }
                                else
                                {
                                    rmessg = ConfigParser.Instance.GetLangValue("[plug.jabber]transpregged");
                                }
                                MessageBox.Show(rmessg);
                                return;
                            }

                            XmlNodeList nl = Jnode.ChildNodes;
                            for (int j = 0; j < nl.Count; j++)
                            {
                                // Registration fields are the query's child elements that have no
                                // attributes and are not x. Each becomes a name/value pair in DTL2
                                // for the form.
                                if ((nl[j].Name != "x") & (nl[j].Attributes.Count == 0))
                                {
                                    DoubleTextList jsmth = new DoubleTextList();
                                    jsmth.text1 = nl[j].Name;
                                    jsmth.text2 = nl[j].InnerText;
                                    this.DTL2.Add(jsmth);
                                }
                            }
                            if (OnServiceRegistrationForm != null) OnServiceRegistrationForm(this, null);

                            return;
                        }
                        else if (jiqt == "jabber:iq:roster")
                        {
                            //in LoadRoster
                            return;
                        }
                        else if (jiqt == "error")
                        {
                            return;
                        }

                    }
                    else
                        if (dataForCall4 == "result" && root["vCard"] != null)
                    {
                        XmlNode vcard_node = root["vCard"];
                        ContactItem cnt = Global.Contacts.Find(dataForCall1, owner.GetProtocolID());
                        if (cnt != null)
                        {
                            mChat.Core.mChatContactInfo tempci = new mChat.Core.mChatContactInfo();
                            if (cnt.DisplayName != cnt.ID)
                            {
                                tempci.other = "Info: \r\nDisplay name: " + cnt.DisplayName + "\r\nJID: " + cnt.ID;
                            }
                            else
                            {
                                tempci.other = "Info: \r\nJID: " + cnt.ID;
                            }
                            string nameFromInfo = string.Empty;
                            string fullNameFromInfo = string.Empty;
                            if ((vcard_node["FN"] != null) && (vcard_node["FN"].InnerText != ""))
                            {
                                fullNameFromInfo = vcard_node["FN"].InnerText;
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]ifn") + ": " + fullNameFromInfo;
                            }
                            XmlNode nickname_node = vcard_node["NICKNAME"];
                            bool dislpayNameAsID = false;
                            if ((nickname_node != null) && (nickname_node.InnerText != ""))
                            {
                                nameFromInfo = nickname_node.InnerText;
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]inick") + ": " + nameFromInfo;
                            }
                            // The vCard renames a contact only while its display name still equals
                            // its JID, and NICKNAME is preferred over FN. The roster is then asked
                            // to refresh.
                            if (cnt.DisplayName == cnt.ID & (nameFromInfo != "" | fullNameFromInfo != ""))
                            {
                                if (nameFromInfo != "")
                                {
                                    cnt.DisplayName = nameFromInfo;
                                }
                                else
                                    if (fullNameFromInfo != "")
                                {
                                    cnt.DisplayName = fullNameFromInfo;
                                }
                                dislpayNameAsID = true;
                                mChat.Core.mChatProtocolStatusMessage pstatus = new mChat.Core.mChatProtocolStatusMessage();
                                pstatus.status = mChat.Core.mChatProtocolState.RosterReceived;
                                mChat.Core.Global.NotifyQueue.onProtocolNotify(pstatus);
                            }
                            if ((vcard_node["BDAY"] != null) && (vcard_node["BDAY"].InnerText != ""))
                            {
                                string bday_node = vcard_node["BDAY"].InnerText;
                                try
                                {
                                    // A birthday that does not parse is shown as sent and is not
                                    // stored.
                                    DateTime bdt = DateTime.Parse(bday_node);
                                    bday_node = bdt.ToString("ddd, dd MMM yyyy");
                                    cnt.options["Birthday"] = bday_node;
                                }
                                catch
                                {
                                }
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]ibday") + ": " + bday_node;
                            }
                            if ((vcard_node["GENDER"] != null) && (vcard_node["GENDER"].InnerText != ""))
                            {
                                string gender_node = vcard_node["GENDER"].InnerText;
                                if (gender_node == "Male")
                                {
                                    gender_node = ConfigParser.Instance.GetLangValue("[plug.jabber]igmale");
                                }
                                else if (gender_node == "Female")
                                {
                                    gender_node = ConfigParser.Instance.GetLangValue("[plug.jabber]igfemale");
                                }
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]igender") + ": " + gender_node;
                            }
                            if ((vcard_node["EMAIL"] != null) && (vcard_node["EMAIL"].InnerText != "") && (vcard_node["EMAIL"]["USERID"] != null) && (vcard_node["EMAIL"]["USERID"].InnerText != ""))
                            {
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]iemale") + ": " + vcard_node["EMAIL"]["USERID"].InnerText;
                            }
                            if ((vcard_node["URL"] != null) && (vcard_node["URL"].InnerText != ""))
                            {
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]iurl") + ": " + vcard_node["URL"].InnerText;
                            }
                            if ((vcard_node["DESC"] != null) && (vcard_node["DESC"].InnerText != ""))
                            {
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]idesc") + ": " + vcard_node["DESC"].InnerText;
                            }
                            if ((vcard_node["TEL"] != null) && (vcard_node["TEL"].InnerText != "") && (vcard_node["TEL"]["NUMBER"] != null) && (vcard_node["TEL"]["NUMBER"].InnerText != ""))
                            {
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]itelephone") + ": " + vcard_node["TEL"]["NUMBER"].InnerText;
                            }
                            if ((vcard_node["PHOTO"] != null) && (vcard_node["PHOTO"].InnerText != ""))
                            {
                                tempci.other = tempci.other + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.jabber]iphoto") + ": ";
                                if (vcard_node["PHOTO"]["BINVAL"] != null)
                                {
                                    try
                                    {
                                        #region Save avatar
                                        string psst = string.Empty;
                                        if (!(Directory.Exists(ConfigParser.Instance.settings_apppath + "Photo\\")))
                                        {
                                            Directory.CreateDirectory(ConfigParser.Instance.settings_apppath + "Photo\\");
                                        }
                                        byte[] binSoundData = Convert.FromBase64String(vcard_node["PHOTO"]["BINVAL"].InnerText);
                                        if (psst == "")
                                        {
                                            #region Find it
                                            // The leading bytes pick the extension. The default
                                            // branch, written first, runs for any other first byte
                                            // and falls back to the TYPE element. When a first
                                            // byte matches but the following bytes do not, the
                                            // extension stays empty and TYPE is not consulted.
                                            switch (binSoundData[0])
                                            {
                                                default:
                                                    {
                                                        if (vcard_node["PHOTO"]["TYPE"] != null)
                                                        {
                                                            string tpo = vcard_node["PHOTO"]["TYPE"].InnerText;
                                                            if (tpo != "")
                                                            {
                                                                switch (tpo)
                                                                {
                                                                    case "image/jpeg":
                                                                        psst = ".jpg";
                                                                        break;
                                                                    case "image/jpg":
                                                                        psst = ".jpg";
                                                                        break;
                                                                    case "image/gif":
                                                                        psst = ".gif";
                                                                        break;
                                                                    case "image/png":
                                                                        psst = ".png";
                                                                        break;
                                                                    case "image/bitmap":
                                                                        psst = ".bmp";
                                                                        break;
                                                                    case "image/bmp":
                                                                        psst = ".bmp";
                                                                        break;
                                                                    default:
                                                                        // Another type names an extension only when it is one of the image
                                                                        // ones above: the saved file is opened by its extension.
                                                                        if (tpo.IndexOf("/") > 0 && Array.IndexOf(new string[] { "jpg", "gif", "png", "bmp" }, tpo.Substring(tpo.IndexOf("/") + 1)) >= 0)
                                                                        {
                                                                            psst = "." + tpo.Substring(tpo.IndexOf("/") + 1);
                                                                        }
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    }
                                                    #region One Byte Checks
                                                #region jpg
                                                //jpg open 0xFF, 0xD8
                                                case 0xFF:
                                                    {
                                                        // Image data shorter than the bytes checked throws
                                                        // here, and the catch below turns that into the
                                                        // error text.
                                                        if (binSoundData[1] == 0xD8 && binSoundData[2] == 0xFF)
                                                        {
                                                            psst = ".jpg";
                                                        }
                                                        break;
                                                    }
                                                #endregion
                                                #region png
                                                // png89
                                                case 0x89:
                                                    {
                                                        if (binSoundData[1] == 0x50 && binSoundData[2] == 0x4E &&
                                                            binSoundData[3] == 0x47)
                                                        {
                                                            psst = ".png";
                                                        }
                                                        break;
                                                    }
                                                #endregion
                                                #region gif
                                                // gif87a
                                                case 0x47:
                                                    {
                                                        if (binSoundData[1] == 0x49 && binSoundData[2] == 0x46 &&
                                                            binSoundData[3] == 0x38)
                                                        {
                                                            psst = ".gif";
                                                        }
                                                        break;
                                                    }
                                                #endregion
                                                #region bmp
                                                // bmp42 4d
                                                case 0x42:
                                                    {
                                                        if (binSoundData[1] == 0x4d)
                                                        {
                                                            psst = ".bmp";
                                                        }
                                                        break;
                                                    }
                                                #endregion
                                                    #endregion
                                            }
                                            #endregion
                                        }
                                        // The file is named after the contact ID plus the chosen
                                        // extension, and an existing file of that name is
                                        // overwritten. GetPhotoFilePath throws for a name that
                                        // resolves outside the Photo folder, and the catch below
                                        // turns that into the error text.
                                        string photoPath = GetPhotoFilePath(ConfigParser.Instance.settings_apppath + "Photo\\", cnt.ID + psst);
                                        FileStream fs = new FileStream(photoPath, FileMode.Create, FileAccess.Write);
                                        fs.Write(binSoundData, 0, binSoundData.Length);
                                        fs.Close();
                                        tempci.other += ConfigParser.Instance.GetLangValue("[plug.jabber]isaved");
                                        // Answering Yes opens the saved file with the program the
                                        // shell associates with its extension.
                                        DialogResult tdlgres = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]iqview"), "Photo...", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                                        if (tdlgres == DialogResult.Yes)
                                        {
                                            System.Diagnostics.Process runapp = new System.Diagnostics.Process();
                                            runapp.StartInfo.FileName = photoPath;
                                            runapp.Start();
                                        }
                                        #endregion
                                    }
                                    catch
                                    {
                                        tempci.other += ConfigParser.Instance.GetLangValue("[plug.jabber]ierror");
                                    }
                                }
                                else
                                    if (vcard_node["PHOTO"]["EXTVAL"] != null)
                                {
                                    tempci.other += vcard_node["PHOTO"]["EXTVAL"].InnerText;
                                }
                            }
                            if (dislpayNameAsID)
                            {
                                tempci.other = tempci.other + "\r\n\r\n " + ConfigParser.Instance.GetLangValue("[plug.jabber]irename");
                            }
                            tempci.ci = cnt;
                            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                            msg.info = tempci;
                            msg.type = mChat.Core.mChatMessageType.Info;
                            msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                            msg.frommsg = tempci.ci;
                            msg.msgtext = "info reply";
                            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                        }
                    }
                }
            #endregion

        }          
        #region Support functions

        // <summary>
        // Write log to file
        // </summary>
        private void ALog(string note)
        {
            string to_log = note + "\r\n";
            // Logging never throws to the caller; a failed write is lost.
            try
            {
                FileStream fs = null;
                // The note is recoded from UTF-16 to the configured code page, and the size limit
                // counts those bytes.
                byte[] add = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode.GetBytes(to_log));
                // lFileSizeLimit 0 means no limit. Otherwise, when the file plus the new entry
                // would pass the limit, the file is emptied first and the log restarts with this
                // entry. Example: limit 100000, file 99990 bytes, entry 20 bytes → the file is
                // truncated and then holds 20 bytes.
                if (lFileSizeLimit != 0)
                {
                    FileInfo filenfo = new FileInfo(ConfigParser.Instance.settings_apppath + "J_mChat.log");
                    if (filenfo.Exists)
                    {
                        if (filenfo.Length + add.Length > lFileSizeLimit)
                        {
                            fs = new FileStream(ConfigParser.Instance.settings_apppath + "J_mChat.log", FileMode.Truncate, FileAccess.Write);
                        }
                        else
                        {
                            fs = new FileStream(ConfigParser.Instance.settings_apppath + "J_mChat.log", FileMode.Append, FileAccess.Write);
                        }
                    }
                    else
                    {
                        fs = new FileStream(ConfigParser.Instance.settings_apppath + "J_mChat.log", FileMode.Append, FileAccess.Write);
                    }
                }
                else
                {
                    fs = new FileStream(ConfigParser.Instance.settings_apppath + "J_mChat.log", FileMode.Append, FileAccess.Write);
                }
                fs.Write(add, 0, add.Length);
                fs.Close();
            }
            catch
            {
            }
        }

        // <summary>
        // Build a file path that stays inside the given folder
        // </summary>
        private string GetPhotoFilePath(string folder, string fileName)
        {
            string baseFull = Path.GetFullPath(folder);
            // The trailing separator makes the prefix test match whole folder names. Without it,
            // "...\Photo" would also accept a path inside "...\PhotoX\".
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(Path.Combine(baseFull, fileName));
            // The combined path is normalised before the test, so ".." parts are resolved first.
            // Example: "..\a.jpg" resolves next to the folder and is rejected. A name that
            // resolves to the folder itself is rejected by the length test. Case is ignored, as in
            // Windows paths.
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) || full.Length == baseFull.Length)
            {
                throw new IOException("Invalid photo file name");
            }
            return full;
        }

        // <summary>
        // Convert bytes to HEX
        // </summary>
        private string BytesToHex(byte[] buf)
        {
            string retstr = string.Empty;
            for (int loopcounter = 0; loopcounter < buf.Length; loopcounter++)
            {
                retstr += bindata.ByteToHex(buf[loopcounter]);
            }
            // DIGEST-MD5 compares lowercase hex, both in the response and in rspauth.
            retstr = retstr.ToLower();
            return retstr;
        }

        // <summary>
        // Socket-level incoming data reader
        // </summary>
        private string ReadFromServExt(bool IsLogin)
        {
            string retBuffer = String.Empty;
            int count = 0;
            // Read blocks until data arrives. It returns 0 once the peer has closed, which yields
            // an empty string that ReadFromServ handles.
            count = netstream.Read(datain, 0, datain.Length);

            if (NeedToCompress)
            {
                // Each network read is fed whole to the inflater, which keeps its state between
                // reads. A zlib block split across two reads yields its text on a later call, and
                // until then this read returns an empty string.
                Inflata.SetInput(datain, 0, count);
                Temp_PackedSize += Convert.ToUInt64(count);
                int ds = 0;
                byte[] outtemp = new byte[4096];
                try
                {
                    // Inflate fills at most 4096 bytes per call, so the loop runs until a call
                    // produces nothing. An inflate error is logged, and the text decoded before it
                    // is still returned.
                    do
                    {
                        ds = Inflata.Inflate(outtemp);
                        if (ds > 0)
                        {
                            Temp_UnpackedSize += Convert.ToUInt64(ds);
                            char[] outchars = new char[Utf8Decoder.GetCharCount(outtemp, 0, ds)];
                            retBuffer += new string(outchars, 0, Utf8Decoder.GetChars(outtemp, 0, ds, outchars, 0));
                        }
                    } while (ds > 0);
                }
                catch (Exception ex)
                {
                    if (WriteLog)
                    {
                        ALog(ex.Message + "\t Decompress");
                    }
                }
            }
            else
            {
                char[] inchars = new char[Utf8Decoder.GetCharCount(datain, 0, count)];
                retBuffer = new string(inchars, 0, Utf8Decoder.GetChars(datain, 0, count, inchars, 0));
            }

            if (WriteLog & !IsLogin)
            {
                ALog(retBuffer);
            }

            if (EnableConsole & !IsLogin)
            {
                mChat.Core.ContactItem cont = Global.Contacts.Find("sayd", owner.GetProtocolID());
                if (cont == null)
                {
                    cont = new mChat.Core.ContactItem();
                    cont.DisplayName = "Console";
                    cont.ID = "sayd";
                    cont.status = mChat.Core.mChatProtocolStatus.Online;
                    cont.owner = owner;
                    cont.options["Proto"] = owner.GetProtocolID();
                    mChat.Core.Global.Contacts.Add(cont);
                }
                if (cont.status == mChat.Core.mChatProtocolStatus.Offline)
                {
                    cont.status = mChat.Core.mChatProtocolStatus.Online;
                    mChat.Core.Global.NotifyQueue.onContactChangeStatus(cont);
                }
                mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                msg.frommsg = cont;
                msg.msgtext = retBuffer;
                msg.msgtime = DateTime.Now.ToShortTimeString();
                msg.direction = mChat.Core.mChatMessageDirection.In;
                msg.DenyWriteToHistory = true;
                msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
            }
            return retBuffer;
        }

        // <summary>
        // Socket-level incoming data reader
        // </summary>
        private string ReadFromServ(bool IsLogin)
        {
            int ij = 0;
            string jretBuffer = string.Empty;
            // Loops until a read yields text. Empty results come from reads whose inflate produced
            // nothing and from reads on a closed socket. After every 10000 empty results, if they
            // took less than tsMinimalInterval (20 s), the user is told and the exception ends the
            // session through ConnectToServer's finally block. Example: 10000 empty reads in 2 s
            // end the session; the same count over 25 s resets the counters and reading goes on.
            DateTime doitnow = DateTime.Now;
            do
            {
                jretBuffer = ReadFromServExt(IsLogin);
                ij++;
                if (ij > 10000)
                {
                    DateTime doitnow2 = DateTime.Now;
                    if ((doitnow2 - doitnow) < tsMinimalInterval & jretBuffer == "")
                    {
                        MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]nullpacketserror") + " " + (doitnow2 - doitnow).ToString(), this.jstring + "-Empty");
                        throw new Exception();
                    }
                    ij = 0;
                    doitnow = DateTime.Now;
                }
            } while (jretBuffer == "");
            return jretBuffer;
        }
        private string ReadFromServ()
        {
            return ReadFromServ(false);
        }

        // <summary>
        // Packets id generator
        // </summary>
        private string GetNextID()
        {
            // Ids run J_1, J_2, … within a connection. Interrupt resets the counter, so ids repeat
            // across connections.
            iID++;
            return "J_" + iID.ToString();
        }

        private string GetCurrentID()
        {
            return "J_" + iID.ToString();
        }

        // <summary>
        // Socket-level output data sender
        // </summary>
        private void SendToServ(string simple_packet, bool IsLogin)
        {
            byte[] TempBuf = null;
            // IsLogin keeps packets that hold credentials out of the log and the console.
            if (WriteLog & !IsLogin)
            {
                ALog(simple_packet);
            }

            if (EnableConsole & !IsLogin)
            {
                mChat.Core.ContactItem cont = Global.Contacts.Find("sayd", owner.GetProtocolID());
                if (cont == null)
                {
                    cont = new mChat.Core.ContactItem();
                    cont.DisplayName = "Console";
                    cont.ID = "sayd";
                    cont.status = mChat.Core.mChatProtocolStatus.Online;
                    cont.owner = owner;
                    cont.options["Proto"] = owner.GetProtocolID();
                    mChat.Core.Global.Contacts.Add(cont);
                }
                if (cont.status == mChat.Core.mChatProtocolStatus.Offline)
                {
                    cont.status = mChat.Core.mChatProtocolStatus.Online;
                    mChat.Core.Global.NotifyQueue.onContactChangeStatus(cont);
                }
                mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                msg.tomsg = cont;
                msg.frommsg = new mChat.Core.ContactItem();
                msg.frommsg.DisplayName = ConfigParser.Instance.ReadConfigValue("interface_logname", "You");
                msg.msgtext = simple_packet;
                msg.msgtime = DateTime.Now.ToShortTimeString();
                msg.direction = mChat.Core.mChatMessageDirection.Out;
                msg.DenyWriteToHistory = true;
                msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
                mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
            }
            // The window's thread and the receive thread both send: one packet at a time goes
            // through the compressor and onto the stream, in the same order.
            lock (Deflata)
            {
                if (NeedToCompress)
                {
                    byte[] unpackedBytes = System.Text.Encoding.UTF8.GetBytes(simple_packet);
                    TempBuf = CompressIt(unpackedBytes, 0, unpackedBytes.Length);
                }
                else
                {
                    TempBuf = Encoding.UTF8.GetBytes(simple_packet);
                }
                if (netstream != null)
                {
                    // The timer is started before the asynchronous write and stopped in its
                    // callback. If the write has not completed within TimeOut (30000 ms by
                    // default), the tick tears the connection down; a write that fails in EndWrite
                    // does the same at once.
                    if (!(tmr.Enabled))
                    {
                        tmr.Enabled = true;
                    }
                    netstream.BeginWrite(TempBuf, 0, TempBuf.Length, new AsyncCallback(StopTimerQuickly), netstream);
                }
            }
        }

        // <summary>
        // Okay, tout-de-meme - stop this dream!
        // </summary>
        void tmr_Tick(object sender, EventArgs e)
        {
            tmr.Enabled = false;
            Interrupt();
        }

        // <summary>
        // Okay, tout-de-meme - stop this dream!
        // </summary>
        void StopTimerQuickly(IAsyncResult ar)
        {
            try
            {
                // EndWrite rethrows an error of the write. Either way the timer is stopped
                // afterwards.
                NetworkStream ns = (NetworkStream)ar.AsyncState;
                ns.EndWrite(ar);
            }
            catch
            {
                tmr.Enabled = false;
                Interrupt();
            }
            tmr.Enabled = false;
        }

        // <summary>
        // Simple send-function
        // </summary>
        private void SendToServ(string simple_packet)
        {
            SendToServ(simple_packet, false);
        }

        // <summary>
        // Compressor
        // </summary>
        private byte[] CompressIt(byte[] buf_temp, int startpos, int buflength)
        {
            System.Collections.ArrayList adl = new System.Collections.ArrayList();
            byte[] outgoob;
            // Counts the raw size for the ratio reported on disconnect; the packed size is added
            // per output chunk below.
            Temp_UnpackedSize += Convert.ToUInt64(buflength);
            Deflata.SetInput(buf_temp, startpos, buflength);
            // Flush makes the deflater emit everything buffered so far, so the server can inflate
            // this packet without waiting for later data. The dictionary is kept, so the output is
            // only valid as the next piece of one continuous zlib stream, which is why packets
            // must leave in the order they were compressed.
            Deflata.Flush();
            byte[] outtemp = new byte[4096];
            int gg = 0;
            // Deflate returns 0 once no output is pending. Chunks of up to 4096 bytes are gathered
            // until then.
            do
            {
                gg = Deflata.Deflate(outtemp);
                if (gg > 0)
                {
                    Temp_PackedSize += Convert.ToUInt64(gg);
                    outgoob = new byte[gg];
                    System.Array.Copy(outtemp, outgoob, gg);
                    adl.AddRange(outgoob);
                }
            } while (gg > 0);
            byte[] ret2 = new byte[adl.Count];
            adl.CopyTo(ret2);
            return ret2;
        }
        #endregion

        /// <summary>
        /// Raised with null arguments; handlers read the lists and fields on this object.
        /// </summary>
        public event AJabberEvent OnNetworkError;
        public event AJabberEvent OnCloseConnection;
        public event AJabberEvent OnConnected;
        public event AJabberEvent OnCompressed;
        public event AJabberEvent OnRegistrationCompleted;
        public event AJabberEvent OnServiceDiscovered;
        public event AJabberEvent OnUserListDiscovered;
        public event AJabberEvent OnMUCDiscovered;
        public event AJabberEvent OnServiceRegistrationForm;

        // <summary>
        // Discovery of transport
        // </summary>
        public void ServiceDiscovery(string serverwithservices)
        {
            //<iq xmlns="jabber:client" id="J_1" type="get" to="servername">
            // <query xmlns="http://jabber.org/protocol/disco#items" />
            //</iq>
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"get\" to=\"" + serverwithservices + "\"><query xmlns=\"http://jabber.org/protocol/disco#items\" /></iq>");
        }
        public void ServiceInfo(string serverwithservices)
        {
            //<iq xmlns="jabber:client" id="J_1" type="get" to="servername">
            // <query xmlns="http://jabber.org/protocol/disco#info" />
            //</iq>
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"get\" to=\"" + serverwithservices + "\"><query xmlns=\"http://jabber.org/protocol/disco#info\" /></iq>");
        }

        public void OffMessDiscovery(string serverwithservices)
        {
            //<iq xmlns="jabber:client" id="J_1" type="get" to="servername">
            // <query xmlns="http://jabber.org/protocol/disco#items" node="http://jabber.org/protocol/amp" />
            //</iq>
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"get\" to=\"" + serverwithservices + "\"><query xmlns=\"http://jabber.org/protocol/disco#items\" node=\"http://jabber.org/protocol/amp\" /></iq>");
        }

        // <summary>
        // Send agent info request
        // </summary>
        public void ServiceRegisterRequest(string ServiceAddress)
        {
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"get\" to=\"" + ServiceAddress + "\"><query xmlns=\"jabber:iq:register\" /></iq>");
        }

        // <summary>
        // Send agent rego request with additional params
        // </summary>
        public void ServiceRegister(string ServiceAddress, List<DoubleTextList> args)
        {
            string CustomData = "<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"set\" to=\"{0}\"><query xmlns=\"jabber:iq:register\">{1}</query></iq>";
            string ArgData = "<{0}><![CDATA[{1}]]></{0}>";

            // The id is taken before this check, so an empty list still uses up one id. Each pair
            // becomes <name><![CDATA[value]]></name>, and the packet is sent as a login packet,
            // kept out of the log.
            if (args.Count == 0)
            {
                return;
            }

            string temp = string.Empty;

            foreach (DoubleTextList item in args)
            {
                temp += string.Format(ArgData, item.text1, item.text2);
            }

            CustomData = string.Format(CustomData, ServiceAddress, temp);

            SendToServ(CustomData, true);
        }

        // <summary>
        // Send agent rego request
        // </summary>
        public void ServiceRegister(string ServiceAddress, string username, string password)
        {
            // ManualRegField is inserted as raw markup after the username and password.
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"set\" to=\"" + ServiceAddress + "\"><query xmlns=\"jabber:iq:register\"><username><![CDATA[" + username + "]]></username><password><![CDATA[" + password + "]]></password>" + this.ManualRegField + "</query></iq>", true);
        }

        // <summary>
        // Send agent unrego request
        // </summary>
        public void ServiceUnRegister(string ServiceAddress)
        {
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"set\" to=\"" + ServiceAddress + "\"><query xmlns=\"jabber:iq:register\"><remove/></query></iq>");
        }

        #region Roster Items
        public void AddRosterItem(string jid, string name, string group)
        {
            string jname = " jid=\"" + jid + "\"";
            // An empty name sends no name attribute, and a null or empty group sends no group
            // element.
            if (name != "")
            {
                jname = jname + " name=\"" + name + "\"";
            }

            if (group != null)
            {
                if (group != "")
                {
                    group = " <group>" + group + "</group>";
                }
            }
            else
            {
                group = string.Empty;
            }
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"set\"><query xmlns=\"jabber:iq:roster\"><item" + jname + ">" + group + "</item></query></iq>");
        }

        public void DeleteRosterItem(string jid)
        {
            string Outgoing = "<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"set\"><query xmlns=\"jabber:iq:roster\"><item jid=\"" + jid + "\" subscription=\"remove\"/></query></iq>";
            SendToServ(Outgoing);
        }
        #endregion

        // <summary>
        // Send agent join packet
        // </summary>
        public void ServiceStart(string ServiceAddress)
        {
            string showtag = string.Empty;
            // Presence to a transport carries the Online status text and the priority.
            string otag = this.OnlineSt;
            if (otag == "")
            {
                otag = "<status />";
            }
            else
            {
                if (this.UseCDATA)
                {
                    otag = "<status><![CDATA[" + otag + "]]></status>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<status></status>");
                    osdoc.DocumentElement.InnerText = otag;
                    otag = osdoc.DocumentElement.OuterXml;
                }
            }

            SendToServ("<presence xmlns=\"jabber:client\" to=\"" + ServiceAddress + "\">" + showtag + otag + "<priority>" + this.jpriority + "</priority></presence>");
        }

        // <summary>
        // Send agent leave packet
        // </summary>
        public void ServiceStop(string ServiceAddress)
        {
            SendToServ("<presence xmlns=\"jabber:client\" type=\"unavailable\" to=\"" + ServiceAddress + "\" />");
        }

        // <summary>
        // Make jabber:iq:info querry
        // </summary>
        public void InfoRequest(string jid)
        {
            SendToServ("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" to=\"" + jid + "\" type=\"get\"><vCard xmlns=\"vcard-temp\"/></iq>");
        }

        // <summary>
        // Set active privacy list
        // </summary>
        public void SetActiveList(string activelistname)
        {
            SendToServ("<iq xmlns=\"jabber:client\" type=\"set\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:privacy\"><active name=\"" + activelistname + "\" /></query></iq>");
        }

        // <summary>
        // Send status
        // </summary>
        public void SendStatus(mChat.Core.mChatProtocolStatus status)
        {
            // Nothing is sent or reported while not online.
            if (netstream == null)
            {
                return;
            }
            if (!(this.Online))
            {
                return;
            }

            string showtag = string.Empty;
            string otag = string.Empty;
            string additcont = string.Empty;

            // Occupied sends its show value with no status text. Invisible uses a type attribute
            // instead of show.
            switch (status)
            {
                case mChat.Core.mChatProtocolStatus.Online:
                    otag = OnlineSt;
                    break;
                case mChat.Core.mChatProtocolStatus.Away:
                    showtag = "<show>away</show>";
                    otag = AwaySt;
                    break;
                case mChat.Core.mChatProtocolStatus.DoNotDisturb:
                    showtag = "<show>dnd</show>";
                    otag = DNDSt;
                    break;
                case mChat.Core.mChatProtocolStatus.NotAvailable:
                    showtag = "<show>xa</show>";
                    otag = XASt;
                    break;
                case mChat.Core.mChatProtocolStatus.FreeForChat:
                    showtag = "<show>chat</show>";
                    otag = ChatSt;
                    break;
                case mChat.Core.mChatProtocolStatus.Occupied:
                    showtag = "<show>occupied</show>";
                    break;
                case mChat.Core.mChatProtocolStatus.Invisible:
                    additcont = " type=\"invisible\"";
                    break;
            }
            if (otag == "")
            {
                otag = "<status />";
            }
            else
            {
                if (UseCDATA)
                {
                    otag = "<status><![CDATA[" + otag + "]]></status>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<status></status>");
                    osdoc.DocumentElement.InnerText = otag;
                    otag = osdoc.DocumentElement.OuterXml;
                }
            }

            string ostatus = "<presence xmlns=\"jabber:client\"" + additcont + ">" + showtag + otag + "<priority>" + this.jpriority + "</priority></presence>";
            SendToServ(ostatus);

            mChat.Core.mChatProtocolStatusMessage mychangestatus = new mChat.Core.mChatProtocolStatusMessage();
            mychangestatus.status = mChat.Core.mChatProtocolState.StatusChanged;
            mychangestatus.protocol = owner.GetProtocolID();
            mychangestatus.data = status;
            mChat.Core.Global.NotifyQueue.onProtocolNotify(mychangestatus);
        }

        // <summary>
        // Set status to contact according status index
        // </summary>
        private void SetIndex(string uin, mChat.Core.mChatProtocolStatus index, string strRenameIt)
        {
            bool newContact = false;
            mChat.Core.ContactItem cont = Global.Contacts.Find(uin, owner.GetProtocolID());
            // Unknown JIDs become contacts. A roster refresh is requested when a contact is added
            // or renamed.
            if (cont == null)
            {
                newContact = true;
                cont = new mChat.Core.ContactItem();
                cont.DisplayName = uin;
                cont.ID = uin;
                cont.status = mChat.Core.mChatProtocolStatus.Offline;
                cont.owner = owner;
                cont.options["Proto"] = owner.GetProtocolID();
                mChat.Core.Global.Contacts.Add(cont);
            }

            cont.status = index;
            mChat.Core.Global.NotifyQueue.onContactChangeStatus(cont);

            if (newContact)
            {
                mChat.Core.mChatProtocolStatusMessage pstatus = new mChat.Core.mChatProtocolStatusMessage();
                pstatus.status = mChat.Core.mChatProtocolState.RosterReceived;
                mChat.Core.Global.NotifyQueue.onProtocolNotify(pstatus);
            }

            // A rename only replaces a display name that still equals the ID.
            if (cont.ID == cont.DisplayName & strRenameIt != "")
            {
                cont.DisplayName = strRenameIt;

                mChat.Core.mChatProtocolStatusMessage pstatus = new mChat.Core.mChatProtocolStatusMessage();
                pstatus.status = mChat.Core.mChatProtocolState.RosterReceived;
                mChat.Core.Global.NotifyQueue.onProtocolNotify(pstatus);
            }
        }

        // <summary>
        // Authorization - Request
        // </summary>
        public void SubscribeRequest(string fjid)
        {
            string SubscribeString = "<presence to=\"" + fjid + "\" type=\"subscribe\"/>";
            SendToServ(SubscribeString);

            ContactItem cont = Global.Contacts.Find(fjid, owner.GetProtocolID());

            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
            msg.frommsg = cont;
            msg.msgtext = ConfigParser.Instance.GetLangValue("[plug.jabber]subscrsent");
            msg.msgtime = DateTime.Now.ToShortTimeString();
            msg.direction = mChat.Core.mChatMessageDirection.In;
            msg.DenyWriteToHistory = true;
            msg.type = mChat.Core.mChatMessageType.Notification;
            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
        }

        // <summary>
        // Authorization - Reply
        // </summary>
        public void SubscribeAnswer(string fjid, bool accept)
        {
            string SubscribeString = string.Empty;
            if (accept)
            {
                SubscribeString = "<presence to=\"" + fjid + "\" type=\"subscribed\"/>";
            }
            else
            {
                SubscribeString = "<presence to=\"" + fjid + "\" type=\"unsubscribed\"/>";
            }

            SendToServ(SubscribeString);

            ContactItem forme = Global.Contacts.Find(fjid, owner.GetProtocolID());

            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
            msg.frommsg = forme;
            msg.msgtext = ConfigParser.Instance.GetLangValue("[plug.jabber]subscranswersent");
            msg.msgtime = DateTime.Now.ToShortTimeString();
            msg.direction = mChat.Core.mChatMessageDirection.In;
            msg.DenyWriteToHistory = true;
            msg.type = mChat.Core.mChatMessageType.Notification;
            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
        }

        // <summary>
        // Join
        // </summary>
        public void LetsJoinRoom(string sconfserver, string sconfname, string sconfusername, string sconfpassword, bool blimhist)
        {
            if (sconfserver == "" | sconfname == "" | sconfusername == "")
            {
                return;
            }

            string presx = string.Empty;
            //<history maxchars="#" maxstanzas="#" seconds="#" since="CCYY-MM-DDThh:mm:ssZ"/>
            if (blimhist)
            {
                // History limits. maxchars "0" asks for no history at all. Otherwise each field
                // that parses (numbers for the first three, a date for since) is added, and the
                // element is left out when none parses. Example: maxstanzas "20" with the others
                // empty gives <history maxstanzas="20"/>.
                if (Hist_maxchars != "0")
                {
                    presx = "<history";
                    bool somedata = false;
                    try
                    {
                        Convert.ToUInt64(Hist_maxchars);
                        presx = presx + " maxchars=\"" + Hist_maxchars + "\"";
                        somedata = true;
                    }
                    catch
                    {
                    }
                    try
                    {
                        Convert.ToUInt64(Hist_maxstanzas);
                        presx = presx + " maxstanzas=\"" + Hist_maxstanzas + "\"";
                        somedata = true;
                    }
                    catch
                    {
                    }
                    try
                    {
                        Convert.ToUInt64(Hist_seconds);
                        presx = presx + " seconds=\"" + Hist_seconds + "\"";
                        somedata = true;
                    }
                    catch
                    {
                    }
                    try
                    {
                        DateTime.Parse(Hist_since);
                        presx = presx + " since=\"" + Hist_since + "\"";
                        somedata = true;
                    }
                    catch
                    {
                    }
                    if (!somedata)
                    {
                        presx = "";
                    }
                    else
                    {
                        presx = presx + "/>";
                    }
                }
                else
                {
                    presx = "<history maxchars=\"0\"/>";
                }
            }

            if (sconfpassword != "")
            {
                sconfpassword = "<x xmlns='http://jabber.org/protocol/muc'><password><![CDATA[" + sconfpassword + "]]></password>" + presx + "</x>";
            }
            else
            {
                if (presx == "")
                {
                    sconfpassword = "<x xmlns=\"http://jabber.org/protocol/muc\" />";
                }
                else
                {
                    sconfpassword = "<x xmlns='http://jabber.org/protocol/muc'>" + presx + "</x>";
                }
            }

            string sconffulljid = sconfname + "@" + sconfserver + "/" + sconfusername;
            XmlDocument gcdoc = new XmlDocument();
            try
            {
                string ostatus = OnlineSt;
                if (ostatus == "")
                {
                    ostatus = "<status />";
                }
                else
                {
                    if (this.UseCDATA)
                    {
                        ostatus = "<status><![CDATA[" + ostatus + "]]></status>";
                    }
                    else
                    {
                        XmlDocument osdoc;

                        osdoc = new XmlDocument();
                        osdoc.LoadXml("<status></status>");
                        osdoc.DocumentElement.InnerText = ostatus;
                        ostatus = osdoc.DocumentElement.OuterXml;
                    }
                }

                // Loading the presence checks that it is well-formed. A room, nick or password
                // that breaks the markup makes the join do nothing.
                gcdoc.LoadXml("<presence to=\"" + sconffulljid + "\">" + sconfpassword + ostatus + "<priority>" + this.jpriority + "</priority></presence>");
            }
            catch
            {
                return;
            }

            string serivce_temp = sconfserver.ToLower();
            // On a confirmed service the presence goes out at once. Otherwise it waits in
            // ProveMeYouAreDaGC and a disco#info query is sent; the reply handler sends the
            // presence when the muc feature is listed. The requested nick is recorded in both
            // cases, so the presence carrying it is recognised as the user's own.
            if (ItsReallyDaGC.Contains(serivce_temp))
            {
                this.SendToServ(gcdoc.DocumentElement.OuterXml);
                if (this.TemporaryNickRooms.Contains(sconfname + "@" + sconfserver))
                {
                    this.TemporaryNickRooms[sconfname + "@" + sconfserver] = sconfusername;
                }
                else
                {
                    this.TemporaryNickRooms.Add(sconfname + "@" + sconfserver, sconfusername);
                }
                return;
            }
            if (this.ProveMeYouAreDaGC.Contains(serivce_temp))
            {
                this.ProveMeYouAreDaGC[serivce_temp] = gcdoc.DocumentElement.OuterXml;
            }
            else
            {
                this.ProveMeYouAreDaGC.Add(serivce_temp, gcdoc.DocumentElement.OuterXml);
            }
            if (this.TemporaryNickRooms.Contains(sconfname + "@" + sconfserver))
            {
                this.TemporaryNickRooms[sconfname + "@" + sconfserver] = sconfusername;
            }
            else
            {
                this.TemporaryNickRooms.Add(sconfname + "@" + sconfserver, sconfusername);
            }
            this.ServiceInfo(serivce_temp);

            return;
        }

        // <summary>
        // Discovver rooms
        // </summary>
        public void LetsListRooms(string sconfserver)
        {
            if (sconfserver == null)
            {
                return;
            }
            if (sconfserver == "")
            {
                return;
            }

            XmlDocument gcdoc = new XmlDocument();
            try
            {
                gcdoc.LoadXml("<iq xmlns=\"jabber:client\" id=\"" + GetNextID() + "\" type=\"get\" to=\"" + sconfserver + "\"><query xmlns=\"http://jabber.org/protocol/disco#items\" /></iq>");
            }
            catch
            {
                return;
            }

            string serivce_temp = sconfserver.ToLower();
            // A JID with @ is listed under its domain, so the wait is keyed by the service.
            if (serivce_temp.IndexOf("@") > 0)
            {
                serivce_temp = serivce_temp.Substring(serivce_temp.IndexOf("@") + 1);
            }

            if (this.ItsReallyDaGC.Contains(serivce_temp))
            {
                this.SendToServ(gcdoc.DocumentElement.OuterXml);
                return;
            }
            // A room listing waits in the same slot as joins for that service and replaces any
            // join waiting there.
            if (this.ProveMeYouAreDaGC.Contains(serivce_temp))
            {
                this.ProveMeYouAreDaGC[serivce_temp] = gcdoc.DocumentElement.OuterXml;
            }
            else
            {
                this.ProveMeYouAreDaGC.Add(serivce_temp, gcdoc.DocumentElement.OuterXml);
            }

            this.ServiceInfo(serivce_temp);

            return;
        }

        // <summary>
        // Leave
        // </summary>
        public void LetsLeaveRoom(string sconffullname, string leaveresource)
        {
            if (this.ActiveRooms.Contains(sconffullname))
            {
                // The nick currently used in the room takes precedence over the given resource.
                leaveresource = "/" + (string)this.ActiveRooms[sconffullname];
            }
            ServiceStop(sconffullname + leaveresource);
        }

        // <summary>
        // Request for client info
        // </summary>
        public void ClientInfoRequest(string clientjid)
        {
            // One version request goes to each known resource; without known resources, the bare
            // JID is asked.
            if (ContactsHashTable.Contains(clientjid))
            {
                Hashtable icqresources = (Hashtable)ContactsHashTable[clientjid];
                IDictionaryEnumerator Enumerator = icqresources.GetEnumerator();
                while (Enumerator.MoveNext())
                {
                    string strenum = (string)Enumerator.Key;
                    SendToServ("<iq type=\"get\" to=\"" + clientjid + "/" + strenum + "\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:version\"/></iq>");
                }
            }
            else
            {
                SendToServ("<iq type=\"get\" to=\"" + clientjid + "\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:version\"/></iq>");
            }
        }

        // <summary>
        // Request for resource list
        // </summary>
        public void ShowResourceList(mChat.Core.ContactItem ci)
        {
            Hashtable icqresources = new Hashtable();
            mChat.Core.mChatContactInfo jci = new mChat.Core.mChatContactInfo();
            jci.ci = ci;
            string temp = string.Empty, temp2 = string.Empty, temp3 = string.Empty, temp4 = string.Empty;
            if (ContactsHashTable.Contains(ci.ID))
            {
                icqresources = (Hashtable)ContactsHashTable[ci.ID];
                IDictionaryEnumerator Enumerator = icqresources.GetEnumerator();
                while (Enumerator.MoveNext())
                {
                    string strenum = (string)Enumerator.Key;
                    ResourceList rl = (ResourceList)Enumerator.Value;

                    string temp5 = rl.Status;
                    if (temp5 != "")
                        temp5 = " Status: " + temp5;
                    string temp6 = rl.ExtStatus;
                    if (temp6 != "")
                        temp6 = " ExtStatus: " + temp6;
                    string temp7 = rl.Affiliation;
                    if (temp7 != "")
                        temp7 = " " + temp7;
                    string temp8 = rl.Role;
                    if (temp8 != "")
                        temp8 = ", " + temp8;
                    string temp9 = rl.RealJID4muc;
                    if (temp9 != "")
                        temp9 = " (" + temp9 + ")";

                    // Resources are grouped by role in this output: those without a listed role
                    // first, then moderators, participants and visitors, with -- lines between
                    // groups.
                    switch (rl.Role)
                    {
                        case "moderator":
                            temp4 = temp4 + strenum + temp9 + temp5 + temp6 + temp7 + temp8 + "\r\n" + "--\r\n";
                            break;
                        case "participant":
                            temp2 = temp2 + strenum + temp9 + temp5 + temp6 + temp7 + temp8 + "\r\n" + "--\r\n";
                            break;
                        case "visitor":
                            temp3 = temp3 + strenum + temp9 + temp5 + temp6 + temp7 + temp8 + "\r\n" + "--\r\n";
                            break;
                        default:
                            temp = temp + strenum + temp9 + temp5 + temp6 + temp7 + temp8 + "\r\n" + "--\r\n";
                            break;
                    }
                }
            }
            jci.other = temp + temp4 + "--\r\n" + temp2 + "--\r\n" + temp3;
            if (jci.other == "")
            {
                jci.other = ConfigParser.Instance.GetLangValue("[plug.jabber]noresources") + " " + ci.ID;
            }
            else
            {
                jci.other = jci.other + ConfigParser.Instance.GetLangValue("[plug.jabber]trescount") + " " + icqresources.Count + " " + ConfigParser.Instance.GetLangValue("[plug.jabber]onjid") + " " + ci.ID;
            }
            mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
            msg.info = jci;
            msg.type = mChat.Core.mChatMessageType.Info;
            msg.InterfaceNotification = mChat.Core.mChatMessageNotificationType.SilentUpdate;
            msg.frommsg = jci.ci;
            msg.msgtext = "info reply";
            mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
        }

        // <summary>
        // Request for last activity
        // </summary>
        public void LastActivity(string clientjid)
        {
            // One last-activity request goes to each known resource; without known resources, the
            // bare JID is asked.
            if (ContactsHashTable.Contains(clientjid))
            {
                Hashtable icqresources = (Hashtable)ContactsHashTable[clientjid];
                IDictionaryEnumerator Enumerator = icqresources.GetEnumerator();
                while (Enumerator.MoveNext())
                {
                    string strenum = (string)Enumerator.Key;
                    SendToServ("<iq type=\"get\" to=\"" + clientjid + "/" + strenum + "\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:last\"/></iq>");
                }
                return;
            }

            SendToServ("<iq type=\"get\" to=\"" + clientjid + "\" id=\"" + GetNextID() + "\"><query xmlns=\"jabber:iq:last\"/></iq>");
        }

        // <summary>
        // Set role on room-disable
        // </summary>
        public void KickUser(string roomjid, string usernickname, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item nick=\"" + usernickname + "\" role=\"none\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set affiliation on room-ban
        // </summary>
        public void BanUser(string roomjid, string usernickname, bool IsBareJid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            // IsBareJid picks a jid attribute instead of nick to address the item.
            if (IsBareJid)
            {
                usernickname = "jid=\"" + usernickname + "\"";
            }
            else
            {
                usernickname = "nick=\"" + usernickname + "\"";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item affiliation=\"outcast\" " + usernickname + ">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set Participant role on room
        // </summary>
        public void MakeParticipant(string roomjid, string usernickname, bool IsBareJid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            if (IsBareJid)
            {
                usernickname = "jid=\"" + usernickname + "\"";
            }
            else
            {
                usernickname = "nick=\"" + usernickname + "\"";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item " + usernickname + " role=\"participant\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set Visitor role on room
        // </summary>
        public void MakeVisitor(string roomjid, string usernickname, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item nick=\"" + usernickname + "\" role=\"visitor\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set Member role on room
        // </summary>
        public void MakeMember(string roomjid, string usernickname, bool IsBareJid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            if (IsBareJid)
            {
                usernickname = "jid=\"" + usernickname + "\"";
            }
            else
            {
                usernickname = "nick=\"" + usernickname + "\"";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item " + usernickname + " affiliation=\"member\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set None role on room
        // </summary>
        public void MakeNone(string roomjid, string usernickname, bool IsBareJid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            if (IsBareJid)
            {
                usernickname = "jid=\"" + usernickname + "\"";
            }
            else
            {
                usernickname = "nick=\"" + usernickname + "\"";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item " + usernickname + " affiliation=\"none\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set Moder role on room
        // </summary>
        public void MakeModer(string roomjid, string usernickname, bool IsBareJid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            if (IsBareJid)
            {
                usernickname = "jid=\"" + usernickname + "\"";
            }
            else
            {
                usernickname = "nick=\"" + usernickname + "\"";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item " + usernickname + " role=\"moderator\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set Owner role on room
        // </summary>
        public void MakeOwner(string roomjid, string usernickname, bool IsBareJid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            if (IsBareJid)
            {
                usernickname = "jid=\"" + usernickname + "\"";
            }
            else
            {
                usernickname = "nick=\"" + usernickname + "\"";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item " + usernickname + " affiliation=\"owner\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Set Admin role on room
        // </summary>
        public void MakeAdmin(string roomjid, string usernickname, bool IsBareJid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }

            if (IsBareJid)
            {
                usernickname = "jid=\"" + usernickname + "\"";
            }
            else
            {
                usernickname = "nick=\"" + usernickname + "\"";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#admin\"><item " + usernickname + " affiliation=\"admin\">" + reazon + "</item></query></iq>");
        }

        // <summary>
        // Destroy room
        // </summary>
        public void DestroyRoom(string roomjid, string reazon)
        {
            if (reazon != "")
            {
                if (this.UseCDATA)
                {
                    reazon = "<reason><![CDATA[" + reazon + "]]></reason>";
                }
                else
                {
                    XmlDocument osdoc;

                    osdoc = new XmlDocument();
                    osdoc.LoadXml("<reason></reason>");
                    osdoc.DocumentElement.InnerText = reazon;
                    reazon = osdoc.DocumentElement.OuterXml;
                }
            }
            else
            {
                reazon = "<reason>Game over!..</reason>";
            }
            SendToServ("<iq id=\"" + GetNextID() + "\" to=\"" + roomjid + "\" type=\"set\"><query xmlns=\"http://jabber.org/protocol/muc#owner\"><destroy>" + reazon + "</destroy></query></iq>");
        }

        // <summary>
        // Room-aware function
        // </summary>
        public bool IsGCRoom(string isconfname)
        {
            // The domain part decides; a string without @ is taken as a domain itself.
            int jdx = isconfname.IndexOf("@");
            if (jdx > 0)
            {
                isconfname = isconfname.Substring(jdx + 1);
            }
            if (this.ItsReallyDaGC.Contains(isconfname))
            {
                return true;
            }
            return false;
        }

        // <summary>
        // Send message to user-recipienct
        // </summary>
        public void SendMessage(mChat.Core.ContactItem ci, string message, bool IsGroupchat)
        {
            // Contacts that belong to another protocol are ignored.
            if (ci.options["Proto"] != owner.GetProtocolID()) return;
            // Without a connection the message is not queued; a local notice is shown instead.
            if (netstream == null | !(Online))
            {
                mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                msg.frommsg = ci;
                msg.msgtext = ConfigParser.Instance.GetLangValue("[plug.jabber]noconnection");
                msg.msgtime = DateTime.Now.ToShortTimeString();
                msg.direction = mChat.Core.mChatMessageDirection.In;
                msg.DenyWriteToHistory = true;
                msg.type = mChat.Core.mChatMessageType.Notification;
                mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                return;
            }

            string mtype = "chat";
            string mto = String.Empty;
            string mtopic = String.Empty;
            string mjid = ci.ID;

            // A contact whose domain is a confirmed conference service is a room, so the type
            // becomes groupchat.
            int jjl = ci.ID.IndexOf("@");
            if (jjl > 0)
            {
                string SomeDomain = ci.ID.Substring(jjl + 1);
                if (ItsReallyDaGC.Contains(SomeDomain))
                {
                    mtype = "group" + mtype;
                    IsGroupchat = true;
                }
            }
            else
                if (ci.ID == "sayd")
            {
                XmlDocument speccmddoc;
                XmlNode speccmdnode;
                try
                {
                    // The Console contact sends its text as a raw stanza. The text must parse as
                    // XML and is serialised again before sending.
                    speccmddoc = new XmlDocument();
                    speccmddoc.LoadXml(message);
                    speccmdnode = speccmddoc.DocumentElement;
                    SendToServ(speccmdnode.OuterXml);
                }
                catch
                {
                    mChat.Core.mChatMessage msg = new mChat.Core.mChatMessage();
                    msg.frommsg = ci;
                    msg.msgtext = ConfigParser.Instance.GetLangValue("[plug.jabber]xmlerror");
                    msg.msgtime = DateTime.Now.ToShortTimeString();
                    msg.direction = mChat.Core.mChatMessageDirection.In;
                    msg.DenyWriteToHistory = true;
                    msg.type = mChat.Core.mChatMessageType.Notification;
                    mChat.Core.Global.NotifyQueue.onIncomingMessage(msg);
                }
                return;
            }

            #region Комманды GC&MUC
            if (Buben)
            {
                // Private message inside a room: "-p;nick;hi" gives mto "/nick", body "hi" and
                // type chat. The nick must be non-empty and some text must follow the second
                // semicolon, otherwise the text goes out unchanged.
                if (message.StartsWith("-p;") | message.StartsWith("-п;"))
                {
                    int ii = message.IndexOf(";", 3);
                    if (ii > 3 & message.Length > ii + 1)
                    {
                        mto = "/" + message.Substring(3, ii - 3);
                        message = message.Substring(ii + 1);
                        mtype = "chat";
                    }
                }

                // -n sends the Online presence again to the room, or to room/nick after -p.
                if (message == "-n" | message == "-н")
                {
                    ServiceStart(mjid + mto);
                    return;
                }
                // -clear drops the local occupant table of a room and empties its list; nothing is
                // sent.
                if (message == "-clear")
                {
                    if (jjl > 0)
                    {
                        string jjdomen = mjid.Substring(jjl + 1);
                        if (ContactsHashTable.Contains(mjid) & ItsReallyDaGC.Contains(jjdomen))
                        {
                            this.ContactsHashTable[mjid] = new Hashtable();
                            this.ContactsHashTable.Remove(mjid);
                            this.SetIndex(mjid, mChat.Core.mChatProtocolStatus.Offline, "");
                            mChat.Core.ContactIFace ciface = (mChat.Core.ContactIFace)ci["interface"];
                            if (ciface != null && ciface.dialog != null)
                            {
                                fenlerenGroupChatDialog imGc = (fenlerenGroupChatDialog)ciface.dialog.messagelog;
                                imGc.ClearNodes();
                            }
                        }
                    }
                    return;
                }
                // The moderation commands need a nick from -p;nick;. The upper-case forms address
                // the target as a bare JID instead of a nick.
                if (mto != "")
                {
                    if (message == "-f" | message == "-ф")
                    {
                        LetsLeaveRoom(mjid, mto.Substring(1));
                        return;
                    }
                    else
                        if (message == "-kick")
                    {
                        KickUser(mjid, mto.Substring(1), "");
                        return;
                    }
                    else
                        if (message == "-ban" | message == "-бан")
                    {
                        BanUser(mjid, mto.Substring(1), false, "");
                        return;
                    }
                    else
                        if (message == "-BAN")
                    {
                        BanUser(mjid, mto.Substring(1), true, "");
                        return;
                    }
                    else
                        if (message == "-member")
                    {
                        MakeMember(mjid, mto.Substring(1), false, "");
                        return;
                    }
                    else
                        if (message == "-MEMBER")
                    {
                        MakeMember(mjid, mto.Substring(1), true, "");
                        return;
                    }
                    else
                        if (message == "-none")
                    {
                        MakeNone(mjid, mto.Substring(1), false, "");
                        return;
                    }
                    else
                        if (message == "-NONE")
                    {
                        MakeNone(mjid, mto.Substring(1), true, "");
                        return;
                    }
                    else
                        if (message == "-moder")
                    {
                        MakeModer(mjid, mto.Substring(1), false, "");
                        return;
                    }
                    else
                        if (message == "-MODER")
                    {
                        MakeModer(mjid, mto.Substring(1), true, "");
                        return;
                    }
                    else
                        if (message == "-participant")
                    {
                        MakeParticipant(mjid, mto.Substring(1), false, "");
                        return;
                    }
                    else
                        if (message == "-PARTICIPANT")
                    {
                        MakeParticipant(mjid, mto.Substring(1), true, "");
                        return;
                    }
                    else
                        if (message == "-visitor")
                    {
                        MakeVisitor(mjid, mto.Substring(1), "");
                        return;
                    }
                    else
                        if (message == "-admin")
                    {
                        MakeAdmin(mjid, mto.Substring(1), false, "");
                        return;
                    }
                    else
                        if (message == "-ADMIN")
                    {
                        MakeAdmin(mjid, mto.Substring(1), true, "");
                        return;
                    }
                    else
                        if (message == "-owner")
                    {
                        MakeOwner(mjid, mto.Substring(1), false, "");
                        return;
                    }
                    else
                        if (message == "-OWNER")
                    {
                        MakeOwner(mjid, mto.Substring(1), true, "");
                        return;
                    }
                }
                if (message == "-destroy")
                {
                    DestroyRoom(mjid, "");
                    return;
                }
                // For a subject, the third character is the delimiter. "-s|Topic|hi" has the
                // delimiter at 2 and the next one at 8, giving subject "Topic" and body "hi".
                // Adjacent delimiters (an empty subject) leave the text as it was.
                if ((message.StartsWith("-s") | message.StartsWith("-с")) & message.Length > 2)
                {
                    string sub_delim = message[2].ToString();
                    int i = message.IndexOf(sub_delim, 3);
                    if (i > 3)
                    {
                        if (UseCDATA)
                        {
                            mtopic = "<subject><![CDATA[" + message.Substring(3, i - 3) + "]]></subject>";
                        }
                        else
                        {
                            mtopic = message.Substring(3, i - 3);

                            XmlDocument osdoc = new XmlDocument();
                            osdoc.LoadXml("<subject></subject>");
                            osdoc.DocumentElement.InnerText = mtopic;
                            mtopic = osdoc.DocumentElement.OuterXml;
                        }
                        message = message.Substring(i + 1);
                    }
                }
            }
            #endregion
            //<body>Body of message</body>
            string mack = string.Empty;
            // Delivery receipts are asked for only in one-to-one chats.
            if (DeliveryRequest & !IsGroupchat)
            {
                mack = "<x xmlns=\"jabber:x:event\"><delivered/></x>";
            }
            
            // An empty text sends no body, e.g. a subject change on its own.
            if (message != "")
            {
                if (UseCDATA)
                {
                    message = "<body><![CDATA[" + message + "]]></body>";
                }
                else
                {
                    XmlDocument osdoc = new XmlDocument();
                    osdoc.LoadXml("<body></body>");
                    osdoc.DocumentElement.InnerText = message;
                    message = osdoc.DocumentElement.OuterXml;
                }
            }
            // The recipient is escaped for the attribute; the body was escaped or wrapped in CDATA
            // above.
            string mtout = "<message xmlns=\"jabber:client\" to=\"" + System.Security.SecurityElement.Escape(mjid + mto) + "\" type=\"" + mtype + "\" id=\"" + this.GetNextID() + "\">" + mtopic + message + mack + "</message>";
            SendToServ(mtout);
            return;
        }
        
        private byte[] ComputeHash(string st)
        {
            // MD5 over the UTF-8 bytes, 16 bytes long.
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(st);
            MD5 md5Hasher = new MD5CryptoServiceProvider();
            byte[] hasha = md5Hasher.ComputeHash(buffer);
            return hasha;
        }
    }
}
