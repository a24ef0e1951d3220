using System.Runtime.CompilerServices;

namespace mChat.Plugins.Icq
{
	// ICQEvent type
	public delegate void fenlerenICQEvent( object Sender, object args );

	// class for packet passing events
	public delegate void fenlerenICQEventPacket( object Sender, fenlerenPacket packet );
}
