using System;
using System.Net.Sockets;
using System.IO;

namespace mChat.Plugins.Icq
{
	/// <summary>
	/// Summary description for StateObject.
	/// </summary>
	public class StateObject
	{
		// Client  socket.
		public Socket	s;
		// Size of receive buffer.
		public const int BufferSize = 65536;
		// Receive buffer.
		public byte[]	buffer = new byte[BufferSize];
		// data read so far
		public string	buf = String.Empty;
		// packet
		public MemoryStream pck = null;
		// connect to
		public string	ConnectAddr = "";
		/// <summary>
		/// The connect target starts empty, with port 0, until assigned.
		/// </summary>
		public int		ConnectPort = 0;

		
		/// <summary>
		/// Starts false.
		/// </summary>
		public bool		AuthServ = false;
		// if received data is long, we can call decoding in the BeginReceive steps
		// so we have 2 modes:
		//    - isHeader - Receive for flap header
		//    - !isHeader - Receive for [flap] data
		public bool	isHeader = true;	
	}
}
