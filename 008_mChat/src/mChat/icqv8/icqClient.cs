/*
 * Implements an ICQ client over TCP that logs in, keeps a session and exchanges FLAP frames made
 * of SNAC commands and TLV fields. Connect reaches the login server, either directly or through a
 * SOCKS5 or HTTP proxy, and the receive callbacks rebuild each frame from its 6-byte header and
 * its body. Each finished body goes into PStack, and Process takes them in order, to AuthPacket
 * while the login server is in use and to WorkPacket after that. The login reply supplies a
 * host:port and a cookie; the client then reconnects there and runs the SNAC handshake until
 * Reply_0009_0003 marks it online. Outgoing packets are built with CreateFLAP, SNACAppend and the
 * TLV helpers, then sized and queued by PacketSend and sent from OutStack. A one-second Windows
 * Forms timer enforces the connect timeout and the keep-alive, SrvDisconnect resets the shared
 * state and may reconnect, and every result goes out through Global.NotifyQueue.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using mChat.Core;
using mChat.common;

namespace mChat.Plugins.icq
{
	/// <summary>
	/// Summary description for icqClient.
	/// </summary>
	public class icqClient
	{
    /// <summary>
    /// Process passes each work-server packet to every handler and rewinds the stream before each
    /// call. If the stream is not back at position 0 after the last handler, WorkPacket is skipped
    /// for that packet. A handler that reads the packet must seek back to 0 to let normal handling
    /// go on.
    /// </summary>
    public event mChatEvent OnIncomingPacket;
    /// <summary>
    /// ProcessOutQueue calls every handler with the stream rewound, after the packet has been taken
    /// off OutStack and counted. A packet left at a non-zero position is not sent and is not queued
    /// again.
    /// </summary>
    public event mChatEvent OnSendPacket;
    //параметры для логина
    public string loginUIN = "";
    public string loginPass = "";
    /// <summary>
    /// Resolved by Connect. In the direct path, a failure to resolve it or to convert loginPort to
    /// a number lands in Connect's catch, which reports a network error and suppresses the next
    /// auto reconnect.
    /// </summary>
    public string loginServer = "login.icq.com";
    public string loginPort = "5190";

    //account settings
    public bool   settings_autoReconnect = true;
    public string settings_autostatus = "Online";
    /// <summary>
    /// Status sent by Reply_0009_0003 at the end of login. It is reset to Online there unless
    /// settings_changestatus is true, and SrvDisconnect sets that flag before a reconnect when this
    /// status is not Online.
    /// </summary>
    public mChatProtocolStatus settings_autostatus_set = mChatProtocolStatus.Online;
    /// <summary>
    /// When true, Reply_0009_0003 does not call RequestServerList, so ParseServerList never runs
    /// and groups stays empty.
    /// </summary>
    public bool   settings_disablesrvlist = false;
    public bool   settings_connectviaproxy = false;
    public string settings_proxyaddress = "";
    public string settings_proxyport = "1080";
    public string settings_proxylogin = "";
    public string settings_proxypass = "";
    /// <summary>
    /// Compared case-insensitively with "socks5" and "http". Any other value opens no socket, yet
    /// isConnecting is still set, so only the timer's connect timeout ends the attempt.
    /// </summary>
    public string settings_proxytype = "Socks5";

    /// <summary>
    /// Holds complete FLAP bodies, without their 6-byte headers, in arrival order.
    /// receiveSrvCallback fills it from socket pool threads and Process empties it, both under a
    /// lock on this queue.
    /// </summary>
    private Queue PStack = new Queue();
    /// <summary>
    /// Holds packets already sized by CloseFLAP. ProcessOutQueue takes one packet per call, and
    /// both PacketSend and every finished send (sendSrvCallback) call it, so the queue drains one
    /// send after another.
    /// </summary>
    private Queue OutStack = new Queue();   

    /// <summary>
    /// True while the receiver is collecting the 6-byte FLAP header, false while it is reading a
    /// body of needBytes bytes.
    /// </summary>
    private bool isHDR = true;
    /// <summary>
    /// True until the login server's reply has been handled. It decides whether Process sends a
    /// packet to AuthPacket or to WorkPacket, and a channel-4 header only forces a disconnect when
    /// this is false.
    /// </summary>
    private bool isAuthServer = true;
    /// <summary>
    /// Set while the login socket is being closed and the main server is being reached.
    /// receiveSrvCallback ignores every completion during that time, and a successful connect or
    /// proxy reply clears it.
    /// </summary>
    private bool isReconnectToMainServer = false;

    /// <summary>
    /// Body length from header bytes 4 and 5, high byte first, so 0x01 0x2C gives 300. The proxy
    /// replies set it to 6 before the first FLAP read.
    /// </summary>
    private int needBytes = 6;

    public bool settings_SendKA = false;
    public int settings_KA_interval = 60;
    public int settings_KA_Timeout = 300;

    /// <summary>
    /// AuthPacket fills this with the login server's cookie TLV; TLVRead copies at most the array's
    /// length and skips the rest. WorkPacket sends the array back as TLV 0x06 to the main server.
    /// </summary>
    private byte[] cookie = new byte[256];

    /// <summary>
    /// Request id for RequestInfo's meta query. It starts at 0x1234 (4660), increases by one per
    /// request and, being a ushort, wraps from 65535 to 0. Each id is the key in ireq that
    /// ReadInfo_MainInfo uses to find the contact.
    /// </summary>
    private ushort info_req_id_gen = 4660;

    /// <summary>
    /// SendStatus returns early when asked for this status again. SrvDisconnect sets it to Offline,
    /// so the status is sent again after every reconnect.
    /// </summary>
    public mChatProtocolStatus last_status = mChatProtocolStatus.Offline;

    /// <summary>
    /// FLAP sequence number. CreateFLAP writes its current value into the header, and it only
    /// advances when PacketSend queues a packet, so each packet must be sent before the next one is
    /// created. AuthPacket sets it to 0x1234 for the login packet.
    /// </summary>
    public ushort PSEQ;

    /// <summary>
    /// Counts packets received and sent. It names the debug dump files, appears in notifications,
    /// and the connect timeout only fires while it is below 3.
    /// </summary>
    public int pck_counter = 0;
    
    /// <summary>
    /// Counts messages sent by SendMessage, unless it has been set to -1.
    /// </summary>
    public int pck_counter1 = 0;
    
    /// <summary>
    /// Value of pck_counter at the last tick that saw it change.
    /// </summary>
    private int last_pck_counter = 0;
    /// <summary>
    /// Number of one-second ticks in a row, during connecting, without a new packet.
    /// </summary>
    private int last_pck_time = 0;

    /// <summary>
    /// In seconds. With one tick per second and the default of 7, the disconnect happens on the 8th
    /// idle tick, because last_pck_time must exceed this value.
    /// </summary>
    public int settings_connect_timeout = 7;
    public bool settings_enable_connect_timeout = true;

    /// <summary>
    /// Current connection, or null when there is none. The receive callbacks compare their socket
    /// with this field to drop completions that belong to a socket already given up.
    /// </summary>
    private Socket ss = null;

    /// <summary>
    /// Set only at the end of Reply_0009_0003. The send and roster methods return early while it is
    /// false.
    /// </summary>
    public bool isOnline = false;
    /// <summary>
    /// Blocks a second Connect while an attempt is running. It is cleared when login completes, by
    /// ConnectFailed and by SrvDisconnect.
    /// </summary>
    private bool isConnecting = false;
    /// <summary>
    /// Receive exceptions tolerated before a disconnect. Connect sets it to 1 and login completion
    /// lowers it to 0. Before login completes, a first exception only lowers it and a second one
    /// disconnects; after login, the first exception disconnects.
    /// </summary>
    private int errorCnt = 1;

    /// <summary>
    /// Bytes gathered so far for the current header or body. It goes back to 0 after each header
    /// and each complete body.
    /// </summary>
    private int recvBytes;

    /// <summary>
    /// When false, login resets settings_autostatus_set to Online before the status is sent.
    /// </summary>
    public bool settings_changestatus = false;
    // send as Unicode (UCS-2) to contacts that show the UTF-8 capability; show that capability
    public bool settings_use_utf8_if_possible = true;
    public bool settings_public_utf8_property = true;

    /// <summary>
    /// Server item id of the permit/deny settings item, learned from the roster in ParseServerList.
    /// Zero means none is known, and SendPrivacyStatus then creates a new item.
    /// </summary>
    private ushort privacy_item_id = 0;

    /// <summary>
    /// Maps a server group id to the group's name. PSL_ReadGroups fills it and RequestServerList
    /// clears it before each roster request.
    /// </summary>
    public Hashtable groups = new Hashtable();

    /// <summary>
    /// Maps a RequestInfo request id to the ContactItem it was asked for. Entries are added and
    /// never removed.
    /// </summary>
    public Hashtable ireq = new Hashtable();

    /// <summary>
    /// Set while Process is working. The lock in Process lets the same thread enter again, so this
    /// flag is what stops a nested call made on that thread.
    /// </summary>
    public bool busy = false;

    /// <summary>
    /// A Windows Forms timer, so its ticks are delivered by the message loop of the thread that
    /// created this client, not by a socket thread.
    /// </summary>
    private System.Windows.Forms.Timer tmr = null;

    /// <summary>
    /// Seconds left before a keep-alive is due. It is reset to settings_KA_interval by Connect and
    /// by every packet WorkPacket handles.
    /// </summary>
    public int KA_downcounter = 0;
    /// <summary>
    /// Seconds left, after a keep-alive, to wait for any packet. Send_KA_OK is true during that
    /// wait, and WorkPacket clears it when a packet arrives.
    /// </summary>
    private int KA_timeout = 0;
    private bool Send_KA_OK = false;
    /// <summary>
    /// Used once per disconnect. It is set by DNS failures and by the login error codes listed in
    /// SendProtocolError. The next abnormal SrvDisconnect skips the reconnect when it finds this
    /// flag set and then clears it.
    /// </summary>
    private bool disableAutoReconnect = false;

    /// <summary>
    /// Value of disableAutoReconnect at the last abnormal disconnect, kept after that flag has been
    /// cleared.
    /// </summary>
    public bool lastReconnectStatus = false;
		/// <summary>
		/// Starts the one-second timer at construction, before any Connect. Its ticks do nothing
		/// while the client is neither connecting nor online.
		/// </summary>
		public icqClient()
		{
      tmr = new System.Windows.Forms.Timer();
      tmr.Interval = 1000;
      tmr.Tick+=new EventHandler(tmr_Tick);
      tmr.Enabled = true;
		}
    /// <summary>
    /// idata[0] carries the packet count and idata[1] the keep-alive countdown, for display.
    /// </summary>
    private void SendTick()
    {
      mChatProtocolStatusMessage mc0 = new mChatProtocolStatusMessage();
      mc0.status = mChatProtocolState.PacketTick;
      mc0.protocol = "ICQ";
      mc0.idata[0] = pck_counter;
      mc0.idata[1] = KA_downcounter;
      Global.NotifyQueue.onProtocolNotify(mc0);
    }
    private void SendProtocolStatus(string msg)
    {
      // посылка статуса протокола
      mChatProtocolStatusMessage mc1 = new mChatProtocolStatusMessage();
      mc1.status = mChatProtocolState.Message;
      mc1.message = msg;
      mc1.protocol = "ICQ";
      mc1.idata[0] = pck_counter;
      mc1.idata[1] = KA_downcounter;
      Global.NotifyQueue.onProtocolNotify(mc1);
    }
    private void SendNetworkError()
    {
      // посылка ошибки сети
      mChatNetworkErrorMessage mce0 = new mChatNetworkErrorMessage();
      mce0.status = mChatNetworkStatus.NetworkError;
      mce0.message = "[error]network";
      mce0.protocol = "ICQ";
      Global.NotifyQueue.onNetworkError(mce0);
    }
    /// <summary>
    /// Nobody answered at the address (the server's or the proxy's): the attempt is over, so the
    /// next Connect tries anew.
    /// </summary>
    private void ConnectFailed(Socket s)
    {
      s.Close();
      this.isConnecting = false;
      SendNetworkError(); // ошибка сети
    }
    /// <summary>
    /// Reports the code as a hex string and then closes the connection abnormally. For the codes in
    /// the list below, it first sets disableAutoReconnect, so the SrvDisconnect call that follows
    /// does not reconnect.
    /// </summary>
    private void SendProtocolError(ushort code)
    {
      // посылка ошибки протокола
      mChatNetworkErrorMessage mc1 = new mChatNetworkErrorMessage();
      mc1.status = mChatNetworkStatus.ProtocolError;
      mc1.ErrorString = bindata.IntToHex(code);
      mc1.protocol = "ICQ";
      Global.NotifyQueue.onNetworkError(mc1);
      if (code == 0x01 | code == 0x04 | code == 0x05 | code == 0x07 | code == 0x08 | code == 0x09 | 
          code == 0x11 | code == 0x18 | code == 0x1d | code == 0x22) disableAutoReconnect = true;
      SrvDisconnect(false);
    }
    /// <summary>
    /// idata[2] carries the reason: SendStatus passes 0, an abnormal SrvDisconnect with no code
    /// passes 1, and the connect timeout passes 2.
    /// </summary>
    private void SendProtocolOnlineStatus(mChatProtocolStatus status, int code)
    {
      mChatProtocolStatusMessage mc1 = new mChatProtocolStatusMessage();
      mc1.status = mChatProtocolState.OnlineStatus;
      mc1.data = status;
      mc1.idata[0] = this.pck_counter;
      mc1.idata[1] = this.KA_downcounter;
      mc1.idata[2] = code;
      mc1.protocol = "ICQ";
      Global.NotifyQueue.onProtocolNotify(mc1);
    }
    /// <summary>
    /// With normal true, only the connection and the receiver state are reset. With normal false,
    /// Offline is reported with code[0] (1 if no code is given), and with auto reconnect on, a new
    /// Connect starts.
    /// </summary>
    public void SrvDisconnect(bool normal, params int[] code) 
    { 
      // отключение соединения с сервером
      // the socket is let go before it is closed, so the receive that the close ends is taken
      // for one on a socket given up (receiveSrvCallback) and does not count as an error
      Socket s0 = this.ss;
      this.ss = null;
      try 
      {
        if (s0 != null)
          if (s0.Connected == true)
          {
            s0.Shutdown(System.Net.Sockets.SocketShutdown.Both); 
            s0.Close();
            if (s0.Connected == true) 
              ConfigParser.Instance.Log("Winsock error: "+Convert.ToString(Marshal.GetLastWin32Error()));
          }
          else
          {
            s0.Close();
            if (s0.Connected == true) 
              ConfigParser.Instance.Log("Winsock error: "+Convert.ToString(Marshal.GetLastWin32Error()));
          }
       } 
       catch
       {}
      // Puts the receiver back to expecting a header from the login server, so the next Connect
      // runs the whole login again.
      isHDR = true;
      this.recvBytes = 0;
      isAuthServer = true;
      this.isReconnectToMainServer = false;
      this.ss = null;
      this.isOnline = false;
      this.isConnecting = false;

      last_status = mChatProtocolStatus.Offline;
      // isConnecting was cleared above, so the Connect call below is not blocked by it. That
      // Connect runs on the caller's thread, which may be a socket callback thread or the timer.
      if (normal == false)
      {
        lastReconnectStatus = this.disableAutoReconnect;
        if (code.Length > 0) SendProtocolOnlineStatus(last_status,code[0]); else SendProtocolOnlineStatus(last_status,1);
        if (this.settings_autoReconnect == true)
          if (this.disableAutoReconnect == false)
          {
            Connect();
            // Makes the next login keep settings_autostatus_set instead of resetting it to Online.
            if (this.settings_autostatus_set != mChatProtocolStatus.Online) this.settings_changestatus = true;
          }
          else
          {
            // The flag is used up here, so only this one reconnect is skipped.
            this.disableAutoReconnect = false;
          }          
        else
          this.disableAutoReconnect = false;
      }
    }
    /// <summary>
    /// When a socket already exists, this only disconnects quietly and returns, so a second call is
    /// needed to connect again. When there is no socket, it resets the counters and starts an
    /// asynchronous connect, directly or through the proxy.
    /// </summary>
    public void Connect()
    {
      // подключение
      if (this.isConnecting == true) return;
      // Gives the keep-alive a full interval from the start.
      this.KA_downcounter = this.settings_KA_interval;
      if (this.ss != null)
        // if already connected
        this.SrvDisconnect(true);
      else
      {
        if (this.loginUIN == "" & this.loginPass == "") return;
        // An empty UIN ends the call with no notice and no connection attempt.
        if (this.loginUIN == "") return;
        // if disconnected
        mChatProtocolStatusMessage mco = new mChatProtocolStatusMessage();
        mco.status = mChatProtocolState.Message;
        mco.message = "[plug.icq]connecting";
        mco.protocol = "ICQ";
        Global.NotifyQueue.onProtocolNotify(mco);
        // The packet and idle counters restart at zero, so the timer's connect timeout counts from
        // this attempt.
        pck_counter  = 0;
        errorCnt  = 1;
        pck_counter1 = 0;
        last_pck_time = 0;
        last_pck_counter = 0;
        if (this.settings_connectviaproxy==true)
        {
          // Through a proxy the target is still the login server. The proxy callbacks set ss and
          // start the FLAP reading themselves.
          if (settings_proxytype.ToLower() =="socks5") ConnectViaSocksProxy(this.loginServer, Convert.ToInt32(this.loginPort));
          if (settings_proxytype.ToLower() =="http") ConnectViaHTTPProxy(this.loginServer, Convert.ToInt32(this.loginPort));
          this.isConnecting = true;
        }
        else
        {
          IPHostEntry IpHost = null;
          IPEndPoint epHost = null;
          try
          {
            IpHost = Dns.Resolve(this.loginServer);
            // The first resolved address is used.
            epHost = new IPEndPoint(IpHost.AddressList[0], Convert.ToInt32(this.loginPort));
          }
          catch
          {
            // isConnecting stays false here, so a later Connect can start at once.
            this.disableAutoReconnect = true;
            SendNetworkError(); // ошибка сети
            return;
          }
          // Создание экземпляра сокета для соединения с хостом.

          // Message sending via socket is implemented using BeginSend
          // and EndSend...
          // set before the connect starts: a refused connect calls back at once and resets it
          this.isConnecting = true;
          try
          {
            Socket s = new Socket (epHost.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // connectSrvCallback completes the connect. Errors while creating the socket are
            // swallowed, which leaves isConnecting true until the timer's timeout disconnects with
            // code 2.
            s.BeginConnect (epHost, new AsyncCallback (connectSrvCallback), s);
          } 
          catch
          {
          }
        
        }
      }
    }
    /// <summary>
    /// Serves both the login server and the main server. After a successful connect, it sets ss and
    /// asks for the first 6 header bytes. A socket that did not connect goes to ConnectFailed.
    /// </summary>
    private void connectSrvCallback(IAsyncResult ar)
    {
      // сработал если соединение с сервером установлено
      if (this.isReconnectToMainServer == true)
        this.isReconnectToMainServer = false;
      ConfigParser.Instance.Log("#Connected. Start receiving");
      Socket s = (Socket) ar.AsyncState;
      StateObject so = new StateObject();
      so.s = s;
      // ss must be set before the first receive, or receiveSrvCallback's identity check would drop
      // the data.
      this.ss = s;       
      // читаем данные
        // читаем 6 байт
      if (s.Connected == true)
      s.BeginReceive(so.buffer,0,6,0,new AsyncCallback(receiveSrvCallback), so);
      else 
      {
        this.ss = null;
        ConnectFailed(s);
        return;
      }
    }
    /// <summary>
    /// Works as a small state machine. In the header phase it collects 6 bytes at the start of the
    /// buffer. In the body phase it reads at most the remaining needBytes at a time into the start
    /// of the buffer and appends each chunk to so.pck. When the body is complete it queues it,
    /// starts the next header read and calls Process.
    /// </summary>
    private void receiveSrvCallback(IAsyncResult ar)
    {
      // сработал если пришли данные от сервера
      if (this.isReconnectToMainServer == true) return;
      StateObject so = (StateObject) ar.AsyncState;
      Socket s = so.s;
      // a receive left on a socket already given up (the login server's, or one before a
      // reconnect) ends here, so that it does not touch the current connection
      if (s != this.ss) return;
      int bytes = 0;
      try 
      {
        if (s.Connected == true)
        bytes = s.EndReceive(ar);
        else
        {
          s.Close();
          return;
        }
      } catch (Exception e)
      {
        ConfigParser.Instance.ALog("! Recv exception[230] : "+e.Message);
        // See errorCnt for the count. No new receive is started on this path.
        if (this.errorCnt<=0) this.SrvDisconnect(false);
        this.errorCnt--;
        return;
      }
      // A zero-byte read is treated as the peer closing the connection, except in the body phase
      // of a frame whose length is 0.
      if (bytes == 0 & (isHDR==true | needBytes > 0))
      {
        // nothing more comes: the server closed the connection
        ConfigParser.Instance.ALog("! server closed the connection");
        this.SrvDisconnect(false);
        return;
      }
      if (isHDR==true)
      {
        // the 6 header bytes may come in parts: the rest is read in after those already here
        this.recvBytes = this.recvBytes + bytes;
        if (this.recvBytes < 6)
        {
          try
          {
            // Each read asks only for the bytes still missing, for example 2 more after a read of
            // 4, and appends them after those already in the buffer.
            s.BeginReceive(so.buffer,this.recvBytes,6-this.recvBytes,0,new AsyncCallback(receiveSrvCallback), so);
          }
          catch
          {
            SrvDisconnect(false);
          }
          return;
        }
        // Example: a header 2A 02 00 05 00 0A gives needBytes = 0*256 + 10 = 10.
        needBytes = so.buffer[4]*256+so.buffer[5];
        if (ConfigParser.Instance.settings_WriteDebugLog==true) 
        {
          ConfigParser.Instance.Log("Recv FLAP:");
          bindata.LogBufferInHex(so.buffer,6);
        }
        this.recvBytes = 0;

        isHDR = false;
        // buffer[1] is the FLAP channel. On the main server a channel-4 frame is taken as a
        // sign-off caused by a login from elsewhere, and no further receive is started.
        if (so.buffer[1] == 0x04 & this.isAuthServer == false)
        {
          ConfigParser.Instance.ALog("! server error : enter from other computer, disconnect");
          this.SrvDisconnect(false);
        }
        else
        {
          int toRecv = needBytes;
          if (toRecv > 65536) toRecv = 65536;
          // so.pck collects this frame's body; every chunk is copied out of the shared buffer
          // before the next read reuses it.
          so.pck = new MemoryStream();
          try 
          {
          s.BeginReceive(so.buffer,0,toRecv,0,new AsyncCallback(receiveSrvCallback), so); 
          }
          catch (Exception e)
          {
            ConfigParser.Instance.ALog("! error in receiving. disconnecting[294] "+e.Message);
            this.SrvDisconnect(false);
          }
        }
      }
      else
      {
        // считали часть пакета
        this.recvBytes = this.recvBytes + bytes;
        // Example with needBytes 10: a read of 4 is stored and the next read asks for 6. Reading
        // no more than the rest keeps the following frame's header out of this body.
        if (needBytes>0 & this.recvBytes < needBytes)
        {
          so.pck.Write(so.buffer,0,bytes);
          if (ConfigParser.Instance.settings_WriteDebugLog==true) 
          {
            ConfigParser.Instance.Log("FLAP BODY. BR="+bytes.ToString());
            bindata.LogBufferInHex(so.buffer,bytes);
          }
          try
          {
            int tor = needBytes - recvBytes;
            if (tor > 65536) tor = 65536;
            s.BeginReceive(so.buffer,0,tor,0,new AsyncCallback(receiveSrvCallback), so);
          } catch (Exception e)
          {
            ConfigParser.Instance.ALog("! error in receiving. disconnecting[323] "+e.Message);
            this.SrvDisconnect(false);
          }
        }
        else
        {
          // The state is reset before the next header read, so the completion of that read finds
          // the receiver in the header phase.
          this.isHDR = true;
          this.recvBytes = 0;
          MemoryStream pck = new MemoryStream();
          so.pck.Write(so.buffer,0,bytes);
          this.pck_counter++;
          SendTick();
          if (ConfigParser.Instance.settings_WriteDebugLog==true) 
          {
            ConfigParser.Instance.Log("FLAP BODY. BR="+bytes.ToString());
            bindata.LogBufferInHex(so.buffer,bytes);
            WritePackToLog(so.pck,true);
          }
          // The body goes to PStack under its lock, and so.pck is dropped so the next frame starts
          // a new stream.
          lock (this.PStack) PStack.Enqueue(so.pck);
          so.pck = null;
          try
          {
            // The next header read starts before Process runs, so reading goes on while this
            // thread handles the packet.
            s.BeginReceive(so.buffer,0,6,0,new AsyncCallback(receiveSrvCallback), so);
          }
          catch
          {
            SrvDisconnect(false); 
            return;
          }          
          this.Process();
        }
      }
    }
    /// <summary>
    /// Example file names are in_05.pck for packet 5 and out_12.pck for packet 12; only counts
    /// below 10 get a leading zero. The dump goes to the application path, and file errors are
    /// ignored.
    /// </summary>
    public void WritePackToLog(MemoryStream pck, bool direct)
    {
      string fname = this.pck_counter.ToString()+".pck";
      if (this.pck_counter<10)  fname = "0"+fname; 
      if (direct) fname = "in_"+fname; else fname = "out_"+fname;
      fname = ConfigParser.Instance.settings_apppath + fname;
      try
      {
        FileStream fs = new FileStream(fname,FileMode.OpenOrCreate, FileAccess.Write);
        fs.Write(pck.GetBuffer(),0,(int)pck.Length);
        fs.Close();
      }
      catch
      {}
    }
    /// <summary>
    /// A failed send closes the connection abnormally. Success or failure, the next queued packet
    /// is then tried.
    /// </summary>
    private void sendSrvCallback(IAsyncResult ar)
    {
      MemoryStream pck = (MemoryStream) ar.AsyncState;
      try
      {
        int data = ss.EndSend(ar);
      } catch (Exception e)
      {
        ConfigParser.Instance.Log(e.Message);
        this.SrvDisconnect(false);
      }
      // посылаем остальные пакеты (костыль)
      ProcessOutQueue();
    }
    /// <summary>
    /// The size must be written by CloseFLAP before the packet is queued. PSEQ advances only here,
    /// so the packet keeps the number CreateFLAP gave it.
    /// </summary>
    public void PacketSend(System.IO.MemoryStream pck)
    {
      this.CloseFLAP(pck);
      try
      {
        lock (this.OutStack)
        {
          OutStack.Enqueue(pck);
          this.PSEQ++;
        }
      }
      catch
      {
        SrvDisconnect(false);
      }
      ProcessOutQueue();
    }
    /// <summary>
    /// A packet taken from the queue is sent only if the handlers left it at position 0 and the
    /// socket exists and is connected. Otherwise it is dropped, not queued again. The whole stream
    /// buffer up to Length is sent, with the stream as the send's state.
    /// </summary>
    private void ProcessOutQueue()
    {
      MemoryStream pck;
      lock (this.OutStack)
      {
        if (OutStack.Count==0) return;
        pck = (MemoryStream) OutStack.Dequeue();
      }
      this.pck_counter++;
      SendTick();
      // Rewound because CloseFLAP left the position at offset 6.
      pck.Seek(0,SeekOrigin.Begin);
      if (this.OnSendPacket!=null)
        foreach (mChatEvent me in OnSendPacket.GetInvocationList())
        {
          pck.Seek(0,SeekOrigin.Begin);
          me(pck);
        }
      if (pck.Position != 0) return;
      if (this.ss==null) return;
      if (this.ss.Connected==true)
      {
        try
        {
        if (ConfigParser.Instance.settings_WriteDebugLog==true)
        {
          ConfigParser.Instance.Log("OUT Packet Length:"+pck.Length.ToString());
          bindata.LogBufferInHex(pck.GetBuffer(),(int)pck.Length);
        }
        ss.BeginSend(pck.GetBuffer(), 0, (int) pck.Length, SocketFlags.None,  new AsyncCallback (sendSrvCallback), pck);
        } 
        catch
        { }
      }
    }   


    /// <summary>
    /// Sends a bare SNAC of family 1, subtype 0x0e on channel 2. tmr_Tick calls it when the
    /// keep-alive countdown reaches zero.
    /// </summary>
    public void SendKeepAlive()
    {
      MemoryStream pck = new MemoryStream();
      pck = CreateFLAP(0x02);
      SNACAppend(pck, 0x0001, 0x0e);
      PacketSend(pck);
    }

    /// <summary>
    /// Truncates the password to 16 characters and returns, as a decimal string, the sum over each
    /// byte index j of pass_1[j]*pass_f1[j] + pass_2[j]*pass_f2[j]. The loop runs over the length
    /// of pass_1, which comes from the first 8 characters at most.
    /// </summary>
    public string Calc_IPass(string userpass)
    {
      if (userpass.Length>16) userpass = userpass.Substring(0,16);
      byte[] pass_1 = Calc_Pass(userpass);
      byte[] pass_f1 = new byte[0x10] {0xE3,0x62,0x56,0xA0,0x51,0x12,0xBA,0x4F,0x3D,0xCD,0xEA,0xC9,0xAD,0x0D,0x3F,0xC7};
      byte[] pass_f2 = new byte[0x10] {0xF3,0x26,0x81,0xC4,0x39,0x86,0xDB,0x92,0x71,0xA3,0xB9,0xE6,0x53,0x7A,0x95,0x7C};

      byte[] pass_2 = Calc_Pass(userpass,pass_f1);

      long res = 0;

      for (int j=0; j!= pass_1.Length;j++)
      {
        res = res + pass_1[j] * pass_f1[j] + pass_2[j] * pass_f2[j];
      }
      return res.ToString();
    }
    /// <summary>
    /// Converts the password to the configured code page and XORs byte i with pass_tab[i] for each
    /// character index. This assumes one byte per character, and pass_tab must be at least as long
    /// as the string.
    /// </summary>
    private byte[] Calc_Pass(string Pass_IN, byte[] pass_tab)
    {
      // шифрование пароля
      byte[] res = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),System.Text.Encoding.Unicode.GetBytes(Pass_IN));
      int i = 0;
      for ( i=0; i < Pass_IN.Length; i++ )
      {
        byte a = res[i];
        byte b = pass_tab[i];
        // допускаем перезалив
        checked
        {
          unchecked      
          {
            uint uia = (uint)a;
            uint uib = (uint)b;
            // The XOR of two values between 0 and 255 stays between 0 and 255, so the cast back to
            // byte keeps the value.
            uint uir = uia ^ uib;
            a = (byte)uir;
          }
        }
        res[i] = a;
      }
      return res;
    }
    /// <summary>
    /// Used for login TLV 2. Only the first 8 characters are used, so a 10-character password gives
    /// the same bytes as its first 8 characters, each XORed with the table entry at the same index.
    /// </summary>
    private byte[] Calc_Pass(string Pass_IN)
    {
      // шифрование пароля
      byte[] pass_tab = new byte[0x10] {0xF3,0x26,0x81,0xC4,0x39,0x86,0xDB,0x92,0x71,0xA3,0xB9,0xE6,0x53,0x7A,0x95,0x7C};
      string Pass_copy = Pass_IN;
      if (Pass_copy.Length>8) Pass_copy = Pass_copy.Substring(0,8);
      byte[] res = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode.GetBytes(Pass_copy));
      int i = 0;
      for ( i=0; i < Pass_copy.Length; i++ )
      {
        byte a = res[i];
        byte b = pass_tab[i];
        // допускаем перезалив
        checked
        {
          unchecked      
          {
            uint uia = (uint)a;
            uint uib = (uint)b;
            uint uir = uia ^ uib;
            a = (byte)uir;
          }
        }
        res[i] = a;
      }
      return res;
    }
    /// <summary>
    /// Returns a stream holding the 6-byte header: 0x2A, the channel, the current PSEQ and a size
    /// of 0 that CloseFLAP fills in later. The position is at the end, ready for the SNAC.
    /// </summary>
    public MemoryStream CreateFLAP(byte channel_id)
    {
      // создание байтового потока для пакета FLAP
      MemoryStream pck = new MemoryStream();
      pck.WriteByte(0x2A); // '*'
      pck.WriteByte(channel_id); 

      bindata.WriteWord(pck,this.PSEQ); // sequence - order of packets
      bindata.WriteWord(pck,0x0); // size
      return pck;
    }
    /// <summary>
    /// Writes a 10-byte SNAC header: family, subtype, flags 0, then the 4-byte request id as two
    /// words, a random value from 0 to 254 (Next excludes 0xff) followed by the subtype.
    /// </summary>
    private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype)
    {
      // создание заголовка SNAC
      bindata.WriteWord(pck,Family); // family
      bindata.WriteWord(pck,Subtype); // subtype
      bindata.WriteWord(pck,0x0000); // flag 0
      Random RandomGen = new Random();
      ushort requestid = (ushort) RandomGen.Next(0xff); 
      bindata.WriteWord(pck,requestid); // request id
      bindata.WriteWord(pck,Subtype); // flag2  
    }
    /// <summary>
    /// Takes the flags and a full 32-bit request id. SendAuthReply uses it to return the id the
    /// server sent.
    /// </summary>
    private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype, ushort flags, int requestID)
    {
      // создание заголовка SNAC
      bindata.WriteWord(pck,Family); // family
      bindata.WriteWord(pck,Subtype); // subtype
      bindata.WriteWord(pck,flags); // flags
      bindata.WriteDWord(pck, (long)requestID); //request id
    }
    /// <summary>
    /// Size = total length minus the 6-byte header. For example, a 10-byte SNAC plus 4 data bytes
    /// gives Length 20 and size 14. The position is left at offset 6.
    /// </summary>
    private void CloseFLAP(MemoryStream pck)
    {
      // закрытие байтового потока для пакета FLAP
      ushort size = (ushort) (pck.Length - 6);
      pck.Seek(4,SeekOrigin.Begin);
      bindata.WriteWord(pck, size); // size
    }
    /// <summary>
    /// Writes type, length and value. The cast takes the length modulo 65536.
    /// </summary>
    private void TLVAdd(MemoryStream pck, ushort T, byte[] Value)
    {
      bindata.WriteWord(pck,T);
      ushort vlen = (ushort) Value.Length;
      bindata.WriteWord(pck,vlen);
      pck.Write(Value, 0, vlen);
    }
    /// <summary>
    /// Always a 2-byte value.
    /// </summary>
    private void TLVAdd(MemoryStream pck, ushort T, ushort Value)
    {
      bindata.WriteWord(pck, T);
      bindata.WriteWord(pck, 0x02);
      bindata.WriteWord(pck, Value);
    }
    /// <summary>
    /// Writes the value as a high word then a low word. For example, 0x55 gives 0x0000 then 0x0055,
    /// and 0xFFFFFFFF gives 0xFFFF then 0xFFFF.
    /// </summary>
    private void TLVAddDWord(MemoryStream pck, ushort T, uint Value)
    {
      bindata.WriteWord(pck, T);
      bindata.WriteWord(pck, 0x04);
      ushort hi = (ushort) (Value/0x10000);
      ushort lo = (ushort) (Value - hi * 0x10000);
      bindata.WriteWord(pck, hi);
      bindata.WriteWord(pck, lo);
    }
    private void TLVAdd(MemoryStream pck, ushort T, string Value)
    {
      bindata.WriteWord(pck,T);
      // The length is the character count, and the ASCII bytes have one byte per character (other
      // characters become '?'), so the length matches the bytes written.
      ushort vlen = (ushort) Value.Length;
      bindata.WriteWord(pck,vlen);
      byte[] bvalue = System.Text.Encoding.ASCII.GetBytes(Value);
      pck.Write(bvalue,0,vlen);
    }
    /// <summary>
    /// Reads the type, the length and that many bytes as ASCII. It returns the type and leaves the
    /// stream just past the value.
    /// </summary>
    private ushort TLVRead(MemoryStream pck, ref String Value)
    {
      ushort T = bindata.ReadWord(pck);
      ushort L = bindata.ReadWord(pck);
      byte[] bvalue = new byte[L];
      pck.Read(bvalue,0,L);
      Value = System.Text.Encoding.ASCII.GetString(bvalue,0,L);
      return T;
    }
    private ushort TLVRead(MemoryStream pck, ref byte[] Value)
    {
      ushort T = bindata.ReadWord(pck);
      ushort L = bindata.ReadWord(pck);
      // Copies at most Value.Length bytes and skips the rest, so the stream stays at the next TLV.
      // Bytes of Value past L keep their earlier contents.
      int n = Math.Min((int)L, Value.Length);
      pck.Read(Value,0,n);
      if (L > n) pck.Seek(L - n, SeekOrigin.Current);
      return T;
    }
    /// <summary>
    /// Walks TLVs from the current position. On a match it returns true with the stream just after
    /// the type word, so the caller reads the length next. Otherwise it gives up after tlvcount
    /// TLVs; a count of 1 checks only one TLV.
    /// </summary>
    private bool SeekTLV(MemoryStream pck, ushort num, ushort tlvcount)
    {
      ushort t = 0;
      ushort l = 0;
      ushort ToR = tlvcount;
      do
      {
        t = bindata.ReadWord(pck);
        if (t == num) return true;        
        l = bindata.ReadWord(pck);
        pck.Seek(l,SeekOrigin.Current);
        ToR--;
        if (ToR == 0) { return false; };
      }
      while(true);
    }
    public void SendMessage(string uin, string msg)
    {
      SendMessage(uin, msg, false);
    }
    /// <summary>
    /// Builds a channel-1 message SNAC (4,6) by hand, with a fixed request id and a fixed 8-byte
    /// block. Nothing is sent while offline, without a connected socket, or for an empty text.
    /// </summary>
    public void SendMessage(string uin, string msg, bool unicode)
    { // посылка сообщения

      if (this.isOnline==false) return;
      if (this.ss == null) return;
      if (this.ss.Connected == false) return;
      if (msg=="") return;
      
      MemoryStream pck = CreateFLAP(0x02);
      bindata.WriteDWord(pck,0x00040006);
      bindata.WriteWord(pck,0x0000);
      bindata.WriteDWord(pck,0x00AD0006);
      bindata.WriteDWord(pck,0x53DE5375);
      bindata.WriteDWord(pck,0x1614BB50);
      bindata.WriteWord(pck,0x0001);
      // recepient uin
      bindata.WriteString(pck,uin);
      // TLV 2 holds the message fragments.
      bindata.WriteWord(pck,2); 

      // conversion from Unicode to codepage (or UCS-2, charset 2)
      byte[] tpt = unicode ? System.Text.Encoding.BigEndianUnicode.GetBytes(msg) : System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),System.Text.Encoding.Unicode.GetBytes(msg));      
      // 13 covers the fixed fragment bytes (05 01 00 01 01 and 01 01, 7 bytes), the text length
      // word (2) and the charset DWORD (4). For example, "hi" in the code page gives 2 bytes, so
      // this TLV length is 15 and the text block length is 6. As UCS-2, "hi" gives 4 bytes, so 17
      // and 8.
      ushort plen = (ushort) (tpt.Length + 13);

      bindata.WriteWord(pck, plen);

      bindata.WriteDWord(pck, 0x05010001);
      bindata.WriteWord(pck, 0x0101);
      pck.WriteByte(0x01);

      bindata.WriteWord(pck, (ushort) (tpt.Length + 4));
      // Charset 2 marks big-endian UCS-2, and 0 marks the code page. RecvMsg_Channel1 decodes the
      // same values.
      bindata.WriteDWord(pck, unicode ? 0x00020000 : 0x00);
      pck.Write(tpt, 0, tpt.Length);

      // An empty TLV 0x0006 ends the SNAC.
      bindata.WriteDWord(pck, 0x00060000);
      PacketSend(pck);
      if (this.pck_counter1!=-1) this.pck_counter1++;
    }
    public void Process()
    {
      // receive callbacks run on pool threads: one at a time takes the packets, in their order
      lock (this.PStack)
      {
        if (this.busy == true) return;
        busy = true;
        if (PStack.Count>0)
        {
          // Each stream is closed after handling, so handlers must not keep a reference to it.
          MemoryStream pck = (MemoryStream) PStack.Dequeue();
          pck.Seek(0,SeekOrigin.Begin);
          if (isAuthServer==true)
          {
            ConfigParser.Instance.Log("<Auth packet "+this.pck_counter.ToString());
            this.AuthPacket(pck);
          }
          else 
          {
            ConfigParser.Instance.Log("<work packet "+this.pck_counter.ToString());
            if (this.OnIncomingPacket!=null) foreach (mChatEvent me in OnIncomingPacket.GetInvocationList())
            {
              pck.Seek(0,SeekOrigin.Begin);
              me(pck);
            }
            if (pck.Position == 0) this.WorkPacket(pck);
          }
        pck.Close();
        }
        SendTick();
        busy = false;
        // Remaining packets are handled by a recursive call, one packet per level.
        if (PStack.Count>0) this.Process();
      }
    }
    /// <summary>
    /// Two cases. A 4-byte body 00 00 00 01 from the login server is answered with the channel-1
    /// login packet. Any other body is the login reply: either an error in TLV 8, or the main
    /// server's host:port and the cookie.
    /// </summary>
    public void AuthPacket(MemoryStream pck)
    {
      if (pck.Length == 4) 
      {
        byte[] idata = new byte[4];
        pck.Read(idata,0,4);
        if (idata[0]==0 & idata[1] == 0 & idata[2] == 0 & idata[3] == 1)
        {
          // send ImICQData
          SendProtocolStatus("[plug.icq]senduserdata");
          
          // send ImICQUser
          PSEQ = 0x1234;

          // PSEQ 0x1234 is written here and raised to 0x1235, and PacketSend raises it again, so
          // the next packet uses 0x1236.
          MemoryStream rpck = new MemoryStream();
          // Create Flap header
          rpck.WriteByte(0x2A); // '*'
          rpck.WriteByte(0x01); 
          bindata.WriteWord(rpck,this.PSEQ); // sequence - order of packets
          PSEQ++;
          bindata.WriteWord(rpck,0x0); // size

          rpck.WriteByte(0x00);
          rpck.WriteByte(0x00);
          rpck.WriteByte(0x00);
          rpck.WriteByte(0x01);

          TLVAdd(rpck,1,this.loginUIN);
          // The password as XORed by Calc_Pass, truncated to 8 characters.
          TLVAdd(rpck,2,Calc_Pass(loginPass));
          TLVAdd(rpck,3,"mChat 2.x");
          // The TLVs from here on are fixed client identification values.
          TLVAdd(rpck,0x16,(ushort) 0x010A); // cid
          TLVAdd(rpck,0x17,(ushort)0x04);
          TLVAdd(rpck,0x18,(ushort)0x1f);
          TLVAdd(rpck,0x19,(ushort)0x01);
          TLVAdd(rpck,0x1A,(ushort)0xC47);
          TLVAddDWord(rpck,0x14,(uint)0x55);
          TLVAdd(rpck,0x0f,"en");
          TLVAdd(rpck,0x0e,"us");
          // close flap
          ushort bsize = (ushort) (rpck.Length - 6);
          rpck.Seek(4,SeekOrigin.Begin);
          bindata.WriteWord(rpck, bsize); // size
          this.PacketSend(rpck);
        }
      }
      else
      {
        string uin="";
        ushort T = this.TLVRead(pck, ref uin);
        ushort L;
        ushort t;
        MemoryStream rpck;
        // The reply is used only when its first TLV is the UIN (type 1) that matches loginUIN.
        if (T==0x01 & uin==this.loginUIN)
        { // UIN
          T = this.TLVRead(pck, ref uin);
          if (T==0x08)
          {
            // TLVRead consumed TLV 8 as a string. Stepping back 2 bytes reads the last two bytes
            // of its value as the error code.
            pck.Seek(-2,SeekOrigin.Current);
            t = bindata.ReadWord(pck);
            this.SendProtocolError(t);
          }
          else
          {
            // The second TLV, read into uin, held "host:port" for the main server. The third is
            // the cookie.
            T = this.TLVRead(pck, ref cookie);
            if (T==0x08)
            {
              pck.Seek(-2,SeekOrigin.Current);
              L = bindata.ReadWord(pck);
              this.SendProtocolError(L);
            }
            else
            {
            // end of connection
            this.SendProtocolStatus("[plug.icq]reconnect");
            // An empty channel-4 frame is sent synchronously on the login socket before that
            // socket is closed. ss still points to it until the new connect succeeds, and
            // isReconnectToMainServer keeps its pending receive from acting.
            rpck = new MemoryStream();
            rpck.WriteByte(0x2A); // '*'
            rpck.WriteByte(0x04); 
            bindata.WriteWord(rpck,PSEQ); // sequence - order of packets
            PSEQ++;
            bindata.WriteWord(rpck,0x0); // size
            this.CloseFLAP(rpck);
            try
            {
              ss.Send(rpck.GetBuffer(), 0, (int)rpck.Length, 0);
              ss.Shutdown(System.Net.Sockets.SocketShutdown.Both);
              ss.Close();
            }
            catch {}
            // From here on, Process sends packets to WorkPacket.
            this.isAuthServer = false;
            // For example, "host:5190" gives the address "host" in us[0] and the port 5190 in
            // us[1].
            string[] us = uin.Split(':');
            this.isReconnectToMainServer = true;
            string saddr = us[0];
            int    iport = Convert.ToInt32(us[1]);
            if (this.settings_connectviaproxy==true)
            {
              if (settings_proxytype.ToLower() =="socks5") ConnectViaSocksProxy(us[0], iport);
              if (settings_proxytype.ToLower() =="http") ConnectViaHTTPProxy(us[0], iport);
            }
            else
            {
              // In the direct path the host part is parsed as a numeric IP address.
              IPAddress ipa = IPAddress.Parse(saddr);

              IPEndPoint epHost = new IPEndPoint(ipa, Convert.ToInt32(us[1]));

              // Создание экземпляра сокета для соединения с хостом.
              Socket s = new Socket (epHost.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

              // Message sending via socket is implemented using BeginSend
              // and EndSend...
              s.BeginConnect (epHost, new AsyncCallback (connectSrvCallback), s);
            }
            }
          }
        }
        else
        if (T==0x08)
        {
          // An error TLV that comes first is read in the same way as above.
          pck.Seek(-2,SeekOrigin.Current);
          ushort l = bindata.ReadWord(pck);
          this.SendProtocolError(l);
        }
      }
    }
    /// <summary>
    /// Any packet restarts the keep-alive wait. A 4-byte body is the main server's greeting and is
    /// answered with 00 00 00 01 and the cookie in TLV 6. Any other body is a SNAC, dispatched by
    /// family and subtype.
    /// </summary>
    public void WorkPacket(MemoryStream pck)
    {
      if (this.settings_SendKA == true)
      {
        this.KA_downcounter = this.settings_KA_interval;
        this.Send_KA_OK = false;
      }
      MemoryStream rpck = null; 
      if (pck.Length==4)
      {
        // start connection

        rpck = this.CreateFLAP(0x01);
        bindata.WriteWord(rpck,0x0);
        bindata.WriteWord(rpck,0x01);
        this.TLVAdd(rpck,0x06,cookie);
        this.PacketSend(rpck);
      }
      else
      {
        ushort GroupID = bindata.ReadWord(pck);
        ushort EventID = bindata.ReadWord(pck);
        ConfigParser.Instance.Log("<incoming SNAC ["+bindata.IntToHex(GroupID)+","+bindata.IntToHex(EventID)+"]");
        // Skips the flags word and the 4-byte request id, so the handlers start at the SNAC data.
        pck.Seek(6,SeekOrigin.Current);
        if (GroupID == 0x01 && EventID == 0x03)
        {
          // Starts the handshake that Reply_0001_0007 and Reply_0009_0003 continue as the server
          // answers.
          this.Reply_0001_0003();
        }
        else if (GroupID == 0x01 & EventID == 0x18) 
        // service configuration
        {
          rpck = this.CreateFLAP(0x02);
          this.SNACAppend(rpck, 0x01, 0x06);
          this.PacketSend(rpck);
        }
        else if (GroupID == 0x01 & EventID == 0x07)
        {
          this.Reply_0001_0007();
        }
        else if (GroupID == 0x01 & EventID == 0x0f)
        {
          ConfigParser.Instance.Log("<WorkPacket:< Personal Information");
        }
        else if (GroupID == 0x02 & EventID == 0x03)
        {
          ConfigParser.Instance.Log("<WorkPacket:< Rights for location service");
        }
        // Packet [0003,0003]
        else if (GroupID == 0x03 & EventID == 0x03)
        {
          ConfigParser.Instance.Log("WorkPacket:< Rights for buddy list");
        }
        // Packet [0004,0005]
        else if (GroupID == 0x04 & EventID == 0x05)
        {
          ConfigParser.Instance.Log("<WorkPacket:< Rights for ICMB");
        }
        else if (GroupID == 0x09 & EventID == 0x03)
        {
          this.Reply_0009_0003();
        }
        else if (GroupID == 0x04 & EventID == 0x07)
        {
          RecvMsg(pck);
        }
        else if (GroupID == 0x15 & EventID == 0x03)
        {
          RecvOfflineMsg(pck);
        }
        else if (GroupID == 0x03 & EventID == 0x0B)
        {
          SetStatusOnline(pck);
        }
        else if (GroupID == 0x03 & EventID == 0x0C)
        {
          SetStatusOffline(pck);
        }
        else if (GroupID == 0x04 & EventID == 0x0a)
        {
          MessageUnDelivery(pck);
        }
        else if (GroupID == 0x13 & EventID == 0x06)
        {
          ParseServerList(pck);
        }
        else if (GroupID == 0x13 & EventID == 0x0B)
        {
          ParseAuthReply(pck);
        }
        else if (GroupID == 0x15 & EventID == 0x01)
        {
          // The first data word is reported as the server's error code.
          ushort ErrorCode = bindata.ReadWord(pck);
          mChatNetworkErrorMessage mce1 = new mChatNetworkErrorMessage();
          mce1.status = mChatNetworkStatus.ServerError;
          mce1.ErrorCode = ErrorCode;
          mce1.protocol = "ICQ";
          // выслать сообщение
          Global.NotifyQueue.onNetworkError(mce1);
        }
        else
        {
          ConfigParser.Instance.Log("!packet unrecognized");
          pck.Seek(0,SeekOrigin.Begin);
          // Save not processed packet            
          string fname = this.pck_counter.ToString()+"_unknown.pck";
          
          fname = "in_"+fname;
          // The unrecognised packet, rewound to its start, is saved in the log folder under a name
          // built from the packet count.
          fname = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_LogPath)+fname;
          try
          {
            FileStream fs = new FileStream(fname,FileMode.OpenOrCreate, FileAccess.Write);
            fs.Write(pck.GetBuffer(),0,(int)pck.Length);
            fs.Close();
          }
          catch
          {}
        }
      }
    }
   /// <summary>
   /// Sends SNAC (1,0x17) with eight family/version pairs; for example, 0x00010003 is family 1,
   /// version 3.
   /// </summary>
   private void Reply_0001_0003()
   { // login
      MemoryStream rpck = null; 
      // send status event
      this.SendProtocolStatus("[plug.icq]setparams");

      // send version protocols
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x01, 0x17);
      bindata.WriteDWord(rpck,0x00010003);
      bindata.WriteDWord(rpck,0x00020001);
      bindata.WriteDWord(rpck,0x00030001);
      bindata.WriteDWord(rpck,0x00150001);
      bindata.WriteDWord(rpck,0x00040001);
      bindata.WriteDWord(rpck,0x00060001);
      bindata.WriteDWord(rpck,0x00090001);
      bindata.WriteDWord(rpck,0x000A0001);                
      this.PacketSend(rpck);
    }
    /// <summary>
    /// Sends SNAC (1,8) followed by five bare requests for families 1, 2, 3, 4 and 9.
    /// </summary>
    private void Reply_0001_0007()
    {
      MemoryStream rpck = null; 
      // send accept status
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x01, 0x08);
      // These words are 1, 2, 3, 4 and 5.
      bindata.WriteDWord(rpck,0x00010002);
      bindata.WriteDWord(rpck,0x00030004);
      bindata.WriteWord(rpck,0x05);
      this.PacketSend(rpck);

      // request location service
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x01, 0x0e);
      this.PacketSend(rpck);

      // request list of contact space
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x02, 0x02);
      this.PacketSend(rpck);

      // request buddy list rights
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x03, 0x02);
      this.PacketSend(rpck);

      // ICMB rights request
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x04, 0x04);
      this.PacketSend(rpck);

      // request bos rights
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x09, 0x02);
      this.PacketSend(rpck);
    }
    /// <summary>
    /// Last step of login. It sends the family-4 parameters, the capabilities, the local contact
    /// list if there is one, a SNAC (1,2) with family/version pairs, a meta request, the roster
    /// request (optional) and the status, then sets isOnline. SendStatus runs before isOnline is
    /// true, so its visible/invisible list calls return early here.
    /// </summary>
    private void Reply_0009_0003()
    {
      MemoryStream rpck = null;
      // send rate acceptance
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x04, 0x02);
      bindata.WriteWord(rpck,0x00);
      bindata.WriteDWord(rpck,0x00000003);
      bindata.WriteWord(rpck,0x1f40);
      bindata.WriteWord(rpck,0x3e7);
      bindata.WriteWord(rpck,0x3e7);
      bindata.WriteWord(rpck,0x00);
      bindata.WriteWord(rpck,0x00);
      this.PacketSend(rpck);

      // capabilities
      rpck = this.CreateFLAP(0x02);
      this.SNACAppend(rpck, 0x02, 0x04);
      // Two 16-byte capability ids. With settings_public_utf8_property a third is appended, so TLV
      // 5 holds 32 or 48 bytes.
      byte[] bx = {0x09, 0x46, 0x13, 0x49, 0x4c, 0x7f, 0x11, 0xd1, 0x82, 0x22, 0x44, 0x45, 0x53, 0x54, 0x00,0x00, 
                   0x09, 0x46, 0x13, 0x44, 0x4c, 0x7f, 0x11, 0xd1, 0x82, 0x22, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00};
      if (this.settings_public_utf8_property)
      {
        // and the UTF-8 messages capability {0946134E-4C7F-11D1-8222-444553540000}
        byte[] bu = {0x09, 0x46, 0x13, 0x4e, 0x4c, 0x7f, 0x11, 0xd1, 0x82, 0x22, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00};
        byte[] bc = new byte[bx.Length + bu.Length];
        bx.CopyTo(bc, 0);
        bu.CopyTo(bc, bx.Length);
        bx = bc;
      }
      this.TLVAdd(rpck,0x05,bx);
      this.PacketSend(rpck);

      // receive contact list
      rpck = this.CreateFLAP(0x02);
      // Sends every local contact with SNAC (3,4), in packets of up to 50 UINs.
      if (Global.Contacts.clist.Count>0)
        // if contact list  not <> 0
        SendContactList(0x03, 0x04);

      // Buddies list rights
      rpck = this.CreateFLAP(0x02);
      // Each pair is a family/version DWORD followed by a fixed DWORD.
      this.SNACAppend(rpck, 0x01, 0x02);
      bindata.WriteDWord(rpck, 0x00010003);
      bindata.WriteDWord(rpck, 0x0110028A);
      bindata.WriteDWord(rpck, 0x00020001);
      bindata.WriteDWord(rpck, 0x0101028A);
      bindata.WriteDWord(rpck, 0x00030001);
      bindata.WriteDWord(rpck, 0x0110028A);
      bindata.WriteDWord(rpck, 0x00150001);
      bindata.WriteDWord(rpck, 0x0110028A);
      bindata.WriteDWord(rpck, 0x00040001);
      bindata.WriteDWord(rpck, 0x0110028A);
      bindata.WriteDWord(rpck, 0x00060001);
      bindata.WriteDWord(rpck, 0x0110028A);
      bindata.WriteDWord(rpck, 0x00090001);
      bindata.WriteDWord(rpck, 0x0110028A);
      bindata.WriteDWord(rpck, 0x000A0003);
      bindata.WriteDWord(rpck, 0x0110028A);
      this.PacketSend(rpck);
      this.SendProtocolStatus("[plug.icq]getoffline");
      // After this, the first receive exception disconnects (see errorCnt).
      this.errorCnt--;
      rpck = this.CreateFLAP(0x02);
        this.SNACAppend(rpck, 0x15, 0x02);
        // TLV 1 with length 0x000A covers 10 bytes: the next word, the 4-byte UIN, the query type
        // word and the 0x0200 word.
        bindata.WriteDWord(rpck, 0x0001000A); // request id
        bindata.WriteWord(rpck, 0x0800); // max snac size (2048 bytes)
        // loginUIN must be a decimal number within Int32 range, or Convert.ToInt32 throws.
        uint mUIN = (uint) System.Convert.ToInt32(this.loginUIN);

        bindata.WriteRDWord(rpck, mUIN); // mUIN
        bindata.WriteWord(rpck, 0x3c00); // db query type 3c00
        bindata.WriteWord(rpck, 0x0200); // 0200

        this.PacketSend(rpck);
        
        ConfigParser.Instance.PostProcess();

        if (this.settings_disablesrvlist==false) this.RequestServerList();
        // re-set status if need
        if (this.settings_changestatus==false) this.settings_autostatus_set=mChatProtocolStatus.Online;
        // Sends the status and, since last_status is Offline after a disconnect, it is always sent
        // on a new login.
        this.SendStatus(this.settings_autostatus_set);

        this.isOnline=true;
        this.isConnecting = false;
    }
    /// <summary>
    /// Skips 8 bytes, reads the channel word and the one-byte-length UIN, then hands off to the
    /// channel's reader. Channels other than 1, 2 and 4 return "fault"; WorkPacket does not use the
    /// return value.
    /// </summary>
    public string RecvMsg(MemoryStream pck)
    {
      // recv channel message
      pck.Seek(0x08,SeekOrigin.Current);
      // msg type
      ushort mt = bindata.ReadWord(pck);
      // msg source
      byte mln = (byte) pck.ReadByte();
      byte[] mb = new byte[mln];
      pck.Read(mb,0,mln);
      string uin = System.Text.Encoding.ASCII.GetString(mb,0,mln);
      ConfigParser.Instance.Log("<Recvmsg: msg channel="+mt.ToString());
      // Each channel reader returns the UIN, or an empty string when its TLV is not found.
      if (mt == 1) return this.RecvMsg_Channel1(pck, uin);
      else if (mt == 2) return this.RecvMsg_Channel2(pck, uin);
      else if (mt == 4) return this.RecvMsg_Channel4(pck, uin);
      else return "fault";
    }
    private string RecvMsg_Channel1(MemoryStream pck, string uin)
    {
      // recv Channel 1 message
      pck.Seek(2,SeekOrigin.Current);
      // The TLV count covers the sender's info TLVs; adding 1 lets SeekTLV also check the message
      // TLV that follows them.
      ushort mn = bindata.ReadWord(pck);
      mn++;
      ushort plf = 2;
      if (this.SeekTLV(pck, plf, mn)==true)
      {
        // msg text
        ushort Ltlv = bindata.ReadWord(pck);
        Ltlv = bindata.ReadWord(pck);
        // Reads, in order, the TLV 2 length, the first fragment's id and that fragment's length,
        // then skips that fragment. For SendMessage's own layout this skips 1 byte.
        Ltlv = bindata.ReadWord(pck);
        pck.Seek(Ltlv,SeekOrigin.Current);
        Ltlv = bindata.ReadWord(pck);
        Ltlv = bindata.ReadWord(pck);
        Ltlv -= 4;
        // The text block length minus 4 leaves the text. For "hi" in the code page, the block
        // length is 6 and the text is 2 bytes.
        ushort charset = bindata.ReadWord(pck);
        pck.Seek(2,SeekOrigin.Current);
        byte[] mb = new byte[Ltlv];
        pck.Read(mb,0,Ltlv);
        string amsg = System.Text.Encoding.ASCII.GetString(mb,0,Ltlv);
        // conversion from codepage (or UCS-2, charset 2) to Unicode
        byte[] tpt = System.Text.Encoding.Convert(charset == 2 ? System.Text.Encoding.BigEndianUnicode : System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode, mb);
        // Charset 2 is decoded as big-endian UCS-2 and anything else as the configured code page,
        // matching SendMessage.
        string msg = System.Text.Encoding.Unicode.GetString(tpt, 0, tpt.Length); 

        this.SendMessageEvent(uin,msg,false);
        return uin;
      }
      else
      {
        return string.Empty;
      }
    }
    /// <summary>
    /// Finds TLV 5 among at most 5 TLVs, then jumps a fixed 93 bytes to the text length. That
    /// length is read with ReadRWord and counts one byte more than the text read.
    /// </summary>
    private string RecvMsg_Channel2(MemoryStream pck, string uin)
    {
      // recv channel 2 message
      pck.Seek(4,SeekOrigin.Current);
      ushort ntlv = 5;
      if (this.SeekTLV(pck, ntlv, 5) == true)
      {
        // The 93 bytes are counted from just after TLV 5's type word.
        pck.Seek(93,SeekOrigin.Current);
        ushort mLen = bindata.ReadRWord(pck);
        mLen -= 1;
        byte[] mb = new byte[mLen];
        pck.Read(mb,0,mLen);
        // conversion from codepage to Unicode
        byte[] tpt = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode, mb);
        string msg = System.Text.Encoding.Unicode.GetString(tpt, 0, tpt.Length); 
        this.SendMessageEvent(uin,msg,false);
        return uin;
      }
      else
      {
        return string.Empty;
      }
    }
    private string RecvMsg_Channel4(MemoryStream pck, string uin)
    {
      //recv channel 4 message
      pck.Seek(4, SeekOrigin.Current);
      ushort ntlv = 0x05;// tlv(0x05)
      if (this.SeekTLV(pck, ntlv, 6) == true)
      {
        // msg type
        pck.Seek(6, SeekOrigin.Current);
        // Skips the TLV length word and 4 more bytes, then reads the command byte and the
        // sub-command byte; the sub-command is not used.
        byte cmd = (byte) pck.ReadByte();
        byte subcmd = (byte) pck.ReadByte();
        ushort mLen = bindata.ReadRWord(pck);

        if (cmd == 6)
        {
          // text message
          pck.Seek(6,SeekOrigin.Current);
          // Skips 6 bytes and takes 7 off the length to get the text.
          mLen -= 7;
          byte[] mb = new byte[mLen];
          pck.Read(mb,0,mLen);
          // conversion from codepage to Unicode
          byte[] tpt = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode, mb);
          string msg = System.Text.Encoding.Unicode.GetString(tpt, 0, tpt.Length); 
          // incoming mode
          pck.Seek(6, SeekOrigin.Begin);
          // Overwrites the SNAC request id (bytes 6 to 9 of the packet) with zero. 0 is also
          // passed as the contact's RequestID, which SendAuthReply sends back, and the text is
          // delivered as an Auth-type message.
          int m_Offline = 0;
          bindata.WriteDWord(pck, (long)m_Offline);
          this.SendMessageEvent(uin,msg,true, m_Offline);
        }
        else
        { if (cmd == 1)
          {
            // text message
            mLen--;
            // The length counts one byte more than the text read.
            byte[] mb = new byte[mLen];
            pck.Read(mb,0,mLen);
            byte[] tpt = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode, mb);
            string msg = System.Text.Encoding.Unicode.GetString(tpt, 0, tpt.Length); 
            this.SendMessageEvent(uin,msg,false);
          }
          else
          { if (cmd == 12)
            {
              // grant
              string msg = "You were added to contact list";
              // Command 12 delivers a fixed text. Other commands deliver nothing, but the UIN is
              // still returned.
              this.SendMessageEvent(uin, msg, false);
            }
          }
        }
        return uin;
      }
      else
      {
        return string.Empty;
      }
    }
    private void MessageUnDelivery(MemoryStream pck)
    {
      // Reads the channel word and the UIN, then takes the reason from the packet's last two
      // bytes. Only reason 1 adds "too large" to the text.
      ushort type = bindata.ReadWord(pck);
      string uin = bindata.ReadString(pck); 
      pck.Seek(-2,SeekOrigin.End);
      type = bindata.ReadWord(pck);
      ContactItem uit = Global.Contacts.Find(uin, "ICQ");
      string rs = "Message undelivered:";
      if (type == 0x01 )
      rs +="too large";
      this.SendMessageEvent(uin,rs,false);
    }
    /// <summary>
    /// Parses the reply to the meta request sent at login. Type 0x4100 is an offline message,
    /// 0x4200 triggers a follow-up query and 0xDA07 carries contact info; other types return an
    /// empty string.
    /// </summary>
    private string RecvOfflineMsg(MemoryStream pck)
    {
        string[] m = {"jan","feb","mar","apr","may","jun","jul","aug","sep","oct","nov","dec"};
        // parse offline messages
        pck.Seek(0x0a,SeekOrigin.Current);
        ushort ftype = bindata.ReadWord(pck);
        ushort fcount = bindata.ReadWord(pck);
        if (ftype == 0x4100) 
        {
          // is a message
          ushort mul = bindata.ReadRWord(pck);
          ushort muh = bindata.ReadRWord(pck);
          // The UIN comes as a low word then a high word. For example, low 0x5678 and high 0x0012
          // give 0x125678 = 1201784.
          int mu = muh*0x10000+mul;
          string puin = mu.ToString();
          ushort plen = bindata.ReadWord(pck);
          //messagetype
          byte mtype = (byte) pck.ReadByte();
          // Byte values 1 to 12 select a month name from m; any other value is shown as its
          // number.
          string btime = (mtype >= 1 && mtype <= m.Length) ? m[mtype-1] : mtype.ToString();
          byte byear = (byte) pck.ReadByte();
          byte bhour = (byte) pck.ReadByte();
          byte bmin  = (byte) pck.ReadByte();
          //messageflag
          int mflag = pck.ReadByte();
          // unknown byte - 0x00
          pck.Seek(0x01,SeekOrigin.Current);
          // length message
          ushort msg_size = (ushort) (bindata.ReadRWord(pck)-1);
          // The length read counts one byte more than the text taken.
          byte[] msgb = new byte[msg_size];
          pck.Read(msgb,0,msg_size);
          // conversion from codepage to Unicode
          byte[] tpt = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode, msgb);
          string msg = System.Text.Encoding.Unicode.GetString(tpt, 0, tpt.Length); 

          // The configured offset is added to the hour as a byte, with no wrap at 24.
          int GMTOffset = (byte) ConfigParser.Instance.settings_GMTOffset;
          bhour += (byte) GMTOffset;
          // Example with offset 0: year byte 5, month byte 3, hour 9, minute 7 give "(Sent 5 mar,
          // 9:07)".
          string stime = "(Sent "+byear.ToString()+" "+btime+", "+bhour.ToString()+":";
          if (bmin<10) stime+="0";
          stime+=bmin.ToString()+")";

          // A flag byte of 6 marks the message as an Auth-type message.
          this.SendMessageEvent(puin,msg,stime,mflag==0x06);

          msg = stime + msg;
          return puin;
        }
        else
        {
          if (ftype == 0x4200) // meta-date response
          {
            // send request ready
            MemoryStream r_pck  = new MemoryStream();
            // Same layout as the meta request in Reply_0009_0003, with query type 0x3e00 instead
            // of 0x3c00.
            r_pck = this.CreateFLAP(0x02);
            this.SNACAppend(r_pck, 0x15, 0x02);
            bindata.WriteDWord(r_pck, 0x0001000a); // request id
            bindata.WriteWord(r_pck, 0x0800); // max snac size (2048 bytes)
            uint mUIN = (uint) System.Convert.ToInt32(this.loginUIN);
            bindata.WriteRDWord(r_pck, mUIN); // mUIN
            bindata.WriteWord(r_pck, 0x3e00); // db query type 3e00
            bindata.WriteWord(r_pck, 0x0200); // 0200
            this.PacketSend(r_pck);
          }
          if (ftype==0xDA07) // meta-date of contacts
          {
            byte msg_compl = (byte) pck.ReadByte();  
            ushort msg_dlen = bindata.ReadWord(pck);
            // Only a data word of 0x0a leads to one of the info readers, chosen by the sub-type
            // byte.
            if (msg_dlen==0x0a)
            { 
              if (msg_compl==0xdc) ReadInfo_Homepage(pck);
              if (msg_compl==0xc8) ReadInfo_MainInfo(pck);              
              if (msg_compl==0xe6) ReadInfo_About(pck);
            }
          }
          return "";
        }
    }
    /// <summary>
    /// An unknown sender is added as an auto-added Offline contact, so the message always has a
    /// sender. A value in data sets the contact's RequestID, and the time stamp is the current
    /// local time.
    /// </summary>
    private void SendMessageEvent(string uin, string msg, bool arequest, params int[] data)
    {
      // find contact item or create fake
      ContactItem ci = Global.Contacts.Find(uin, "ICQ");
      if (ci==null)
      {
        ci = new ContactItem();
        ci.DisplayName = uin;
        ci.ID = uin;
        ci.status = mChatProtocolStatus.Offline;
        ci.options["AutoAdded"] = "True";
        ci.options["Proto"] = "ICQ";
        ci.owner = Global.InstalledProtocols["ICQ"] as mChatProtocolPlugin;
        Global.Contacts.Add(ci);
      }
      if (data.Length != 0) ci.RequestID = data[0];
      // signal mChatEvent
      mChatMessage recv_msg = new mChatMessage();
      recv_msg.frommsg = ci;
      recv_msg.msgtext = msg;
      recv_msg.msgtime = DateTime.Now.ToShortTimeString();
      if (arequest)       recv_msg.type = mChatMessageType.Auth;
      Global.NotifyQueue.onIncomingMessage(recv_msg);
    }
    /// <summary>
    /// Same as the other overload, but shows the given time text instead of the current time. A
    /// contact created here keeps its default status.
    /// </summary>
    private void SendMessageEvent(string uin, string msg, string time, bool arequest)
    {
      // find contact item or create fake
      ContactItem ci = Global.Contacts.Find(uin, "ICQ");
      if (ci==null)
      {
        ci = new ContactItem();
        ci.DisplayName = uin;
        ci.ID = uin;
        ci.options["AutoAdded"] = "True";
        ci.options["Proto"] = "ICQ";
        ci.owner = Global.InstalledProtocols["ICQ"] as mChatProtocolPlugin;
        Global.Contacts.Add(ci);
      }
      // signal mChatEvent
      mChatMessage recv_msg = new mChatMessage();
      recv_msg.frommsg = ci;
      recv_msg.msgtext = msg;
      recv_msg.msgtime = time;
      if (arequest)       recv_msg.type = mChatMessageType.Auth;
      Global.NotifyQueue.onIncomingMessage(recv_msg);

    }
    /// <summary>
    /// Reads the UIN, skips one word and reads the TLV count. For a known contact it sets
    /// ClientSupportUnicode from the capabilities in TLV 0x0D, then finds TLV 6 and maps its status
    /// word. Status values not in the list leave the contact unchanged.
    /// </summary>
    private void SetStatusOnline(MemoryStream pck)
    {
      string uin = bindata.ReadString(pck);
      ushort mLen = bindata.ReadWord(pck);
      mLen = bindata.ReadWord(pck);
      // the UTF-8 messages capability in TLV 0x0D: the contact reads Unicode messages
      long tlvs = pck.Position;
      // The position saved above is restored after the capability scan, so the TLV 6 search starts
      // at the same TLV.
      ContactItem uci = Global.Contacts.Find(uin, "ICQ");
      if (uci != null)
      {
        // Cleared first, so a contact without the capability in this packet loses a flag set
        // earlier.
        uci.ClientSupportUnicode = false;
        if (SeekTLV(pck, 0x0D, mLen)==true)
        {
          byte[] caps = new byte[bindata.ReadWord(pck)];
          pck.Read(caps, 0, caps.Length);
          // Checks each full 16-byte block; for example, 48 bytes give blocks at 0, 16 and 32, and
          // a partial last block is ignored.
          for (int i = 0; i + 16 <= caps.Length; i += 16)
            if (BitConverter.ToString(caps, i, 16) == "09-46-13-4E-4C-7F-11-D1-82-22-44-45-53-54-00-00") uci.ClientSupportUnicode = true;
        }
        pck.Seek(tlvs, SeekOrigin.Begin);
      }
      // newuser
      if (SeekTLV(pck, 0x06, mLen)==true)
      {
        // Reads the TLV length and the first value word, then the status word.
        ushort mLen1 = bindata.ReadWord(pck);
        ushort j1 = bindata.ReadWord(pck);
        ushort si = bindata.ReadWord(pck);
        if (si == 0x00) SetIndex(uin, mChatProtocolStatus.Online);
        if (si == 0x01) SetIndex(uin, mChatProtocolStatus.Away);
        if (si == 0x10) SetIndex(uin, mChatProtocolStatus.Occupied);
        if (si == 0x11) SetIndex(uin, mChatProtocolStatus.Occupied);
        if (si == 0x02) SetIndex(uin, mChatProtocolStatus.DoNotDisturb);
        if (si == 0x13) SetIndex(uin, mChatProtocolStatus.DoNotDisturb);
        if (si == 0x100) SetIndex(uin, mChatProtocolStatus.Invisible);
        if (si == 0x04) SetIndex(uin, mChatProtocolStatus.NotAvailable);
        if (si == 0x05) SetIndex(uin, mChatProtocolStatus.NotAvailable);
        if (si == 0x20) SetIndex(uin, mChatProtocolStatus.FreeForChat);
        if (si == 0x2001) SetIndex(uin, mChatProtocolStatus.AWAY_EAT);
        if (si == 0x3000) SetIndex(uin, mChatProtocolStatus.AWAY_EVIL);
        if (si == 0x4000) SetIndex(uin, mChatProtocolStatus.AWAY_DEPRES);
        if (si == 0x5000) SetIndex(uin, mChatProtocolStatus.AWAY_HOME);
        if (si == 0x6000) SetIndex(uin, mChatProtocolStatus.AWAY_WORK);
      }
    }
    private void SetStatusOffline(MemoryStream pck)
    {
      string uin = bindata.ReadString(pck);
      SetIndex(uin, mChatProtocolStatus.Offline);
    }
    /// <summary>
    /// Contacts that are not found are only logged; no event is raised.
    /// </summary>
    private void SetIndex(string uin, mChatProtocolStatus index)
    {
      ContactItem ci = Global.Contacts.Find(uin, "ICQ");
      if (ci == null) 
        ConfigParser.Instance.Log("#unknown contact="+uin+", status="+index.ToString());
      else 
      {
        ci.status = index;
        Global.NotifyQueue.onContactChangeStatus(ci);
      }
    }
    /// <summary>
    /// Finds st's index in stnames and sends the code at the same index in stncode. For example,
    /// Away is index 2, which gives 0x01, and Offline gives 0xffff. The status goes out in TLV 6 of
    /// SNAC (1,0x1e), after the word 0x0103, with TLV 8 holding 0.
    /// </summary>
    public void SendStatus(mChatProtocolStatus st)
    {
      if(last_status == st) return;
      mChatProtocolStatus[] stnames = {mChatProtocolStatus.Offline, mChatProtocolStatus.Online, mChatProtocolStatus.Away, mChatProtocolStatus.DoNotDisturb, mChatProtocolStatus.NotAvailable, mChatProtocolStatus.Occupied, mChatProtocolStatus.FreeForChat, mChatProtocolStatus.Invisible,
                                       mChatProtocolStatus.AWAY_EAT, mChatProtocolStatus.AWAY_EVIL, mChatProtocolStatus.AWAY_DEPRES, mChatProtocolStatus.AWAY_HOME, mChatProtocolStatus.AWAY_WORK};
      int stn = Array.IndexOf(stnames, st);
      ushort[] stncode = {0xffff, 0x00, 0x01, 0x02, 0x04, 0x10, 0x20, 0x100, 0x2001, 0x3000, 0x4000, 0x5000, 0x6000};
      ushort status = stncode[stn];
      MemoryStream pck = this.CreateFLAP(0x02);
      this.SNACAppend(pck,0x01,0x1e);
      bindata.WriteWord(pck,0x06);
      bindata.WriteWord(pck,0x04);
      bindata.WriteWord(pck,0x0103);
      bindata.WriteWord(pck,status);
      bindata.WriteWord(pck,0x08);
      bindata.WriteWord(pck,0x02);
      bindata.WriteWord(pck,0x00);

      this.PacketSend(pck);
      this.SendProtocolOnlineStatus(st, 0);
      ConfigParser.Instance.Log(">send event change status :"+stn.ToString());
      // Entering Invisible removes everyone from the visible list and adds the InvList contacts to
      // the invisible list; leaving it does the reverse. last_status changes only after this
      // check, so the old value is compared.
      if (st == mChatProtocolStatus.Invisible  & last_status != mChatProtocolStatus.Invisible ) 
      {
        SetVisibleList(false);
        SetInvisibleList(true);
      }
      else if (last_status == mChatProtocolStatus.Invisible ) 
      {
        SetVisibleList(true);
        SetInvisibleList(false);
      }
      last_status = st;
    }
    /// <summary>
    /// Sends two requests: a meta query (0x15,2) whose request id is stored in ireq, and a location
    /// query (2,5) for the contact's UIN. Both UINs must be decimal numbers within Int32 range.
    /// </summary>
    public void RequestInfo(ContactItem ci)
    {
      if (this.isOnline==false) return;
      MemoryStream pck = this.CreateFLAP(0x02);
      this.SNACAppend(pck,0x15,0x02);
      // TLV 1 of length 16: the word 0x0e00 (2), own UIN (4), 0xd007 (2), request id (2), 0xb204
      // (2) and the target UIN (4).
      bindata.WriteDWord(pck,0x00010010);
      bindata.WriteWord(pck,0x0e00);
      uint wuin = (uint) System.Convert.ToInt32(this.loginUIN);
      bindata.WriteRDWord(pck,wuin);
      bindata.WriteWord(pck,0xd007);
      bindata.WriteWord(pck,this.info_req_id_gen);
      this.ireq.Add(this.info_req_id_gen,ci);
      this.info_req_id_gen++;
      bindata.WriteWord(pck,0xb204);
      wuin = (uint) System.Convert.ToInt32(ci.ID);
      bindata.WriteRDWord(pck,wuin);

      this.PacketSend(pck);
      
      pck = this.CreateFLAP(0x02);
      this.SNACAppend(pck,0x02,0x05);
      bindata.WriteWord(pck,0x04);
      bindata.WriteString(pck,ci.ID);

      this.PacketSend(pck);
    }
    private void ReadInfo_Homepage(MemoryStream pck)
    {
    }
    private void ReadInfo_MainInfo(MemoryStream pck)
    {
      // Goes back over the data word (2), the sub-type byte (1) and the word that RecvOfflineMsg
      // read as fcount (2), so that word is read as the request id, then skips forward again.
      pck.Seek(-0x05,SeekOrigin.Current);
      ushort ri = bindata.ReadWord(pck);
      pck.Seek(0x03,SeekOrigin.Current);
      string d = bindata.ReadWNTS(pck);
      mChatContactInfo ci = new mChatContactInfo();
      // The id is looked up in ireq. An unknown id leaves ci.ci null, and the message still goes
      // out.
      ci.ci = (ContactItem) this.ireq[ri];
      ci.nickname = d;
      d = bindata.ReadWNTS(pck);
      ci.first = d;
      d = bindata.ReadWNTS(pck);
      ci.last = d;
      d = bindata.ReadWNTS(pck);
      ci.email = d;
      d = bindata.ReadWNTS(pck);
      ci.city = d;
      d = bindata.ReadWNTS(pck);
      ci.state = d;
      d = bindata.ReadWNTS(pck);
      ci.phone = d;
      d = bindata.ReadWNTS(pck);
      ci.fax = d;
      d = bindata.ReadWNTS(pck);
      ci.street = d;
      d = bindata.ReadWNTS(pck);
      ci.cellular = d;
      d = bindata.ReadWNTS(pck);
      ci.zip = d;

      mChatMessage msg = new mChatMessage();
      msg.info = ci;
      msg.type = mChatMessageType.Info;
      msg.frommsg = ci.ci;
      Global.NotifyQueue.onIncomingMessage(msg);
    }
    private void ReadInfo_About(MemoryStream pck)
    {

    }
    /// <summary>
    /// Subtype 5 adds and subtype 6 removes the whole local list on family 9.
    /// </summary>
    public void SetVisibleList(bool status)
    {
      if (this.isOnline==false) return;
      if (status)
        this.SendContactList(0x09, 0x05);
      else
        this.SendContactList(0x09, 0x06);
      
    }
    /// <summary>
    /// Subtypes 7 and 8 add or remove only the contacts whose InvList flag is true.
    /// </summary>
    public void SetInvisibleList(bool status)
    {
      if (this.isOnline==false) return;
      if (status)
        this.SendContactList(0x09, 0x07, true);
      else
        this.SendContactList(0x09, 0x08, true);
    }
    /// <summary>
    /// Adds one UIN with the same SNAC (9,5) as the visible list.
    /// </summary>
    public void SendAddedcontact(string uin)
    {
      if (this.isOnline==false) return;
      MemoryStream pck = this.CreateFLAP(0x02);
      this.SNACAppend(pck,0x09,0x05);
      bindata.WriteString(pck,uin);
      this.PacketSend(pck);
    }
    /// <summary>
    /// Sends only contacts whose InvList flag equals invList, in packets of up to 50 UINs. For
    /// example, 120 matches give packets of 50, 50 and 20. No packet is sent for zero matches, and
    /// a packet begun just after the 50th match is not sent if nothing else matches.
    /// </summary>
    public void SendContactList(ushort family, ushort subtype, bool invList)    
    {
      ConfigParser.Instance.Log(">sending cl family="+family.ToString()+", subtype="+subtype.ToString());
      MemoryStream pck = this.CreateFLAP(0x02);
      this.SNACAppend(pck,family,subtype);
      IDictionaryEnumerator cie = Global.Contacts.clist.GetEnumerator();
      int cnt = 0;
      ContactItem ci = null;
      while (cie.MoveNext())
      {
        ci = (ContactItem) cie.Value;
        if (ci.nsave.AsBool("InvList") == invList) 
        {
          bindata.WriteString(pck,ci.ID);
          cnt++;
        }
        if (cnt==50)
        {
          this.PacketSend(pck);
          pck = this.CreateFLAP(0x02);
          this.SNACAppend(pck,family,subtype);
          cnt = 0;
        }
      }
      if (cnt > 0)
        this.PacketSend(pck);
    }
    /// <summary>
    /// Sends every local contact in packets of up to 50 UINs. The last packet is sent even when it
    /// holds no UIN, so 100 contacts give packets of 50, 50 and 0.
    /// </summary>
    public void SendContactList(ushort family, ushort subtype)    
    {
      MemoryStream pck = this.CreateFLAP(0x02);
      this.SNACAppend(pck,family,subtype);
      IDictionaryEnumerator cie = Global.Contacts.clist.GetEnumerator();
      int cnt = 0;
      ContactItem ci = null;
      while (cie.MoveNext())
      {
        ci = (ContactItem) cie.Value;
        bindata.WriteString(pck,ci.ID);
        cnt++;
        if (cnt==50)
        {
          this.PacketSend(pck);
          pck = this.CreateFLAP(0x02);
          this.SNACAppend(pck,family,subtype);
          cnt = 0;
        }
      }
      this.PacketSend(pck);
    }
    public void RequestServerList()
    {
      // send roster request
      SendProtocolStatus("[plug.icq]requestlist");
      // Cleared before the request so ParseServerList rebuilds the group names from scratch.
      this.groups.Clear();
      MemoryStream pck = this.CreateFLAP(0x02);
      this.SNACAppend(pck,0x13,0x04);
      this.PacketSend(pck);
    }
    /// <summary>
    /// Makes three passes over the same roster data from offset 0x0d (the 10-byte SNAC header plus
    /// 3 bytes): PSL_ReadGroups fills groups, the loop here creates or updates contacts, and
    /// PSL_SetInvisible marks InvList. Each item starts with its name length. The loop ends when
    /// that word is 0xff or more.
    /// </summary>
    public void ParseServerList(MemoryStream pck)
    {
      // The whole local list goes out with subtype 5 before the roster is applied, and with
      // subtype 4 after it.
      SendContactList(0x03, 0x05);
      this.PSL_ReadGroups(pck);
      pck.Seek(0x0d, SeekOrigin.Begin);
      ushort mT = bindata.ReadWord(pck);
      while (mT < 0xff)
      {
        string name = "";
        int    gid = 0;
        int    uid = 0;
        int lt = 0;
        if (mT > 0x00)
        {
          pck.Seek(-2,SeekOrigin.Current);
          name = bindata.ReadWString(pck);
          gid = bindata.ReadWord(pck);
          uid = bindata.ReadWord(pck);
          lt = bindata.ReadWord(pck);
          // Item type 0 is a contact; its TLV block is scanned for TLV 0x131 to use as the display
          // name.
          if (lt == 0x00)
          {
            // rosters
            int l = bindata.ReadWord(pck);
            string mn = name;
            if (l > 0x00)
            {
              // TLV data follows, try to read the stored nick name from it.
              ushort nt = bindata.ReadWord(pck);
              // Example: a block of 0131 0003 "Bob" followed by 0066 0000 has l = 11. Reading the
              // type leaves 9, and finding 0x131 leaves 9 - 2 - 3 = 4, which is skipped after
              // "Bob" is read.
              l-=2;
              while (nt != 0x131)
              {
                ushort tl4 = bindata.ReadWord(pck);
                l-=2;
                pck.Seek(tl4,SeekOrigin.Current);
                l-=tl4;
                if (l > 0)
                {
                  nt = bindata.ReadWord(pck);
                  l-=2;
                }
                else
                {
                  break;
                }
              }
              // l is still positive only when 0x131 was found before the block ran out.
              if (l > 0)
              {
                // TLV(0131) found, read the stored nick name
                ushort tl3 = bindata.ReadWord(pck);
                pck.Seek(-2,SeekOrigin.Current);
                l = l-2-tl3;
                mn = bindata.ReadWString(pck);
              }
            }
            // Skips what remains of the TLV block so the next word is the next item's name length.
            if (l > 0) pck.Seek(l,SeekOrigin.Current);
            // try to find contact item
            ContactItem ci = Global.Contacts.Find(name, "ICQ");
            // A new contact takes its group name from groups, or "" if the id is unknown.
            if (ci==null)
            {
              ci = new ContactItem();
              ci.status = mChatProtocolStatus.Offline;
              ci.DisplayName = mn;
              ci.ID      = name;
              ci.options["GroupName"]    = (string) this.groups[gid];
              ci.options["ServerGrpID"]    = gid.ToString();
              ci.options["ServerID"] = uid.ToString();
              if (ci.options["GroupName"] == null) ci.options["GroupName"] = "";
              ci.options["Proto"] = "ICQ";
              ci.owner = Global.InstalledProtocols["ICQ"] as mChatProtocolPlugin;
              Global.Contacts.Add(ci);
            }
            else
            {
              // For an existing contact only the group is updated, and only when the group id
              // changed. An unknown group id leaves GroupName null.
              if (ci.options["ServerGrpID"] != gid.ToString())
              {
                ci.options["ServerGrpID"] = gid.ToString();
                ci.options["GroupName"] = (string) this.groups[gid];
              }
            }
          }
          else
          {
            // contact list don't supported, skip 
            ushort y = bindata.ReadWord(pck);
            // Items of other types are skipped by their TLV block length.
            pck.Seek(y,SeekOrigin.Current);
          }
        }
        else
        {
          
          // reset byte length TLV, don't support, skip
          pck.Seek(0x02,SeekOrigin.Current);
          // An item with an empty name: the group id is skipped, the item id is read, and the type
          // is read next.
          uid = bindata.ReadWord(pck);
          // the permit/deny settings item: its id is kept for SendPrivacyStatus
          if (bindata.ReadWord(pck) == 0x04) this.privacy_item_id = (ushort) uid;
          ushort mt = bindata.ReadWord(pck);
          pck.Seek(mt,SeekOrigin.Current);
        }
        mT = bindata.ReadWord(pck);
      }
      this.PSL_SetInvisible(pck);

      mChatProtocolStatusMessage mco = new mChatProtocolStatusMessage();
      mco.status = mChatProtocolState.RosterReceived;
      mco.protocol = "ICQ";
      Global.NotifyQueue.onProtocolNotify(mco);
      SendContactList(0x03,0x04);
    }
    public void PSL_ReadGroups(MemoryStream pck)
    {
      pck.Seek(0x0d, SeekOrigin.Begin);
      ushort mT = bindata.ReadWord(pck);
      ConfigParser.Instance.Log("<first server list="+mT.ToString());
      while (mT < 0xff)
      {
        string name = "";
        int    gid = 0;
        int    lt = 0;
        if (mT > 0x00)
        {
          pck.Seek(-2,SeekOrigin.Current);
          name = bindata.ReadWString(pck);
          gid = bindata.ReadWord(pck);
          lt = bindata.ReadWord(pck);
          // The first of the two words is the item id and is discarded; the second is the type,
          // and type 1 is a group.
          lt = bindata.ReadWord(pck);
          if (lt == 0x01)
          {
            // group
            groups.Add(gid,name);
          }
          int l = bindata.ReadWord(pck);
          pck.Seek(l,SeekOrigin.Current);
        }
        else
        {
          // parse rm flap
          pck.Seek(0x06,SeekOrigin.Current);
          // An item with an empty name: the group id, item id and type (6 bytes) are skipped, then
          // its TLV block.
          int l = bindata.ReadWord(pck);
          pck.Seek(l,SeekOrigin.Current);
        }
        mT = bindata.ReadWord(pck);
      }
    }
    public void PSL_SetInvisible(MemoryStream pck)
    {
      pck.Seek(0x0d, SeekOrigin.Begin);
      ushort mT = bindata.ReadWord(pck);
      while (mT < 0xff)
      {
        string name = "";
        int    gid = 0;
        int    itype = 0;
        int lt = 0;
        if (mT > 0x00)
        {
          pck.Seek(-2,SeekOrigin.Current);
          name = bindata.ReadWString(pck);
          gid = bindata.ReadWord(pck);
          itype = bindata.ReadWord(pck);
          itype = bindata.ReadWord(pck);
          lt = bindata.ReadWord(pck);
          // Type 3 marks the contact for the invisible list. Contacts not listed keep their
          // current InvList value.
          if (itype == 0x03)
          {
            ContactItem ci = Global.Contacts.Find(name, "ICQ");
            if (ci != null) ci.nsave["InvList"] = "True";
          }
          if (lt>0) pck.Seek(lt,SeekOrigin.Current);
        }
        else
        {
          // parse rm flap
          pck.Seek(0x06,SeekOrigin.Current);
          int l = bindata.ReadWord(pck);
          pck.Seek(l,SeekOrigin.Current);
        }
        mT = bindata.ReadWord(pck);
      }
    }
    public void SaveContact(ContactItem ci)
    {
      // Creates the contact's server group first if needed, then adds the contact (0x13,8) when it
      // has no ServerID yet, or updates it (0x13,9). Groups, contacts and the privacy item all
      // take new ids from the shared settings_max_contact_id.
      MemoryStream pck2;
      // The contact's group (by name) carries the group's server id in gtag; a group made in the
      // window has the tag Int32.MaxValue until it is created on the server here.
      GroupNode gn = (GroupNode) Global.Contacts.Groups[ci.options["GroupName"] ?? ""];
      int grouptag = (gn != null) ? (int) gn.gtag : Convert.ToInt32(ci.options["ServerGrpID"] ?? "0");
      if (grouptag<=0 || grouptag==Int32.MaxValue)
      {
        // A tag of 0 or less gives group id -tag, so a tag of -7 gives id 7. Int32.MaxValue takes
        // the next free id instead.
        int e = -grouptag;
        if (grouptag==Int32.MaxValue)
        {
          ConfigParser.Instance.settings_max_contact_id ++;
          e = ConfigParser.Instance.settings_max_contact_id;
        }
        if (gn != null)
        {
          gn.gtag = (UInt64) e;
          grouptag = e;
          ci.options["ServerGrpID"] = e.ToString();
        // new group
        pck2 = this.CreateFLAP(0x02);
        this.SNACAppend(pck2, 0x13, 0x08);
        // The length is the name's character count; it matches the bytes written only for a
        // single-byte code page.
        bindata.WriteWord(pck2, (ushort) gn.Text.Length);
        byte[] gpt = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),System.Text.Encoding.Unicode.GetBytes(gn.Text));
        pck2.Write(gpt,0,gpt.Length);
        bindata.WriteWord(pck2, (ushort) grouptag);
        bindata.WriteWord(pck2, 0x0000);
        bindata.WriteWord(pck2, 0x0001);
        bindata.WriteWord(pck2, 0x0000);
        this.PacketSend(pck2);
        }
      }
      pck2 = this.CreateFLAP(0x02);
      // A contact without ServerID gets a new id and is added; one with an id is updated.
      int id = Convert.ToInt32(ci.options["ServerID"] ?? "0");
      if (id == 0)
      {
        ConfigParser.Instance.settings_max_contact_id ++;
        id = ConfigParser.Instance.settings_max_contact_id;
        ci.options["ServerID"] = id.ToString();
        this.SNACAppend(pck2, 0x13, 0x08);
      }
      else
        this.SNACAppend(pck2, 0x13, 0x09);
      bindata.WriteWord(pck2, (ushort) ci.ID.Length);
      byte[] nkt = System.Text.Encoding.ASCII.GetBytes(ci.ID);
      pck2.Write(nkt,0,nkt.Length);
      bindata.WriteWord(pck2, (ushort) grouptag);// id of group
      bindata.WriteWord(pck2, (ushort) id);
      bindata.WriteWord(pck2, 0x0000);
      // TLV 0x131's header (4 bytes) plus the name; for example, "Bob" gives 7 in a single-byte
      // code page.
      bindata.WriteWord(pck2, (ushort) (ci.DisplayName.Length+4)); // bytes in TLV
      // TLV with nick name
      byte[] nicn = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),System.Text.Encoding.Unicode.GetBytes(ci.DisplayName));
      this.TLVAdd(pck2, 0x131, nicn);
      this.PacketSend(pck2);
    }
    public void SendPrivacyStatus(icqPrivacyStatus st)
    {
      // the permit/deny settings item (type 4): TLV 0xCA holds the mode, 1 allow all .. 5 allow the buddy list
      if (this.isOnline == false) return;
      MemoryStream pck2 = this.CreateFLAP(0x02);
      if (this.privacy_item_id == 0)
      {
        ConfigParser.Instance.settings_max_contact_id ++;
        this.privacy_item_id = (ushort) ConfigParser.Instance.settings_max_contact_id;
        this.SNACAppend(pck2, 0x13, 0x08);
      }
      else
        this.SNACAppend(pck2, 0x13, 0x09);
      bindata.WriteWord(pck2, 0x0000); // no name
      bindata.WriteWord(pck2, 0x0000); // group 0
      bindata.WriteWord(pck2, this.privacy_item_id);
      bindata.WriteWord(pck2, 0x0004);
      // 13 = TLV 0xCA with one byte (5 bytes) plus TLV 0xCB with a DWORD (8 bytes).
      bindata.WriteWord(pck2, 0x000D); // bytes in TLVs
      this.TLVAdd(pck2, 0xCA, new byte[] {(byte) st});
      this.TLVAddDWord(pck2, 0xCB, 0xFFFFFFFF);
      this.PacketSend(pck2);
    }
    /// <summary>
    /// Does nothing for a contact without a ServerID. It sends the delete SNAC (0x13,0x0a) with the
    /// same item layout as SaveContact and an empty TLV block; the local options are left as they
    /// are.
    /// </summary>
    public void RemoveContact(ContactItem ci)
    {
      int id = Convert.ToInt32(ci.options["ServerID"] ?? "0");
      if (id == 0) return;
      MemoryStream pck2 = this.CreateFLAP(0x02);
      this.SNACAppend(pck2, 0x13, 0x0a);
      bindata.WriteWord(pck2, (ushort) ci.ID.Length);
      byte[] nkt2 = System.Text.Encoding.ASCII.GetBytes(ci.ID);
      pck2.Write(nkt2,0,nkt2.Length);
      bindata.WriteWord(pck2, (ushort) Convert.ToInt32(ci.options["ServerGrpID"] ?? "0"));// id of group
      bindata.WriteWord(pck2, (ushort) id);
      bindata.WriteWord(pck2, 0x0000);
      bindata.WriteWord(pck2, 0x0000); // bytes in TLV
      this.PacketSend(pck2);
    }
    /// <summary>
    /// Resolves the proxy and keeps the real target in the StateObject. The chain then runs
    /// Socks5_connectSrvCallback, Socks5_recvCmdProxy (once more when login is required),
    /// Socks5_receiveReplyProxy, and finally receiveSrvCallback for FLAP reading.
    /// </summary>
    private void ConnectViaSocksProxy(string addr, int port)
    {
      IPHostEntry IpHost = null;
      IPEndPoint epHost = null;
      try
      {
        IpHost = Dns.Resolve(this.settings_proxyaddress);
        epHost = new IPEndPoint(IpHost.AddressList[0], Convert.ToInt32(this.settings_proxyport));
      }
      catch
      {
        this.disableAutoReconnect = true;
        SendNetworkError(); // ошибка сети
        return;
      }
      // Создание экземпляра сокета для соединения с хостом.
      try
      {
        StateObject so = new StateObject();
        Socket s = new Socket (epHost.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // Message sending via socket is implemented using BeginSend
        // and EndSend...
        so.s = s;
        so.ConnectAddr = addr;
        so.ConnectPort = port;
        s.BeginConnect (epHost, new AsyncCallback (Socks5_connectSrvCallback), so);
      }
      catch
      {}
    }
    private void Socks5_connectSrvCallback(IAsyncResult ar)
    {
      // сработал если соединение с сервером установлено
      StateObject so = (StateObject) ar.AsyncState;
      Socket s = so.s;
      if (s.Connected == false)
      {
        ConnectFailed(s);
        return;
      }
      this.ss = s;
      // version,number methods [2] , method 0xp{0,2}
      byte[] data = new byte [4] {5,2,0,2};
      // The greeting offers no authentication (0) and username/password (2). It is sent
      // synchronously.
      s.Send(data,0,data.Length,0);

      //receive version and method
      try
      {
        this.isHDR = true;
        s.BeginReceive(so.buffer,0,2,0,new AsyncCallback(Socks5_recvCmdProxy), so);
      }
      catch
      { }
    }
    /// <summary>
    /// Handles both the method choice and the answer to the username/password step, since both
    /// replies are two bytes. A 0 in the second byte means no login was needed or the login
    /// succeeded, and either way the connect request follows. A value of 0xff does nothing further.
    /// </summary>
    private void Socks5_recvCmdProxy(IAsyncResult ar)
    {
      StateObject so = (StateObject) ar.AsyncState;
      Socket s = so.s;
      int bytes = 0;
      try 
      {
      bytes = s.EndReceive(ar);
      } catch {}
      // the proxy closed the connection without an answer: the connect timeout ends the attempt
      if (bytes == 0) return;
      byte mp = so.buffer[1];
      if (mp == 0xff)
      { // could not find method

      }
      if (mp == 0x02)
      { // send username and password
        MemoryStream mst = new MemoryStream();
        mst.WriteByte(0x01);
        bindata.WriteString(mst, this.settings_proxylogin);
        bindata.WriteString(mst, this.settings_proxypass);
        s.Send(mst.GetBuffer(),0,(int)mst.Length,0);
        // receive answer
        s.BeginReceive(so.buffer,0,2,0,new AsyncCallback(Socks5_recvCmdProxy), so);
      }
      if (mp == 0x00)
      {
        MemoryStream mst = this.Socks5_GetConnectStream(so.ConnectAddr, (ushort) so.ConnectPort);
        this.ss.Send(mst.GetBuffer(),0,(int)mst.Length,0);
        try
        {
          // Reads 10 bytes, the size of a reply with an IPv4 bound address.
          s.BeginReceive(so.buffer,0,10,0,new AsyncCallback(Socks5_receiveReplyProxy), so);
        }
        catch
        { }
      }
    }
    private void Socks5_receiveReplyProxy(IAsyncResult ar)
    {
      StateObject so = (StateObject) ar.AsyncState;
      Socket s = so.s;
      int bytes = 0;
      try 
      {
        bytes = s.EndReceive(ar);
      } 
      catch {}
      // Status 0 starts FLAP reading on this socket. Any other status starts no further read, and
      // the timer ends the attempt.
      byte mp = so.buffer[1];
      if (mp == 0x00)
      {
        byte mt = so.buffer[3];
        needBytes = 6;
        this.ss = s;
        if (isReconnectToMainServer) isReconnectToMainServer = false;
        s.BeginReceive(so.buffer,0,6,0,new AsyncCallback(this.receiveSrvCallback), so);
      }
    }
    private MemoryStream Socks5_GetConnectStream(string addr, ushort port)
    {
      MemoryStream mst = new MemoryStream();
      // Version 5, command CONNECT (1), reserved 0, address type 3 (a domain name), then the host
      // name and the port.
      mst.WriteByte(0x05);
      mst.WriteByte(0x01);
      mst.WriteByte(0x00);
      mst.WriteByte(0x03);
      bindata.WriteString(mst, addr);
      bindata.WriteWord(mst, port);
      return mst;
    }
    private void ConnectViaHTTPProxy(string addr, int port)
    {
      IPEndPoint epHost = null;
      // Cleared at once; with the HTTP proxy the main server's connection goes through this path
      // too.
      isReconnectToMainServer = false;
      try
      {
      IPAddress ip = Dns.Resolve(this.settings_proxyaddress).AddressList[0];
      epHost = new IPEndPoint(ip, Convert.ToInt32(this.settings_proxyport));
      }
      catch
      {
        this.disableAutoReconnect = true;
        SendNetworkError(); // ошибка сети
        return;
      }
      // Создание экземпляра сокета для соединения с хостом.
      try
      {
        StateObject so = new StateObject();
        Socket s = new Socket (epHost.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // Message sending via socket is implemented using BeginSend
        // and EndSend...
        so.s = s;
        so.ConnectAddr = addr;
        so.ConnectPort = port;
        s.BeginConnect (epHost, new AsyncCallback (HTTP_connectSrvCallback), so);
      }
      catch
      {}
    }
    private void HTTP_connectSrvCallback(IAsyncResult ar)
    {
      // сработал если соединение с сервером установлено
      StateObject so = (StateObject) ar.AsyncState;
      Socket s = so.s;
      if (s.Connected == false)
      {
        ConnectFailed(s);
        return;
      }
      this.ss = s;
      // For example, "CONNECT host:5190 HTTP/1.1" followed by an empty line.
      string ss1 = "CONNECT "+so.ConnectAddr+":"+so.ConnectPort.ToString()+" HTTP/1.1\r\n\r\n";
      byte[] btg = System.Text.Encoding.ASCII.GetBytes(ss1);
      s.Send(btg,0,btg.Length,0);

      so.buf = "";
      try
      {
        this.isHDR = true;
        // The reply is read one byte at a time, so no byte after the proxy's headers is taken from
        // the FLAP stream.
        s.BeginReceive(so.buffer,0,1,0,new AsyncCallback(this.HTTP_recvProxyReply), so);
      }
      catch
      { }
    }
    private void HTTP_recvProxyReply(IAsyncResult ar)
    {
      StateObject so = (StateObject) ar.AsyncState;
      Socket s = so.s;
      int bytes = 0;
      try 
      {
        bytes = s.EndReceive(ar);
      } 
      catch {}
      bool toR = true;
      if (bytes > 0)
      {
        string ss1 = System.Text.Encoding.ASCII.GetString(so.buffer,0,1);
        so.buf = so.buf + ss1;
        // The reply ends at the first CRLF CRLF; it is then checked once and no more single bytes
        // are read.
        if (so.buf.Length > 4)
        {
          ss1 = so.buf.Substring(so.buf.Length-4,4);
          if (ss1 == "\r\n\r\n")
          {
            toR = false;
            if(this.HTTP_AnalyzeProxyReply(so.buf)==true)
            {
              needBytes = 6;
              this.ss = s;
              if (isReconnectToMainServer) isReconnectToMainServer = false;
              s.BeginReceive(so.buffer,0,6,0,new AsyncCallback(this.receiveSrvCallback), so);
            }
            else
            {
              // A refused CONNECT closes the socket, and the timer's connect timeout then ends the
              // attempt.
              s.Shutdown(System.Net.Sockets.SocketShutdown.Both);
              s.Close();
            }
          }
        }
      }
      // nothing more comes once the proxy has closed the connection
      if (toR & bytes > 0)
      s.BeginReceive(so.buffer,0,1,0,new AsyncCallback(this.HTTP_recvProxyReply), so);

    }
    private bool HTTP_AnalyzeProxyReply(string cmd)
    {
      // The status code is the second space-separated token; for example, "HTTP/1.1 200 Connection
      // established" gives "200" and returns true.
      string[] h = cmd.Split(new char[] {' '});
      if (h[1] == "200") return true; else return false;
    }
    /// <summary>
    /// Runs once a second. While connecting, it counts idle ticks and disconnects with code 2 after
    /// settings_connect_timeout of them if fewer than 3 packets were counted. While online with
    /// keep-alive on, a keep-alive goes out after settings_KA_interval quiet seconds, and the
    /// connection is dropped if no packet comes within settings_KA_Timeout seconds. With the
    /// defaults: 60 s of quiet, then 300 s of waiting.
    /// </summary>
    private void tmr_Tick(object sender, EventArgs e)
    {
      if (this.isConnecting == true) 
      { 
        // if not receive first step packets - disconnect
        if (this.pck_counter == this.last_pck_counter) 
        {
          last_pck_time++;
          if (last_pck_time > this.settings_connect_timeout & pck_counter<3 & this.settings_enable_connect_timeout == true) 
            this.SrvDisconnect(false, 0x02);
        }
        else
        {
          this.last_pck_counter = this.pck_counter;
          last_pck_time = 0;
        }
      }
      if (this.isOnline == false) return;
      if (this.settings_SendKA == true)
      {
        if (this.Send_KA_OK == false)
        {
          KA_downcounter--;
          if (KA_downcounter <= 0)
          {
            SendKeepAlive();
            Send_KA_OK = true;
            this.KA_timeout = this.settings_KA_Timeout;
          }
          SendTick();
        }
        else
        {
          KA_timeout--;
          if (KA_timeout <= 0)
          {
            // SrvDisconnect may reconnect at once; the keep-alive state is reset after it returns.
            this.SrvDisconnect(false);
            Send_KA_OK = false;
            this.KA_downcounter = this.settings_KA_interval;
          }
        }
      }
    }
    private void ParseAuthReply(MemoryStream pck)
    {
      string uin = bindata.ReadString(pck);
      // A flag byte of 1 means accepted; any other value is reported as declined.
      int ia = pck.ReadByte();
      string msg = bindata.ReadWNTS(pck);
      if (ia==1) msg = "Auth accept. Reason: "+msg;
      else msg = "Auth decline. Reason: "+msg;
      SendMessageEvent(uin,msg,false);
    }
    /// <summary>
    /// Sends SNAC (0x13,0x18) with the target UIN, the reason in the configured code page after a
    /// length word, and a closing zero word.
    /// </summary>
    public void SendAuthRequest(ContactItem ci, string reason)
    {
      if (this.isOnline == false) return;
      MemoryStream pck = this.CreateFLAP(0x02);
      SNACAppend(pck, 0x13, 0x18);
      // Target UIN
      bindata.WriteString(pck,ci.ID);
      // Reason
      byte[] h = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),System.Text.Encoding.Unicode.GetBytes(reason));
      bindata.WriteWord(pck,(ushort)h.Length);
      pck.Write(h,0,h.Length);
      // unknown word = "0000"
      bindata.WriteWord(pck,0x0000);
      PacketSend(pck);
    }
    public void SendAuthReply(ContactItem ci, string reason, bool auth_ok)
    {
      if (this.isOnline == false) return;
      MemoryStream pck = this.CreateFLAP(0x02);
      // Sends back the contact's RequestID, which RecvMsg_Channel4 sets to 0 for the request it
      // delivers.
      this.SNACAppend(pck, 0x13, 0x1b, 0, ci.RequestID);
      bindata.WriteString(pck, ci.ID);
      if (auth_ok)
        pck.WriteByte(0x01);
      else
        pck.WriteByte(0x00);
      string r = reason.Trim();
      // An empty or blank reason is replaced by a fixed text.
      if (r==string.Empty) r = "Please authorize my request to add you into my contact list";
      byte[] h = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),System.Text.Encoding.Unicode.GetBytes(r));
      bindata.WriteWord(pck,(ushort)h.Length);
      pck.Write(h,0,h.Length);
      PacketSend(pck);
    }
   }
}
