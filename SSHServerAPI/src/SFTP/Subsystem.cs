/*
 * Serves SFTP requests on one SSH channel against a folder tree on disk, mapping client paths
 * below a root folder. ProcessData appends incoming channel data to m_In; ProcessPackets cuts it
 * into length-prefixed packets, and Dispatch hands each one to a handler, turning failures into
 * STATUS replies. Open files and folders live in m_Handles under the handle string sent to the
 * client; EndTransfer counts transfers and AddQuota tracks the quota. Send sets m_bWaiting when
 * the client window runs low, and the loop then waits for Continue. INIT sets m_nVersion, which
 * chooses the version 3 or 4 wire form of attributes and names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SSHCommonAPI;
using SSHCommonAPI.Interfaces;
using SSHCommonAPI.SFTP;
using SSHServerAPI.Transport;
using UtilAPI;

namespace SSHServerAPI.SFTP {
    /// <summary>
    /// The SFTP server (versions 3 and 4) of one channel: "/" is the host's top folder and relative
    /// paths start in the user's home folder.
    /// </summary>
    public class Subsystem : ISSHSubsystem {
        // SSH_FX_* status codes of the SFTP drafts.
        private enum Status : uint {
            /// <summary>
            /// Only these codes are sent. Dispatch maps UnauthorizedAccessException to 3,
            /// file-not-found and folder-not-found to 2, EndOfStreamException to 5, and every other
            /// exception to 4.
            /// </summary>
            SSH_FX_OK                   = 0,
            SSH_FX_EOF                  = 1,
            SSH_FX_NO_SUCH_FILE         = 2,
            SSH_FX_PERMISSION_DENIED    = 3,
            SSH_FX_FAILURE              = 4,
            SSH_FX_BAD_MESSAGE          = 5,
            SSH_FX_OP_UNSUPPORTED       = 8,
        }

        /// <summary>
        /// The channel's transport must already hold a server session, since the host, user, quota
        /// and listener are all read from it.
        /// </summary>
        public Subsystem( Channel channel, string strRoot, string strHome ) {
            m_Channel = channel;
            m_Session = channel.Transport.ServerSession;
            // Trailing separators are trimmed so that m_strRoot plus one separator forms a single
            // boundary. For example, a root given as C:\srv\ becomes C:\srv, and every later
            // prefix test compares against C:\srv\.
            m_strRoot = Path.GetFullPath( strRoot ).TrimEnd( '/', '\\' );

            // The home folder may be given as a disk path inside the root or as a path from the root.
            m_strHome = "/";
            if( !String.IsNullOrEmpty( strHome ) ) {
                string strFull = Path.IsPathRooted( strHome ) ? Path.GetFullPath( strHome ) : "";
                // A separator is added to both sides so the root itself matches, while a sibling
                // such as C:\srv2 does not count as inside C:\srv. A relative home leaves strFull
                // empty, fails this test and is then taken as a path from the root.
                if( ( strFull + Path.DirectorySeparatorChar ).StartsWith( m_strRoot + Path.DirectorySeparatorChar ) )
                    strHome = strFull.Substring( m_strRoot.Length );
                m_strHome = Normalize( "/" + strHome );
            }

            // Quotas and the bandwidth limit are read for the home folder.
            using( UtilAPI.Folder home = new UtilAPI.Folder( m_Session.Host, ToDisk( m_strHome ) ) ) {
                // The folder is needed only for this call and is disposed straight after.
                m_Session.GetUserData( home );
            }

            // The stats are built once the home is known. DisposeReferences disposes them and sets
            // the field to null.
            m_SessionStats = new SessionStats();
            m_SessionStats.SetUserName( m_Session.User.UserName );
            m_SessionStats.SetClientIPAddress( channel.Transport.ClientIPEndPoint.ToString() );
            m_SessionStats.Init( Guid.NewGuid().ToString(), m_Session.Host, m_Session.Listener, m_Session.User );
        }


        /// <summary>
        /// Closes every open handle; a transfer still open counts as failed.
        /// </summary>
        public void DisposeReferences() {
            // Every handle, file or folder, is ended as failed. EndTransfer does nothing for
            // folder handles or for transfers already counted, because their Triggered flag is
            // false.
            foreach( fxp_handle h in m_Handles.Values ) {
                // Errors are swallowed so that one handle that fails to close does not keep the
                // rest open.
                try {
                    EndTransfer( h, false );
                    CloseHandle( h );
                }
                catch { }
            }
            m_Handles.Clear();

            // Nulling the field lets a second call skip the dispose.
            if( m_SessionStats != null ) {
                m_SessionStats.Dispose();
                m_SessionStats = null;
            }
        }


        public SessionStats GetSessionStats() {
            return m_SessionStats;
        }


        /// <summary>
        /// The buffer stands just after the CHANNEL_DATA length; its data is added to what came
        /// before, and every SFTP packet that is whole is answered.
        /// </summary>
        public int ProcessData( SSH2BufferStream buffer ) {
            // Steps back over the uint32 that prefixes the data string so its length can be read,
            // then reads exactly that many bytes.
            buffer.Position -= 4;
            byte[] data = buffer.ReadBytes( (int)buffer.ReadUInt32( true ) );
            // Data always goes after whatever earlier calls left behind, because one SFTP packet
            // may span several CHANNEL_DATA messages.
            m_In.Position = m_In.Length;
            m_In.Write( data, 0, data.Length );
            return ProcessPackets();
        }


        public int ProcessExtendedData( SSH2BufferStream buffer ) {
            return 0;
        }


        /// <summary>
        /// Called when the client window opens again: the requests held back are answered.
        /// </summary>
        public int Continue() {
            // With nothing held back, there is nothing to resume.
            if( !m_bWaiting )
                return 1;

            // The flag is cleared before processing, since a Send inside may set it again.
            m_bWaiting = false;
            return ProcessPackets();
        }


        /// <summary>
        /// Answers the whole packets in m_In until a reply has to wait for the client window.
        /// </summary>
        private int ProcessPackets() {
            // GetBuffer returns the stream's own array, so the copy in finally moves bytes within
            // m_In itself. nAvail is the used length, not the array's size.
            byte[] buf = m_In.GetBuffer();
            int nAvail = (int)m_In.Length;
            int nStart = 0;
            int nRet = 1;

            try {
                // The loop stops when a reply is waiting on the window, or when fewer than four
                // bytes remain for a length.
                while( !m_bWaiting && nAvail - nStart >= 4 ) {
                    // The length is big-endian. A first byte of 0x80 or more makes the int
                    // negative, and the next test rejects it.
                    int nLen = ( buf[nStart] << 24 ) | ( buf[nStart + 1] << 16 ) | ( buf[nStart + 2] << 8 ) | buf[nStart + 3];
                    // A length no packet can have means the stream is lost: the channel closes.
                    if( nLen < 1 || nLen > s_nMaxPacket ) {
                        nStart = nAvail;
                        nRet = -1;
                        break;
                    }
                    // A partial packet stays in m_In for the next call. For example, a length of 5
                    // needs 4 + 5 = 9 bytes: with 9 bytes left the packet is whole, and with 8 it
                    // waits.
                    if( nAvail - nStart - 4 < nLen )
                        break;

                    // The packet is copied out so each handler reads from position 0 and cannot
                    // run into the next packet.
                    SSH2BufferStream packet = new SSH2BufferStream( nLen );
                    packet.Write( buf, nStart + 4, nLen );
                    packet.Position = 0;
                    // nStart moves past the packet before dispatch, so a packet that throws is
                    // still dropped from m_In by the finally block.
                    nStart += 4 + nLen;
                    Dispatch( packet );
                }
            }
            catch( Exception e ) {
                // Only errors that escape Dispatch's own try arrive here. The loop stops, but the
                // bytes already consumed are still removed.
                Log( "process", e.Message );
            }
            finally {
                // The part of a packet still to come moves to the front.
                System.Buffer.BlockCopy( buf, nStart, buf, 0, nAvail - nStart );
                m_In.SetLength( nAvail - nStart );
            }

            return nRet;
        }


        /// <summary>
        /// Answers one request; a failure becomes a STATUS reply.
        /// </summary>
        private void Dispatch( SSH2BufferStream p ) {
            // The type byte is read outside the try. nLen is at least 1, so the byte is always
            // present.
            PacketType nType = (PacketType)p.ReadByte();
            // The id stays 0 if it cannot be read, and the STATUS reply then carries id 0.
            uint nId = 0;

            try {
                // INIT carries no request id, so it is handled before the id is read.
                if( nType == PacketType.SSH_FXP_INIT ) {
                    // The lower of the client's version and 4 is used.
                    m_nVersion = Math.Min( p.ReadUInt32( true ), 4 );
                    // For example, a client offering 6 gets 4, and one offering 3 gets 3.
                    // m_nVersion keeps its default of 3 until INIT arrives.
                    SFTPPacket reply = new SFTPPacket( PacketType.SSH_FXP_VERSION );
                    reply.Buffer.WriteUInt32( m_nVersion, true );
                    Send( reply );
                    return;
                }

                nId = p.ReadUInt32( true );
                switch( nType ) {
                    case PacketType.SSH_FXP_OPEN:       Open( nId, p ); break;
                    case PacketType.SSH_FXP_CLOSE:      Close( nId, p ); break;
                    case PacketType.SSH_FXP_READ:       Read( nId, p ); break;
                    case PacketType.SSH_FXP_WRITE:      Write( nId, p ); break;
                    case PacketType.SSH_FXP_STAT:
                    // STAT and LSTAT are answered alike, since Resolve refuses any path through a
                    // link and there is no link left to stat.
                    case PacketType.SSH_FXP_LSTAT:      SendAttrs( nId, Info( Resolve( p.ReadPrefixedStringUTF8() ) ) ); break;
                    case PacketType.SSH_FXP_FSTAT:      FStat( nId, p ); break;
                    case PacketType.SSH_FXP_SETSTAT:    SetStat( nId, p ); break;
                    case PacketType.SSH_FXP_FSETSTAT:   FSetStat( nId, p ); break;
                    case PacketType.SSH_FXP_OPENDIR:    OpenDir( nId, p ); break;
                    case PacketType.SSH_FXP_READDIR:    ReadDir( nId, p ); break;
                    case PacketType.SSH_FXP_REMOVE:     Remove( nId, p ); break;
                    case PacketType.SSH_FXP_MKDIR:      MakeDir( nId, p ); break;
                    case PacketType.SSH_FXP_RMDIR:      RemoveDir( nId, p ); break;
                    case PacketType.SSH_FXP_REALPATH:   RealPath( nId, p ); break;
                    case PacketType.SSH_FXP_RENAME:     Rename( nId, p ); break;
                    default:
                        SendStatus( nId, Status.SSH_FX_OP_UNSUPPORTED, "Operation not supported" );
                        break;
                }
            }
            catch( Exception e ) {
                // A general failure is the default; only the exception types below get more
                // specific codes.
                Status nStatus = Status.SSH_FX_FAILURE;
                if( e is UnauthorizedAccessException )
                    nStatus = Status.SSH_FX_PERMISSION_DENIED;
                else if( e is FileNotFoundException || e is DirectoryNotFoundException )
                    nStatus = Status.SSH_FX_NO_SUCH_FILE;
                else if( e is EndOfStreamException )
                    nStatus = Status.SSH_FX_BAD_MESSAGE;

                // Disk paths in a message are shown as the client's paths.
                string strMsg = e.Message.Replace( m_strRoot, "" );
                Log( nType.ToString(), strMsg );
                SendStatus( nId, nStatus, strMsg );
            }
        }


        private void Open( uint nId, SSH2BufferStream p ) {
            string strFile = Resolve( p.ReadPrefixedStringUTF8() );
            // Both versions are read with the version 4 flag names. Only READ, WRITE, CREAT,
            // TRUNC, EXCL and APPEND are acted on.
            SFTPOpenfileFlagsV4 flags = (SFTPOpenfileFlagsV4)p.ReadUInt32( true );
            bool bWrite = ( flags & SFTPOpenfileFlagsV4.SSH_FXF_WRITE ) != 0;
            bool bTrunc = ( flags & SFTPOpenfileFlagsV4.SSH_FXF_TRUNC ) != 0;

            // Rights come from the folder that holds the file: write rights for any write open,
            // read rights otherwise. ParentRights refuses the root itself.
            PermissionSet rights = ParentRights( strFile );
            Demand( bWrite ? rights.CanWrite : rights.CanRead );

            // For writes, CREAT with EXCL gives CreateNew, CREAT with TRUNC gives Create, CREAT
            // alone gives OpenOrCreate, TRUNC alone gives Truncate, and neither gives Open. A read
            // always uses Open with read access.
            FileMode mode = FileMode.Open;
            FileAccess access = FileAccess.Read;
            bool bNew = false;
            long nOldSize = 0;
            if( bWrite ) {
                // READ together with WRITE opens the file for both, so the same handle can read
                // back what it wrote.
                access = ( flags & SFTPOpenfileFlagsV4.SSH_FXF_READ ) != 0 ? FileAccess.ReadWrite : FileAccess.Write;
                if( ( flags & SFTPOpenfileFlagsV4.SSH_FXF_CREAT ) != 0 ) {
                    if( ( flags & SFTPOpenfileFlagsV4.SSH_FXF_EXCL ) != 0 )
                        mode = FileMode.CreateNew;
                    else
                        mode = bTrunc ? FileMode.Create : FileMode.OpenOrCreate;
                    // This is checked before the stream is made, because Create or OpenOrCreate
                    // would create the file.
                    bNew = !File.Exists( strFile );
                } else if( bTrunc ) {
                    mode = FileMode.Truncate;
                }
                // The old size of a file about to be truncated leaves the quota. For example,
                // truncating a 500-byte file adds 0 files and -500 bytes.
                if( !bNew && bTrunc && File.Exists( strFile ) )
                    nOldSize = new FileInfo( strFile ).Length;

                // Only a new file counts against the file limit. The check runs before the file is
                // created, so a refusal leaves nothing on disk.
                if( bNew && m_Session.QuotaUsage.IsOverFileLimit( 1 ) ) {
                    m_Session.SendQuotaNotification( PARSENotiEvent.QuotaFileCountExceeded, ToVirtual( strFile ) );
                    throw new IOException( "Quota exceeded" );
                }
            }

            // A writer lets others read the file; a reader lets others read and write it.
            FileStream file = new FileStream( strFile, mode, access, bWrite ? FileShare.Read : FileShare.ReadWrite );
            // The session's bandwidth limit travels with the handle.
            fxp_handle h = new fxp_handle( file, m_Session.BWLimit );
            h.Filename = ToVirtual( strFile );
            h.Writting = bWrite;
            // Appended data goes to the end whatever offset a write names.
            h.NoSeek = ( flags & SFTPOpenfileFlagsV4.SSH_FXF_APPEND ) != 0;
            // A new file adds one to the file count, and truncation subtracts the old bytes.
            // Opening an existing file without truncation changes nothing.
            if( bNew || nOldSize > 0 )
                AddQuota( h.Filename, bNew ? 1 : 0, -nOldSize );

            // Triggered marks a transfer under way until EndTransfer counts it.
            h.Triggered = true;
            // Each open file counts as in progress until EndTransfer decreases the count.
            if( bWrite )
                m_WMI.IncReceivesInProgress();
            else
                m_WMI.IncSendsInProgress();

            // The reply goes out only after the stream has opened, so a failure above leaves no
            // handle behind.
            AddHandle( nId, h );
        }


        private void Close( uint nId, SSH2BufferStream p ) {
            fxp_handle h = GetHandle( p );
            // The handle is removed from the map first, so it is gone even if closing fails.
            m_Handles.Remove( h.Handle );
            // The disk name is kept before CloseHandle releases the handle's references.
            string strFile = h.File != null ? h.File.Name : null;
            try {
                CloseHandle( h );
                // A modify time set through the handle is applied after its last write.
                if( strFile != null && h.SetModify )
                    File.SetLastWriteTimeUtc( strFile, h.ModifyTime );
            }
            catch {
                // A failed close counts the transfer as failed, and the rethrown exception becomes
                // a STATUS reply in Dispatch.
                EndTransfer( h, false );
                throw;
            }
            // Folder handles never set Triggered, so for them EndTransfer does nothing.
            EndTransfer( h, true );
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        private void Read( uint nId, SSH2BufferStream p ) {
            fxp_handle h = GetHandle( p );
            long nOffset = (long)p.ReadUInt64( true );
            // The requested length is capped at s_nMaxData. A request for 1 MiB gets at most 65536
            // bytes, and the DATA reply carries the shorter count.
            byte[] data = new byte[Math.Min( p.ReadUInt32( true ), s_nMaxData )];
            // A folder handle has no stream and is refused.
            if( h.File == null )
                throw new IOException( "Invalid handle" );

            int nRead;
            try {
                // The position is set on every read, because each request carries its own offset
                // and requests may arrive in any order.
                h.File.Position = nOffset;
                nRead = h.File.Read( data, 0, data.Length );
            }
            catch( IOException ) {
                // Only an IOException ends the transfer as failed; other exceptions go straight to
                // Dispatch.
                EndTransfer( h, false );
                throw;
            }
            // Reading at or past the end returns 0 bytes, which is answered with EOF instead of an
            // empty DATA packet.
            if( nRead == 0 ) {
                SendStatus( nId, Status.SSH_FX_EOF, "End of file" );
                return;
            }

            // The running total holds the transfer under the bandwidth limit.
            h.BytesRead = h.BytesRead + nRead;
            SFTPPacket reply = NewPacket( PacketType.SSH_FXP_DATA, nId );
            reply.Buffer.WriteUInt32( (uint)nRead, true );
            reply.Buffer.Write( data, 0, nRead );
            Send( reply );
        }


        private void Write( uint nId, SSH2BufferStream p ) {
            fxp_handle h = GetHandle( p );
            long nOffset = (long)p.ReadUInt64( true );
            byte[] data = p.ReadPrefixedByteString();
            // Folder handles and files opened only for reading are refused.
            if( h.File == null || !h.Writting )
                throw new UnauthorizedAccessException( "Permission denied" );

            FileStream file = h.File;
            // Append ignores the offset and writes at the current end.
            long nPos = h.NoSeek ? file.Length : nOffset;
            // Only bytes past the current end count toward the quota. For example, writing 200
            // bytes at offset 900 of a 1000-byte file adds 900 + 200 - 1000 = 100 bytes, while
            // overwriting inside the file adds 0.
            long nAdded = Math.Max( 0, nPos + data.Length - file.Length );
            // A write over the space limit ends the transfer as failed before any byte is written.
            if( nAdded > 0 && m_Session.QuotaUsage.IsOverSpaceLimit( (ulong)nAdded ) ) {
                m_Session.SendQuotaNotification( PARSENotiEvent.QuotaSpaceExceeded, h.Filename, (ulong)nAdded );
                EndTransfer( h, false );
                throw new IOException( "Quota exceeded" );
            }

            try {
                file.Position = nPos;
                file.Write( data, 0, data.Length );
            }
            catch( IOException ) {
                EndTransfer( h, false );
                throw;
            }
            // The quota grows only after the write has succeeded.
            if( nAdded > 0 )
                AddQuota( h.Filename, 0, nAdded );

            h.BytesWritten = h.BytesWritten + data.Length;
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        private void FStat( uint nId, SSH2BufferStream p ) {
            fxp_handle h = GetHandle( p );
            if( h.File != null ) {
                // The stream is flushed first so the size read from disk includes buffered writes.
                h.File.Flush();
                SendAttrs( nId, new FileInfo( h.File.Name ) );
            } else {
                // A handle without a stream is a folder, so it is stated through its folder path.
                SendAttrs( nId, new DirectoryInfo( h.Folder.Path ) );
            }
        }


        private void SetStat( uint nId, SSH2BufferStream p ) {
            string strPath = Resolve( p.ReadPrefixedStringUTF8() );
            fxp_attrs attrs = ReadAttrs( p );
            // Changing attributes needs write rights in the containing folder, not on the entry
            // itself.
            Demand( ParentRights( strPath ).CanWrite );
            ApplyAttrs( strPath, attrs, null );
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        private void FSetStat( uint nId, SSH2BufferStream p ) {
            fxp_handle h = GetHandle( p );
            fxp_attrs attrs = ReadAttrs( p );
            // The disk path comes from the open stream or folder, so it is not resolved again.
            string strPath = h.File != null ? h.File.Name : h.Folder.Path;
            Demand( ParentRights( strPath ).CanWrite );
            ApplyAttrs( strPath, attrs, h );
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        private void OpenDir( uint nId, SSH2BufferStream p ) {
            string strPath = Resolve( p.ReadPrefixedStringUTF8() );
            // Both a missing path and a path naming a file are reported through
            // DirectoryNotFoundException, which becomes "no such file".
            if( !Directory.Exists( strPath ) )
                throw new DirectoryNotFoundException( "No such folder" );

            UtilAPI.Folder folder = new UtilAPI.Folder( m_Session.Host, strPath );
            // Listing needs CanList on the folder itself, unlike the other requests, which check
            // the parent folder.
            PermissionSet rights = folder.GetPermissionSet( m_Session.User );
            if( !rights.CanList ) {
                folder.Dispose();
                // This throws only after the folder has been disposed, so a refused folder is not
                // kept.
                Demand( false );
            }

            fxp_handle h = new fxp_handle( folder, rights );
            h.Filename = ToVirtual( strPath );
            // ReadDir iterates this collection one batch per request.
            h.Collection = folder.GetCollection();
            AddHandle( nId, h );
        }


        // Keeps a new handle and answers the request with it.
        private void AddHandle( uint nId, fxp_handle h ) {
            // The map entry is made before the reply, so the client can use the handle in its very
            // next request.
            m_Handles.Add( h.Handle, h );
            SFTPPacket reply = NewPacket( PacketType.SSH_FXP_HANDLE, nId );
            reply.Buffer.WritePrefixedString( h.Handle );
            Send( reply );
        }


        /// <summary>
        /// Sends up to s_nDirEntries entries a reply, then EOF once the folder is done.
        /// </summary>
        private void ReadDir( uint nId, SSH2BufferStream p ) {
            fxp_handle h = GetHandle( p );
            // Only folder handles have a collection; file handles are refused here.
            if( h.Collection == null )
                throw new IOException( "Invalid handle" );

            List<fxp_attrs> entries = new List<fxp_attrs>();
            FileSystemInfo entry;
            // For example, a folder of 250 entries answers three READDIRs with 100, 100 and 50
            // names, and the fourth with EOF.
            while( entries.Count < s_nDirEntries && h.Collection.Iterate( out entry ) )
                entries.Add( Attrs( entry ) );

            if( entries.Count == 0 )
                SendStatus( nId, Status.SSH_FX_EOF, "End of folder" );
            else
                SendNames( nId, entries );
        }


        private void Remove( uint nId, SSH2BufferStream p ) {
            string strFile = Resolve( p.ReadPrefixedStringUTF8() );
            // Deleting needs CanDelete in the folder that holds the file.
            Demand( ParentRights( strFile ).CanDelete );
            // This request removes files only; folders go through RMDIR.
            if( !File.Exists( strFile ) )
                throw new FileNotFoundException( "No such file" );

            // The size is read before deleting so that one file and that many bytes can be taken
            // off the quota.
            long nSize = new FileInfo( strFile ).Length;
            File.Delete( strFile );
            AddQuota( ToVirtual( strFile ), -1, -nSize );
            m_WMI.IncFilesDeleted();
            m_Session.SendNotification( PARSENotiEvent.FileDeleted, ToVirtual( strFile ), null );
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        private void MakeDir( uint nId, SSH2BufferStream p ) {
            string strPath = Resolve( p.ReadPrefixedStringUTF8() );
            Demand( ParentRights( strPath ).CanMakeFolder );
            // An existing file or folder of that name is refused with a general failure.
            if( Directory.Exists( strPath ) || File.Exists( strPath ) )
                throw new IOException( "Already exists" );
            // Only the last folder is made, as its parent must already be there.
            if( !Directory.Exists( Path.GetDirectoryName( strPath ) ) )
                throw new DirectoryNotFoundException( "No such folder" );

            Directory.CreateDirectory( strPath );
            m_Session.SendNotification( PARSENotiEvent.FolderCreated, ToVirtual( strPath ), null );
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        private void RemoveDir( uint nId, SSH2BufferStream p ) {
            string strPath = Resolve( p.ReadPrefixedStringUTF8() );
            Demand( ParentRights( strPath ).CanRemoveFolder );
            if( !Directory.Exists( strPath ) )
                throw new DirectoryNotFoundException( "No such folder" );

            // The delete is not recursive, so a folder that still holds entries throws IOException
            // and the client gets SSH_FX_FAILURE.
            Directory.Delete( strPath, false );
            m_Session.SendNotification( PARSENotiEvent.FolderRemoved, ToVirtual( strPath ), null );
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        private void Rename( uint nId, SSH2BufferStream p ) {
            string strFrom = Resolve( p.ReadPrefixedStringUTF8() );
            string strTo = Resolve( p.ReadPrefixedStringUTF8() );
            // Both the source's folder and the target's folder must allow renaming.
            Demand( ParentRights( strFrom ).CanRename && ParentRights( strTo ).CanRename );
            // An existing target is never overwritten.
            if( File.Exists( strTo ) || Directory.Exists( strTo ) )
                throw new IOException( "Already exists" );

            // Folders are tested first and either kind is moved. A source that does not exist is
            // reported as no such file.
            if( Directory.Exists( strFrom ) )
                Directory.Move( strFrom, strTo );
            else if( File.Exists( strFrom ) )
                File.Move( strFrom, strTo );
            else
                throw new FileNotFoundException( "No such file" );

            m_Session.SendNotification( PARSENotiEvent.FileRenamed, ToVirtual( strFrom ), ToVirtual( strTo ) );
            SendStatus( nId, Status.SSH_FX_OK, "" );
        }


        /// <summary>
        /// Names the path from the root; it need not exist.
        /// </summary>
        private void RealPath( uint nId, SSH2BufferStream p ) {
            // Only Normalize is applied. The path is not checked against the disk or for links,
            // and its type is sent as unknown.
            fxp_attrs attrs = new fxp_attrs( Normalize( p.ReadPrefixedStringUTF8() ) );
            attrs.Type = SFTPAttrItemType.SSH_FILEXFER_TYPE_UNKOWN;
            SendNames( nId, new List<fxp_attrs>( new fxp_attrs[] { attrs } ) );
        }


        /// <summary>
        /// Sets size, times and, as far as the disk keeps it, the permissions (read-only or not).
        /// </summary>
        private void ApplyAttrs( string strPath, fxp_attrs attrs, fxp_handle h ) {
            // This works for both files and folders, but size and permissions are applied to files
            // only.
            bool bFolder = Directory.Exists( strPath );
            if( !bFolder && !File.Exists( strPath ) )
                throw new FileNotFoundException( "No such file" );

            if( !bFolder && ( attrs.Flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_SIZE ) != 0 ) {
                // A handle's own stream is reused. Otherwise the file is opened for writing here
                // and closed in finally.
                FileStream file = h != null ? h.File : new FileStream( strPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite );
                try {
                    // The value is negative when the file shrinks, which frees quota. For example,
                    // setting a 300-byte file to 0 gives -300, and setting it to 1000 gives +700,
                    // which is checked against the space limit.
                    long nAdded = (long)attrs.Size - file.Length;
                    if( nAdded > 0 && m_Session.QuotaUsage.IsOverSpaceLimit( (ulong)nAdded ) ) {
                        m_Session.SendQuotaNotification( PARSENotiEvent.QuotaSpaceExceeded, ToVirtual( strPath ), (ulong)nAdded );
                        throw new IOException( "Quota exceeded" );
                    }
                    file.SetLength( (long)attrs.Size );
                    AddQuota( ToVirtual( strPath ), 0, nAdded );
                }
                finally {
                    if( h == null )
                        file.Close();
                }
            }

            if( !bFolder && ( attrs.Flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS ) != 0 ) {
                // Without the owner's write bit (0200) the file becomes read-only.
                FileAttributes fa = File.GetAttributes( strPath );
                // Only the owner's write bit matters; all other permission bits are ignored.
                if( ( attrs.m_permissions & SFTPPermissions.S_IWUSR ) != 0 )
                    File.SetAttributes( strPath, fa & ~FileAttributes.ReadOnly );
                else
                    File.SetAttributes( strPath, fa | FileAttributes.ReadOnly );
            }

            // The access time is taken as seconds from the Unix epoch in m_atime.
            if( ( attrs.Flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_ACCESSTIME ) != 0 ) {
                DateTime t = s_Epoch.AddSeconds( attrs.m_atime );
                if( bFolder )
                    Directory.SetLastAccessTimeUtc( strPath, t );
                else
                    File.SetLastAccessTimeUtc( strPath, t );
            }

            // The times come after the size, because changing a file's length updates its write
            // time.
            if( ( attrs.Flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_MODIFYTIME ) != 0 ) {
                DateTime t = DateTime.SpecifyKind( attrs.ModifyTime, DateTimeKind.Utc );
                // A file still being written gets its time when the handle closes.
                if( h != null && h.Writting )
                    h.ModifyTime = t;
                else if( bFolder )
                    Directory.SetLastWriteTimeUtc( strPath, t );
                else
                    File.SetLastWriteTimeUtc( strPath, t );
            }
        }


        /// <summary>
        /// Reads the attributes of SETSTAT and FSETSTAT in the negotiated version's form; the
        /// fields that cannot be set are skipped.
        /// </summary>
        private fxp_attrs ReadAttrs( SSH2BufferStream p ) {
            // The name is null, since these attributes belong to a path given separately in the
            // request.
            fxp_attrs attrs = new fxp_attrs( null );
            SFTPAttrFlags flags = (SFTPAttrFlags)p.ReadUInt32( true );
            // Version 4 places a type byte right after the flags. It is read to keep the position
            // and stored, and nothing else here uses it.
            if( m_nVersion >= 4 )
                attrs.Type = (SFTPAttrItemType)p.ReadByte();
            if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_SIZE ) != 0 )
                attrs.Size = p.ReadUInt64( true );

            if( m_nVersion < 4 ) {
                // The uid and gid, two uint32 values, are skipped with one 8-byte read.
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_V3_ATTR_UIDGID ) != 0 )
                    p.ReadUInt64( true );
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS ) != 0 )
                    attrs.m_permissions = (SFTPPermissions)p.ReadUInt32( true );
                // Version 3 sends the access and modify times together.
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_V3_ATTR_ACMODTIME ) != 0 ) {
                    attrs.m_atime = p.ReadUInt32( true );
                    attrs.m_mtime = p.ReadUInt32( true );
                    // MODIFYTIME is added so that ApplyAttrs, which tests version 4 flags, applies
                    // the modify time.
                    flags |= SFTPAttrFlags.SSH_FILEXFER_ATTR_MODIFYTIME;
                }
            } else {
                // The owner and group are read and dropped, since they are not applied.
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_OWNERGROUP ) != 0 ) {
                    p.ReadPrefixedString();
                    p.ReadPrefixedString();
                }
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS ) != 0 )
                    attrs.m_permissions = (SFTPPermissions)p.ReadUInt32( true );
                // One flag says whether each time is followed by a uint32 of nanoseconds.
                bool bSub = ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_SUBSECOND_TIMES ) != 0;
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_ACCESSTIME ) != 0 ) {
                    attrs.m_atime = p.ReadInt64( true );
                    if( bSub )
                        attrs.m_atime_nseconds = p.ReadUInt32( true );
                }
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_CREATETIME ) != 0 ) {
                    attrs.m_createtime = p.ReadInt64( true );
                    if( bSub )
                        attrs.m_createtime_nseconds = p.ReadUInt32( true );
                }
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_MODIFYTIME ) != 0 ) {
                    attrs.m_mtime = p.ReadInt64( true );
                    if( bSub )
                        attrs.m_mtime_nseconds = p.ReadUInt32( true );
                }
            }

            // The flags, possibly extended above, are stored last.
            attrs.Flags = flags;
            return attrs;
        }


        /// <summary>
        /// The attributes of a disk entry; the permissions carry the version 3 file-type bits.
        /// </summary>
        private fxp_attrs Attrs( FileSystemInfo info ) {
            // Only the entry name is used, without its folder, as listings and STAT replies carry
            // just the name.
            fxp_attrs attrs = new fxp_attrs( info.Name );
            uint nMode;
            // A reparse point is reported as a link before its folder or file kind is considered.
            if( ( info.Attributes & FileAttributes.ReparsePoint ) != 0 ) {
                attrs.Type = SFTPAttrItemType.SSH_FILEXFER_TYPE_SYMLINK;
                // Links get 0777 and folders 0755, so neither is ever shown as read-only.
                nMode = (uint)SFTPAttrV3ItemType.SFTP_AIT_LINK | 0x1FF;
            } else if( info is DirectoryInfo ) {
                attrs.Type = SFTPAttrItemType.SSH_FILEXFER_TYPE_DIRECTORY;
                nMode = (uint)SFTPAttrV3ItemType.SFTP_AIT_FOLDER | 0x1ED;
            } else {
                attrs.Type = SFTPAttrItemType.SSH_FILEXFER_TYPE_REGULAR;
                // Only files carry a size.
                attrs.Size = (UInt64)( (FileInfo)info ).Length;
                // rw-r--r--, or r--r--r-- for a read-only file.
                nMode = (uint)SFTPAttrV3ItemType.SFTP_AIT_FILE | ( ( info.Attributes & FileAttributes.ReadOnly ) != 0 ? 0x124u : 0x1A4u );
            }

            attrs.m_permissions = (SFTPPermissions)nMode;
            // The owner and group are both the session user's name, whoever owns the entry on
            // disk.
            attrs.m_strOwner = m_Session.User.UserName;
            attrs.m_strGroup = m_Session.User.UserName;
            attrs.AccessTime = info.LastAccessTimeUtc;
            attrs.ModifyTime = info.LastWriteTimeUtc;
            attrs.CreateTime = info.CreationTimeUtc;
            // These flags mark permissions, owner/group and sub-second times, so WriteAttrs sends
            // those fields.
            attrs.Flags |= SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS | SFTPAttrFlags.SSH_FILEXFER_ATTR_OWNERGROUP | SFTPAttrFlags.SSH_FILEXFER_ATTR_SUBSECOND_TIMES;
            return attrs;
        }


        /// <summary>
        /// Version 3: flags, size, uid/gid, permissions, atime/mtime as uint32. Version 4: flags,
        /// type, size, owner/group, permissions, int64 times with nanoseconds.
        /// </summary>
        private void WriteAttrs( SSH2BufferStream b, fxp_attrs attrs ) {
            SFTPAttrFlags flags = attrs.Flags;
            if( m_nVersion < 4 ) {
                // Version 3 has no separate times or owner names. Owner/group turns into the
                // uid/gid pair, and either time turns on ACMODTIME, which sends both times.
                SFTPAttrFlags v3 = flags & ( SFTPAttrFlags.SSH_FILEXFER_ATTR_SIZE | SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS );
                if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_OWNERGROUP ) != 0 )
                    v3 |= SFTPAttrFlags.SSH_FILEXFER_V3_ATTR_UIDGID;
                if( ( flags & ( SFTPAttrFlags.SSH_FILEXFER_ATTR_ACCESSTIME | SFTPAttrFlags.SSH_FILEXFER_ATTR_MODIFYTIME ) ) != 0 )
                    v3 |= SFTPAttrFlags.SSH_FILEXFER_V3_ATTR_ACMODTIME;

                b.WriteUInt32( (uint)v3, true );
                if( ( v3 & SFTPAttrFlags.SSH_FILEXFER_ATTR_SIZE ) != 0 )
                    b.WriteUInt64( attrs.Size );
                // Disk entries have no numeric owner here: uid and gid are 0.
                if( ( v3 & SFTPAttrFlags.SSH_FILEXFER_V3_ATTR_UIDGID ) != 0 )
                    b.WriteUInt64( 0 );
                if( ( v3 & SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS ) != 0 )
                    b.WriteUInt32( (uint)attrs.m_permissions, true );
                if( ( v3 & SFTPAttrFlags.SSH_FILEXFER_V3_ATTR_ACMODTIME ) != 0 ) {
                    // Times are cut to 32 bits for version 3.
                    b.WriteUInt32( (uint)attrs.m_atime, true );
                    b.WriteUInt32( (uint)attrs.m_mtime, true );
                }
                return;
            }

            // Only flags whose fields are written below are sent, so the client never expects data
            // that is absent.
            flags &= SFTPAttrFlags.SSH_FILEXFER_ATTR_SIZE | SFTPAttrFlags.SSH_FILEXFER_ATTR_OWNERGROUP | SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS
                | SFTPAttrFlags.SSH_FILEXFER_ATTR_ACCESSTIME | SFTPAttrFlags.SSH_FILEXFER_ATTR_CREATETIME | SFTPAttrFlags.SSH_FILEXFER_ATTR_MODIFYTIME
                | SFTPAttrFlags.SSH_FILEXFER_ATTR_SUBSECOND_TIMES;
            bool bSub = ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_SUBSECOND_TIMES ) != 0;
            b.WriteUInt32( (uint)flags, true );
            // In version 4 the type byte is always written, whatever the flags say.
            b.WriteByte( (byte)attrs.Type );
            if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_SIZE ) != 0 )
                b.WriteUInt64( attrs.Size );
            if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_OWNERGROUP ) != 0 ) {
                b.WritePrefixedStringUTF8( attrs.m_strOwner );
                b.WritePrefixedStringUTF8( attrs.m_strGroup );
            }
            // The file type is in the type byte, so only the permission bits are sent.
            if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS ) != 0 )
                b.WriteUInt32( (uint)attrs.m_permissions & 0xFFF, true );
            if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_ACCESSTIME ) != 0 )
                WriteTime( b, attrs.m_atime, attrs.m_atime_nseconds, bSub );
            if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_CREATETIME ) != 0 )
                WriteTime( b, attrs.m_createtime, attrs.m_createtime_nseconds, bSub );
            if( ( flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_MODIFYTIME ) != 0 )
                WriteTime( b, attrs.m_mtime, attrs.m_mtime_nseconds, bSub );
        }


        /// <summary>
        /// Writes the seconds as an int64, followed by the nanoseconds only when the sub-second
        /// flag is set.
        /// </summary>
        private static void WriteTime( SSH2BufferStream b, long nSeconds, uint nNanoseconds, bool bSub ) {
            b.WriteInt64( nSeconds );
            if( bSub )
                b.WriteUInt32( nNanoseconds, true );
        }


        /// <summary>
        /// An "ls -l" line for the version 3 long name; a bare path (REALPATH) is its own long name.
        /// </summary>
        private static string LongName( fxp_attrs attrs ) {
            if( ( attrs.Flags & SFTPAttrFlags.SSH_FILEXFER_ATTR_PERMISSIONS ) == 0 )
                return attrs.Name;

            // For example, a file with mode 0644 starts with '-', then bits 8 down to 0 give
            // -rw-r--r--. The expression i % 3 picks r for 2, w for 1 and x for 0.
            uint nMode = (uint)attrs.m_permissions;
            uint nType = nMode & (uint)SFTPAttrV3ItemType.SFTP_AIT_MASK;
            StringBuilder str = new StringBuilder();
            str.Append( nType == (uint)SFTPAttrV3ItemType.SFTP_AIT_FOLDER ? 'd' : ( nType == (uint)SFTPAttrV3ItemType.SFTP_AIT_LINK ? 'l' : '-' ) );
            for( int i = 8; i >= 0; i-- )
                str.Append( ( nMode & ( 1u << i ) ) != 0 ? "xwr"[i % 3] : '-' );
            // Owner and group are padded to 8 characters, the size is right-aligned in 8, and the
            // date uses invariant month names.
            str.AppendFormat( CultureInfo.InvariantCulture, " 1 {0,-8} {1,-8} {2,8} {3:MMM dd HH:mm} {4}",
                attrs.m_strOwner, attrs.m_strGroup, attrs.Size, attrs.ModifyTime, attrs.Name );
            return str.ToString();
        }


        /// <summary>
        /// Writes the count first, then for each entry its name, the long name (version 3 only) and
        /// its attributes.
        /// </summary>
        private void SendNames( uint nId, List<fxp_attrs> entries ) {
            SFTPPacket reply = NewPacket( PacketType.SSH_FXP_NAME, nId );
            reply.Buffer.WriteUInt32( (uint)entries.Count, true );
            foreach( fxp_attrs attrs in entries ) {
                reply.Buffer.WritePrefixedStringUTF8( attrs.Name );
                if( m_nVersion < 4 )
                    reply.Buffer.WritePrefixedStringUTF8( LongName( attrs ) );
                WriteAttrs( reply.Buffer, attrs );
            }
            Send( reply );
        }


        /// <summary>
        /// Used for STAT, LSTAT and FSTAT, each of which answers with a single entry.
        /// </summary>
        private void SendAttrs( uint nId, FileSystemInfo info ) {
            SFTPPacket reply = NewPacket( PacketType.SSH_FXP_ATTRS, nId );
            WriteAttrs( reply.Buffer, Attrs( info ) );
            Send( reply );
        }


        private void SendStatus( uint nId, Status nStatus, string strMsg ) {
            SFTPPacket reply = NewPacket( PacketType.SSH_FXP_STATUS, nId );
            reply.Buffer.WriteUInt32( (uint)nStatus, true );
            reply.Buffer.WritePrefixedStringUTF8( strMsg );
            // The empty string is the language tag that follows the message.
            reply.Buffer.WritePrefixedString( "" );
            Send( reply );
        }


        /// <summary>
        /// Every reply except VERSION carries the request's id right after its type.
        /// </summary>
        private static SFTPPacket NewPacket( PacketType nType, uint nId ) {
            SFTPPacket packet = new SFTPPacket( nType );
            packet.Buffer.WriteUInt32( nId, true );
            return packet;
        }


        /// <summary>
        /// Once the client window is full, further requests wait for Continue.
        /// </summary>
        private void Send( SFTPPacket packet ) {
            // The flag is set when SendPacket returns 0 or when 40 or fewer bytes of client window
            // remain. ProcessPackets then stops until Continue is called.
            if( m_Channel.SendPacket( packet ) == 0 || m_Channel.ClientWindowSize <= 40 )
                m_bWaiting = true;
        }


        /// <summary>
        /// The disk path of a client path; none leads out of the root or through a link.
        /// </summary>
        private string Resolve( string strPath ) {
            // Normalize cannot climb above /, and the full-path check refuses anything that still
            // lands outside the root. With root C:\srv, a result of C:\srv2\x fails, while C:\srv
            // itself passes.
            string strVirtual = Normalize( strPath );
            string strFull = Path.GetFullPath( ToDisk( strVirtual ) );
            if( strFull != m_strRoot && !strFull.StartsWith( m_strRoot + Path.DirectorySeparatorChar ) )
                throw new UnauthorizedAccessException( "Permission denied" );

            // A link could point anywhere, so no path may pass through one.
            string strCur = m_strRoot;
            // Segments are walked from the root downward. The first one that does not exist ends
            // the walk, which lets paths to new files and folders resolve.
            foreach( string strSeg in strVirtual.Split( new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries ) ) {
                strCur = Path.Combine( strCur, strSeg );
                FileAttributes fa;
                try {
                    fa = File.GetAttributes( strCur );
                }
                catch( IOException ) {
                    // FileNotFoundException and DirectoryNotFoundException both derive from
                    // IOException, so either one ends the walk.
                    break;
                }
                if( ( fa & FileAttributes.ReparsePoint ) != 0 )
                    throw new UnauthorizedAccessException( "Permission denied" );
            }
            return strFull;
        }


        /// <summary>
        /// A client path as a path from the root: relative paths start at home, "." and ".." are
        /// taken out and ".." stops at "/".
        /// </summary>
        private string Normalize( string strPath ) {
            // Backslashes count as separators, so a Windows-style client path is read the same
            // way.
            strPath = strPath.Replace( '\\', '/' );
            if( !strPath.StartsWith( "/" ) )
                strPath = m_strHome + "/" + strPath;

            LinkedList<string> DirSegs = Utils.SplitPath( strPath );
            // Cleaning runs only when a . or .. segment is present.
            if( Utils.PathContainsDotOrDotDot( strPath ) ) {
                LinkedList<string> Clean = new LinkedList<string>();
                foreach( string Seg in DirSegs ) {
                    if( Seg == ".." ) {
                        // Clean never drops below one segment, however many .. segments follow.
                        if( Clean.Count > 1 )
                            Clean.RemoveLast();
                    } else if( Seg != "." ) {
                        Clean.AddLast( Seg );
                    }
                }
                DirSegs = Clean;
            }
            return Utils.JoinPath( ref DirSegs );
        }


        private string ToDisk( string strVirtual ) {
            // For example, with root C:\srv, /a/b becomes C:\srv\a\b and / becomes C:\srv.
            return strVirtual == "/" ? m_strRoot : m_strRoot + strVirtual.Replace( '/', Path.DirectorySeparatorChar );
        }


        private string ToVirtual( string strDisk ) {
            // This is the reverse of ToDisk: C:\srv\a\b gives /a/b, and a path no longer than the
            // root gives /. It expects a disk path under m_strRoot.
            return strDisk.Length <= m_strRoot.Length ? "/" : strDisk.Substring( m_strRoot.Length ).Replace( Path.DirectorySeparatorChar, '/' );
        }


        private FileSystemInfo Info( string strPath ) {
            // Folders are checked first. A missing entry throws, which Dispatch reports as no such
            // file.
            if( Directory.Exists( strPath ) )
                return new DirectoryInfo( strPath );
            if( File.Exists( strPath ) )
                return new FileInfo( strPath );
            throw new FileNotFoundException( "No such file" );
        }


        /// <summary>
        /// The rights the user has in the folder that holds a disk path; the root has no folder
        /// above it inside the root.
        /// </summary>
        private PermissionSet ParentRights( string strPath ) {
            if( strPath == m_strRoot )
                throw new UnauthorizedAccessException( "Permission denied" );
            // The folder object is disposed as soon as the rights are read.
            using( UtilAPI.Folder folder = new UtilAPI.Folder( m_Session.Host, Path.GetDirectoryName( strPath ) ) ) {
                return folder.GetPermissionSet( m_Session.User );
            }
        }


        private static void Demand( bool bAllowed ) {
            if( !bAllowed )
                throw new UnauthorizedAccessException( "Permission denied" );
        }


        private fxp_handle GetHandle( SSH2BufferStream p ) {
            fxp_handle h;
            // The handle string comes next in the packet. An unknown handle throws IOException,
            // which Dispatch reports as a general failure.
            if( !m_Handles.TryGetValue( p.ReadPrefixedString(), out h ) )
                throw new IOException( "Invalid handle" );
            return h;
        }


        private static void CloseHandle( fxp_handle h ) {
            // The folder is taken before the handle releases its references, and it is disposed
            // afterwards.
            UtilAPI.Folder folder = h.Folder;
            h.DisposeReferences();
            if( folder != null )
                folder.Dispose();
        }


        /// <summary>
        /// Counts an upload's or delete's change in the user's quota, with a notification when a
        /// threshold is first passed.
        /// </summary>
        private void AddQuota( string strFile, int nFiles, long nBytes ) {
            SessionQuotaUsage quota = m_Session.QuotaUsage;
            // Thresholds are read before and after the change, so each notification fires only on
            // the call that crosses the line. While usage stays over a threshold, later calls send
            // nothing for it.
            bool bFiles = quota.IsOverFileThreshold();
            bool bSpace = quota.IsOverSpaceThreshold();
            quota.Add( nFiles, nBytes );
            if( !bFiles && quota.IsOverFileThreshold() )
                m_Session.SendQuotaNotification( PARSENotiEvent.QuotaFileCountThreshold, strFile );
            if( !bSpace && quota.IsOverSpaceThreshold() )
                m_Session.SendQuotaNotification( PARSENotiEvent.QuotaSpaceThreshold, strFile );
        }


        /// <summary>
        /// Ends a file handle's transfer once: the counts, the log line and, when it succeeded,
        /// the notification.
        /// </summary>
        private void EndTransfer( fxp_handle h, bool bOK ) {
            // Triggered makes this run only once per transfer, even when, for example, a failed
            // read and DisposeReferences both call it.
            if( !h.Triggered )
                return;
            h.Triggered = false;

            // Only the bytes moved in the handle's own direction are counted.
            long nBytes = h.Writting ? h.BytesWritten : h.BytesRead;
            // The time is the milliseconds since the handle was opened, cast to uint.
            uint nMsec = (uint)( DateTime.Now - h.OpennedTime ).TotalMilliseconds;
            if( h.Writting ) {
                m_WMI.DecReceivesInProgress();
                if( bOK )
                    m_WMI.IncFilesReceived();
                else
                    m_WMI.IncFilesReceivedErrors();
            } else {
                m_WMI.DecSendsInProgress();
                if( bOK )
                    m_WMI.IncFilesSent();
                else
                    m_WMI.IncFilesSentErrors();
            }

            // Each transfer gets one log entry, at ERROR level when it failed.
            m_Channel.LogAll( bOK ? LogLevel.INFORMATIONAL : LogLevel.ERROR, bOK ? LogSeverity.SUCCESS : LogSeverity.FAILURE, LogType.FILE,
                "SFTP", h.Writting ? "put" : "get", null, h.Filename, (ulong)nBytes, nMsec, 0,
                bOK ? "{0} {1}: {2} bytes in {3} ms." : "{0} {1} failed after {2} bytes in {3} ms.",
                h.Writting ? "Upload" : "Download", h.Filename, nBytes, nMsec );
            if( bOK )
                m_Session.SendNotification( h.Writting ? PARSENotiEvent.FileUploaded : PARSENotiEvent.FileDownloaded, h.Filename, null );
        }


        private void Log( string strCmd, string strMsg ) {
            m_Channel.Log( LogLevel.DEBUG, LogSeverity.WARN, LogType.FILE, "SFTP", strCmd, null, strMsg );
        }


        private Channel m_Channel;
        private ServerSession m_Session;
        private SessionStats m_SessionStats;
        private WMIProvider m_WMI = new WMIProvider();
        private string m_strRoot;
        private string m_strHome;
        /// <summary>
        /// Stays 3 until INIT sets it, and chooses the attribute and name layouts.
        /// </summary>
        private uint m_nVersion = 3;
        /// <summary>
        /// Holds raw bytes received but not yet dispatched; only ProcessPackets shortens it.
        /// </summary>
        private MemoryStream m_In = new MemoryStream();
        /// <summary>
        /// Set by Send when the window is low, and holds ProcessPackets back until Continue runs.
        /// </summary>
        private bool m_bWaiting;
        /// <summary>
        /// Maps handle strings to open files and folders; DisposeReferences closes them all.
        /// </summary>
        private Dictionary<string, fxp_handle> m_Handles = new Dictionary<string, fxp_handle>();

        private static readonly DateTime s_Epoch = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
        /// <summary>
        /// The largest SFTP packet length accepted. A larger length drops the buffered input, and
        /// ProcessPackets returns -1.
        /// </summary>
        private const int s_nMaxPacket = 1024 * 1024;
        private const uint s_nMaxData = 65536;
        /// <summary>
        /// READDIR sends at most this many entries per NAME reply.
        /// </summary>
        private const int s_nDirEntries = 100;
    }
}
