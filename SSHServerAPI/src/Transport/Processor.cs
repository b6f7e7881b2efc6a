/*
 * Base for transport processors, holding the Core, PacketIn and PacketDispatch it works with;
 * Start does nothing and Process just returns true unless a subclass overrides them.
 */
using System;
using System.Security.Cryptography;
using SSHCommonAPI.Transport;
using UtilAPI;

namespace SSHServerAPI.Transport {
    public class Processor {
        public Core Core {
            get { return m_Core; }
            set { m_Core = value; }
        }


        public PacketIn PacketIn {
            get { return m_PacketIn; }
            set { m_PacketIn = value; }
        }


        public PacketDispatch Dispatch {
            get { return m_Dispatch; }
            set { m_Dispatch = value; }
        }


        public virtual void Start() {
        }


        public virtual Boolean Process() {
            return true;
        }

        private Core m_Core;
        private PacketIn m_PacketIn;
        private PacketDispatch m_Dispatch;
    }
}
