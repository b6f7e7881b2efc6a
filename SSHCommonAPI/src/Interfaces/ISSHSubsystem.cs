/*
 * Contract for a subsystem that is fed SSH2 buffer streams as regular or extended data, can
 * continue, reports session statistics and releases its references.
 */
namespace SSHCommonAPI.Interfaces
{
	using SSHCommonAPI.Transport;
	using UtilAPI;

	public interface ISSHSubsystem
	{
		int ProcessData(SSH2BufferStream buffer);
		int ProcessExtendedData(SSH2BufferStream buffer);
		void DisposeReferences();
		int Continue();
		SessionStats GetSessionStats();
	}
}
