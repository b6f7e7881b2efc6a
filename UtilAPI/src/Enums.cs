namespace UtilAPI
{
	/// <summary>
	/// The service a listener in the settings belongs to: SFTP for the SSH server program,
	/// SvcWSFTP for the SSHService program.
	/// </summary>
	public enum ServiceType
	{
		SvcWSFTP,
		SFTP,
	}

	/// <summary>
	/// Where a host's accounts come from; hosts on the local databases only allow password login.
	/// </summary>
	public enum AuthDBType
	{
		SETTINGS,
		LOCAL_SINGLE,
		LOCAL_TLIST,
	}

	/// <summary>
	/// The events ParseNotification tells of.
	/// </summary>
	public enum PARSENotiEvent
	{
		LoginFailedNoSuchUser,
		LoginFailedAccountExpired,
		LoginFailedPasswordExpired,
		LoginFailedLimitThresholdReached,
		FileUploaded,
		FileDownloaded,
		FileDeleted,
		FileRenamed,
		FolderCreated,
		FolderRemoved,
		QuotaFileCountThreshold,
		QuotaSpaceThreshold,
		QuotaFileCountExceeded,
		QuotaSpaceExceeded,
	}
}
