/*
 * Holds one packet's header and payload bytes, and on demand splits the first 10 payload bytes off
 * as a SNAC header whose family and subtype are read as big-endian 16-bit words.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace mChat.Plugins.Icq
{
	/// <summary>
	/// Summary description for ICQFlap.
	/// </summary>
	public class ICQFlap
	{
		public byte[] snacheader=null;
		public byte[] header;
		public byte[] data;

		public int FamilyID=0;
		public int SubtypeID=0;

		public void ParseSnacHeader()
		{
			// Runs only once, so later calls do not strip another 10 bytes from data.
			if (snacheader!=null) return;
			
			snacheader = new byte[10];
			// copy header
			Array.Copy(data,0,snacheader,0,10);
			// move remaining data to previous pos
			byte[] new_data = new byte[data.Length-10];
			Array.Copy(data,10,new_data,0,new_data.Length);
			data = new_data;

			int offset=0;
			FamilyID = ReadWord(snacheader,ref offset);
			SubtypeID = ReadWord(snacheader,ref offset);
		}

		public ushort ReadWord(byte[] pck, ref int offset)
		{
			byte b1=pck[offset];
			byte b2=pck[offset+1];
			// Big-endian: bytes 0x01, 0x02 give 258.
			ushort res=(ushort)(b1*256+b2);
			offset+=2;

			return res;
		}

		public string ReadASCIIString(byte[] pck, ref int offset)
		{
			// Reads a 2-byte length followed by that many ASCII bytes; offset ends just past the
			// string.
			ushort ws_len=ReadWord(pck,ref offset);
			string ws = Encoding.ASCII.GetString(pck,offset,ws_len);
			offset+=ws_len;
			return ws;
		}
	}
}
