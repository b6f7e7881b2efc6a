/*
 * Drives an SFTP client over a loopback session. Sftp frames each request and Send wraps it in
 * CHANNEL_DATA. Receive and ReadData rebuild replies in m_In, because one SFTP packet may span
 * several channel messages or share one. Call numbers each request from m_nId and checks the reply
 * id; Status and Handle check the reply type before reading it. Each test must call Start first,
 * since it creates the session, opens the channel and negotiates the version. Tests then check
 * disk files, the log and notification files, and WMIProvider counts taken before and after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHServerAPI.Transport;
using UtilAPI;
using Xunit;

namespace Tests
{
	// SFTP behind the licence check: a client speaking SFTP over the real Core and Channel.
	public class SftpTests : IDisposable
	{
		/// <summary>
		/// SFTP request type numbers, as sent in the type byte.
		/// </summary>
		private const byte OPEN = 3, CLOSE = 4, READ = 5, WRITE = 6, LSTAT = 7, SETSTAT = 9, FSETSTAT = 10, OPENDIR = 11, READDIR = 12,
			REMOVE = 13, MKDIR = 14, RMDIR = 15, REALPATH = 16, STAT = 17, RENAME = 18, SYMLINK = 20;
		/// <summary>
		/// SFTP status codes, as read from STATUS replies.
		/// </summary>
		private const uint OK = 0, EOF = 1, NO_SUCH_FILE = 2, PERMISSION_DENIED = 3, FAILURE = 4, BAD_MESSAGE = 5, OP_UNSUPPORTED = 8;
		/// <summary>
		/// Open flags: READ is 1 and WRITE is 2; CREAT (0x08) plus TRUNC (0x10) gives 0x18.
		/// </summary>
		private const uint RD = 1, WR = 2, CREAT_TRUNC = 0x18;

		private LoopbackSession m_Session;
		private Channel m_Channel;
		/// <summary>
		/// Holds received bytes not yet taken as a whole reply, including the start of any next
		/// reply.
		/// </summary>
		private MemoryStream m_In = new MemoryStream();
		/// <summary>
		/// Incremented before each Call, so the first request id is 1.
		/// </summary>
		private uint m_nId;
		/// <summary>
		/// The counts are shared, so tests compare them before and after each action instead of
		/// checking absolute values.
		/// </summary>
		private WMIProvider m_WMI = new WMIProvider();

		public void Dispose()
		{
			// m_Session is still null if the test failed before Start.
			if(m_Session != null)
				m_Session.Dispose();
		}

		// Starts the subsystem for the user and sends INIT; returns the version the server chose.
		private uint Start(string strUser, uint nVersion, Action<XmlElement> edit = null)
		{
			// A null edit leaves the settings unchanged; a quota test passes an edit that drops
			// the user's BWLimit attribute.
			m_Session = new LoopbackSession(strUser, edit);
			m_Channel = m_Session.OpenChannel();
			m_Channel.ChannelRequest(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_REQUEST, "subsystem", true, "sftp"));
			m_Session.ReadPacket(PacketType.SSH_MSG_CHANNEL_SUCCESS);
			// INIT carries no request id, only the version the client asks for.
			Send(Sftp(1, null, nVersion));
			SSH2BufferStream reply = Receive();
			// Byte 4, just after the length, must be 2 (VERSION). Its first field is the version
			// the server chose, for example 4 when 6 was asked.
			Assert.Equal(2, reply.GetBuffer()[4]);
			return reply.ReadUInt32(true);
		}

		private string Disk(string strPath)
		{
			// A leading slash would make Path.Combine ignore TopDir, so it is removed first.
			return Path.Combine(m_Session.Session.Host.TopDir, strPath.TrimStart('/'));
		}

		// An SFTP packet: type, the request id unless null, then uint, ulong, string or byte[] fields.
		private static byte[] Sftp(byte nType, uint? nId, params object[] fields)
		{
			SSH2BufferStream b = new SSH2BufferStream();
			// The length is written as zero for now and filled in once the packet is complete.
			b.WriteUInt32(0, true);
			b.WriteByte(nType);
			if(nId != null)
				b.WriteUInt32(nId.Value, true);
			foreach(object field in fields)
			{
				// Fields are dispatched on their runtime type. An int literal without the u suffix
				// would fall through to the byte[] cast and throw.
				if(field is uint)
					b.WriteUInt32((uint)field, true);
				else if(field is ulong)
					b.WriteUInt64((ulong)field);
				else if(field is string)
					b.WritePrefixedStringUTF8((string)field);
				else
					b.WritePrefixedString((byte[])field);
			}
			b.Position = 0;
			// The length does not count its own four bytes. An INIT with a version is 9 bytes in
			// all, so its length is 5.
			b.WriteUInt32((uint)b.Length - 4, true);
			return b.ToArray();
		}

		private void Send(byte[] data)
		{
			m_Session.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_DATA, m_Channel.LocalId, data));
		}

		// The next whole SFTP reply, positioned after its type.
		private SSH2BufferStream Receive()
		{
			// Reads more channel data until the four-byte length and the whole body it announces
			// are both in m_In.
			while(m_In.Length < 4 || m_In.Length < 4 + Length(m_In.GetBuffer()))
				ReadData();
			int nLen = 4 + Length(m_In.GetBuffer());
			byte[] all = m_In.ToArray();
			m_In = new MemoryStream();
			// Bytes past this reply stay buffered for the next Receive.
			m_In.Write(all, nLen, all.Length - nLen);
			SSH2BufferStream reply = new SSH2BufferStream();
			reply.Write(all, 0, nLen);
			// Skips the length and type byte; the type can still be read at buffer offset 4.
			reply.Position = 5;
			return reply;
		}

		// Adds the next CHANNEL_DATA to m_In; returns its length.
		private int ReadData()
		{
			SSH2BufferStream packet = m_Session.ReadPacket(PacketType.SSH_MSG_CHANNEL_DATA);
			// Skips the recipient channel number.
			packet.ReadUInt32(true);
			byte[] data = packet.ReadPrefixedByteString();
			m_In.Write(data, 0, data.Length);
			return data.Length;
		}

		private static int Length(byte[] b)
		{
			// The packet length is read as a big-endian value.
			return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
		}

		// Sends a request and returns its reply, whose id must match.
		private SSH2BufferStream Call(byte nType, params object[] fields)
		{
			Send(Sftp(nType, ++m_nId, fields));
			SSH2BufferStream reply = Receive();
			Assert.Equal(m_nId, reply.ReadUInt32(true));
			return reply;
		}

		private static uint Status(SSH2BufferStream reply)
		{
			// Type 101 is STATUS.
			Assert.Equal(101, reply.GetBuffer()[4]);
			return reply.ReadUInt32(true);
		}

		private byte[] Handle(byte nType, params object[] fields)
		{
			SSH2BufferStream reply = Call(nType, fields);
			// Type 102 is HANDLE.
			Assert.Equal(102, reply.GetBuffer()[4]);
			return reply.ReadPrefixedByteString();
		}

		private void Upload(string strPath, byte[] content)
		{
			// 0u is an empty attribute flags field.
			byte[] h = Handle(OPEN, strPath, WR | CREAT_TRUNC, 0u);
			// 300000 bytes go as nine 32768-byte writes and a final one of 5088 bytes, each at its
			// own offset.
			for(int n = 0; n < content.Length; n += 32768)
				Assert.Equal(OK, Status(Call(WRITE, h, (ulong)n, content.Skip(n).Take(32768).ToArray())));
			Assert.Equal(OK, Status(Call(CLOSE, h)));
		}

		private string Text(string strFile)
		{
			// ReadWrite sharing lets the file be read while the server may still have it open for
			// writing.
			using(StreamReader r = new StreamReader(new FileStream(Path.Combine(m_Session.Folder, strFile), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return r.ReadToEnd();
		}

		[Fact]
		public void UploadAndDownloadByteForByteWithLogNotificationsAndCounts()
		{
			Start("alice", 3);
			byte[] content = new byte[300000];
			new Random(5).NextBytes(content);
			uint nReceived = m_WMI.FilesReceived, nSent = m_WMI.FilesSent, nSending = m_WMI.SendsInProgress;

			Upload("up.bin", content);
			Assert.Equal(content, File.ReadAllBytes(Disk("/alice/up.bin")));
			Assert.Equal(nReceived + 1, m_WMI.FilesReceived);

			byte[] h = Handle(OPEN, "/alice/up.bin", RD, 0u);
			// Opening for read counts as a send in progress until the handle closes.
			Assert.Equal(nSending + 1, m_WMI.SendsInProgress);
			MemoryStream down = new MemoryStream();
			SSH2BufferStream r;
			// Type 103 is DATA. Reads continue at the bytes received so far until a non-DATA reply
			// comes, which must be EOF.
			while((r = Call(READ, h, (ulong)down.Length, 32768u)).GetBuffer()[4] == 103)
			{
				byte[] data = r.ReadPrefixedByteString();
				down.Write(data, 0, data.Length);
			}
			Assert.Equal(EOF, Status(r));
			Assert.Equal(content, down.ToArray());
			Assert.Equal(OK, Status(Call(CLOSE, h)));
			Assert.Equal(nSent + 1, m_WMI.FilesSent);
			Assert.Equal(nSending, m_WMI.SendsInProgress);

			foreach(string s in new string[] { "Upload", "Download" })
			{
				Assert.Contains(s + " /alice/up.bin: 300000 bytes in", Text("sshserver.log"));
				// Notification lines are tab-separated: event, host, user, path.
				Assert.Contains("File" + s + "ed\tlocalhost\talice\t/alice/up.bin", Text("notifications.log"));
			}
		}

		[Fact]
		public void ListsTheHomeFolderInBatchesThenEOF()
		{
			Start("alice", 3);
			// 150 files plus one folder give 151 entries. At up to 100 per reply, that needs at
			// least two NAME replies (type 104) before the EOF status ends the loop.
			for(int i = 0; i < 150; i++)
				File.WriteAllText(Disk("/alice/f" + i), "x");
			Directory.CreateDirectory(Disk("/alice/sub"));

			SSH2BufferStream name = Call(REALPATH, ".");
			Assert.Equal(1u, name.ReadUInt32(true));
			// Paths are shown as rooted at the virtual root, so the home appears as the user's
			// folder under "/".
			Assert.Equal("/alice", name.ReadPrefixedString());

			byte[] h = Handle(OPENDIR, ".");
			string[] longnames = new string[151];
			int n = 0;
			// Up to 100 entries a reply; a folder has no size (flags UIDGID, PERMISSIONS, ACMODTIME).
			for(SSH2BufferStream r; (r = Call(READDIR, h)).GetBuffer()[4] == 104; )
			{
				uint nCount = r.ReadUInt32(true);
				Assert.True(nCount <= 100);
				for(uint i = 0; i < nCount; i++)
				{
					// The short file name is skipped; the long name's first character is '-' for a
					// file.
					r.ReadPrefixedString();
					longnames[n++] = r.ReadPrefixedString();
					bool bFile = longnames[n - 1][0] == '-';
					// 0xF is SIZE, UIDGID, PERMISSIONS and ACMODTIME; 0xE is the same without
					// SIZE.
					Assert.Equal(bFile ? 0xFu : 0xEu, r.ReadUInt32(true));
					// Skips size (8 bytes, files only), uid and gid (8), permissions (4), and
					// access and modify times (8).
					r.Position += (bFile ? 8 : 0) + 8 + 4 + 8;
				}
			}
			Assert.Equal(151, n);
			Assert.Single(longnames, s => s.StartsWith("drwxr-xr-x") && s.EndsWith(" sub"));
			Assert.Contains(longnames, s => s.StartsWith("-rw-r--r--") && s.EndsWith(" f7"));
			Assert.Equal(OK, Status(Call(CLOSE, h)));
		}

		[Fact]
		public void FolderRenameStatModifyTimeDeleteAndTheirNotifications()
		{
			Start("alice", 3);
			uint nDeleted = m_WMI.FilesDeleted;
			Assert.Equal(OK, Status(Call(MKDIR, "d", 0u)));
			Upload("d/a.txt", new byte[10]);

			// ACMODTIME by path; then by handle, which takes effect when the handle closes.
			Assert.Equal(OK, Status(Call(SETSTAT, "d/a.txt", 8u, 1000u, 1000000000u)));
			Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40), File.GetLastWriteTimeUtc(Disk("/alice/d/a.txt")));
			byte[] h = Handle(OPEN, "d/a.txt", WR, 0u);
			// This modify time is only applied at close, after the five-byte write at offset 10
			// that would otherwise change it.
			Assert.Equal(OK, Status(Call(FSETSTAT, h, 8u, 0u, 1100000000u)));
			Assert.Equal(OK, Status(Call(WRITE, h, 10ul, new byte[5])));
			Assert.Equal(OK, Status(Call(CLOSE, h)));

			Assert.Equal(OK, Status(Call(RENAME, "d/a.txt", "/alice/d/b.txt")));
			// After the rename, the old name no longer resolves.
			Assert.Equal(NO_SUCH_FILE, Status(Call(LSTAT, "d/a.txt")));
			SSH2BufferStream attrs = Call(STAT, "d/b.txt");
			Assert.Equal(105, attrs.GetBuffer()[4]);
			Assert.Equal(0xFu, attrs.ReadUInt32(true));
			// Size is 15: the 10 uploaded bytes plus 5 written at offset 10.
			Assert.Equal(15ul, attrs.ReadUInt64(true));
			// Skips uid and gid.
			attrs.Position += 8;
			// 0x81A4 is a regular file with mode 0644.
			Assert.Equal(0x81A4u, attrs.ReadUInt32(true));
			attrs.Position += 4;
			// Skips the access time to reach the modify time set through the handle.
			Assert.Equal(1100000000u, attrs.ReadUInt32(true));

			// The folder still holds b.txt, so removing it must fail.
			Assert.Equal(FAILURE, Status(Call(RMDIR, "d")));
			Assert.Equal(OK, Status(Call(REMOVE, "d/b.txt")));
			Assert.Equal(OK, Status(Call(RMDIR, "d")));
			Assert.False(Directory.Exists(Disk("/alice/d")));
			Assert.Equal(nDeleted + 1, m_WMI.FilesDeleted);
			string strNotes = Text("notifications.log");
			foreach(string s in new string[] { "FolderCreated\tlocalhost\talice\t/alice/d", "FileRenamed\tlocalhost\talice\t/alice/d/a.txt -> /alice/d/b.txt",
				"FileDeleted\tlocalhost\talice\t/alice/d/b.txt", "FolderRemoved\tlocalhost\talice\t/alice/d" })
				Assert.Contains(s, strNotes);
		}

		[Fact]
		public void NoPathLeadsOutOfTheRoot()
		{
			Start("alice", 3);
			// With the trailing slash trimmed, GetDirectoryName gives the root's parent rather
			// than the root itself.
			string strOutside = Path.GetDirectoryName(m_Session.Session.Host.TopDir.TrimEnd('/'));
			File.WriteAllText(Path.Combine(strOutside, "secret.txt"), "secret");
			// Makes a symlink inside the home that points at the root's parent.
			Process.Start("ln", "-s \"" + strOutside + "\" \"" + Disk("/alice/link") + "\"").WaitForExit();

			// Going up past the root stops at "/".
			SSH2BufferStream name = Call(REALPATH, "../../..");
			name.ReadUInt32(true);
			Assert.Equal("/", name.ReadPrefixedString());
			// ".." above the root resolves inside the root, where no such file exists.
			Assert.Equal(NO_SUCH_FILE, Status(Call(STAT, "/../secret.txt")));
			// Paths through the symlink are refused rather than followed.
			Assert.Equal(PERMISSION_DENIED, Status(Call(STAT, "link/secret.txt")));
			Assert.Equal(PERMISSION_DENIED, Status(Call(OPENDIR, "/alice/link")));
			Assert.Equal(PERMISSION_DENIED, Status(Call(OPEN, "link/new.txt", WR | CREAT_TRUNC, 0u)));
			Assert.False(File.Exists(Path.Combine(strOutside, "new.txt")));
		}

		[Fact]
		public void RightsComeFromThePermissionSetOfEachFolder()
		{
			Start("alice", 3);
			Directory.CreateDirectory(Disk("/pub"));
			File.WriteAllText(Disk("/pub/readme.txt"), "hi");

			// /pub gives list and read only; "/" outside the home gives nothing.
			Assert.Equal(PERMISSION_DENIED, Status(Call(OPEN, "/pub/new.txt", WR | CREAT_TRUNC, 0u)));
			Assert.Equal(PERMISSION_DENIED, Status(Call(REMOVE, "/pub/readme.txt")));
			Assert.Equal(PERMISSION_DENIED, Status(Call(MKDIR, "/pub/x", 0u)));
			Assert.Equal(PERMISSION_DENIED, Status(Call(RENAME, "/pub/readme.txt", "/pub/r.txt")));
			// Flags 4 (PERMISSIONS) with the mode 0x100.
			Assert.Equal(PERMISSION_DENIED, Status(Call(SETSTAT, "/pub/readme.txt", 4u, 0x100u)));
			Assert.Equal(PERMISSION_DENIED, Status(Call(OPENDIR, "/")));
			Assert.False(File.Exists(Disk("/pub/new.txt")));
			// Handle asserts a HANDLE reply, so listing and reading /pub must succeed.
			Handle(OPENDIR, "/pub");
			Handle(OPEN, "/pub/readme.txt", RD, 0u);
		}

		[Fact]
		public void AnUploadPastTheQuotaIsRefusedAndTheThresholdsNotified()
		{
			// quota: 3 files (threshold 2), 1024 KB (threshold 512 KB); no bandwidth limit here.
			Start("quota", 3, s => ((XmlElement)s.SelectSingleNode("Host/User[@Name='quota']")).RemoveAttribute("BWLimit"));
			uint nErrors = m_WMI.FilesReceivedErrors;
			Upload("f1", new byte[1]);
			Assert.DoesNotContain("QuotaFileCountThreshold", Text("notifications.log"));
			Upload("f2", new byte[1]);
			Assert.Contains("QuotaFileCountThreshold\tlocalhost\tquota", Text("notifications.log"));
			Upload("f3", new byte[1]);
			// Three files already exist, so a fourth create is refused and no file is left behind.
			Assert.Equal(FAILURE, Status(Call(OPEN, "f4", WR | CREAT_TRUNC, 0u)));
			Assert.False(File.Exists(Disk("/quota/f4")));
			Assert.Contains("QuotaFileCountExceeded\tlocalhost\tquota", Text("notifications.log"));

			byte[] h = Handle(OPEN, "f1", WR, 0u);
			// Writing at 600 KB grows f1 past the 512 KB threshold but stays under the quota.
			Assert.Equal(OK, Status(Call(WRITE, h, 600ul * 1024, new byte[1])));
			Assert.Contains("QuotaSpaceThreshold\tlocalhost\tquota", Text("notifications.log"));
			// A write at 1100 KB would pass 1024 KB, so it fails, f1 keeps its 614401 bytes, and
			// one receive error is counted.
			Assert.Equal(FAILURE, Status(Call(WRITE, h, 1100ul * 1024, new byte[1])));
			Assert.Contains("QuotaSpaceExceeded\tlocalhost\tquota", Text("notifications.log"));
			Assert.Equal(600L * 1024 + 1, new FileInfo(Disk("/quota/f1")).Length);
			Assert.Equal(nErrors + 1, m_WMI.FilesReceivedErrors);
		}

		[Fact]
		public void TheUsersBandwidthLimitSlowsAnUpload()
		{
			// quota's limit is 64 KB/s: 96000 bytes take 1.5 s.
			Start("quota", 3);
			Stopwatch watch = Stopwatch.StartNew();
			Upload("slow.bin", new byte[96000]);
			// At 64000 bytes a second, 96000 bytes take 1.5 s; the bounds leave room for timing
			// slack.
			Assert.InRange(watch.ElapsedMilliseconds, 1300, 10000);
		}

		[Fact]
		public void Version4AttributesCarryTypeOwnerAndWideTimes()
		{
			// The client asks for 6, and the server answers 4.
			Assert.Equal(4u, Start("alice", 6));
			File.WriteAllText(Disk("/alice/v4.txt"), "12345");
			File.SetLastWriteTimeUtc(Disk("/alice/v4.txt"), new DateTime(2020, 1, 2, 3, 4, 5, 500));

			// The 0u is the flags field that a version 4 STAT carries after the path.
			SSH2BufferStream a = Call(STAT, "v4.txt", 0u);
			Assert.Equal(105, a.GetBuffer()[4]);
			// SIZE, PERMISSIONS, ACCESSTIME, CREATETIME, MODIFYTIME, OWNERGROUP, SUBSECOND_TIMES.
			Assert.Equal(0x1BDu, a.ReadUInt32(true));
			// Version 4 attributes put a type byte after the flags; 1 is a regular file.
			Assert.Equal(1, a.ReadByte());
			Assert.Equal(5ul, a.ReadUInt64(true));
			Assert.Equal("alice", a.ReadPrefixedString());
			Assert.Equal("alice", a.ReadPrefixedString());
			// 0x1A4 is mode 0644.
			Assert.Equal(0x1A4u, a.ReadUInt32(true));
			// Skips the access and create times, each 8 bytes of seconds plus 4 of nanoseconds.
			a.Position += 24;
			Assert.Equal(1577934245L, a.ReadInt64(true));
			// The 500 ms set on the file come back as 500000000 nanoseconds.
			Assert.Equal(500000000u, a.ReadUInt32(true));

			// Names have no long name in version 4.
			SSH2BufferStream name = Call(REALPATH, "v4.txt");
			Assert.Equal(1u, name.ReadUInt32(true));
			Assert.Equal("/alice/v4.txt", name.ReadPrefixedString());
			// The attributes have flags 0 and type 5, with no long name before them.
			Assert.Equal(0u, name.ReadUInt32(true));
			Assert.Equal(5, name.ReadByte());
		}

		[Fact]
		public void PacketsSplitOrJoinedAcrossChannelDataAreEachAnswered()
		{
			Start("alice", 3);
			// The packets are 14 and 15 bytes long. The sends split them 5, 20 and 4, so one
			// boundary falls inside the first header and another spans the join.
			byte[] two = Sftp(REALPATH, 21, "a").Concat(Sftp(REALPATH, 22, "/b")).ToArray();
			Send(two.Take(5).ToArray());
			Send(two.Skip(5).Take(20).ToArray());
			Send(two.Skip(25).ToArray());
			Assert.Equal(21u, Receive().ReadUInt32(true));
			Assert.Equal(22u, Receive().ReadUInt32(true));

			Assert.Equal(OP_UNSUPPORTED, Status(Call(SYMLINK, "x", "y")));
			// An unknown handle gives FAILURE.
			Assert.Equal(FAILURE, Status(Call(READ, "99999", 0ul, 10u)));
			// A WRITE with a handle but no offset or data is rejected as malformed.
			Assert.Equal(BAD_MESSAGE, Status(Call(WRITE, Handle(OPEN, "w.txt", WR | CREAT_TRUNC, 0u))));
		}

		[Fact]
		public void ReadRepliesWaitForTheClientWindowAndContinueWhenItOpens()
		{
			Start("alice", 3);
			// 16 full 65536-byte chunks plus 1000 bytes, so the 17th read returns only 1000 bytes.
			byte[] content = new byte[16 * 65536 + 1000];
			new Random(3).NextBytes(content);
			File.WriteAllBytes(Disk("/alice/big.bin"), content);
			byte[] h = Handle(OPEN, "big.bin", RD, 0u);

			// 17 reads at once: the client window (about 1 MB) ends inside the 16th reply, so the
			// 17th waits until the window opens.
			uint nWindow = m_Channel.ClientWindowSize;
			Send(Enumerable.Range(0, 17).SelectMany(i => Sftp(READ, (uint)(100 + i), h, (ulong)i * 65536, 65536u)).ToArray());
			// Reads channel data until the whole client window has arrived.
			for(long nSent = 0; nSent < nWindow; )
				nSent += ReadData();
			Thread.Sleep(300);
			// After the pause nothing more has come, which shows the server is waiting for window
			// space.
			Assert.Equal(0, m_Session.Client.Available);
			// Opening the window by 1 MB lets the remaining replies through, and they arrive in
			// request order.
			m_Session.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST, m_Channel.LocalId, 1u << 20));

			MemoryStream down = new MemoryStream();
			for(uint i = 0; i < 17; i++)
			{
				SSH2BufferStream r = Receive();
				Assert.Equal(100 + i, r.ReadUInt32(true));
				byte[] data = r.ReadPrefixedByteString();
				down.Write(data, 0, data.Length);
			}
			Assert.Equal(content, down.ToArray());
		}

		[Fact]
		public void ClosingTheChannelClosesHandlesAndEndsTheSession()
		{
			Start("alice", 3);
			uint nReceiving = m_WMI.ReceivesInProgress, nErrors = m_WMI.FilesReceivedErrors;
			// One open upload handle with 100 bytes written, and one open folder handle.
			byte[] h = Handle(OPEN, "part.bin", WR | CREAT_TRUNC, 0u);
			Assert.Equal(OK, Status(Call(WRITE, h, 0ul, new byte[100])));
			Handle(OPENDIR, ".");
			Assert.Single(Directory.GetFiles(Path.Combine(m_Session.Folder, "sessions"), "*.session"));
			Assert.Equal(nReceiving + 1, m_WMI.ReceivesInProgress);

			// Releasing the channel must close both handles: the upload counts as failed and the
			// session file goes away.
			m_Channel.DisposeReferences();
			Assert.Equal(nReceiving, m_WMI.ReceivesInProgress);
			Assert.Equal(nErrors + 1, m_WMI.FilesReceivedErrors);
			Assert.Contains("Upload /alice/part.bin failed after 100 bytes", Text("sshserver.log"));
			Assert.Empty(Directory.GetFiles(Path.Combine(m_Session.Folder, "sessions"), "*.session"));
			// An exclusive open only succeeds if the server has released the file.
			using(new FileStream(Disk("/alice/part.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
		}
	}
}
