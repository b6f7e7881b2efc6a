/*
 * Exposes the server's counts as a WMI instance. The class is marked as an instrumented instance,
 * and each read-only property passes straight through to a WMIProvider created in the constructor,
 * so a WMI query sees the provider's value at the moment it reads. The service creates one in
 * OnStart and sets Published to true to make it visible.
 */
using System;
using System.Management;
using System.Management.Instrumentation;
using UtilAPI;

namespace SSHServerAPI
{
    [InstrumentationClass(InstrumentationType.Instance)]
    public class SSH_Server : Instance
    {
        /// <summary>
        /// Read on every property get; this class caches no values of its own.
        /// </summary>
        WMIProvider wmiProvider;

        public SSH_Server()
        {
            wmiProvider = new UtilAPI.WMIProvider();
        }

        /// <summary>
        /// WMI takes the public properties as the instance's data; because they have only getters,
        /// clients can read these counts but cannot set them.
        /// </summary>
        public UInt32 ConnectionAttempts { get { return wmiProvider.ConnectionAttempts; } }
        public UInt32 CurrentConnections { get { return wmiProvider.CurrentConnections; } }
        public UInt32 FilesDeleted { get { return wmiProvider.FilesDeleted; } }
        public UInt32 FilesReceived { get { return wmiProvider.FilesReceived; } }
        public UInt32 FilesReceivedErrors { get { return wmiProvider.FilesReceivedErrors; } }
        public UInt32 FilesSent { get { return wmiProvider.FilesSent; } }
        public UInt32 FilesSentErrors { get { return wmiProvider.FilesSentErrors; } }
        public UInt32 LogonAttempts { get { return wmiProvider.LogonAttempts; } }
        public UInt32 MaximumConnections { get { return wmiProvider.MaximumConnections; } }
        public UInt32 NetworkErrors { get { return wmiProvider.NetworkErrors; } }
        public UInt32 OSErrors { get { return wmiProvider.OSErrors; } }
        public UInt32 ProtocolErrors { get { return wmiProvider.ProtocolErrors; } }
        public UInt32 ReceivesInProgress { get { return wmiProvider.ReceivesInProgress; } }
        public UInt32 SendsInProgress { get { return wmiProvider.SendsInProgress; } }
        public UInt32 TotalConnections { get { return wmiProvider.TotalConnections; } }
        public UInt32 UserErrors { get { return wmiProvider.UserErrors; } }
    }
}
