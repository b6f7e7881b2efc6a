/*
 * Holds an SSH public key as its type name plus its numbers in wire order: e, n for "ssh-rsa" and
 * p, q, g, y for "ssh-dss". Keys come from an AsymmetricKey, from SSH wire bytes or from base64
 * text. They go back out through ToStream, whose bytes also feed GetFingerprint. A key counts as a
 * type only when both the name and the number count match, and parse failures are traced, not
 * thrown.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;

namespace SSHCommonAPI
{
	public class SSHPubKeyFormat
	{
		private string m_KeyID;
		/// <summary>
		/// Holds E, N or P, Q, G, Y in that order; its length, together with m_KeyID, decides the
		/// type.
		/// </summary>
		private UtilAPI.BigNum[] m_KeyBlob;
		private static string SSH_RSA = "ssh-rsa";
		private static string SSH_DSS = "ssh-dss";

		public bool IsRSAKey
		{
			get
			{
				return (m_KeyID != null && m_KeyID == SSH_RSA) && 
					(m_KeyBlob != null && m_KeyBlob.Length == 2);
			}
		}

		public bool IsDSSKey
		{
			get
			{
				return (m_KeyID != null && m_KeyID == SSH_DSS) && 
					(m_KeyBlob != null && m_KeyBlob.Length == 4);
			}
		}

		public string KeyID
		{
			get
			{
				return m_KeyID;
			}
		}

		public UtilAPI.BigNum E
		{
			get
			{
				if(!IsRSAKey)
					return null;
 
				return m_KeyBlob[0];
			}
		}
		public UtilAPI.BigNum N
		{
			get
			{
				if(!IsRSAKey)
					return null;
 
				return m_KeyBlob[1];
			}
		}
		public UtilAPI.BigNum P
		{
			get
			{
				if(!IsDSSKey)
					return null;
 
				return m_KeyBlob[0];
			}
		}
		public UtilAPI.BigNum Q
		{
			get
			{
				if(!IsDSSKey)
					return null;

				return m_KeyBlob[1];
			}
		}
		public UtilAPI.BigNum G
		{
			get
			{
				if(!IsDSSKey)
					return null;
 
				return m_KeyBlob[2];
			}
		}
		public UtilAPI.BigNum Y
		{
			get
			{
				if(!IsDSSKey)
					return null;
 
				return m_KeyBlob[3];
			}
		}

		/// <summary>
		/// Only RSA and DSA keys set anything; any other key type leaves the previous name and
		/// numbers as they were.
		/// </summary>
		public void Parse(UtilAPI.AsymmetricKey PubKey)
		{
			try
			{
				switch(PubKey.GetKeyType())
				{
					case UtilAPI.KeyType.RSA: 
					{
						UtilAPI.RSAParams Params = PubKey.GetRSAParams();
						m_KeyID = SSH_RSA;
						
						m_KeyBlob = new UtilAPI.BigNum[2];
						m_KeyBlob[0] = Params.E;
						m_KeyBlob[1] = Params.N;

						break;
					}

					case UtilAPI.KeyType.DSA: 
					{
						UtilAPI.DSAParams Params = PubKey.GetDSAParams();
						m_KeyID = SSH_DSS;
						
						m_KeyBlob = new UtilAPI.BigNum[4];
						m_KeyBlob[0] = Params.P;
						m_KeyBlob[1] = Params.Q;
						m_KeyBlob[2] = Params.G;
						m_KeyBlob[3] = Params.Y;
						break;
					}
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(exc);
			}
		}

		/// <summary>
		/// Reads the type name, then its numbers, from the stream's current Position. An unknown
		/// name is kept in KeyID but no numbers are read, so neither IsRSAKey nor IsDSSKey holds.
		/// </summary>
		public void Parse(SSH2BufferStream bufStream)
		{
			try
			{
				m_KeyID = bufStream.ReadPrefixedString();
				if(m_KeyID == SSH_RSA)
				{
					m_KeyBlob = new UtilAPI.BigNum[2];
					m_KeyBlob[0] = bufStream.ReadBigNum();
					m_KeyBlob[1] = bufStream.ReadBigNum();
				}
				else if(m_KeyID == SSH_DSS)
				{
					m_KeyBlob = new UtilAPI.BigNum[4];
					m_KeyBlob[0] = bufStream.ReadBigNum();
					m_KeyBlob[1] = bufStream.ReadBigNum();
					m_KeyBlob[2] = bufStream.ReadBigNum();
					m_KeyBlob[3] = bufStream.ReadBigNum();
				}
			}
			catch(Exception exc)
			{
				// A key whose numbers did not all read is neither type.
				m_KeyBlob = null;
				Trace.WriteLine(exc);
			}
		}

		/// <summary>
		/// Writes the name, then each number as an MPI in stored order, which is the layout
		/// Parse(SSH2BufferStream) reads back; keys of neither type give null.
		/// </summary>
		public SSH2BufferStream ToStream()
		{
			SSH2BufferStream Result = null;
			if(IsDSSKey || IsRSAKey)
			{
				Result = new SSH2BufferStream();
				Result.WritePrefixedString(m_KeyID);

				foreach(UtilAPI.BigNum Num in m_KeyBlob)
					Result.WriteMPI(Num);
			}

			return Result;
		}

		/// <summary>
		/// Reads "---- BEGIN SSH2 PUBLIC KEY ----" text; lines with ':', lines ending in '\' and
		/// the line after each of those are headers and are skipped.
		/// </summary>
		public static SSHPubKeyFormat FromBase64(byte[] bufBase64)
		{
			SSHPubKeyFormat Key		= null;

			try
			{
				SSH2BufferStream	csBase64		= null;
				CryptoStream		cryptoStream	= null;
				System.IO.MemoryStream		memStream		= new System.IO.MemoryStream(bufBase64);
				System.IO.StreamReader		reader			= new System.IO.StreamReader(memStream);

				string strLine;
				string strPrevLine = "";

				// Reading stops at the first line that is empty before trimming; a line holding
				// only spaces is skipped instead.
				while((strLine = reader.ReadLine()) != null && strLine.Length > 0)
				{
					strLine = strLine.Trim();

					if(strLine.Length == 0)
						continue;

					// Any "----" line other than the BEGIN marker, such as the END marker, ends
					// the read.
					if(strLine.StartsWith("----"))
					{
						if(String.Compare(strLine, "---- BEGIN SSH2 PUBLIC KEY ----", true) == 0)
						{
							csBase64 = new SSH2BufferStream();
							cryptoStream = new CryptoStream(csBase64, new FromBase64Transform(
								FromBase64TransformMode.IgnoreWhiteSpaces), CryptoStreamMode.Write);
						}
						else
						{
							break;	// ignore rest of the stream.
						}
					}
					else if(strLine.IndexOf(':') < 0 && !strLine.EndsWith("\\") && !strPrevLine.EndsWith("\\"))
					{
						// Base64 encoded data.  Decode it and put it into the stream.
						if(cryptoStream == null)
							break;

						// Each base64 character goes in as one byte; the transform ignores
						// whitespace and writes the decoded bytes into csBase64.
						for(int i=0; i < strLine.Length; i++)
							cryptoStream.WriteByte(Convert.ToByte(strLine[i]));
					}
					// ignore headers.
					strPrevLine = strLine;
				}

				// The decoded bytes are parsed from their start; without a BEGIN marker csBase64
				// stays null and the result is null.
				if(csBase64 != null)
				{
					csBase64.Position = 0;
					Key = new SSHPubKeyFormat();
					Key.Parse(csBase64);
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(exc);
			}

			return Key;
		}

		/// <summary>
		/// Takes MD5 over the ToStream bytes and prints it as 16 colon-separated pairs, 47 chars in
		/// all.
		/// </summary>
		public string GetFingerprint()
		{
			SSH2BufferStream bufKey = ToStream();
			if(bufKey == null) return null;

			MD5	hasher = new MD5CryptoServiceProvider();
			byte[] Hash = hasher.ComputeHash(bufKey.ToArray());
			
			StringBuilder	strRet = new StringBuilder();
			for(int i=0; i<Hash.Length; i++)
			{
				if(i > 0)
					strRet.Append(':');

				// Two hex digits a byte, as ssh-keygen prints them: 0x0a is "0a".
				strRet.Append(Hash[i].ToString("x2"));
			}

			return strRet.ToString();
		}

		/// <summary>
		/// Keys of different types, or objects that are not SSHPubKeyFormat, compare unequal; keys
		/// of the same type are equal only when every number's Compare gives 0.
		/// </summary>
		public bool IsEqual(object obj)
		{
			SSHPubKeyFormat	Key = obj as SSHPubKeyFormat;

			if(Key != null)
			{
				if(this.IsRSAKey && Key.IsRSAKey)
				{
					if(this.E.Compare(Key.E) != 0) return false;
					if(0 != this.N.Compare(Key.N)) return false;
					return true;
				}
				else if(this.IsDSSKey && Key.IsDSSKey)
				{
					if(this.P.Compare(Key.P) != 0) return false;
					if(this.Q.Compare(Key.Q) != 0) return false;
					if(this.G.Compare(Key.G) != 0) return false;
					if(0 != this.Y.Compare(Key.Y)) return false;
					return true;
				}
			}

			return false;
		}
	}
}
