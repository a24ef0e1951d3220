using System;
using System.Collections;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Plugins.AlwaysOnline
{
	/// <summary>
	/// binding to
	/// mChat.Core.Global.NotifyQueue
	/// NetworkError
	/// ProtocolNotify
	/// </summary>
	public class AlwaysOnlinePlugin : mChatPlugin
	{
		private	System.Timers.Timer tmr = null;
		private bool _isFirstStart = true;
		private bool _switchPending = false;
		private Hashtable _serverlist = new Hashtable();
		private int _current_server_id = 0;

		public AlwaysOnlinePlugin()
		{
		}

		/// <summary>
		/// Only the first call loads the server list and builds the timer; every call, the first
		/// and each one after Stop, subscribes to the queue, and arms again a server switch that
		/// Stop held back.
		/// </summary>
		public void Start()
		{
			if(_isFirstStart) {
				LoadServersList();

				// The queue's events come on the ICQ client's socket thread: this timer may be
				// started there, and it ticks on the window's thread.
				tmr = new System.Timers.Timer();
				tmr.SynchronizingObject = Global.MainForm;
				tmr.Interval = 5000;
				tmr.Elapsed+=new System.Timers.ElapsedEventHandler(tmr_Tick);

				_isFirstStart = false;
			}

			//	Plugin event hooks here
			mChat.Core.Global.NotifyQueue.OnProtocolNotify+=new mChatEvent(NotifyQueue_OnProtocolNotify);
			mChat.Core.Global.NotifyQueue.OnNetworkError+=new mChatEvent(NotifyQueue_OnNetworkError);
			if(_switchPending) tmr.Enabled = true;
		}

		public string Name()
		{
			return "Always online";
		}

		public void Stop()
		{
			//	Plugin event hooks here
			mChat.Core.Global.NotifyQueue.OnProtocolNotify-=new mChatEvent(NotifyQueue_OnProtocolNotify);
			mChat.Core.Global.NotifyQueue.OnNetworkError-=new mChatEvent(NotifyQueue_OnNetworkError);
			// A server switch armed by an error waits until the plugin is started again.
			_switchPending = tmr.Enabled;
			tmr.Enabled = false;
		}

		private void NotifyQueue_OnNetworkError(object eventdata)
		{
			ConfigParser.Instance.Log("Changing icq server (net error)");
			mChatNetworkErrorMessage ce = (mChatNetworkErrorMessage)eventdata;
			if(ce.status == mChatNetworkStatus.ERROR) {
				if(ce.protocol == "ICQ") {
					// A fatal ICQ error stops the rotation; only non-fatal errors arm the
					// five-second timer.
					if(ce.FatalError) return;
					tmr.Enabled = true;
				}
			}
		}

		private void NotifyQueue_OnProtocolNotify(object eventdata)
		{
			if(eventdata.GetType() != typeof(mChat.Core.mChatProtocolStatusMessage)) return;
			mChat.Core.mChatProtocolStatusMessage pe = (mChat.Core.mChatProtocolStatusMessage)eventdata;
			
			if(pe.protocol != "ICQ") return;
			// A disconnect switches servers only when idata[2] is positive; any other disconnect
			// leaves the timer off.
			if(pe.data == mChat.Core.mChatProtocolStatus.Offline & pe.idata[2] > 0) {
				// not wait enabled = false, switch server immedatly
				tmr.Enabled = true;
			} 
		}

		private void tmr_Tick(object sender, EventArgs e)
		{
			// Disabling the timer first makes each error or disconnect cause one server switch,
			// not one every five seconds.
			tmr.Enabled = false;
			SetNextServer();
		}

		private void SetNextServer()
		{
			if(_serverlist.Count == 0) return;

			ConfigParser.Instance.Log((string)_serverlist[_current_server_id]);
			string tmp = (string)_serverlist[_current_server_id];
			string[] SdP = tmp.Split(':');

			// The index moves on before the ICQ lookup, so a missing plugin still skips this
			// entry. Example: with 3 servers, index 2 wraps to 0.
			_current_server_id++;
			if(_current_server_id >= _serverlist.Count) _current_server_id = 0;

			// get icq plugin
			mChatProtocolPlugin ICQ = (mChatProtocolPlugin)Global.InstalledProtocols["ICQ"];
			if(ICQ == null) return;

			// Each line reads host:port: LoadServersList keeps no line without a colon.
			ConfigParser.Instance["icq_server"] = SdP[0];
			ConfigParser.Instance["icq_serverport"] = SdP[1];

			ConfigParser.Instance.Log("call icq plugin reload settings");

			// reload ICQ settings
			ICQ.Start();
			ConfigParser.Instance.Log("Change server to " + SdP[0] + ":" + SdP[1] + " icq servers");
			ICQ.Connect();
		}

		private void LoadServersList()
		{
			_serverlist.Clear();

			System.IO.StreamReader sr = null;
			string readline = null;

			try {
				sr = new System.IO.StreamReader(ConfigParser.Instance.settings_apppath + "Plugins" + System.IO.Path.DirectorySeparatorChar + "icqservers.txt");
				readline = sr.ReadLine();
			} catch { 
				return;
			}

			int id=0;
			while(readline != null) {
				// Keys run 0 to Count-1, matching the wrap-around in SetNextServer; a line that
				// is not host:port (a blank one, say) is skipped.
				if(readline.IndexOf(':') >= 0) {
					_serverlist.Add(id, readline);
					id++;
				}
				readline = sr.ReadLine();
			};
			sr.Close();
			ConfigParser.Instance.Log("Loaded " + _serverlist.Count.ToString() + " icq servers");
		}
	}
}
