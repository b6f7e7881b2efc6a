/*
 * Represents one open SFTP handle, identified by a string token and backed either by a file stream
 * or by a folder with its permission set and listing collection. Constructors draw tokens from a
 * shared counter. The BytesRead and BytesWritten setters throttle the caller to the handle's
 * bandwidth limit before storing the new total. DisposeReferences releases whatever the handle
 * holds, and deletes the file when DeleteOnClose is set.
 */
using System;
using System.IO; 
using System.Security.Cryptography; 
using System.Threading;
using UtilAPI;

namespace SSHServerAPI.SFTP {
    public class fxp_handle {

        public fxp_handle() {
        }


        /// <summary>
        /// BWLimit is in bytes per second, and 0 turns throttling off; the open time recorded here
        /// is the point wait measures from.
        /// </summary>
        public fxp_handle( System.IO.FileStream file, UInt32 BWLimit ) {
            // Interlocked.Increment keeps tokens distinct across threads: the first two handles
            // get "1" and "2".
            m_strHandle = Interlocked.Increment( ref s_base ).ToString();
            m_file = file;
            m_folder = null;
            m_bNoSeek = false;
            m_bSetModify = false;
            m_OpenTime = DateTime.Now;
            m_bTriggered = false;
            m_BWLimit = BWLimit;
            m_bDeleteOnClose = false;
        }


        /// <summary>
        /// Folder handles leave the bandwidth limit at 0, so reads and writes through them are
        /// never delayed.
        /// </summary>
        public fxp_handle( UtilAPI.Folder folder, UtilAPI.PermissionSet permSet ) {
            m_strHandle = Interlocked.Increment( ref s_base ).ToString();
            m_file = null;
            m_folder = folder;
            m_permSet = permSet;
            m_bDeleteOnClose = false;
        }


        /// <summary>
        /// Each reference is nulled after release, so a second call finds nothing left to close.
        /// </summary>
        public void DisposeReferences() {
            if( m_file != null ) {
                m_file.Close();

                if( m_bDeleteOnClose ) {
                    // The stream is closed before the delete, and a failed delete is ignored so
                    // the rest of the cleanup still runs.
                    FileInfo fileInfo = new FileInfo( m_file.Name );

                    try {
                        fileInfo.Delete();
                    }
                    catch { }
                }

                m_file = null;
            }

            if( m_folder != null )
                m_folder = null;

            if( m_collection != null ) {
                // Iteration is ended before the collection is disposed.
                m_collection.EndIterate();
                m_collection.Dispose();
                m_collection = null;
            }

            if( m_permSet != null )
                m_permSet = null;
        }


        public string Handle {
            get { return m_strHandle; }
            set { m_strHandle = value; }
        }


        public System.IO.FileStream File {
            get { return m_file; }
            set { m_file = value; }
        }


        public string Filename {
            get { return m_strFile; }
            set { m_strFile = value; }
        }


        public UtilAPI.Folder Folder {
            get { return m_folder; }
            set { m_folder = value; }
        }


        public UtilAPI.FolderCollection Collection {
            get { return m_collection; }
            set { m_collection = value; }
        }


        public UtilAPI.PermissionSet PermissionSet {
            get { return m_permSet; }
            set { m_permSet = value; }
        }


        public bool NoSeek {
            get { return m_bNoSeek; }
            set { m_bNoSeek = value; }
        }


        public DateTime ModifyTime {
            get { return m_ModifyTime; }
            set {
                m_ModifyTime = value;
                m_bSetModify = true;
            }
        }


        public bool SetModify {
            get { return m_bSetModify; }
        }


        /// <summary>
        /// The value is a running total since open, not a per-call count, because wait compares it
        /// with the whole elapsed time; the setter may block the caller for up to 10 seconds.
        /// </summary>
        public Int64 BytesWritten {
            get { return m_nBytesWritten; }
            set {
                wait( false, value );
                m_nBytesWritten = value;
            }
        }


        public Int64 BytesRead {
            get { return m_nBytesRead; }
            set {
                wait( true, value );
                m_nBytesRead = value;
            }
        }


        public bool Writting {
            get { return m_bWritting; }
            set { m_bWritting = value; }
        }


        public DateTime OpennedTime {
            get { return m_OpenTime; }
        }


        public bool Triggered {
            get { return m_bTriggered; }
            set { m_bTriggered = value; }
        }


        public bool DeleteOnClose {
            get { return m_bDeleteOnClose; }
            set { m_bDeleteOnClose = value; }
        }


        /// <summary>
        /// Sleeps long enough that nBytes over the time since open stays within the limit. At
        /// 100,000 bytes per second, 1,000,000 bytes need 10,000 ms, so after 4,000 ms the thread
        /// sleeps 6,000 ms; a single delay is capped at 10,000 ms.
        /// </summary>
        protected void wait( bool bRead, Int64 nBytes ) {
            if( m_BWLimit > 0 ) {
                TimeSpan ts = DateTime.Now - m_OpenTime;
                Int64 nMsecRequired = ( 1000 * nBytes ) / m_BWLimit;
                Int64 nMsecDelay = nMsecRequired - (Int64)ts.TotalMilliseconds;
                if( nMsecDelay > 0 ) {
                    if( nMsecDelay > 10000 )
                        nMsecDelay = 10000;
                    System.Threading.Thread.Sleep( (Int32)nMsecDelay );
                }
            }
        }

        private string m_strHandle;
        private System.IO.FileStream m_file;
        private string m_strFile;
        private UtilAPI.Folder m_folder;
        private UtilAPI.FolderCollection m_collection;
        private UtilAPI.PermissionSet m_permSet;
        private bool m_bNoSeek;
        private DateTime m_ModifyTime;
        private bool m_bSetModify;
        private DateTime m_OpenTime;
        private Int64 m_nBytesWritten;
        private Int64 m_nBytesRead;
        private bool m_bWritting;
        private bool m_bTriggered;
        private UInt32 m_BWLimit;
        private bool m_bDeleteOnClose;

        private static long s_base = 0;
    }
}
