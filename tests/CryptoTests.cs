/*
 * Checks the SSH transport's crypto pieces against each other and against independent references.
 * A whole Diffie-Hellman exchange runs with both sides in one process, and the server's reply is
 * parsed back as a client would parse it. The host key signature is then checked by the library's
 * verifier and by .NET's RSA and DSA providers. Ciphers and MACs get their input in uneven pieces,
 * so results must not depend on call boundaries. The zlib stream is driven the way a received
 * packet is inflated in place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHCommonAPI.Transport.Kex;
using UtilAPI;
using Xunit;

namespace Tests
{
	public class CryptoTests
	{
		static string Hex(byte[] data)
		{
			return BitConverter.ToString(data).Replace("-", "").ToLower();
		}

		// Unsigned big-endian bytes of a number, left-padded with zeros to nLen.
		static byte[] Bin(BigNum num, int nLen)
		{
			// ToMPI writes a four-byte length prefix and then the big-endian value; when the top
			// bit is set, a zero byte comes first so the number stays positive.
			byte[] mpi = num.ToMPI();
			// Counts only the value bytes. For 0x80 the MPI is 00 00 00 02 00 80 (six bytes);
			// mpi[4] is zero, so n = 1.
			int n = mpi[4] == 0 ? mpi.Length - 5 : mpi.Length - 4;
			// Math.Max keeps the result from cutting off the value: if nLen is smaller than the
			// value, the result is just the value's own length.
			byte[] result = new byte[Math.Max(nLen, n)];
			// The value is copied right-aligned, so any padding stays as leading zeros. For
			// example, a DSA Q with 19 significant bytes becomes 20 bytes.
			Array.Copy(mpi, mpi.Length - n, result, result.Length - n, n);
			return result;
		}

		[Fact]
		public void KeyExchangeReachesOneSecretAndTheHostKeySignatureVerifies()
		{
			// LoadPrivateKey is expected to return false for these two files rather than load
			// them.
			Assert.False(new AsymmetricKey().LoadPrivateKey(WireFormatTests.DataFile("rsa.pkcs8")));
			Assert.False(new AsymmetricKey().LoadPrivateKey(WireFormatTests.DataFile("none.pem")));
			// Each row holds the key exchange method, the host key algorithm name and the stem of
			// its key files.
			string[,] cases = { { "diffie-hellman-group1-sha1", "ssh-dss", "dsa" }, { "diffie-hellman-group14-sha1", "ssh-rsa", "rsa" } };
			// Both exchange hashes get the same KEXINIT payloads; if the two sides hashed
			// different inputs, their hashes would not match.
			byte[] kexInitC = { 20, 1 }, kexInitS = { 20, 2 };
			for(int c = 0; c < 2; c++)
			{
				// The host key, read from its PEM file, gives the blob `ssh-keygen -y` prints.
				AsymmetricKey hostKey = new AsymmetricKey();
				Assert.True(hostKey.LoadPrivateKey(WireFormatTests.DataFile(cases[c, 2] + ".pem")));
				Session session = new Session();
				session.HostKeyAlgorithms.Append(cases[c, 1]);
				session.HostKeyAlgorithms.Select(cases[c, 1]);
				session.HostKey = hostKey;
				string pub = File.ReadAllText(WireFormatTests.DataFile(cases[c, 2] + ".pub"));
				// A .pub line is "type base64 comment", so the second space-separated field is the
				// encoded blob.
				Assert.Equal(Convert.FromBase64String(pub.Split(' ')[1]), session.HostKeyBlob.ToArray());
				DHUtil client = new DHUtil(), server = new DHUtil();
				// Both sides are set up for the same group, and each makes its own exponent; only
				// the shared group matters for agreement.
				client.InitForServer(cases[c, 0]);
				server.InitForServer(cases[c, 0]);

				// The server's half, as Kex.Processor runs it on the client's KEXDH_INIT.
				PacketOut init = new PacketOut();
				init.BuildKexDHInit(client.GetPubKey());
				BigNum e = null;
				// e comes from parsing the built KEXDH_INIT packet, so the build and parse
				// routines are exercised along with the exchange.
				WireFormatTests.ToPacketIn(init, 8).ParseKexDHInit(ref e);
				BigNum secret = new BigNum();
				secret.FromBin(server.ComputeKey(e));
				ExchangeHash serverHash = new ExchangeHash();
				// The server signs its hash with the host key, and the result is available as
				// Signature for the reply.
				serverHash.ComputeServer("sha1", "SSH-2.0-C", "SSH-2.0-S", kexInitC, kexInitS, session.HostKeyBlob, e, server.GetPubKey(), secret, session.HostKey);
				PacketOut reply = new PacketOut();
				reply.BuildKexDHReply(session.HostKeyBlob, serverHash.Signature, server.GetPubKey());

				// The client's half, from the reply's host key blob, f and signature.
				SSH2BufferStream wire = reply.Payload, blob = new SSH2BufferStream();
				// Skips the message type byte. The reply then holds the host key blob, f, and the
				// signature string.
				wire.Position = 1;
				// The blob is copied into its own stream because the client's hash needs it and it
				// is parsed as a key afterwards.
				blob.WriteBytes(wire.ReadPrefixedByteString());
				BigNum f = wire.ReadBigNum(), clientSecret = new BigNum();
				// Drops the signature string's outer length so that Parse starts at the inner
				// format name.
				wire.ReadInt32(true);
				SSHSignatureFormat sig = new SSHSignatureFormat();
				sig.Parse(wire);
				Assert.Equal(cases[c, 1], sig.KeyID);
				clientSecret.FromBin(client.ComputeKey(f));
				// A Compare result of 0 means both sides derived the same shared secret.
				Assert.Equal(0, clientSecret.Compare(secret));
				ExchangeHash clientHash = new ExchangeHash();
				clientHash.ComputeClient("sha1", "SSH-2.0-C", "SSH-2.0-S", kexInitC, kexInitS, blob, client.GetPubKey(), f, clientSecret, null, null);
				Assert.Equal(serverHash.Hash, clientHash.Hash);

				// WriteBytes left the stream at its end, so it is rewound before parsing.
				blob.Position = 0;
				SSHPubKeyFormat key = new SSHPubKeyFormat();
				key.Parse(blob);
				// The verifiers receive the SHA-1 digest of the exchange hash, not the hash
				// itself.
				byte[] digest = SHA1.Create().ComputeHash(clientHash.Hash);
				SignatureVerifier verifier = new SignatureVerifier(key.IsRSAKey ? SignatureVerifierType.RSA : SignatureVerifierType.DSA);
				// And independently with .NET's RSA and DSA.
				if(key.IsRSAKey)
				{
					verifier.SetRSAParams(key.E, key.N);
					RSAParameters rsa = new RSAParameters();
					// Bin with length 0 gives minimal unsigned bytes, with no sign byte for
					// RSAParameters.
					rsa.Modulus = Bin(key.N, 0);
					rsa.Exponent = Bin(key.E, 0);
					RSACryptoServiceProvider netRsa = new RSACryptoServiceProvider();
					netRsa.ImportParameters(rsa);
					// MapNameToOID supplies the SHA-1 algorithm identifier that PKCS#1
					// verification needs.
					Assert.True(netRsa.VerifyHash(digest, CryptoConfig.MapNameToOID("SHA1"), sig.SignatureBlob));
				}
				else
				{
					verifier.SetDSAParams(key.P, key.Q, key.G, key.Y);
					DSAParameters dsa = new DSAParameters();
					dsa.P = Bin(key.P, 0);
					// .NET's DSA import wants Q at exactly 20 bytes and G and Y at P's length, so
					// short values are left-padded.
					dsa.Q = Bin(key.Q, 20);
					dsa.G = Bin(key.G, dsa.P.Length);
					dsa.Y = Bin(key.Y, dsa.P.Length);
					DSACryptoServiceProvider netDsa = new DSACryptoServiceProvider();
					netDsa.ImportParameters(dsa);
					// An ssh-dss signature blob is r and s as two 20-byte halves, which is the
					// form VerifySignature takes.
					Assert.True(netDsa.VerifySignature(digest, sig.SignatureBlob));
				}
				Assert.True(verifier.Verify(digest, sig.SignatureBlob));
				// Passing the undigested hash must fail, which shows that Verify treats its first
				// argument as the digest itself.
				Assert.False(verifier.Verify(clientHash.Hash, sig.SignatureBlob));
			}
		}

		// Feeds data 3, 5 and 11 bytes at a time, as Core hands over what the socket gives; only
		// the whole blocks received so far may come out.
		static byte[] Feed(SymmetricTransform transform, byte[] data)
		{
			// The output never exceeds the input, so a buffer the size of data holds any single
			// call's output.
			MemoryStream result = new MemoryStream();
			byte[] buf = new byte[data.Length];
			int[] sizes = { 3, 5, 11 };
			int nBlock = transform.GetBlockSize();
			for(int nOff = 0, i = 0; nOff < data.Length; i++)
			{
				// Min keeps the final piece inside data.
				int n = Math.Min(sizes[i % 3], data.Length - nOff);
				int nOut = transform.TransformBlock(data, nOff, n, buf, 0);
				nOff += n;
				// After each call, total output must equal the whole blocks fed so far. With a
				// block size of 16, after 3+5+11 = 19 bytes exactly 16 bytes have come out.
				Assert.Equal(nOff / nBlock * nBlock, result.Length + nOut);
				result.Write(buf, 0, nOut);
			}
			return result.ToArray();
		}

		[Fact]
		public void CiphersGiveTheReferenceCiphertextAcrossCallsAndDecryptBack()
		{
			// Reference ciphertexts from `openssl enc -nopad` with the same key, IV and text.
			string[,] cases = {
				{ "aes256-cbc", "2999ae2e987cc667fa355351e0ace22abf48cbe520686546ed78ca213cb4d12c30f0193179fba5720f3d4aaaa95811a2" },
				{ "aes128-cbc", "1539d10b6f894232405d1ad8a55bc2d5383d3a70a4ce5d2983419d11af51f1f6afef5c0b19e1187bb23a6efe00050b7d" },
				{ "3des-cbc", "9856223d17db2b65a8f6c8a5ec803caca84fbf6ed3ff848fa2933e7f70f0deb2d458c4ec1fc4be2cc786c4b24dfbe741" },
				{ "blowfish-cbc", "b6379d18dd97bc6ad721ede5d550b3b0c81dc947384527658a93c45e8e72b8c976c56c1dd8c206acb78f49880030fe7e" },
				{ "cast128-cbc", "7122fb4f0f3290bb9b4c69f3d363c17c98c9fe7737d908637aa33e355bbd2a88fb74774d57286de662559e0a90cedd43" } };
			// The text is 48 bytes, a multiple of both 8 and 16, so no padding is needed for any
			// cipher.
			byte[] plain = Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog.1234");
			for(int c = 0; c < cases.GetLength(0); c++)
			{
				string name = cases[c, 0];
				// Keys are 1, 2, 3 and so on, and IVs are 0xa0, 0xa1 and so on, at the lengths
				// Utils gives for each cipher.
				byte[] key = new byte[Utils.GetCipherKeyLength(name)], iv = new byte[Utils.GetCipherIVLength(name)];
				for(int i = 0; i < key.Length; i++)
					key[i] = (byte)(i + 1);
				for(int i = 0; i < iv.Length; i++)
					iv[i] = (byte)(0xa0 + i);

				SymmetricTransform encrypt = new SymmetricTransform(), decrypt = new SymmetricTransform();
				encrypt.Init(true, name, key, iv);
				decrypt.Init(false, name, key, iv);
				Assert.Equal(Utils.GetCipherBlockSize(name), encrypt.GetBlockSize());
				byte[] cipher = Feed(encrypt, plain);
				Assert.Equal(cases[c, 1], Hex(cipher));
				// Decrypting the ciphertext, also in pieces, must give back the exact plain text.
				Assert.Equal(plain, Feed(decrypt, cipher));
			}

			// Before NEWKEYS the data passes through, in blocks of 8.
			SymmetricTransform none = new SymmetricTransform();
			// An uninitialised transform reports a block size of 8 and copies data unchanged.
			Assert.Equal(8, none.GetBlockSize());
			Assert.Equal(plain, Feed(none, plain));
		}

		[Fact]
		public void MacsGiveTheRfc2202ResultsFedInPieces()
		{
			string[,] cases = { { "hmac-sha1", "effcdf6ae5eb2fa2d27416d5f184df9c259a7c79" }, { "hmac-md5", "750c783e6ab0b503eaa86e310a5db738" } };
			byte[] data = Encoding.ASCII.GetBytes("what do ya want for nothing?");
			for(int c = 0; c < cases.GetLength(0); c++)
			{
				HMACTransform mac = new HMACTransform();
				// The key is set once and serves both rounds.
				mac.Init(cases[c, 0], Encoding.ASCII.GetBytes("Jefe"));
				// Twice: Final ends one packet's MAC and the next starts afresh.
				for(int i = 0; i < 2; i++)
				{
					// The 28 bytes go in as 4, then 9, then 15, so the digest must not depend on
					// how the input is split.
					mac.Update(data, 0, 4);
					mac.Update(data, 4, 9);
					mac.Update(data, 13, data.Length - 13);
					// Final returns the MAC and resets state; a second round only gives the same
					// value if nothing carried over.
					byte[] result = mac.Final();
					Assert.Equal(cases[c, 1], Hex(result));
					Assert.Equal(Utils.GetHMACSize(cases[c, 0]), result.Length);
				}
			}
		}

		// As Core does with a received packet: the packet sits in the read stream and is inflated
		// back into it from offset 5.
		static string Inflate(ZLibStream reader, SSH2BufferStream readStream, byte[] packet, int nPayload)
		{
			readStream.Position = 0;
			// The packet goes at the start of the read stream, as received, with its payload at
			// offset 5 after the length and padding length.
			readStream.Write(packet, 0, packet.Length);
			readStream.Position = 5;
			// The compressed payload is fed from the read stream's buffer, and the inflated text
			// is written back into that stream at offset 5.
			reader.Write(readStream.GetBuffer(), 5, nPayload);
			int n = reader.DecompressedLength;
			// DecompressedLength is cleared so the next packet's count starts at zero.
			reader.DecompressedLength = 0;
			return Encoding.ASCII.GetString(readStream.GetBuffer(), 5, n);
		}

		[Fact]
		public void ZlibInflatesPacketByPacketWhatItAndAnotherImplementationDeflate()
		{
			// The writer compresses at level 9 and has no output stream of its own.
			ZLibStream writer = new ZLibStream(true, null, 9);
			SSH2BufferStream readStream = new SSH2BufferStream();
			// The reader inflates into readStream. It stays the same object for every packet, so
			// its state carries over from one packet to the next.
			ZLibStream reader = new ZLibStream(false, readStream, 0);
			reader.EnableTransform(true);
			foreach(string text in new string[] { "\x02first payload, first payload", "\x02second payload", "\x02" + new string('x', 40000) })
			{
				PacketOut packet = new PacketOut();
				packet.Payload.WriteBytes(Encoding.ASCII.GetBytes(text));
				// ToPacketIn compresses the payload with writer, whose state also carries from
				// packet to packet.
				PacketIn packetIn = WireFormatTests.ToPacketIn(packet, 8, writer);
				// A shorter payload shows the packet really was compressed.
				Assert.True(packetIn.PayloadLength < text.Length);
				Assert.Equal(text, Inflate(reader, readStream, packetIn.Buffer.ToArray(), packetIn.PayloadLength));
			}

			// Two packets deflated by Python's zlib with Z_PARTIAL_FLUSH; the second refers back
			// into the first.
			ZLibStream other = new ZLibStream(false, readStream, 0);
			string[,] packets = { { "789c0a0ef650a8cac94c5228484cce4e2d51c8cf4bd581130001", "SSH zlib packet one, one, one" },
				{ "148c2659529e0f9504b20002", "SSH zlib packet two, one, two" } };
			for(int p = 0; p < packets.GetLength(0); p++)
			{
				string hex = packets[p, 0];
				// The compressed bytes go at offset 5, where Inflate expects a payload to start.
				byte[] wire = new byte[5 + hex.Length / 2 + 8];
				for(int i = 0; i < hex.Length / 2; i++)
					wire[5 + i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
				// Packets must go in order: the second one only inflates correctly with the
				// history that the first left in other.
				Assert.Equal(packets[p, 1], Inflate(other, readStream, wire, hex.Length / 2));
			}
		}
	}
}
