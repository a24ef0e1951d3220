using System;
using System.IO;
using System.Text;
using mChat.Core;

namespace mChat.common
{
	/// <summary>
	/// Byte helpers of the protocols. Word and DWord are big-endian (network order); the R forms
	/// are little-endian ("reversed"), as ICQ's meta fields are.
	/// </summary>
	public static class bindata
	{
		public static void WriteWord(MemoryStream ms, int value)
		{
			ms.WriteByte((byte)(value >> 8));
			ms.WriteByte((byte)value);
		}

		public static void WriteDWord(MemoryStream ms, long value)
		{
			WriteWord(ms, (int)(value >> 16) & 0xFFFF);
			WriteWord(ms, (int)value & 0xFFFF);
		}

		public static void WriteRWord(MemoryStream ms, int value)
		{
			ms.WriteByte((byte)value);
			ms.WriteByte((byte)(value >> 8));
		}

		public static void WriteRDWord(MemoryStream ms, long value)
		{
			WriteRWord(ms, (int)value & 0xFFFF);
			WriteRWord(ms, (int)(value >> 16) & 0xFFFF);
		}

		/// <summary>A one-byte length, then the ASCII text.</summary>
		public static void WriteString(MemoryStream ms, string s)
		{
			byte[] b = Encoding.ASCII.GetBytes(s);
			ms.WriteByte((byte)b.Length);
			ms.Write(b, 0, b.Length);
		}

		public static ushort ReadWord(MemoryStream ms)
		{
			int hi = ms.ReadByte(), lo = ms.ReadByte();
			return (ushort)(((hi & 0xFF) << 8) | (lo & 0xFF));
		}

		public static ushort ReadRWord(MemoryStream ms)
		{
			int lo = ms.ReadByte(), hi = ms.ReadByte();
			return (ushort)(((hi & 0xFF) << 8) | (lo & 0xFF));
		}

		/// <summary>A one-byte length, then the ASCII text.</summary>
		public static string ReadString(MemoryStream ms)
		{
			return Encoding.ASCII.GetString(ReadBytes(ms, ms.ReadByte()));
		}

		/// <summary>A two-byte (big-endian) length, then the text in the code page.</summary>
		public static string ReadWString(MemoryStream ms)
		{
			return Encoding.GetEncoding(ConfigParser.Instance.settings_codepage).GetString(ReadBytes(ms, ReadWord(ms)));
		}

		/// <summary>
		/// A two-byte little-endian length that counts a closing zero, then the text in the code
		/// page; the zero is left out.
		/// </summary>
		public static string ReadWNTS(MemoryStream ms)
		{
			byte[] b = ReadBytes(ms, ReadRWord(ms));
			int n = b.Length;
			if (n > 0 && b[n - 1] == 0)
				n--;
			return Encoding.GetEncoding(ConfigParser.Instance.settings_codepage).GetString(b, 0, n);
		}

		private static byte[] ReadBytes(MemoryStream ms, int count)
		{
			if (count < 0)
				count = 0;
			byte[] b = new byte[count];
			int n = ms.Read(b, 0, count);
			if (n < count)
				Array.Resize(ref b, n);
			return b;
		}

		public static string IntToHex(int value)
		{
			return value.ToString("X4");
		}

		public static string ByteToHex(byte value)
		{
			return value.ToString("X2");
		}

		public static void LogBufferInHex(byte[] buffer, int count)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < count && i < buffer.Length; i++)
				sb.Append(buffer[i].ToString("X2")).Append(i % 16 == 15 ? "\n" : " ");
			ConfigParser.Instance.Log(sb.ToString());
		}
	}
}
