/*
 * Connects one chat client to a Jabber server through the agsXMPP library and translates between
 * library events and the application's notify queue and contact list. Connect reads the server
 * settings, builds a fresh connection and wires every handler before opening it. Login then starts
 * the chain: the roster is requested (unless disabled), roster items fill the shared contact list,
 * and the roster-end handler announces presence. Service discovery and gateway registration run as
 * request/callback pairs through the library's IQ grabber. All public actions except RequestInfo
 * and the service and roster calls first check that a connection exists or is authenticated.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using mChat.Core;
using agsXMPP;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.register;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.iq.roster;

namespace mChat.Plugins.Jabber
{
    /// <summary>
    /// Owns a single XmppClientConnection at a time; SrvDisconnect drops it to null and Connect
    /// replaces it, so handlers are always attached to the current connection.
    /// </summary>
    public class jabberClient
    {
        agsXMPP.XmppClientConnection xmpp = null;
        /// <summary>
        /// Set by each roster item and consumed by the roster-end handler, so the contact list is
        /// refreshed once per roster rather than once per item.
        /// </summary>
        private bool _RefreshCList = false;
        /// <summary>
        /// Reset to zero by Connect and reported by SendTick as the first integer of a WORKING
        /// notification.
        /// </summary>
        private int pck_counter = 0;
        /// <summary>
        /// Copied into the connection on Connect; the registration-success handler clears it so the
        /// reconnect that follows logs in normally.
        /// </summary>
        public bool RegisterAccount = false;
        private string _jabber_server = "";
        private string _jabber_connectserver = "";
        /// <summary>
        /// Replaced wholesale by OnRequestServices with the server's discovery items; stays as it
        /// was if a reply has no items query.
        /// </summary>
        public DiscoItem[] agents = null;
        private Jid myJid = null;
        /// <summary>
        /// Keyed as "serviceJid/fieldName" (see GetAgentsData), holding string values.
        /// </summary>
        public Hashtable agents_data = new Hashtable();
        /// <summary>
        /// Only its keys are used here: each is a service JID string that SrvDisconnect sends an
        /// unavailable presence to.
        /// </summary>
        public Hashtable agents_registered = new Hashtable();

        /// <summary>
        /// Receives the list of child elements of a registration query so a caller can build a form
        /// from them; null means the reply is ignored.
        /// </summary>
        public mChatEvent OnServicesParams = null;

        /// <summary>
        /// Reports that the Jabber protocol is busy, passing the current packet counter as the
        /// first integer value.
        /// </summary>
        void SendTick()
        {
            mChatProtocolStatusMessage m = new mChatProtocolStatusMessage();
            m.status = mChatProtocolState.WORKING;
            m.protocol = "JABBER";
            m.idata[0] = this.pck_counter;
            Global.NotifyQueue.onProtocolNotify(m);
        }
        
        public jabberClient()
        {            
            
        }

        /// <summary>
        /// login and Connect to a Jabber Server
        /// </summary>
        public void Connect()
        {
            // The connect server is optional and may carry a port as "host:port"; the plain server
            // name is always used as the XMPP domain.
            _jabber_server = ConfigParser.Instance.ReadConfigValue("jabber_servername", "");
            _jabber_connectserver = ConfigParser.Instance.ReadConfigValue("jabber_connectservername", "");            

            // The group tag cache is cleared on every connect so tags are looked up again against
            // the current contact list.
            groupcache.Clear();
            pck_counter = 0;

                // With no server configured nothing is opened and the previous connection field is
                // left as it was.
                if (_jabber_server == String.Empty)
                    return;

                xmpp = new XmppClientConnection();
                
                xmpp.Port = 5222;

                xmpp.Server = _jabber_server;
                // Example: "talk.example.net:5223" splits into host "talk.example.net" and port
                // 5223; without a colon the whole value is the host and the default port 5222
                // stays.
                if (_jabber_connectserver != String.Empty)
                {
                    xmpp.ConnectServer = _jabber_connectserver;

                    string[] s = _jabber_connectserver.Split(':');
                    if (s.Length > 1)
                    {
                        xmpp.ConnectServer = s[0];
                        xmpp.Port = Convert.ToInt32(s[1]);
                    }
                }
                
                xmpp.Username = ConfigParser.Instance.ReadConfigValue("jabber_username", "");
                xmpp.Password = ConfigParser.Instance.ReadConfigValue("jabber_userpass", "");
                xmpp.Resource = "mChat/2.0";
                xmpp.Priority = 5;
                // Built from the bare user and domain, with no resource; the subscribe handler
                // compares incoming presences against this exact string.
                myJid = new Jid(xmpp.Username + "@" + _jabber_server);

                ConfigParser.Instance.Log("my jid = '" + myJid.ToString() + "'");

                // When true the library registers a new account instead of logging in, and reports
                // through OnRegistered or OnRegisterError.
                xmpp.RegisterAccount = RegisterAccount;

                // Handlers must be attached before Open, because the connection starts raising
                // events as soon as the stream opens.
                xmpp.OnMessage += new agsXMPP.XmppClientConnection.MessageHandler(xmpp_OnMessage);
                xmpp.OnLogin += new ObjectHandler(xmpp_OnLogin);
                xmpp.OnPresence += new agsXMPP.XmppClientConnection.PresenceHandler(xmpp_OnPresence);
                xmpp.OnRosterItem += new agsXMPP.XmppClientConnection.RosterHandler(jabberClient_OnRosterItem);
                xmpp.OnRosterEnd += new ObjectHandler(jabberClient_OnRosterEnd);
                
                xmpp.OnReadXml += new XmlHandler(jabberClient_OnReadWriteXml);
                xmpp.OnWriteXml += new XmlHandler(jabberClient_OnReadWriteXml);                

                xmpp.OnRegistered += new ObjectHandler(xmpp_OnRegistered);
                xmpp.OnRegisterError += new agsXMPP.OnXmppErrorHandler(xmpp_OnRegisterError);

                xmpp.OnIq += new StreamHandler(xmpp_OnIq);
                xmpp.OnSocketError += new agsXMPP.ErrorHandler(xmpp_OnSocketError);

                xmpp.Open();
                
                // Cleared after Open returns so that only roster items received after this point
                // mark the contact list for refresh.
                _RefreshCList = false;
        }

        /// <summary>
        /// Socket failures are forwarded to the notify queue as a network error carrying the
        /// exception text; connection state flags are not changed here.
        /// </summary>
        private void xmpp_OnSocketError(object sender, Exception ex)
        {
            ConfigParser.Instance.ALog("jabber error");
            mChatNetworkErrorMessage m = new mChatNetworkErrorMessage();
            m.status = mChatNetworkStatus.ERROR;
            m.ErrorString = ex.Message;
            m.protocol = "JABBER";
            Global.NotifyQueue.onNetworkError(m);
        }

        /// <summary>
        /// disconnect from server.
        /// </summary>
        /// <param name="normal">disconnecting normally</param>
        public void SrvDisconnect(bool normal)
        {
            // Each registered gateway gets an unavailable presence before the stream closes; any
            // exception from this or from Close is swallowed so the online flag and connection are
            // still reset.
            if (xmpp == null)
                return;
            try
            {

                foreach (string key in this.agents_registered.Keys)
                {
                    LogoffService(new Jid(key));
                }

                xmpp.Close();                
            }
            catch
            {
            }
                      
            
            _isOnline = false;
            xmpp = null;
        }
        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="ci">Contact</param>
        /// <param name="message">message text</param>
        public void SendMessage(ContactItem ci, String message)
        {
            // Messages go out only for Jabber contacts on an authenticated connection; otherwise
            // the call silently does nothing.
            if (ci.pID != "JABBER")
                return;

            if (xmpp == null)
                return;

            if (xmpp.Authenticated == false) return;

            agsXMPP.protocol.client.Message m = new agsXMPP.protocol.client.Message(ci.uin, MessageType.chat, message);
            xmpp.Send(m);
        }
        
        
        /// <summary>
        /// Maps the application status onto the presence show value; statuses other than ONLINE,
        /// AWAY and DND keep the previous show value but are still sent and announced.
        /// </summary>
        public void SendStatus(mChatProtocolStatus status)
        {
            if (xmpp == null) return;
            if (xmpp.Authenticated == false) return;

            if (status == mChatProtocolStatus.ONLINE)
            {
                xmpp.Show = ShowType.NONE;
            }

            if (status == mChatProtocolStatus.AWAY)
            {
                xmpp.Show = ShowType.away;
            }            

            if (status == mChatProtocolStatus.DND)
            {
                xmpp.Show = ShowType.dnd;
            }
            // Presence is broadcast before the STATUS_CHANGED notification, which carries the
            // requested status as its data.
            xmpp.SendMyPresence();

            mChatProtocolStatusMessage m = new mChatProtocolStatusMessage();
            m.status = mChatProtocolState.STATUS_CHANGED;
            m.protocol = "JABBER";
            m.data = status;
            Global.NotifyQueue.onProtocolNotify(m);
        }

        /// <summary>
        /// request contact info
        /// </summary>
        public void RequestInfo(ContactItem ci)
        {
            
            // The contact item rides along as callback state so VcardResult knows whom the card
            // belongs to.
            agsXMPP.protocol.iq.vcard.VcardIq viq = new agsXMPP.protocol.iq.vcard.VcardIq(IqType.get, new Jid(ci.uin));
            String id = viq.Id;
            xmpp.IqGrabber.SendIq(viq, new IqCB(VcardResult), ci);            
        }

        /// <summary>
        /// Only successful replies produce output; error replies are dropped without notice.
        /// </summary>
        private void VcardResult(object sender, IQ iq, object data)
        {
            if (iq.Type == IqType.result)
            {
                // An empty vCard stands in for a missing one, so the full name simply comes out
                // empty.
                agsXMPP.protocol.iq.vcard.Vcard oVcard = iq.Vcard;
                if (oVcard == null)
                    oVcard = new agsXMPP.protocol.iq.vcard.Vcard();

                Form f = (data as ContactItem).iface;

                string info = "";

                // The info text is three CRLF-separated lines: jid, nickname and full name,
                // delivered to the UI as an INFO message.
                info += "jid: " + (data as ContactItem).uin + "\r\n";
                info += "nickname: " + (data as ContactItem).nickname + "\r\n";

                info += "FullName: " + oVcard.Fullname;

                mChatContactInfo ci = new mChatContactInfo();
                ci.other = info;

                mChatMessage neobrma = new mChatMessage();
                neobrma.info = ci;
                neobrma.type = mChatMessageType.INFO;
                neobrma.frommsg = (data as ContactItem);
                ci.ci = neobrma.frommsg;


                Global.NotifyQueue.onIncomingMessage(neobrma);                
            }
        }
        

        /// <summary>
        /// Contacts are keyed by bare JID, so messages from any resource of the same account land
        /// on one contact; unknown senders are added automatically with the JID as nickname.
        /// </summary>
        private void xmpp_OnMessage(object sender, agsXMPP.protocol.client.Message msg)
        {
            ContactItem ci = (ContactItem)ConfigParser.Instance.cList[msg.From.Bare];
            if (ci == null)
            {
                ci = new ContactItem();
                ci.uin = msg.From.Bare;
                ci.nickname = msg.From.Bare;
                ci.AutoAdded = true;
                ci.pID = "JABBER";
                ConfigParser.Instance.cList.Add(ci.uin,ci);
            }

            mChatMessage gogo = new mChatMessage();
            gogo.frommsg = ci;                
            gogo.msgtext = msg.Body;  
            gogo.msgtime = DateTime.Now.ToShortTimeString();
            gogo.direction = mChatMessageDirection.IN;
            Global.NotifyQueue.onIncomingMessage(gogo);                               
            
        }

        /// <summary>
        /// Set true by the login handler and false by SrvDisconnect; a socket error does not change
        /// it.
        /// </summary>
        private bool _isOnline = false;

        public bool isOnline
        {
            get { return _isOnline; }
        }

        private void xmpp_OnLogin(object sender)
        {            
            _isOnline = true;
            // The roster is requested only when the setting reads exactly "False" (the default);
            // any other value skips it.
            if (ConfigParser.Instance.ReadConfigValue("jabber_disablesrvlist", "False") == "False")
            {
                xmpp.RequestRoster();
            }
            mChatStatus myState = new mChatStatus();
            
            mChatProtocolStatusMessage ms = new mChatProtocolStatusMessage();
            ms.status = mChatProtocolState.CONNECTED;
            ms.data = mChatProtocolStatus.ONLINE;
            ms.protocol = "JABBER";
            Global.NotifyQueue.onProtocolNotify(ms);
            
            // Service discovery is started after the CONNECTED notification, so the agents list
            // fills in asynchronously after login.
            RequestServices();
        }

        /// <summary>
        /// Looks up a value stored as "agentJid/name"; a missing entry comes back as an empty
        /// string rather than null.
        /// </summary>
        private string GetAgentsData(string name, Jid agent)
        {
            string value = (string)agents_data[agent.ToString() + "/" + name];
            if (value == null) value = String.Empty;
            return value;
        }
               

        /// <summary>
        /// Asks the configured server domain, not the connect host, for its disco items.
        /// </summary>
        private void RequestServices()
        {
            DiscoItemsIq iq = new DiscoItemsIq(IqType.get);
            iq.To = new Jid(_jabber_server);

            xmpp.IqGrabber.SendIq(iq, new IqCB(OnRequestServices), null);
        }
       

        private void OnRequestServices(object sender, IQ iq, object data)
        {
            Element q = (Element)iq.SelectSingleElement(typeof(DiscoItems));
            if (q != null)
            {
                DiscoItem[] items = null;
                NodeList nl = q.SelectElements(typeof(DiscoItem));
                // The reply's items are copied into a fresh typed array; an empty query yields an
                // empty array, not null.
                items = new DiscoItem[nl.Count];
                for (int i = 0; i < nl.Count; i++)
                    items[i] = (DiscoItem)nl.Item(i);
                agents = items;
            }
        }
        

        /// <summary>
        /// Sends a registration get to the service; the form fields in its reply are passed on by
        /// OnRegisterServices.
        /// </summary>
        public void RegisterService(Jid service)
        {
            RegisterIq riq = new RegisterIq(IqType.get, service); 
            xmpp.IqGrabber.SendIq(riq, new IqCB(OnRegisterServices), null);
        }

        private void OnRegisterServices(object sender, IQ iq, object data)
        {
            Element q = (Element)iq.SelectSingleElement(typeof(Register));
            if (q != null)
            {                
                NodeList nl = q.SelectElements(typeof(Element));
                if (OnServicesParams != null)
                {
                    OnServicesParams(nl);
                }  
            }
        }       


        /// <summary>
        /// Every entry becomes a child tag of the registration query, so keys and values must both
        /// be strings or the casts throw.
        /// </summary>
        public void SendServiceData(Jid service, Hashtable data)
        {
            RegisterIq riq = new RegisterIq(IqType.set, service);            

            System.Collections.IDictionaryEnumerator myEnumerator = data.GetEnumerator();
            while (myEnumerator.MoveNext())            
            {
                riq.Query.AddTag((string)myEnumerator.Key, (string)myEnumerator.Value);
            } 


            xmpp.IqGrabber.SendIq(riq, new IqCB(OnRegisterServicesReply), null);
           

        }

        /// <summary>
        /// Reports the outcome to the user with a message box using the localized success or
        /// failure text.
        /// </summary>
        private void OnRegisterServicesReply(object sender, IQ iq, object data)
        {
            
            Element q = (Element)iq.SelectSingleElement(typeof(Register));
            if (q != null)
            {
                NodeList nfo = (NodeList)q.SelectElements(typeof(Element));
                for (int i = 0; i < nfo.Count; i++)
                {
                    Element e = (Element)nfo.Item(i);
                    e.ToString();                                                      
                }                
            }
            // The reply's type tells the outcome, whether it carries the query or not.
            if (iq.Type == IqType.result)
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]registerok"));
            }
            else
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]registerfail"));
            }
            
        }
        
        /// <summary>
        /// Builds the presence as raw XML, inserting the service JID as is inside single quotes.
        /// </summary>
        public void LogonService(Jid service)
        {
            string logon = "<presence to='"+service.ToString()+"'/>";
            xmpp.Send(logon);
        }

        public void LogoffService(Jid service)
        {
            string logon = "<presence to='" + service.ToString() + "' type='unavailable'/>";
            xmpp.Send(logon);
        }
       
        /// <summary>
        /// A registration set containing an empty remove tag asks the service to drop this
        /// account's registration; the reply is ignored.
        /// </summary>
        public void UnRegisterService(Jid service)
        {
            RegisterIq riq = new RegisterIq(IqType.set, service);
            riq.Query.AddTag("remove");
            xmpp.IqGrabber.SendIq(riq, new IqCB(OnUnRegisterService), null);            
        }

        private void OnUnRegisterService(object sender, IQ iq, object data)
        { 

        }

        /// <summary>
        /// A single presence can pass through several steps: subscription handling first, then the
        /// status mapping, which runs for every type.
        /// </summary>
        private void xmpp_OnPresence(object sender, agsXMPP.protocol.client.Presence pres)
        {
            ContactItem ci = (ContactItem)ConfigParser.Instance.cList[pres.From.Bare];

            if (pres.Type == PresenceType.subscribe)
            {
                // Matching is by exact string, so a request addressed to a full JID with a
                // resource is not reported.
                if (pres.To.ToString() == myJid.ToString())
                {                    
                    if (ci == null)
                    {
                        ci = new ContactItem();
                        ci.uin = pres.From.Bare;
                        ci.nickname = pres.From.Bare;
                        ci.AutoAdded = true;
                        ci.pID = "JABBER";
                        ConfigParser.Instance.cList.Add(ci.uin,ci);
                    }
                    mChatMessage dmsg = new mChatMessage();

                    dmsg.frommsg = ci;
                    dmsg.msgtext = "Authorization request";
                    dmsg.type = mChatMessageType.AWARE_LIST;

                    Global.NotifyQueue.onIncomingMessage(dmsg);                  
                    
                }                
            }

            // Granted authorizations are reported only for contacts already in the list.
            if (pres.Type == PresenceType.subscribed)
            {
                if (ci == null) return;

                mChatMessage dmsg = new mChatMessage();

                dmsg.frommsg = ci;
                dmsg.msgtext = "Authorization granted";
                dmsg.type = mChatMessageType.MESSAGE;
                
                Global.NotifyQueue.onIncomingMessage(dmsg);
            }


            mChatProtocolStatus newstate = mChatProtocolStatus.OFFLINE;
            // Example: type unavailable gives OFFLINE; an available presence with show away gives
            // AWAY; show values other than none, away and dnd also leave OFFLINE.
            if ((pres.Type != PresenceType.unavailable) && (pres.Type != PresenceType.error) && (pres.Type != PresenceType.unsubscribe) && (pres.Type != PresenceType.unsubscribed))
            {
                
                if (pres.Show == ShowType.NONE)
                    newstate = mChatProtocolStatus.ONLINE;

                if (pres.Show == ShowType.away)
                    newstate = mChatProtocolStatus.AWAY;
                
                if (pres.Show == ShowType.dnd)
                    newstate = mChatProtocolStatus.DND;



            } 
           
            // Presences from JIDs not in the contact list change nothing, unless the subscribe
            // step above has just added them.
            if (ci == null) return;
            
            ci.status = newstate;
            // Contacts reached through an ICQ gateway are marked for ICQ icons by the "@icq" text
            // in their JID.
            if (ci.uin.IndexOf("@icq") != -1)            
            {
                ci.icoPrefix = "ICQ";
            }

            Global.NotifyQueue.onContactChangeStatus(ci);

        }

        /// <summary>
        /// Sends a subscribe presence whose sender is rebuilt from user and server, asking the
        /// contact to share status.
        /// </summary>
        public void RequestAuth(ContactItem ci)
        {
            if (xmpp.Authenticated == false) return;
            agsXMPP.protocol.client.Presence p = new agsXMPP.protocol.client.Presence();
            p.From = new Jid(xmpp.Username + "@" + xmpp.Server);
            p.To = new Jid(ci.uin);
            p.Type = PresenceType.subscribe;

            xmpp.Send(p);
                        
        }

        /// <summary>
        /// Answers a contact's request with a subscribed presence, granting them this account's
        /// status.
        /// </summary>
        public void SendAuthReply(ContactItem ci)
        {
            if (xmpp.Authenticated == false) return;
            agsXMPP.protocol.client.Presence p = new agsXMPP.protocol.client.Presence();
            p.From = new Jid(xmpp.Username + "@" + xmpp.Server);
            p.To = new Jid(ci.uin);
            p.Type = PresenceType.subscribed;

            xmpp.Send(p);
        }

        /// <summary>
        /// Roster changes are sent to the server; the local contact list is updated only when
        /// roster pushes come back through OnRosterItem.
        /// </summary>
        public void SaveContact(ContactItem ci)
        {
            
            xmpp.RosterManager.AddRosterItem(new Jid(ci.uin), ci.nickname, ci.group);
        }

        public void RemoveContact(ContactItem ci)
        {
            xmpp.RosterManager.RemoveRosterItem(new Jid(ci.uin));
        }

        

        /// <summary>
        /// Maps group name to group tag for the lifetime of one connection.
        /// </summary>
        Hashtable groupcache = new Hashtable();

        /// <summary>
        /// Finds a tag in three steps: the cache, then any existing contact in the same group, then
        /// a new tag; the first two keep one tag per group.
        /// </summary>
        private void SetGroupTag(ContactItem ci)
        {
            object found = groupcache[ci.group];
            if (found != null)
            {
                ci.grouptag = (ulong)found;                
                return;
            }

            foreach (ContactItem c in ConfigParser.Instance.cList.Values)
            {
                if (c.group == ci.group)
                {
                    ci.grouptag = c.grouptag;
                    groupcache.Add(ci.group, ci.grouptag);
                    return;
                }
            }
            ConfigParser.Instance.settings_max_contact_id += 1;
            // The subtraction wraps in unsigned arithmetic, so a counter of 3 gives 2^64 - 3; new
            // group tags count down from the top of the range.
            ulong key = 0 - ConfigParser.Instance.settings_max_contact_id;
            ci.grouptag = key;
            groupcache.Add(ci.group, ci.grouptag);

        }

        /// <summary>
        /// Only JIDs not yet in the list are created; existing contacts keep their names and
        /// groups, but every item still marks the list for refresh.
        /// </summary>
        private void jabberClient_OnRosterItem(object sender, agsXMPP.protocol.iq.roster.RosterItem item)
        {
            ContactItem ci = (ContactItem)ConfigParser.Instance.cList[item.Jid.Bare];
            if (ci == null)
            {
                ci = new ContactItem();                
                ci.AutoAdded = true;
                ci.uin = item.Jid.Bare;
                // Without a roster name the nickname falls back to the full JID string.
                ci.nickname = item.Name != null ? item.Name : item.Jid.ToString();
                ci.pID = "JABBER";
                // Only the first group is used; items without a group go to "Transport/Service"
                // when the JID has no "@" (a bare domain) and to "General" otherwise, with no
                // group tag set.
                NodeList groups = item.GetGroups();
                if (groups.Count > 0)
                {
                    Group g = groups.Item(0) as Group;
                    ci.group = g.Name;
                    SetGroupTag(ci);
                }
                else
                    ci.group = (item.Jid.Bare.IndexOf("@") < 0) ? "Transport/Service" : "General";
                ConfigParser.Instance.cList.Add(ci.uin, ci);
            }           

            _RefreshCList = true;
        }

        /// <summary>
        /// Initial presence is sent only once the roster has arrived.
        /// </summary>
        private void jabberClient_OnRosterEnd(object sender)
        {
            xmpp.SendMyPresence();

            // The flag is cleared before notifying so a later roster without new items raises no
            // extra refresh.
            if (_RefreshCList)
            {
                _RefreshCList = false;
                mChatProtocolStatusMessage m = new mChatProtocolStatusMessage();
                m.status = mChatProtocolState.STATUS_CHANGED;
                m.protocol = "JABBER";
                Global.NotifyQueue.onProtocolNotify(m);
            }
        }

        /// <summary>
        /// Logs every stanza in both directions, since both read and write events are attached
        /// here.
        /// </summary>
        private void jabberClient_OnReadWriteXml(object sender, string xml)
        {
            ConfigParser.Instance.Log(xml);
        }

        /// <summary>
        /// After a successful account registration the connection is torn down and rebuilt with
        /// RegisterAccount off, so the second Connect performs a normal login with the same
        /// credentials.
        /// </summary>
        private void xmpp_OnRegistered(object sender)
        {
            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]registerok"));
            RegisterAccount = false;
            this.SrvDisconnect(true);
            this.Connect();
        }

        /// <summary>
        /// Registration failures only show the localized failure text; the connection is left open.
        /// </summary>
        private void xmpp_OnRegisterError(object sender, Element e)
        {
            MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.jabber]registerfail"));
        }

        /// <summary>
        /// Attached in Connect but handles nothing; IQ replies this class needs go through the IQ
        /// grabber callbacks instead.
        /// </summary>
        private void xmpp_OnIq(object sender, agsXMPP.Xml.Dom.Node e)
        {
        }
       

    }
}
