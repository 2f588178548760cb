// Stand-in for Microsoft.AspNet.SignalR (server), which no registry here serves: the hub base
// class, the hub-name attribute and the caller context that the project's hubs use.
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>Base class of a hub. A new instance serves each invocation and connection event.</summary>
    public abstract class Hub : IHub, IDisposable
    {
        /// <summary>The connection and request that caused the current call.</summary>
        public HubCallerContext Context { get; set; }

        /// <summary>Called when a connection to this hub is established.</summary>
        public virtual Task OnConnected()
        {
            return Task.FromResult(0);
        }

        /// <summary>Called when a connection ends; stopCalled is true when the client stopped it.</summary>
        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }

        /// <summary>Called when a dropped transport of a known connection is re-established.</summary>
        public virtual Task OnReconnected()
        {
            return Task.FromResult(0);
        }

        /// <summary>Releases the hub after the call it served.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Override to release resources held by a hub.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Read-only view of request headers or query-string values.</summary>
    public interface INameValueCollection
    {
        /// <summary>The value for key (comma-joined when repeated), or null when missing.</summary>
        string this[string key] { get; }
    }

    internal sealed class NameValues : INameValueCollection
    {
        private readonly NameValueCollection _values;

        public NameValues(NameValueCollection values)
        {
            _values = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (values != null)
            {
                _values.Add(values);
            }
        }

        public string this[string key]
        {
            get { return _values[key]; }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>A hub as the server calls it.</summary>
    public interface IHub : IDisposable
    {
        /// <summary>The connection and request that caused the current call.</summary>
        HubCallerContext Context { get; set; }

        /// <summary>Called when a connection to this hub is established.</summary>
        Task OnConnected();

        /// <summary>Called when a dropped transport of a known connection is re-established.</summary>
        Task OnReconnected();

        /// <summary>Called when a connection ends.</summary>
        Task OnDisconnected(bool stopCalled);
    }

    /// <summary>Names a hub for clients; without it the class name is used.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class HubNameAttribute : Attribute
    {
        /// <summary>Gives the hub the name clients use.</summary>
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        /// <summary>The name clients use for the hub.</summary>
        public string HubName { get; private set; }
    }

    /// <summary>The connection id, headers and query string of the request behind a hub call.</summary>
    public class HubCallerContext
    {
        /// <summary>Builds a context from a connection id and copies of the request's headers and query.</summary>
        public HubCallerContext(string connectionId, NameValueCollection headers, NameValueCollection queryString)
        {
            ConnectionId = connectionId;
            Headers = new NameValues(headers);
            QueryString = new NameValues(queryString);
        }

        /// <summary>The id of the calling connection.</summary>
        public string ConnectionId { get; private set; }

        /// <summary>The headers of the current request.</summary>
        public INameValueCollection Headers { get; private set; }

        /// <summary>The query-string values of the current request.</summary>
        public INameValueCollection QueryString { get; private set; }
    }
}
