namespace SSHServerAPI.Transport
{
    public enum ServiceType
    {
        FTP,            // FTP
        ExplicitSSL,    // AUTH SSL
        /// <summary>
        /// TLS from connection start, unlike ExplicitSSL, which upgrades after AUTH SSL.
        /// </summary>
        ImplicitSSL,
        SSH             // Secure shell
    }
}
