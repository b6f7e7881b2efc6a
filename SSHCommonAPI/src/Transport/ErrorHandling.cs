namespace SSHCommonAPI.Transport
{
	// Behavior to Follow when an Error is encountered.
	public enum ErrorBehavior
	{
		/// <summary>
		/// Explicit values keep each member's number fixed if members are reordered.
		/// </summary>
		CLOSE_IMMEDIATELY	= 0,
		SEND_DISCONNECT	= 1,
		IGNORE	= 2
	}

	// ID of the Error encountered.
	public enum ErrorID
	{
		/// <summary>
		/// Zero here means a default ErrorID reads as unknown.
		/// </summary>
		UNKNOWN_ERROR				= 0,
		APPLICATION_ERROR			= 1,
		INVALID_MAC					= 2,
		CORRUPT_PACKET				= 3,
	}

}
