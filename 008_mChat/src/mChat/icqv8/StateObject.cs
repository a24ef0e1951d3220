/*
 * Bundles a socket with its receive buffer and its connect address and port.
 */
using System.Net.Sockets;
using System.IO;

namespace mChat.icqv8
{
	public class StateObject
	{
    public Socket s;
    public const int BufferSize = 65536;
    /// <summary>
    /// The literal size equals BufferSize, so keep the two in step.
    /// </summary>
    public byte[] buffer = new byte[65536];
    public string buf = null;
    public MemoryStream pck = null;
    public string ConnectAddr = "";
    public int ConnectPort = 0;
	}
}
