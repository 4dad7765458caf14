/*
 * Hands out shared agent clients through a static connection pool keyed by endpoint settings.
 * GetClient checks the host and port and then asks the pool for a connection. When the pool has
 * none for those settings, it calls CreateClient, which opens the TCP connection, adds TLS when
 * requested, and builds a TcpAgentClient whose constructor performs the handshake. ReleaseClient
 * returns a connection using the token the pool issued.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    internal sealed class TcpAgentClientPool
    {
        /// <summary>
        /// One pool per process; clients are shared by every caller with equal endpoint settings.
        /// </summary>
        private static readonly ClientConnectionPool<Endpoint, TcpAgentClient> Instance = new ClientConnectionPool<Endpoint, TcpAgentClient>(CreateClient);

        public static IPooledConnection<TcpAgentClient> GetClient(string hostName, int port, string securityToken, bool ssl, bool ignoreCertificateErrors)
        {
            if (string.IsNullOrEmpty(hostName))
                throw new ArgumentNullException("hostName");
            // Ports outside 0 to 65535 are rejected before any connection attempt.
            if (port < 0 || port > 65535)
                throw new ArgumentOutOfRangeException("port");
            return Instance.AcquireConnection(
                new Endpoint(hostName, port)
                {
                    SecurityToken = securityToken,
                    Ssl = ssl,
                    IgnoreCertificateErrors = ignoreCertificateErrors
                }
            );
        }
        /// <summary>
        /// The token identifies the pooled connection being returned.
        /// </summary>
        public static void ReleaseClient(int token)
        {
            Instance.ReleaseConnection(token);
        }

        private static TcpAgentClient CreateClient(Endpoint endpoint)
        {
            if (endpoint == null)
                throw new ArgumentNullException("endpoint");

            // Connects synchronously; name resolution and connection failures surface to the
            // caller of GetClient.
            var tcp = new TcpClient(endpoint.HostName, endpoint.Port);
            Stream stream = tcp.GetStream();

            if (endpoint.Ssl)
            {
                var ssl = new SslStream(
                    stream,
                    false,
                    (s, cert, chain, errors) =>
                    {
                        // Certificate problems fail the handshake unless IgnoreCertificateErrors
                        // is set, in which case they are only logged at information level.
                        if (!endpoint.IgnoreCertificateErrors && errors != SslPolicyErrors.None)
                        {
                            Logger.Error($"Host {endpoint.HostName} certificate error: {errors}");
                            return false;
                        }
                        else if (endpoint.IgnoreCertificateErrors && errors != SslPolicyErrors.None)
                        {
                            Logger.Information($"Host {endpoint.HostName} certificate error: {errors}");
                            return true;
                        }
                        else
                            return true;
                    }
                );
                // The host name given here is the name the server certificate is checked against.
                ssl.AuthenticateAsClient(endpoint.HostName);
                stream = ssl;
            }

            // Host and port in the form "host:port" become the client's endpoint name.
            return new TcpAgentClient(tcp, stream, endpoint.SecurityToken, endpoint.ToString());
        }

        /// <summary>
        /// Pool key: because equality covers the token, SSL and certificate flags as well as host
        /// and port, the same host with a different token gets its own client.
        /// </summary>
        private sealed class Endpoint : IEquatable<Endpoint>
        {
            public Endpoint(string hostName, int port)
            {
                this.HostName = hostName;
                this.Port = port;
            }

            public string HostName { get; private set; }
            public int Port { get; private set; }
            public string SecurityToken { get; set; }
            public bool Ssl { get; set; }
            public bool IgnoreCertificateErrors { get; set; }

            public bool Equals(Endpoint other)
            {
                if (other == null)
                    return false;
                return (this.Port == other.Port && this.HostName == other.HostName
                    && this.SecurityToken == other.SecurityToken
                    && this.Ssl == other.Ssl
                    && this.IgnoreCertificateErrors == other.IgnoreCertificateErrors);
            }
            public override bool Equals(object obj)
            {
                return this.Equals(obj as Endpoint);
            }
            public override int GetHashCode()
            {
                // Equal endpoints have the same host and port, so they produce the same hash.
                return (this.HostName ?? string.Empty).GetHashCode() % this.Port;
            }
            public override string ToString()
            {
                return this.HostName + ":" + this.Port;
            }
        }
    }
}
