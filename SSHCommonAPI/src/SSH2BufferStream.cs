/*
 * Extends a MemoryStream into an SSH wire-format reader and writer. One BinaryWriter and one
 * BinaryReader share the stream's single Position, so every read and write moves the same cursor.
 * Plain Int32 and UInt32 calls use the writer's little-endian order. The NetworkOrder overloads
 * and the 64-bit writes use big-endian order. Length-prefixed strings, MPIs and key blobs are
 * built from these primitives, and prefixed reads are capped at the bytes left.
 */
using System;
using System.IO;
using System.Text;

namespace SSHCommonAPI
{
	public class SSH2BufferStream : MemoryStream
	{
		protected BinaryWriter	m_Writer;
		protected BinaryReader	m_Reader;

		/// <summary>
		/// Both wrap this stream itself, so they see the same Position; each constructor calls this
		/// before any read or write can happen.
		/// </summary>
		protected void _Construct()
		{
			m_Writer = new BinaryWriter(this);
			m_Reader = new BinaryReader(this);
		}

		public SSH2BufferStream()
		:	base()
		{
			_Construct();
		}

		public SSH2BufferStream(int nInitialCap)
		:	base(nInitialCap)
		{
			_Construct();
		}

		/// <summary>
		/// Each row shows up to 16 bytes in hex, then as ASCII with '.' for non-printable bytes.
		/// The row label counts rows, not byte offsets. For 20 bytes, row 0000 holds 16 bytes and
		/// row 0001 holds 4, padded with 12 blank three-space cells so the ASCII column lines up.
		/// </summary>
		public string ToHexDump(long nLen)
		{
			int nDumpIndex = 0;

			StringBuilder Output	= new StringBuilder();
			string Ascii			= "";
			byte[] cData			= this.GetBuffer();

			if(nLen > this.Length)
				nLen = this.Length;

			int i;
			int c;
			for(i=0, c=0; i<nLen; i++)
			{
				if(c == 0)
				{
					Output.AppendFormat("{0:X4}  ", nDumpIndex );
					nDumpIndex++;
				}

				Output.AppendFormat("{0:X2} ", cData[i] );

				if(cData[i] > 31 && cData[i] < 127)
					Ascii += Encoding.ASCII.GetString(cData, i, 1);
				else
					Ascii += ".";

				// A row closes after its 16th byte or at the last byte; 0xF - c is the number of
				// empty cells to pad.
				if(c == 0x0F || i+1 == nLen)
				{
					for(int x=0xf-c; x>0; x--)
						Output.Append("   ");

					Output.AppendFormat("{0}{1}", Ascii, Environment.NewLine);

					Ascii = "";
					c = 0;
				}
				else
				{
					c++;
				}
			}

			return Output.ToString();
		}

		public void WriteBool(bool Val)
		{
			m_Writer.Write(Val);
		}

		public void WriteBytes(byte[] Buf)
		{
			m_Writer.Write(Buf);
		}

		public void WriteBytes(byte[] buf, int nLen)
		{
			m_Writer.Write(buf, 0, nLen);
		}

		public void WriteInt32(int Val, bool NetworkOrder)
		{
			int nVal = Val;

			if(NetworkOrder)
				nVal = System.Net.IPAddress.HostToNetworkOrder(nVal);

			m_Writer.Write(nVal);
		}

		public void WriteInt32(int Val)
		{
			m_Writer.Write(Val);
		}

		public void WriteUInt32(uint Val, bool NetworkOrder)
		{
			Int32 nVal = (Int32)Val;

			if(NetworkOrder)
				nVal = System.Net.IPAddress.HostToNetworkOrder(nVal);

			m_Writer.Write(nVal);
		}

		public void WriteUInt32(UInt32 Val)
		{
			m_Writer.Write(Val);
		}

		/// <summary>
		/// Always big-endian; there is no little-endian overload for the 64-bit writes.
		/// </summary>
		public void WriteInt64(Int64 Val)
		{
			Int64 nVal = Val;

			nVal = System.Net.IPAddress.HostToNetworkOrder(nVal);
			m_Writer.Write(nVal);
		}

		public void WriteUInt64(UInt64 Val)
		{
			Int64 nVal = (Int64)Val;

			nVal = System.Net.IPAddress.HostToNetworkOrder(nVal);
			m_Writer.Write(nVal);
		}

		/// <summary>
		/// Writes exactly the bytes ToMPI returns; no length prefix is added here.
		/// </summary>
		public void WriteMPI(UtilAPI.BigNum BN)
		{
			byte[] by = BN.ToMPI();
			Write(by, 0, by.Length);
		}

		/// <summary>
		/// The prefix counts chars, and each char goes through the BinaryWriter's encoding (UTF-8
		/// by default), which writes one byte per char only for ASCII.
		/// </summary>
		public void WritePrefixedString(string Val)
		{
			WriteUInt32((UInt32)Val.Length, true);

			for(int i=0; i < Val.Length; i++)
				m_Writer.Write(Val[i]);
		}

		public void WritePrefixedStringUTF8(string Val)
		{
			byte[] sData = Encoding.UTF8.GetBytes(Val);

			WriteUInt32((UInt32)sData.Length, true);
			WriteBytes(sData);
		}

		public void WritePrefixedString(byte[] Val)
		{
			WriteUInt32((UInt32)Val.Length, true);

			for(int i=0; i < Val.Length; i++)
				m_Writer.Write(Val[i]);
		}

		/// <summary>
		/// Copies the whole source from offset 0 whatever its Position, then puts that Position
		/// back; the optional prefix is the source's full length.
		/// </summary>
		public void WriteStream(Stream Val, bool bPrefixLength)
		{
			if(bPrefixLength)
				WriteUInt32((UInt32)Val.Length, true);

			long nSavePos = Val.Position;
			Val.Position = 0;

			for(int i=0; i < Val.Length; i++)
				m_Writer.Write((byte)Val.ReadByte());

			Val.Position = nSavePos;
		}

		public void WritePublicKey(UtilAPI.AsymmetricKey Key)
		{
			if(Key.GetKeyType() == UtilAPI.KeyType.DSA)
			{
				UtilAPI.DSAParams Params = Key.GetDSAParams();
				WritePrefixedString("ssh-dss");
				WriteMPI(Params.P);
				WriteMPI(Params.Q);
				WriteMPI(Params.G);
				WriteMPI(Params.Y);
			}
			else if(Key.GetKeyType() == UtilAPI.KeyType.RSA)
			{
				UtilAPI.RSAParams Params = Key.GetRSAParams();
				WritePrefixedString("ssh-rsa");
				WriteMPI(Params.E);
				WriteMPI(Params.N);
			}
		}

		/// <summary>
		/// The outer length covers both inner strings and their two 4-byte prefixes: "ssh-rsa" with
		/// a 128-byte signature gives 7 + 128 + 8 = 143.
		/// </summary>
		public void WriteSignature(string strKeyName, byte[] Sig)
		{
			UInt32 nTotalLength = (UInt32)(strKeyName.Length + Sig.Length + 8);
			WriteUInt32(nTotalLength, true);

			WritePrefixedString(strKeyName);
			WritePrefixedString(Sig);
		}

		public bool ReadBool()
		{
			return m_Reader.ReadBoolean();
		}

		public int ReadInt32(bool NetworkOrder)
		{
			int nRet = 0;

			nRet = ReadInt32();

			if(NetworkOrder)
				nRet = System.Net.IPAddress.NetworkToHostOrder(nRet);

			return nRet;
		}

		public int ReadInt32()
		{
			return m_Reader.ReadInt32();
		}

		public UInt32 ReadUInt32(bool NetworkOrder)
		{
			UInt32 nRet = 0;

			nRet = ReadUInt32();

			// The value goes through int only so NetworkToHostOrder can swap it; the bit pattern
			// is kept.
			if(NetworkOrder)
				nRet = (UInt32)System.Net.IPAddress.NetworkToHostOrder((int)nRet);

			return nRet;
		}

		public UInt32 ReadUInt32()
		{
			return m_Reader.ReadUInt32();
		}

		public Int64 ReadInt64(bool NetworkOrder)
		{
			Int64 nRet = 0;

			nRet = ReadInt64();

			if(NetworkOrder)
				nRet = System.Net.IPAddress.NetworkToHostOrder(nRet);

			return nRet;
		}

		public Int64 ReadInt64()
		{
			return m_Reader.ReadInt64();
		}

		public UInt64 ReadUInt64(bool NetworkOrder)
		{
			UInt64 nRet = 0;

			nRet = ReadUInt64();

			if(NetworkOrder)
				nRet = (UInt64)System.Net.IPAddress.NetworkToHostOrder((Int64)nRet);

			return nRet;
		}

		public UInt64 ReadUInt64()
		{
			return m_Reader.ReadUInt64();
		}

		public UtilAPI.BigNum ReadBigNum()
		{
			int nLen = 0;
			UtilAPI.BigNum Result = new UtilAPI.BigNum();

			nLen = ReadInt32(true);
			if(nLen < 0 || nLen > Length - Position)
				throw new InvalidDataException("MPI length exceeds the available data.");
			// Steps back over the length so FromMPI gets the prefix and body together: a length of
			// 3 reads 7 bytes.
			Position -= 4;
			byte[] Buf = new byte[nLen+4];
			Read(Buf, 0, nLen+4);
			Result.FromMPI(Buf);

			return Result;
		}

		/// <summary>
		/// Caps a read at the remaining bytes so a length prefix larger than the data gives a short
		/// result instead of reading past the end; a prefix past int's range reads as negative here.
		/// </summary>
		private int ClampToRemaining(int nLen)
		{
			long nRemaining = Length - Position;
			if(nRemaining < 0)
				nRemaining = 0;
			return (nLen < 0 || nLen > nRemaining) ? (int)nRemaining : nLen;
		}

		public string ReadPrefixedString()
		{
			int nLen = (int)ReadUInt32(true);
			byte[] b = m_Reader.ReadBytes(ClampToRemaining(nLen));

			// Decodes with code page 1252, one char per byte.
			return Encoding.GetEncoding(1252).GetString(b);
		}

		public string ReadPrefixedStringUTF8()
		{
			int nLen = (int)ReadUInt32(true);
			byte[] b = m_Reader.ReadBytes(ClampToRemaining(nLen));

			return Encoding.UTF8.GetString(b);
		}

		public byte[] ReadPrefixedByteString()
		{
			int nLen = (int)ReadUInt32(true);
			return m_Reader.ReadBytes(ClampToRemaining(nLen));
		}

		public byte[] ReadBytes(int nLen)
		{
			return m_Reader.ReadBytes(ClampToRemaining(nLen));
		}

		/// <summary>
		/// Only blobs whose type name contains "dss" or "dsa" are accepted, and any other name
		/// throws. The blob is copied into its own stream, so its inner reads can't run past it.
		/// </summary>
		public UtilAPI.AsymmetricKey ReadPublicKeyBlob()
		{
			UtilAPI.AsymmetricKey Result = new UtilAPI.AsymmetricKey();

			SSH2BufferStream Blob = new SSH2BufferStream();
			Blob.WriteBytes(ReadPrefixedByteString());
			Blob.Position = 0;

			string strType = Blob.ReadPrefixedString();
			if(strType.IndexOf("dss") >= 0 || strType.IndexOf("dsa") >= 0)
			{
				UtilAPI.DSAParams Params = new UtilAPI.DSAParams();
				Params.P = Blob.ReadBigNum();
				Params.Q = Blob.ReadBigNum();
				Params.G = Blob.ReadBigNum();
				Params.Y = Blob.ReadBigNum();

				Result.SetDSAParams(Params);
			}
			else
				throw new Exception("Invalid public key sent from server!");

			return Result;
		}

		/// <summary>
		/// Reads the prefixed string at nPos without moving this stream's Position.
		/// </summary>
		public string GetPrefixedString(long nPos)
		{
			long nSavePos = this.Position;
			this.Position = nPos;
			string strRet = this.ReadPrefixedString();
			this.Position = nSavePos;

			return strRet;
		}
	}
}
