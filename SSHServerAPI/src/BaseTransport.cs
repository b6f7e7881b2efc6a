/*
 * Contract for a connection transport: started with a session and socket, driven by heartbeats,
 * then closed.
 */
using System.Net.Sockets;
using UtilAPI;
using SSHServerAPI.Transport;

namespace SSHServerAPI
{
    public interface BaseTransport
    {
        void Start(ServerSession session, Socket socket);
        void OnHeartbeat();
        void Close(bool bEnd);
        Socket GetSocket();
    } // interface BaseTransport
}
