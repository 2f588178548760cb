// Stand-in for the connection bookkeeping of Microsoft.AspNet.SignalR (server), which no registry
// here serves: the known connections, their queued server-to-client messages and the hub catalog.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// One client connection: the hubs it uses, the messages queued for it (numbered; a
    /// transport's cursor is the number of the last message the client has) and its open request.
    /// </summary>
    internal sealed class HubConnectionState
    {
        private static readonly ConcurrentDictionary<string, HubConnectionState> All =
            new ConcurrentDictionary<string, HubConnectionState>();

        private readonly object _gate = new object();
        private readonly List<KeyValuePair<long, JToken>> _messages = new List<KeyValuePair<long, JToken>>();
        private long _lastId;
        private TaskCompletionSource<bool> _arrived = NewSignal();
        private CancellationTokenSource _transport;
        private int _openRequests;
        private DateTime _lastSeen = DateTime.UtcNow;

        private HubConnectionState(string id, IList<Type> hubs)
        {
            Id = id;
            Hubs = hubs;
            LastHeaders = new NameValueCollection();
            LastQuery = new NameValueCollection();
        }

        public string Id { get; private set; }

        /// <summary>The hub classes the client named in connectionData when it connected.</summary>
        public IList<Type> Hubs { get; private set; }

        /// <summary>The server that saw the latest request; its Dispose forgets the connection.</summary>
        public object Owner { get; private set; }

        /// <summary>Headers of the latest request, for events that have no request of their own.</summary>
        public NameValueCollection LastHeaders { get; private set; }

        /// <summary>Query string of the latest request.</summary>
        public NameValueCollection LastQuery { get; private set; }

        public static bool TryGet(string id, out HubConnectionState connection)
        {
            connection = null;
            return id != null && All.TryGetValue(id, out connection);
        }

        public static HubConnectionState GetOrAdd(string id, IList<Type> hubs, out bool added)
        {
            var fresh = new HubConnectionState(id, hubs);
            HubConnectionState connection = All.GetOrAdd(id, fresh);
            added = ReferenceEquals(connection, fresh);
            return connection;
        }

        public static bool TryRemove(string id, out HubConnectionState connection)
        {
            return All.TryRemove(id, out connection);
        }

        public static ICollection<HubConnectionState> Snapshot()
        {
            return All.Values;
        }

        /// <summary>Queues a message and wakes the transport waiting for one.</summary>
        public void Enqueue(JToken message)
        {
            TaskCompletionSource<bool> arrived;
            lock (_gate)
            {
                _lastId++;
                _messages.Add(new KeyValuePair<long, JToken>(_lastId, message));
                arrived = _arrived;
                _arrived = NewSignal();
            }
            arrived.TrySetResult(true);
        }

        /// <summary>
        /// Drops the messages up to cursor (the client has them) and returns the rest, moving
        /// cursor past them; arrived completes when a later message is queued.
        /// </summary>
        public JArray Take(ref long cursor, out Task arrived)
        {
            lock (_gate)
            {
                long delivered = cursor;
                // A cursor from before a server restart must not hide the new messages.
                _lastId = Math.Max(_lastId, delivered);
                _messages.RemoveAll(m => m.Key <= delivered);
                var result = new JArray(_messages.Select(m => m.Value));
                if (_messages.Count > 0)
                {
                    cursor = _messages[_messages.Count - 1].Key;
                }
                arrived = _arrived.Task;
                return result;
            }
        }

        /// <summary>Notes a request to owner: its headers and query become the latest ones.</summary>
        public void Touch(HttpListenerRequest request, object owner)
        {
            lock (_gate)
            {
                Owner = owner;
                _lastSeen = DateTime.UtcNow;
                LastHeaders = new NameValueCollection(request.Headers);
                LastQuery = new NameValueCollection(request.QueryString);
            }
        }

        /// <summary>Starts a transport request; an earlier one still open is cancelled.</summary>
        public CancellationToken BeginRequest()
        {
            lock (_gate)
            {
                if (_transport != null)
                {
                    _transport.Cancel();
                }
                _transport = new CancellationTokenSource();
                _openRequests++;
                return _transport.Token;
            }
        }

        public void EndRequest()
        {
            lock (_gate)
            {
                _openRequests--;
                _lastSeen = DateTime.UtcNow;
            }
        }

        /// <summary>Ends the open transport request, if any.</summary>
        public void Close()
        {
            lock (_gate)
            {
                if (_transport != null)
                {
                    _transport.Cancel();
                }
            }
        }

        /// <summary>True when no transport request is open and none was seen since limit.</summary>
        public bool IsIdleSince(DateTime limit)
        {
            lock (_gate)
            {
                return _openRequests == 0 && _lastSeen < limit;
            }
        }

        private static TaskCompletionSource<bool> NewSignal()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>The non-abstract Hub subclasses of the loaded assemblies, by hub name.</summary>
    internal static class HubCatalog
    {
        private static readonly object Gate = new object();
        private static Dictionary<string, Type> _hubs;

        /// <summary>The HubName attribute's name, else the class name.</summary>
        public static string NameOf(Type hubType)
        {
            var attribute = (HubNameAttribute)Attribute.GetCustomAttribute(hubType, typeof(HubNameAttribute));
            return attribute != null ? attribute.HubName : hubType.Name;
        }

        /// <summary>The hub class of that name (any case), or null; a miss scans the assemblies again.</summary>
        public static Type Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (Gate)
            {
                Type hub;
                if (_hubs != null && _hubs.TryGetValue(name, out hub))
                {
                    return hub;
                }
                _hubs = Scan();
                return _hubs.TryGetValue(name, out hub) ? hub : null;
            }
        }

        private static Dictionary<string, Type> Scan()
        {
            var hubs = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            Assembly own = typeof(Hub).Assembly;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only assemblies that reference this one can hold hubs.
                if (assembly.IsDynamic || (assembly != own &&
                    !assembly.GetReferencedAssemblies().Any(r => r.Name == own.GetName().Name)))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    try
                    {
                        if (type != null && type.IsClass && !type.IsAbstract && typeof(Hub).IsAssignableFrom(type))
                        {
                            hubs[NameOf(type)] = type;
                        }
                    }
                    catch (TypeLoadException)
                    {
                        // A type this runtime cannot load (one whose fields need WPF under Mono,
                        // say) is no hub the host can run.
                    }
                }
            }
            return hubs;
        }
    }
}
