using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using mChat.common;

namespace mChat.Plugins.Icq
{
	/// <summary>
	/// Summary description for TLVList.
	/// </summary>
	public class TLVList
	{
		/// <summary>
		/// The table is keyed by the boxed int ID and holds one entry per ID. Its enumeration order
		/// is unspecified, so ToStream does not keep insertion order.
		/// </summary>
		Hashtable tlv_list = new Hashtable();

		public TLVList()
		{
		}

		/// <summary>
		/// Reading stops when fewer than 4 bytes remain, or when a value would overrun. In the
		/// overrun case the 4 header bytes stay consumed.
		/// </summary>
		public TLVList(MemoryStream pck)
		{
			while (pck.Length-pck.Position>=4)
			{
				TLVData tlv = new TLVData();
				tlv.ID = bindata.ReadWord(pck);
				tlv.Length = bindata.ReadWord(pck);
				// value must fit into the remaining packet data
				if (tlv.Length>pck.Length-pck.Position) break;
				tlv.value = new byte[tlv.Length];
				// read the value to buffer
				pck.Read(tlv.value,0,tlv.Length);
				// put it to list; a repeated ID replaces the earlier one
				tlv_list[tlv.ID]=tlv;
			}
		}

		/// <summary>
		/// A tlvcount of 0 or less never matches, so everything is read.
		/// </summary>
		public TLVList(MemoryStream pck, int tlvcount)
		{
			int tlvread = 0;
			while (pck.Length-pck.Position>=4)
			{
				TLVData tlv = new TLVData();
				tlv.ID = bindata.ReadWord(pck);
				tlv.Length = bindata.ReadWord(pck);
				// value must fit into the remaining packet data
				if (tlv.Length>pck.Length-pck.Position) break;
				tlv.value = new byte[tlv.Length];
				// read the value to buffer
				pck.Read(tlv.value,0,tlv.Length);
				// put it to list; a repeated ID replaces the earlier one
				tlv_list[tlv.ID]=tlv;
				// we've read requested item count, break
				if (tlvcount==++tlvread) break;
			}
		}

		public TLVList(MemoryStream pck, int maxbytes, int tlvcount)
		{
			int bytes_to_read = maxbytes;
			
			while (bytes_to_read>0 && pck.Length-pck.Position>=4)
			{
				TLVData tlv = new TLVData();
				tlv.ID = bindata.ReadWord(pck);
				tlv.Length = bindata.ReadWord(pck);
				// value must fit into the remaining packet data
				if (tlv.Length>pck.Length-pck.Position) break;
				tlv.value = new byte[tlv.Length];
				// read the value to buffer
				pck.Read(tlv.value,0,tlv.Length);
				// put it to list; a repeated ID replaces the earlier one
				tlv_list[tlv.ID]=tlv;

				// Each TLV costs its 4 header bytes plus its value; maxbytes 10 and a 2-byte value
				// leave 4. A negative remainder also ends the loop.
				bytes_to_read -= (tlv.Length+4);
				// we've read requested byte count, break
				if (bytes_to_read==0) break;
			}
		}

		/// <summary>
		/// The first element of off, if given, is the starting offset.
		/// </summary>
		public TLVList(byte[] data, params int[] off)
		{
			int offset=0;
			if (off.Length!=0)
				offset = off[0];

			while (offset>=0 && data.Length-offset>=4)
			{
				TLVData tlv = new TLVData();
				tlv.ID = ReadWord(data,ref offset);
				tlv.Length = ReadWord(data,ref offset);
				// value must fit into the remaining packet data
				if (tlv.Length>data.Length-offset) break;
				tlv.value = new byte[tlv.Length];
				// read the value to buffer
				Array.Copy(data,offset,tlv.value,0,tlv.Length);
				// put it to list; a repeated ID replaces the earlier one
				tlv_list[tlv.ID]=tlv;

				offset+=tlv.Length;
			}
		}

		private ushort ReadWord(byte[] pck, ref int offset)
		{
			byte b1=pck[offset];
			byte b2=pck[offset+1];
			ushort res=(ushort)(b1*256+b2);
			offset+=2;

			return res;
		}

		public TLVData this[int tlv_code]
		{
			get
			{
				// Returns null for an absent ID.
				return (TLVData)tlv_list[tlv_code];
			}
			set
			{
				object item = tlv_list[tlv_code];
				if (item!=null)
					tlv_list.Remove(tlv_code);
				tlv_list.Add(tlv_code, value);
			}
		}

		public void ToStream(MemoryStream pck)
		{
			IDictionaryEnumerator en=tlv_list.GetEnumerator();
			while (en.MoveNext())
			{
				TLVData tlv = (TLVData)en.Value;
				bindata.WriteWord(pck,tlv.ID);
				// The Length field is written, not value.Length, so the two must agree.
				bindata.WriteWord(pck,tlv.Length);

				if (tlv.value!=null)
					pck.Write(tlv.value,0,tlv.value.Length);
			}
		}

		public int TotalLength
		{
			get
			{
				int ret=0;
				
				IDictionaryEnumerator en=tlv_list.GetEnumerator();
				while (en.MoveNext())
				{
					TLVData tlv = (TLVData)en.Value;
					ret+=tlv.TotalLength;
				}

				return ret;
			}
		}
	}
	/// <summary>
	/// Summary description for TLVData.
	/// </summary>
	public class TLVData
	{
		public int ID=0;
		public int Length=0;
		public byte[] value=null;

		public TLVData()
		{	}
		
		public TLVData(int id, int len)
		{
			ID = id;
			Length = len;
			// With len 0, value stays null and TotalLength is 4.
			if (len>0)
				value = new byte[len];
		}

		public int ReadWord(int offset)
		{
			byte b1=value[offset];
			byte b2=value[offset+1];
			ushort res=(ushort)(b1*256+b2);

			return res;
		}

		public void WriteWord(int offset, int word)
		{
			// Big-endian: 0x1234 is written as 0x12, 0x34.
			byte b1 = (byte)(word/256);
			byte b2 = (byte)(word - b1*256);

			value[offset]=b1;
			value[offset+1]=b2;
		}

		public string GetString(Encoding encoding)
		{
			byte[] new_bytes = Encoding.Convert(encoding,Encoding.Unicode,value);
			return Encoding.Unicode.GetString(new_bytes,0,new_bytes.Length);
		}

		public void SetString(int tlv_id, string text, Encoding encoding)
		{
			value = Encoding.Convert(Encoding.Unicode,encoding,Encoding.Unicode.GetBytes(text));
			ID = tlv_id;
			// Length becomes the encoded byte count, not the character count.
			Length = value.Length;
		}

		public override string ToString()
		{
			// Decodes Length bytes as ASCII, regardless of the encoding used by SetString.
			if (Length==0)
				return string.Empty;
			else
				return Encoding.ASCII.GetString(value,0,Length);
		}

		public int TotalLength
		{
			get
			{
				// Counts the 4 header bytes plus value.Length, ignoring the Length field.
				if (value!=null)
					return value.Length+4;
				else
					return 4;
			}
		}
	}
}
