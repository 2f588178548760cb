/*
 * Immutable record of one connected node, holding its name, a job id and its SignalR connection
 * id, all set in the constructor. Context looks up the DMSHub hub context through GlobalHost on
 * each access, and Client uses it to return a dynamic proxy that reaches only this node's
 * connection.
 */
using Microsoft.AspNet.SignalR;
using System;

namespace Metadata_Manager.Pages
{
    public sealed class ExecutiveNode
    {
        private readonly string _name;
        private readonly Guid _jobId;
        private readonly string _connectionId;

        public ExecutiveNode(string name, Guid jobId, string connectionId)
        {
            _name = name;
            _jobId = jobId;
            _connectionId = connectionId;
        }

        public IHubContext Context
        {
            get { return GlobalHost.ConnectionManager.GetHubContext<DMSHub>(); }
        }

        public dynamic Client
        {
            get { return Context.Clients.Client(_connectionId); }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public Guid JobID
        {
            get
            {
                return _jobId;
            }
        }

        public string ConnectionId
        {
            get
            {
                return _connectionId;
            }
        }

    }
}
