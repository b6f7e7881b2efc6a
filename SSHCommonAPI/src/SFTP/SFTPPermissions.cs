namespace SSHCommonAPI.SFTP
{
	using System;

	// POSIX permission bits of the SFTP permissions attribute.
	[Flags()]
	public enum SFTPPermissions : uint
	{
		S_ISUID	= 0x800,
		S_ISGID	= 0x400,
		S_ISVTX	= 0x200,
		S_IRUSR	= 0x100,
		S_IWUSR	= 0x080,
		S_IXUSR	= 0x040,
		S_IRGRP	= 0x020,
		S_IWGRP	= 0x010,
		S_IXGRP	= 0x008,
		S_IROTH	= 0x004,
		S_IWOTH	= 0x002,
		S_IXOTH	= 0x001,
	}
}
