using System;
using System.IO;
using System.Windows.Forms;
using System.Net.Sockets;


namespace mChat.Plugins.icq
{
	/// <summary>
	/// State object for receiving data from remote device.
	/// </summary>
	public class StateObject
	{
		/// <summary>
		/// Client socket.
		/// </summary>
		public Socket s;
		/// <summary>
		/// Receive buffer.
		/// </summary>
		public byte[] buffer = new byte[BufferSize];
		/// <summary>
		/// Received data string.
		/// </summary>
		public string buf = String.Empty;
		/// <summary>
		/// Size of receive buffer.
		/// </summary>
		public const int BufferSize = 65536;

		/// <summary>
		/// Starts null, so a packet stream exists only once one is being assembled across receives.
		/// </summary>
		public MemoryStream pck = null;
		public string ConnectAddr = "";
		public int ConnectPort = 0;
		public bool AuthServ = false;
		/// <summary>
		/// Starts true, so the first bytes read on this state are treated as a header before any
		/// body.
		/// </summary>
		public bool isHeader = true;
	}
}
