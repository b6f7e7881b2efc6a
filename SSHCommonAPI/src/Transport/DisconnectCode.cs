/*
 * Lists the reasons an SSH disconnect message can carry, with an upper-case and a mixed-case name
 * for each number, so code written with either spelling gets the same value.
 */
namespace SSHCommonAPI.Transport
{
	// SSH_MSG_DISCONNECT reason codes (RFC 4253, 11.1), each under both names the code uses.
	public enum DisconnectCode
	{
		/// <summary>
		/// Because two names share each value, comparisons treat them alike, but ToString on a
		/// value may give either name.
		/// </summary>
		HOST_NOT_ALLOWED_TO_CONNECT		= 1,
		HostNotAllowedToConnect			= 1,
		PROTOCOL_ERROR					= 2,
		ProtocolError					= 2,
		KEY_EXCHANGE_FAILED				= 3,
		KeyExchangeFailed				= 3,
		RESERVED						= 4,
		Reserved						= 4,
		MAC_ERROR						= 5,
		MacError						= 5,
		COMPRESSION_ERROR				= 6,
		CompressionError				= 6,
		SERVICE_NOT_AVAILABLE			= 7,
		ServiceNotAvailable				= 7,
		PROTOCOL_VERSION_NOT_SUPPORTED	= 8,
		ProtocolVersionNotSupported		= 8,
		HOST_KEY_NOT_VERIFIABLE			= 9,
		HostKeyNotVerifiable			= 9,
		CONNECTION_LOST					= 10,
		ConnectionLost					= 10,
		BY_APPLICATION					= 11,
		ByApplication					= 11,
		TOO_MANY_CONNECTIONS			= 12,
		TooManyConnections				= 12,
		AUTH_CANCELLED_BY_USER			= 13,
		AuthCancelledByUser				= 13,
		NO_MORE_AUTH_METHODS_AVAILABLE	= 14,
		NoMoreAuthMethodsAvailable		= 14,
		ILLEGAL_USER_NAME				= 15,
		IllegalUserName					= 15,
	}
}
