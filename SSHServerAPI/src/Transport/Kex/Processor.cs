/*
 * Runs the server side of an SSH key exchange as a state machine that Process drives one packet at
 * a time. Start sends the server KEXINIT and keeps its payload. The client KEXINIT is then parsed,
 * and each of its algorithm lists is matched against the session's own sets. The client's
 * Diffie-Hellman value yields the shared secret and the exchange hash, which is signed into a
 * KEXDH reply followed at once by NEWKEYS. When the client's NEWKEYS arrives, six keys are derived
 * from the secret and the hash and handed to Core.
 */
using System;
using System.IO;
using System.Text;

using SSHServerAPI.Transport.Auth;
using SSHServerAPI.Transport.Kex;

using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHCommonAPI.Transport.Kex;

using UtilAPI;

namespace SSHServerAPI.Transport.Kex
{
	/// <summary>
	/// Process must be called once per incoming key-exchange packet, after Start, with Core and
	/// PacketIn already set by the caller.
	/// </summary>
	public class Processor : SSHServerAPI.Transport.Processor
	{
		/// <summary>
		/// Holds the server's Diffie-Hellman state for the current exchange; InitForServer sets it
		/// up for the selected algorithm at each client KEXINIT.
		/// </summary>
		private UtilAPI.DHUtil	m_DH	= new DHUtil();

		// ************ Keys
		private byte[]	m_SCKexInitPayload;
		private byte[]	m_CSKexInitPayload;

		/// <summary>
		/// The shared secret in the MPI form from ToMPI, which is the exact byte form fed into
		/// every key-derivation hash.
		/// </summary>
		private byte[]	m_SharedSecret;
		/// <summary>
		/// Exchange hash of the current exchange; its Hash bytes go into every derived key, and the
		/// first one also becomes the session ID.
		/// </summary>
		private ExchangeHash	m_ExHash;

		/// <summary>
		/// Derives nFinalSize bytes for letter X by chaining hashes: the first block is
		/// HASH(secret, exchange hash, X, session ID), and each later block is HASH(secret,
		/// exchange hash, all blocks so far); the result is cut to size.
		/// </summary>
		protected byte[] _BuildKey( char X, int nFinalSize )
		{
			// ************ Prepare data over hash buffer
			UtilAPI.Hash	hash			= new UtilAPI.Hash ();
			int				nHashSize		= UtilAPI.Utils.GetHashSize ( Core.ServerSession.KexAlgorithms.Selected );
			// Adds one block to the whole quotient. With a 20-byte hash, a 16-byte key gives
			// 20*0+20 = 20 bytes, a 32-byte key gives 40, and a 40-byte key gives 60. The loop
			// relies on each Final output being nHashSize long, so that the blocks fill data
			// exactly.
			byte[]			data			= new byte[nHashSize * ( nFinalSize / nHashSize ) + nHashSize];

			int				n				= 0;
			while ( n < data.Length )
			{
				// Each block starts a fresh hash, named by the selected kex algorithm, which is
				// the same name used for the block size above.
				hash.Init ( Core.ServerSession.KexAlgorithms.Selected );
				hash.Update( m_SharedSecret, 0, m_SharedSecret.Length );
				hash.Update( m_ExHash.Hash, 0, m_ExHash.Hash.Length );
				if ( n == 0 )
				{
					// GetBytes on a char returns two little-endian bytes, so taking one byte feeds
					// only the letter's low byte.
					hash.Update ( BitConverter.GetBytes(X), 0, 1 );
					// Uses the session ID, which is the first exchange hash, so keys from a re-key
					// still include the original session's identity.
					hash.Update( Core.ServerSession.ID.Hash, 0, Core.ServerSession.ID.Hash.Length );
				}

				if ( n > 0 )
				{
					// Later blocks hash everything produced so far; for example, with a 20-byte
					// hash the third block covers the first 40 bytes.
					hash.Update ( data, 0, n );
				}

				byte[]		outbuf		= hash.Final ();
				Array.Copy ( outbuf, 0, data, n, outbuf.Length );
				n	+= outbuf.Length;
			}

			byte[]	key		= new byte[nFinalSize];
			// Keeps only the first nFinalSize bytes; the rest of the last block is dropped.
			Array.Copy ( data, 0, key, 0, key.Length );
			return key;
		}

		/// <summary>
		/// Listed in exchange order; KEX_IGNORE_GUESS is entered only when the client announced a
		/// guessed packet that turned out wrong.
		/// </summary>
		protected enum KexState
		{
			KEX_NONE,
			KEX_INIT,
			KEX_IGNORE_GUESS,
			KEXDH_INIT,
			KEX_NEWKEYS
		}

		private KexState	m_KexState;

		/// <summary>
		/// Must run before the client's KEXINIT is processed, since the KEX_INIT step needs the
		/// server payload already stored for the exchange hash.
		/// </summary>
		public override void		Start ()
		{
			Core.ServerSession.Log (	LogLevel.INFO,
										LogSeverity.NORMAL,
										LogType.PROTOCOL,
										0,
										"Info.BeginKex"
									);
			// ************ Create the initial packet for NEXT TRANSPORT level
			PacketOut		packet				= new PacketOut();
			packet.BuildKexInit (	Core.ServerSession.KexAlgorithms.Set,
									Core.ServerSession.HostKeyAlgorithms.Set,
									Core.ServerSession.ReadIO.Encryption.Set,
									Core.ServerSession.WriteIO.Encryption.Set,
									Core.ServerSession.ReadIO.HMAC.Set,
									Core.ServerSession.WriteIO.HMAC.Set,
									Core.ServerSession.ReadIO.Compression.Set,
									Core.ServerSession.WriteIO.Compression.Set,
									Core.ServerSession.ReadIO.Language.Set,
									Core.ServerSession.WriteIO.Language.Set,
									false
								);
			// Captured before sending, so the bytes hashed later are exactly those put in the
			// packet.
			m_SCKexInitPayload	= packet.Payload.ToArray();
			Core.SendPacket ( packet );
			// Cleared here and set again only when NEWKEYS completes, so the dispatcher refuses
			// service requests in between.
			Core.ServerSession.KeyExchanged	= false;
			m_KexState		= KexState.KEX_INIT;
		}

		/// <summary>
		/// Classifies only the four key-exchange message types; any other type yields false.
		/// </summary>
		public static bool	IsKexPacket ( PacketType pkttype )
		{
			switch ( pkttype )
			{
				case PacketType.MSG_KEXINIT:
				case PacketType.MSG_NEWKEYS:
				case PacketType.MSG_KEXDH_INIT:
				case PacketType.MSG_KEXDH_REPLY:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Handles one packet for the current state. It returns true when this exchange has ended,
		/// either with new keys installed or after a failed negotiation has disconnected. It
		/// returns false while more packets are still expected.
		/// </summary>
		public override bool		Process()
		{
			switch ( m_KexState )
			{
				case	KexState.KEX_INIT:
					UtilAPI.StringSet	kexServerKex		= new UtilAPI.StringSet();
					UtilAPI.StringSet	kexServerHostKey	= new UtilAPI.StringSet();

					UtilAPI.StringSet	kexServerEncAlgoClient	= new UtilAPI.StringSet();
					UtilAPI.StringSet	kexServerEncAlgoServer	= new UtilAPI.StringSet();

					UtilAPI.StringSet	kexServerMacAlgoClient	= new UtilAPI.StringSet();
					UtilAPI.StringSet	kexServerMacAlgoServer	= new UtilAPI.StringSet();

					UtilAPI.StringSet	kexServerCompressionClient	= new UtilAPI.StringSet();
					UtilAPI.StringSet	kexServerCompressionServer	= new UtilAPI.StringSet();

					UtilAPI.StringSet	kexServerLanguageClient	= new UtilAPI.StringSet();
					UtilAPI.StringSet	kexServerLanguageServer	= new UtilAPI.StringSet();

					byte[]				cookie				= null;
					bool				bFirstGuessPacket	= false;

					// The raw client payload is stored before parsing because the exchange hash
					// needs it unchanged.
					m_CSKexInitPayload	= PacketIn.GetPayload();
					PacketIn.ParseKexInit	(
											ref kexServerKex,
											ref kexServerHostKey,

											ref kexServerEncAlgoClient,
											ref kexServerEncAlgoServer,

											ref kexServerMacAlgoClient,
											ref kexServerMacAlgoServer,

											ref kexServerCompressionClient,
											ref kexServerCompressionServer,

											ref kexServerLanguageClient,
											ref kexServerLanguageServer,

											ref bFirstGuessPacket,
											out cookie
											);

					// Each category is tried against the client's list in turn; the first false
					// result logs, disconnects with KEY_EXCHANGE_FAILED and stops, so later
					// categories are not negotiated.
					if ( !Core.ServerSession.KexAlgorithms.SelectFirstMatch( kexServerKex.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoKexAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoKexAlgo" );
						return true;
					}
					if ( !Core.ServerSession.HostKeyAlgorithms.SelectFirstMatch( kexServerHostKey.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoHostKeyAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoHostKeyAlgo" );
						return true;
					}
					if ( !Core.ServerSession.ReadIO.Encryption.SelectFirstMatch( kexServerEncAlgoClient.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoClientEncAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoClientEncAlgo" );
						return true;
					}
					if ( !Core.ServerSession.ReadIO.HMAC.SelectFirstMatch( kexServerMacAlgoClient.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoClientMacAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoClientMacAlgo" );
						return true;
					}
					if ( !Core.ServerSession.ReadIO.Compression.SelectFirstMatch( kexServerCompressionClient.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoClientCompressionAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoClientCompressionAlgo" );
						return true;
					}
					// The language result is ignored, so having no shared language never fails the
					// exchange.
					Core.ServerSession.ReadIO.Language.SelectFirstMatch( kexServerLanguageClient.Set, true );

					if ( !Core.ServerSession.WriteIO.Encryption.SelectFirstMatch( kexServerEncAlgoServer.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoServerEncAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoServerEncAlgo" );
						return true;
					}
					if ( !Core.ServerSession.WriteIO.HMAC.SelectFirstMatch( kexServerMacAlgoServer.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoServerMacAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoServerMacAlgo" );
						return true;
					}
					if ( !Core.ServerSession.WriteIO.Compression.SelectFirstMatch( kexServerCompressionServer.Set, true ) )
					{
						Core.ServerSession.Log (	LogLevel.ERROR,
													LogSeverity.FAILURE,
													LogType.SERVER,
													0,
													"Error.NoServerCompressionAlgo"
												);
						Core.Disconnect ( DisconnectCode.KEY_EXCHANGE_FAILED, "Error.NoServerCompressionAlgo" );
						return true;
					}
					Core.ServerSession.WriteIO.Language.SelectFirstMatch( kexServerLanguageServer.Set, true );

					LogAlgorithmAgreement();

					// The DH state is set up right after negotiation, so the server value is ready
					// when the client's KEXDH_INIT arrives.
					m_DH.InitForServer ( Core.ServerSession.KexAlgorithms.Selected );
					m_KexState	= KexState.KEXDH_INIT;
					// The client may send a guessed packet right after its KEXINIT. If its first
					// kex or host-key choice differs from the server's first, that next packet is
					// skipped by moving to KEX_IGNORE_GUESS.
					if ( bFirstGuessPacket )
					{
						// ********** Check match on first choice availability
						if ( (kexServerKex.Set[0]			!= Core.ServerSession.KexAlgorithms.Set[0]) ||
							 (kexServerHostKey.Set[0]		!= Core.ServerSession.HostKeyAlgorithms.Set[0]) )
						{
							m_KexState = KexState.KEX_IGNORE_GUESS;
						}
					}
					break;
				case	KexState.KEX_IGNORE_GUESS:
					// The wrongly guessed packet is dropped unread; the real KEXDH_INIT comes
					// next.
					m_KexState	= KexState.KEXDH_INIT;
					break;
				case	KexState.KEXDH_INIT:
					{
						BigNum		clientDHPub				= null;

						PacketIn.ParseKexDHInit	( ref clientDHPub );

						BigNum		sharedSecret				= new UtilAPI.BigNum();
						// The BigNum secret goes into the exchange hash, while its MPI bytes are
						// kept for key derivation.
						sharedSecret.FromBin ( m_DH.ComputeKey ( clientDHPub ) );
						m_SharedSecret	= sharedSecret.ToMPI();
					
						string	strVersion;
						// Chooses which server version string the exchange hash covers: the short
						// one when SupressBanner is set.
						if ( Core.ServerSession.Listener.SupressBanner )
						{
							strVersion	= Core.ServerSession.ShortServerVersion;
						}
						else
						{
							strVersion	= Core.ServerSession.FullServerVersion;
						}
					
						m_ExHash	= new ExchangeHash();

						/* Calculate exchange hash */
						m_ExHash.ComputeServer (	"sha1",
													Core.ServerSession.ClientVersion,
													strVersion,
													m_CSKexInitPayload,
													m_SCKexInitPayload,
													Core.ServerSession.HostKeyBlob,
													clientDHPub,
													m_DH.GetPubKey(),
													sharedSecret,
													Core.ServerSession.HostKey
												);

						// Only the first exchange sets the session ID; re-keys keep it.
						if ( Core.ServerSession.ID == null )
						{
							Core.ServerSession.ID = m_ExHash;
						}

						// Only a signed hash produces a reply; without a signature nothing is sent
						// and the state stays KEXDH_INIT.
						if ( m_ExHash.Signature != null )
						{
							PacketOut		packet;
							packet	= new PacketOut();
							packet.BuildKexDHReply ( Core.ServerSession.HostKeyBlob, m_ExHash.Signature, m_DH.GetPubKey() );

							Core.SendPacket ( packet );

							// The server NEWKEYS follows the reply straight away; the state now
							// waits for the client's NEWKEYS.
							m_KexState	= KexState.KEX_NEWKEYS;

							{
								// The DH values are disposed only on this path, after they have
								// been used in the hash and the reply.
								clientDHPub.Dispose();
								sharedSecret.Dispose();
							}

							// ********** Build the NEWKEYS Packet
							PacketOut	kexPacket	= new PacketOut();
							kexPacket.BuildNewKeys ();

							// ********** Send the packet
							Core.SendPacket ( kexPacket );
						}
					}
					break;
				case	KexState.KEX_NEWKEYS:
					{
						// The six keys use letters A to F: IVs, then cipher keys, then MAC keys,
						// each client-to-server (ReadIO) before server-to-client (WriteIO), and
						// each sized for its selected algorithm.
						PacketIn.ParseKexNewKeys();

						// *********** Compute keys
						// *********** Client to server Initial IV
						int			nInitialIVLenCS	= UtilAPI.Utils.GetCipherIVLength( Core.ServerSession.ReadIO.Encryption.Selected );
						byte[]		initialIVCS	= _BuildKey ( 'A', nInitialIVLenCS );

						// *********** Server to client Initial IV
						int			nInitialIVLenSC	= UtilAPI.Utils.GetCipherIVLength( Core.ServerSession.WriteIO.Encryption.Selected );
						byte[]		initialIVSC	= _BuildKey ( 'B', nInitialIVLenSC );

						// *********** Client to server Encryption Key
						int			nEncKeyLenCS	= UtilAPI.Utils.GetCipherKeyLength( Core.ServerSession.ReadIO.Encryption.Selected );
						byte[]		encKeyCS		= _BuildKey ( 'C', nEncKeyLenCS );

						// *********** Server to client Encryption Key
						int			nEncKeyLenSC	= UtilAPI.Utils.GetCipherKeyLength( Core.ServerSession.WriteIO.Encryption.Selected );
						byte[]		encKeySC		= _BuildKey ( 'D', nEncKeyLenSC );

						// *********** Client to server Integrity Key
						int			nIntegKeyLenCS	= UtilAPI.Utils.GetHMACKeyLength( Core.ServerSession.ReadIO.HMAC.Selected );
						byte[]		integKeyCS		= _BuildKey ( 'E', nIntegKeyLenCS );

						// *********** Server to Client Integrity Key
						int			nIntegKeyLenSC	= UtilAPI.Utils.GetHMACKeyLength( Core.ServerSession.WriteIO.HMAC.Selected );
						byte[]		integKeySC		= _BuildKey ( 'F', nIntegKeyLenSC );

						Core.ConfigureNewKeys ( initialIVCS, initialIVSC, encKeyCS, encKeySC, integKeyCS, integKeySC );

						Core.ServerSession.Log (	LogLevel.INFO,
													LogSeverity.NORMAL,
													LogType.ENCRYPTION,
													0,
													"Info.EndKex"
												);
						Core.ServerSession.KeyExchanged	= true;

						// Returning true lets the dispatcher restore its earlier phase.
						return true;
					}
				default:
					break;
			}

			return false;
		}

		/// <summary>
		/// Builds one multi-line log entry naming every selected algorithm, one line each, with
		/// labels fetched by GetString and filled in by FormatString.
		/// </summary>
		protected void		LogAlgorithmAgreement()
		{
			StringBuilder	sb	= new StringBuilder();

			sb.Append( UtilAPI.Core.GetString( "Info.AgreedAlgos" ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.KexAlgos" ), Core.ServerSession.KexAlgorithms.Selected ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.HostKeyAlgos" ), Core.ServerSession.HostKeyAlgorithms.Selected ) );
			sb.Append( Environment.NewLine );

			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ClientEncAlgo" ), Core.ServerSession.ReadIO.Encryption.Selected ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ClientMacAlgo" ), Core.ServerSession.ReadIO.HMAC.Selected ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ClientCompressAlgo" ), Core.ServerSession.ReadIO.Compression.Selected ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ClientLanguage" ), Core.ServerSession.ReadIO.Language.Selected ) );
			sb.Append( Environment.NewLine );

			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ServerEncAlgo" ), Core.ServerSession.WriteIO.Encryption.Selected ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ServerMacAlgo" ), Core.ServerSession.WriteIO.HMAC.Selected ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ServerCompressAlgo" ), Core.ServerSession.WriteIO.Compression.Selected ) );
			sb.Append( Environment.NewLine );
			sb.Append( UtilAPI.Core.FormatString( UtilAPI.Core.GetString( "Info.ServerLanguage" ), Core.ServerSession.WriteIO.Language.Selected ) );
			sb.Append( Environment.NewLine );

			Core.ServerSession.Log (	LogLevel.INFO,
										LogSeverity.NORMAL,
										LogType.PROTOCOL,
										0,
										sb.ToString()
									);
		}
	}
}
