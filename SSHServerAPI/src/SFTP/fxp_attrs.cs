/*
 * Holds one SFTP attribute record for a named item, pairing its values with an SFTPAttrFlags mask.
 * The Size and time setters store a value and set its flag, while the public fields and the Flags
 * setter change state without keeping that mask in step. Times are kept as seconds since
 * 1970-01-01 plus a nanosecond part, with no time zone conversion.
 */
using System;
using SSHCommonAPI.SFTP;

namespace SSHServerAPI.SFTP {
    public class fxp_attrs {
        public fxp_attrs( string name ) {
            m_name = name;
        }


        public string Name {
            get { return m_name; }
            set { m_name = value; }
        }


        public SFTPAttrItemType Type {
            get { return m_type; }
            set { m_type = value; }
        }


        public SFTPAttrFlags Flags {
            get { return m_flags; }
            set { m_flags = value; }
        }


        public UInt64 Size {
            get {
                return m_size;
            }
            set {
                m_size = value;
                m_flags |= SFTPAttrFlags.SSH_FILEXFER_ATTR_SIZE;
            }
        }


        public DateTime ModifyTime {
            get {
                DateTime d = new DateTime( 1970, 1, 1 );
                d = d.AddSeconds( this.m_mtime );
                // Integer division turns nanoseconds into whole milliseconds, so 500,000,500 ns
                // adds 500 ms.
                d = d.AddMilliseconds( this.m_mtime_nseconds / 1000000 );
                return d;
            }
            set {
                TimeSpan d = value - new DateTime( 1970, 1, 1 );
                this.m_mtime = (long)d.TotalSeconds;
                // For a value 1.5 s past the epoch, Ticks is 15,000,000. The seconds part
                // truncates to 1, and the remaining 5,000,000 ticks of 100 ns each become
                // 500,000,000 ns.
                this.m_mtime_nseconds = (UInt32)( d.Ticks % TimeSpan.TicksPerSecond ) * 100;
                this.m_flags |= SFTPAttrFlags.SSH_FILEXFER_ATTR_MODIFYTIME;
            }
        }


        /// <summary>
        /// Write-only; like ModifyTime it splits the value into seconds and nanoseconds and sets
        /// its own flag.
        /// </summary>
        public DateTime CreateTime {
            set {
                TimeSpan d = value - new DateTime( 1970, 1, 1 );
                this.m_createtime = (long)d.TotalSeconds;
                this.m_createtime_nseconds = (UInt32)( d.Ticks % TimeSpan.TicksPerSecond ) * 100;
                this.m_flags |= SFTPAttrFlags.SSH_FILEXFER_ATTR_CREATETIME;
            }
        }


        public DateTime AccessTime {
            set {
                TimeSpan d = value - new DateTime( 1970, 1, 1 );
                this.m_atime = (long)d.TotalSeconds;
                this.m_atime_nseconds = (UInt32)( d.Ticks % TimeSpan.TicksPerSecond ) * 100;
                this.m_flags |= SFTPAttrFlags.SSH_FILEXFER_ATTR_ACCESSTIME;
            }
        }


        private string m_name;

        private SFTPAttrItemType m_type;

        private SFTPAttrFlags m_flags;

        private UInt64 m_size;

        public UInt64 m_allocSize;

        public string m_strOwner;

        public string m_strGroup;

        public SFTPPermissions m_permissions;

        public long m_atime;

        public UInt32 m_atime_nseconds;

        public long m_createtime;

        public UInt32 m_createtime_nseconds;

        public long m_mtime;

        public UInt32 m_mtime_nseconds;

        public long m_ctime;

        public UInt32 m_ctime_nseconds;

        public string m_strACL;
    }
}
