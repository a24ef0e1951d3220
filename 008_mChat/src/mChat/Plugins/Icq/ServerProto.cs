/*
 * Exchanges framed, deflate-compressed messages over a socket. Each frame is a 4-byte header
 * (protocol id, message type, big-endian payload length) followed by the payload, and protocol id
 * 110 marks deflated data. fenlerenServerPacketBuilder serializes fields into a payload and
 * SendPacket queues it. The StartReceiving loop sends the queued packets between reads, so they go
 * out only while that loop runs. Incoming frames are read in full, inflated and passed to
 * OnReceivePacket, and socket failures go to OnNetworkError.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip.Compression;



namespace mChat.Plugins.Icq
{
	public class fenlerenPacket
	{
		public byte prot_id=(byte)109;
		public fenlerenPacketType msg=fenlerenPacketType.None;
		public ushort dlen=0;
		public byte[] packetdata=null;
		public fenlerenPacket(fenlerenPacketType type)
		{
			msg=type;
		}
		public fenlerenPacket()
		{}
	}

	internal class fenlerenServerReceiver
	{
		public Thread _thread;
		public event fenlerenICQEvent OnNetworkError;
		public event fenlerenICQEventPacket OnReceivePacket;
		/// <summary>
		/// Outgoing queue: SendPacket adds to it under LockObj from any thread, and SendQueue
		/// removes from the front, so packets leave in the order they were added.
		/// </summary>
		private ArrayList packets=new ArrayList();
		private object LockObj= new object();
		public Socket ServerSocket=null;
		public bool receive_loop=true;
		/// <summary>
		/// A single Inflater and a single Deflater serve every packet, so the compression state
		/// carries over from one frame to the next.
		/// </summary>
		private Inflater  Inflata  = new Inflater();
		private Deflater  Deflata  = new Deflater(Deflater.BEST_COMPRESSION);
		private int counter=0;
		
		/// <summary>
		/// Loops because Socket.Receive may return fewer bytes than asked for; a return of 0 means
		/// the peer closed, which is reported as false.
		/// </summary>
		private bool Receive(byte[] buf, int offset, int len)
		{
			int	bufOffset = 0;
			int	bytesExpected = len;
			int	bytesReceived;
			while(bytesExpected>0)
			{
				bytesReceived=ServerSocket.Receive(buf, offset + bufOffset, 
					bytesExpected, SocketFlags.None);
				if(bytesReceived==0)
					return false;
				bytesExpected-=bytesReceived;
				bufOffset+=bytesReceived;
			}
			return true;
		}
		private void SendNetError()
		{
			//including full disconnect
			try
			{
				ServerSocket.Shutdown(SocketShutdown.Both);
				ServerSocket.Close();
			}
			catch(Exception){}
			if(OnNetworkError!=null)
				OnNetworkError(this, null);
		}
		/// <summary>
		/// Each pass waits until a whole header is buffered, sending queued packets every 100 ms in
		/// the meantime, then reads the header and payload with blocking Receive calls. Clearing
		/// receive_loop stops the loop only after the current pass.
		/// </summary>
		public void StartReceiving()
		{
			try
			{
				byte[]	header=new byte[4];
				while(receive_loop)
				{				
					while(ServerSocket.Available < header.Length)
					{
						SendQueue();
						Thread.Sleep(100);
						// a closed connection reads as readable with nothing to read
						if(!ServerSocket.Connected || (ServerSocket.Poll(0, SelectMode.SelectRead) && ServerSocket.Available==0))
						{
							SendNetError();
							return;
						}
					}
					if(Receive(header, 0, header.Length))
					{
						fenlerenPacket packet=ParsePacketHeader(header);
						if(Receive(packet.packetdata, 0, packet.dlen))
						{
							InflatePacket(packet);
							if(OnReceivePacket!=null)
								OnReceivePacket(this, packet);
						}
					}
					else
					{
						if(OnNetworkError!=null)
							OnNetworkError(this, null);
						return;
					}
					SendQueue();
				}
			}
			catch(Exception ex)
			{
				if(OnNetworkError!=null)
					OnNetworkError(this, ex);
			}
		}
		~fenlerenServerReceiver()
		{
			Inflata.Reset();
			Deflata.Reset();
		}
		/// <summary>
		/// Only frames marked 110 are inflated, in a single Inflate call into a 64 KB buffer, and
		/// dlen is set to the inflated size; other frames pass through unchanged.
		/// </summary>
		private void InflatePacket(fenlerenPacket packet)
		{	
			if(packet.prot_id==110)
			{
				Inflata.SetInput(packet.packetdata, 0, packet.packetdata.Length);
				int iResult = 0;
				byte[] iBuffer=new byte[65536];
				iResult = Inflata.Inflate(iBuffer);
				packet.packetdata=new byte[iResult];
				Array.Copy(iBuffer, packet.packetdata, iResult);
				packet.dlen=(ushort)iResult;
			}
		}
		/// <summary>
		/// Byte 0 is the protocol id, byte 1 the message type and bytes 2-3 the payload length; the
		/// payload buffer is allocated here and filled by the caller.
		/// </summary>
		private fenlerenPacket ParsePacketHeader(byte[] buf)
		{
			fenlerenPacket packet=new fenlerenPacket();
			packet.msg=(fenlerenPacketType)buf[1];
			packet.prot_id=buf[0];
			packet.dlen=Read_USHORT(buf, 2);
			packet.packetdata=new byte[packet.dlen];
			return packet;
		}
		private void WritePackToLog(byte[] pck, int counter, string prefix)
		{
			// Counter 7 with prefix "data" gives "in_data07.pck"; write failures are ignored.
			string FileName=counter.ToString()+".pck";
			if(counter<10)
				FileName="0"+FileName;
			FileName="in_"+prefix+FileName;
			try
			{
				FileStream fs=new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.Write);
				fs.Write(pck, 0, pck.Length);
				fs.Close();
			}
			catch{}
		}

#region SERVER_PROTOCOL_IMPLEMENTATION
		public ulong Read_ULONG(byte[] buf, int offset)
		{
			// The low word comes first and each word is big-endian, so the bytes 00 01 00 02 give
			// 1 + 2*65536 = 131073.
			return Read_USHORT(buf, offset)+(ulong)Read_USHORT(buf, offset+2)*65536;
		}
		public ulong Read_ULONG(byte[] buf, ref int offset)
		{
			ulong ret=Read_USHORT(buf, offset)+(ulong)Read_USHORT(buf, offset+2)*65536;
			offset+=4;
			return ret;
		}
		public ushort Read_USHORT(byte[] buf, int offset)
		{
			return (ushort)((int)buf[offset+1]+(int)buf[offset]*256);
		}
		public string Read_String(byte[] buf, ref int offset)
		{
			// One length byte, then that many ASCII bytes; offset moves past both.
			int len=(int)buf[offset];
			if(len==0)
			{
				offset+=1;
				return string.Empty;
			}
			string res=Encoding.ASCII.GetString(buf, offset+1, len);
			offset+=(len+1);
			return res;
		}
		public string Read_WString(byte[] buf, ref int offset, int codepage)
		{
			// A two-byte big-endian length, then that many bytes decoded with the given code page.
			int len=Read_USHORT(buf, offset);
			if(len==0)
			{
				offset+=2;
				return string.Empty;
			}
			string res=Encoding.GetEncoding(codepage).GetString(buf, offset+2, len);
			offset+=(len+2);
			return res;
		}
		public byte[] Read_Bytes(byte[] buf, ref int offset)
		{
			int len=(int)buf[offset];
			byte[] res=new byte[len];
			for(int i=0;i<len;i++)
				res[i]=buf[offset+1+i];
			offset+=(1+len);
			return res;
		}
#endregion
		public void SendPacket(fenlerenPacket packet)
		{
			lock(LockObj)
			{
				packets.Add(packet);
			}
		}
		public void SendPacket(fenlerenServerPacketBuilder packet)
		{
			SendPacket(packet.packet);
		}
		/// <summary>
		/// Takes one packet under the lock, sends it outside the lock, then calls itself until the
		/// queue is empty; a send error is reported and the next packet is still tried.
		/// </summary>
		private void SendQueue()
		{
			fenlerenPacket packet=null;
			lock(LockObj)
			{
				if(packets.Count>0)
				{
					packet=(fenlerenPacket)packets[0];
					packets.RemoveAt(0);
				}
				else
					return;
			}
			byte[] header=PreparePacketHeader(packet);
			try
			{
				ServerSocket.Send(header, 0, header.Length, SocketFlags.None);
				if(packet.dlen>0)
				{
					ServerSocket.Send(packet.packetdata, 0, packet.dlen, SocketFlags.None);
					WritePackToLog(packet.packetdata, counter, "data");
					counter++;
				}
			}
			catch(Exception ex)
			{
				if(OnNetworkError!=null)
					OnNetworkError(this, ex);
			}
			SendQueue();
		}
		/// <summary>
		/// Every outgoing packet is deflated here, so the header carries prot_id 110 and the
		/// compressed length rather than the values the caller set.
		/// </summary>
		private byte[] PreparePacketHeader(fenlerenPacket packet)
		{
			byte[] header=new byte[4]{109,(byte)packet.msg,0,0};
			DeflatePacket(packet);
			header[0]=packet.prot_id;
			Write_USHORT(header, 2, packet.dlen);
			return header;
		}
		private void DeflatePacket(fenlerenPacket packet)
		{
			byte[]	optbuf=new byte[packet.dlen];
			Array.Copy(packet.packetdata, optbuf, optbuf.Length);
			// Flush makes Deflate emit all output for the current input instead of holding it back
			// for later packets.
			Deflata.Flush();
			Deflata.SetInput(optbuf);
			byte[] outbuf;
			// Output room is twice the input size, or 32 bytes for small payloads; whatever
			// Deflate writes in this one call becomes the payload.
			if(packet.dlen>16)
				outbuf=new byte[packet.dlen*2];
			else
				outbuf=new byte[32];
			int bytesoutput=Deflata.Deflate(outbuf);
			packet.packetdata=new byte[bytesoutput];
			Array.Copy(outbuf, packet.packetdata, bytesoutput);
			packet.prot_id=110;
			packet.dlen=(ushort)bytesoutput;
		}
		
		private void Write_USHORT(byte[] buf, int offset, ushort Value)
		{
			byte High=(byte)((int)Value / 256);
			byte Low=(byte)(Value - High*256);
			buf[offset+1]=Low;
			buf[offset]=High;
		}
		private void Write_ULONG(byte[] buf, int offset, ulong Value)
		{
			ushort High=(ushort)(Value / 65536);
			ushort Low=(ushort)(Value - (ulong)High*65536);
			Write_USHORT(buf, offset, Low);
			Write_USHORT(buf, offset+2, High);
		}

	}

	/// <summary>
	/// Serializes fields into a payload in call order. The packet getter sets dlen from the stream
	/// length and copies the stream each time it is read, so it replaces the dlen increments made
	/// in the Add methods.
	/// </summary>
	internal class fenlerenServerPacketBuilder
	{
		private fenlerenPacket _packet=new fenlerenPacket();
		private MemoryStream _buf=new MemoryStream();
		public fenlerenPacket packet
		{
			get
			{
				_packet.dlen=(ushort)_buf.Length;
				_packet.packetdata=new byte[_buf.Length];
				_buf.Seek(0 ,SeekOrigin.Begin);
				_buf.Read(_packet.packetdata, 0, _packet.packetdata.Length);
				return _packet;
			}
		}
		public fenlerenServerPacketBuilder(fenlerenPacketType PacketType)
		{
			packet.msg=PacketType;
		}
		public void Add_WString(string data, int encoding)
		{
			// Text is converted from UTF-16 to the given code page and prefixed with its two-byte
			// length, the form Read_WString reads.
			byte[] buf=Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(encoding), Encoding.Unicode.GetBytes(data));
			Write_USHORT((ushort)buf.Length);
			_buf.Write(buf, 0, buf.Length);
			_packet.dlen+=(ushort)(buf.Length+2);
		}
		public void Add_UString(string data)
		{
			byte[] buf=Encoding.Unicode.GetBytes(data);
			Write_USHORT((ushort)buf.Length);
			_buf.Write(buf, 0, buf.Length);
			_packet.dlen+=(ushort)(buf.Length+2);
		}
		public void Add_String(string data, int encoding)
		{
			byte[] buf=Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(encoding), Encoding.Unicode.GetBytes(data));
			_buf.WriteByte((byte)(buf.Length));
			_buf.Write(buf, 0, buf.Length);
			_packet.dlen+=(ushort)(buf.Length+1);
		}
		public void Add_Bytes(byte[] data)
		{
			_buf.WriteByte((byte)data.Length);
			_buf.Write(data,0,data.Length);
			_packet.dlen+=(ushort)(1+data.Length);
		}
		public void Add_Byte(byte data)
		{
			_buf.WriteByte(data);
			_packet.dlen+=1;
		}
		public void AddUL(ulong data)
		{
			Write_ULONG(data);
			_packet.dlen+=4;
		}
		public void Add_Word(ushort data)
		{
			Write_USHORT(data);
			_packet.dlen+=2;
		}
		private void Write_USHORT(ushort Value)
		{
			byte High=(byte)((int)Value / 256);
			byte Low=(byte)(Value - High*256);
			_buf.WriteByte(High);
			_buf.WriteByte(Low);
		}
		private void Write_ULONG(ulong Value)
		{
			// Writes the high word first, each word big-endian, so 131073 becomes 00 02 00 01.
			ushort High=(ushort)(Value / 65536);
			ushort Low=(ushort)(Value - (ulong)High*65536);
			Write_USHORT(High);
			Write_USHORT(Low);
		}
	}
}
