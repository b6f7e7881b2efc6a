namespace UtilAPI
{
	/// <summary>
	/// How detailed an event is; an event is logged when its level is at or below the level set in
	/// the settings. Names that mean the same level share a value.
	/// </summary>
	public enum LogLevel
	{
		basic			= 0,
		Major			= 0,
		OPERATIONAL		= 0,
		ERROR			= 1,
		Error			= 1,
		error			= 1,
		Minor			= 1,
		NOTICE			= 2,
		INFO			= 3,
		Info			= 3,
		INFORMATION		= 3,
		INFORMATIONAL	= 3,
		LVL_PROGRESS	= 3,
		DEBUG			= 4,
		Debug			= 4,
		LEVEL_DEBUG		= 4,
		VERBOSE			= 5,
		VERBOSE_DEBUG	= 5,
	}

	/// <summary>
	/// How serious an event is.
	/// </summary>
	public enum LogSeverity
	{
		SUCCESS			= 0,
		INFORMATION		= 1,
		INFO			= 1,
		Info			= 1,
		Information		= 1,
		SEV_INFORMATION	= 1,
		NORMAL			= 1,
		Alert			= 2,
		WARN			= 3,
		MAJOR			= 4,
		FAILURE			= 5,
		Error			= 5,
		error			= 5,
		CRITICAL		= 6,
		Critical		= 6,
		force			= 7,
	}

	/// <summary>
	/// What an event concerns.
	/// </summary>
	public enum LogType
	{
		GENERAL			= 0,
		OTHER			= 1,
		Unknown			= 1,
		NETWORK			= 2,
		LogTypeNet		= 2,
		FILE			= 3,
		LogTypeOS		= 3,
		PROTOCOL		= 4,
		LogTypeProtocol	= 4,
		Authentication	= 5,
		LogTypeUser		= 5,
		SERVER			= 6,
		_Server			= 6,
		server_specific	= 6,
		both_server		= 7,
		CONNECTION		= 8,
		ENCRYPTION		= 9,
		INTERNAL		= 10,
		SCP				= 11,
		Session			= 12,
		Success			= 13,
		Failure			= 14,
	}
}
