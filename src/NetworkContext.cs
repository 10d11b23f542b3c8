/*
 * Describes a two-tier connection to a host and port. IsLocalServer asks NetworkUtility only on
 * first read and reuses that answer for the rest of the instance's life.
 */
using System;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class NetworkContext : ServiceContext, INetworkContext
    {
        private readonly string _host;
        private readonly int _port;
        private bool? _isLocalServer;

        public NetworkContext(string host, int port)
            : base(TierMode.Two)
        {
            _host = host;
            _port = port;
        }

        public string Host
        {
            get { return _host; }
        }

        public int Port
        {
            get { return _port; }
        }

        public string LibraryPath { get; set; }

        public bool IsLocalServer
        {
            get
            {
                if (!_isLocalServer.HasValue)
                {
                    _isLocalServer = NetworkUtility.IsLocalConnection(Host);
                }
                return _isLocalServer.Value;
            }
        }

        public override string GetCacheKey()
        {
            // Joins host and port, so host "server1" and port 8080 give "server1:8080", and
            // contexts with the same pair share one cache key.
            return String.Format("{0}:{1}", Host, Port);
        }

		public Guid? LoginSessionId { get; set; }
    }
}
