// Stand-in for Microsoft.AspNet.SignalR (server), which no registry here serves: GlobalHost, hub
// contexts and the client proxy through which server code calls a client's hub handlers.
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>Process-wide access to connections and the hub pipeline.</summary>
    public static class GlobalHost
    {
        private static readonly ConnectionManager Connections = new ConnectionManager();
        private static readonly HubPipeline Pipeline = new HubPipeline();

        /// <summary>Gives hub contexts for calling clients from outside a hub.</summary>
        public static IConnectionManager ConnectionManager
        {
            get { return Connections; }
        }

        /// <summary>The modules that observe hub invocations.</summary>
        public static IHubPipeline HubPipeline
        {
            get { return Pipeline; }
        }

        internal static HubPipeline InternalPipeline
        {
            get { return Pipeline; }
        }
    }

    /// <summary>Gives hub contexts.</summary>
    public interface IConnectionManager
    {
        /// <summary>The context of hub T, for calling its clients.</summary>
        IHubContext GetHubContext<T>() where T : IHub;
    }

    /// <summary>A hub's clients, reachable from outside the hub.</summary>
    public interface IHubContext
    {
        /// <summary>The hub's clients.</summary>
        IHubConnectionContext<dynamic> Clients { get; }
    }

    internal sealed class ConnectionManager : IConnectionManager
    {
        public IHubContext GetHubContext<T>() where T : IHub
        {
            return new HubContext(HubCatalog.NameOf(typeof(T)));
        }
    }

    internal sealed class HubContext : IHubContext, IHubConnectionContext<object>
    {
        private readonly string _hubName;

        public HubContext(string hubName)
        {
            _hubName = hubName;
        }

        public IHubConnectionContext<dynamic> Clients
        {
            get { return this; }
        }

        public object Client(string connectionId)
        {
            return new ClientProxy(_hubName, connectionId);
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>The clients of a hub.</summary>
    public interface IHubConnectionContext<T>
    {
        /// <summary>The client with the given connection id.</summary>
        T Client(string connectionId);
    }

    /// <summary>
    /// One client connection as seen from a hub: Invoke (or any method called on it dynamically)
    /// queues a call of the client's handler of that name.
    /// </summary>
    public sealed class ClientProxy : DynamicObject
    {
        private readonly string _hubName;
        private readonly string _connectionId;

        internal ClientProxy(string hubName, string connectionId)
        {
            _hubName = hubName;
            _connectionId = connectionId;
        }

        /// <summary>Queues a call of the client's handler named method; a missing connection drops it.</summary>
        public Task Invoke(string method, params object[] args)
        {
            var arguments = new JArray();
            // Invoke(method, null) arrives as a null array: one null argument.
            foreach (object arg in args ?? new object[] { null })
            {
                arguments.Add(arg == null ? JValue.CreateNull() : JToken.FromObject(arg));
            }
            var message = new JObject
            {
                ["H"] = _hubName,
                ["M"] = method,
                ["A"] = arguments
            };
            HubConnectionState connection;
            if (HubConnectionState.TryGet(_connectionId, out connection))
            {
                connection.Enqueue(message);
            }
            return Task.FromResult(0);
        }

        /// <summary>Lets client.SomeMethod(args) stand for Invoke("SomeMethod", args).</summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = Invoke(binder.Name, args);
            return true;
        }
    }
}
