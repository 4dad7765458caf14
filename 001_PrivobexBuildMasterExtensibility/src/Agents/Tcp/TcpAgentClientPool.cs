/*
 * Shares TCP agent clients through a connection pool keyed by endpoint settings. GetClient
 * validates the host name and port, then asks the pool for a connection to that endpoint. When the
 * pool has to create one, CreateClient opens the socket, optionally wraps it in SSL and builds a
 * TcpAgentClient. ReleaseClient hands a connection back to the pool by its token.
 */
using Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    internal sealed class TcpAgentClientPool
    {
        /// <summary>
        /// Pool key. Host, port, token and both SSL flags all take part in equality, so endpoints
        /// that differ only in token or SSL settings get separate connections.
        /// </summary>
        private sealed class Endpoint : IEquatable<TcpAgentClientPool.Endpoint>
        {
            public string HostName
            {
                get; private set;
            }

            public int Port
            {
                get; private set;
            }

            public string SecurityToken
            {
                get; set;
            }

            public bool Ssl
            {
                get; set;
            }

            public bool IgnoreCertificateErrors
            {
                get; set;
            }

            public Endpoint(string hostName, int port)
            {
                this.HostName = hostName;
                this.Port = port;
            }

            public bool Equals(TcpAgentClientPool.Endpoint other)
            {
                return other != null && (this.Port == other.Port && this.HostName == other.HostName
                    && this.SecurityToken == other.SecurityToken
                    && this.Ssl == other.Ssl
                    && this.IgnoreCertificateErrors == other.IgnoreCertificateErrors);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as TcpAgentClientPool.Endpoint);
            }

            /// <summary>
            /// Only host name and port feed the hash, so endpoints that are equal always hash the
            /// same.
            /// </summary>
            public override int GetHashCode()
            {
                return (this.HostName ?? string.Empty).GetHashCode() % this.Port;
            }

            public override string ToString()
            {
                return this.HostName + ":" + this.Port;
            }
        }

        /// <summary>
        /// Single process-wide pool, which calls CreateClient whenever it needs a new connection.
        /// </summary>
        private static readonly ClientConnectionPool<TcpAgentClientPool.Endpoint, TcpAgentClient> Instance = new ClientConnectionPool<TcpAgentClientPool.Endpoint, TcpAgentClient>(TcpAgentClientPool.CreateClient);
        /// <summary>
        /// Rejects an empty host name and ports outside 0 to 65535 before asking the pool for a
        /// connection.
        /// </summary>
        public static IPooledConnection<TcpAgentClient> GetClient(string hostName, int port, string securityToken, bool ssl, bool ignoreCertificateErrors)
        {
            if (string.IsNullOrEmpty(hostName))
                throw new ArgumentNullException("hostName");
            if (port < 0 || port > 65535)
                throw new ArgumentOutOfRangeException("port");
            return TcpAgentClientPool.Instance.AcquireConnection(new TcpAgentClientPool.Endpoint(hostName, port)
            {
                SecurityToken = securityToken,
                Ssl = ssl,
                IgnoreCertificateErrors = ignoreCertificateErrors
            });
        }
        public static void ReleaseClient(int token)
        {
            TcpAgentClientPool.Instance.ReleaseConnection(token);
        }
        /// <summary>
        /// The TcpClient constructor resolves and connects synchronously, so connection failures
        /// surface here as exceptions.
        /// </summary>
        private static TcpAgentClient CreateClient(TcpAgentClientPool.Endpoint endpoint)
        {
            if (endpoint == null)
                throw new ArgumentNullException("endpoint");
            var tcpClient = new TcpClient(endpoint.HostName, endpoint.Port);
            Stream stream = tcpClient.GetStream();
            if (endpoint.Ssl)
            {
                // The validation callback rejects any certificate error unless
                // IgnoreCertificateErrors is set. When the flag is set, errors are logged at
                // information level and accepted.
                var sslStream = new SslStream(stream, false, delegate (object s, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                {
                    if (!endpoint.IgnoreCertificateErrors && errors != SslPolicyErrors.None)
                    {
                        Logger.Error("Host {0} certificate error: {1}", new object[]
            {
                            endpoint.HostName,
                            errors
            });
                        return false;
                    }
                    if (endpoint.IgnoreCertificateErrors && errors != SslPolicyErrors.None)
                    {
                        Logger.Information("Host {0} certificate error: {1}", new object[]
            {
                            endpoint.HostName,
                            errors
            });
                        return true;
                    }
                    return true;
                });
                // Authenticates against the configured host name, which is therefore the name the
                // server certificate is checked for.
                sslStream.AuthenticateAsClient(endpoint.HostName);
                stream = sslStream;
            }
            // The "host:port" string becomes the endpoint name that prefixes this client's debug
            // log lines.
            return new TcpAgentClient(tcpClient, stream, endpoint.SecurityToken, endpoint.ToString());
        }
    }
}
