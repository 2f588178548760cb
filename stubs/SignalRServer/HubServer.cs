// Stand-in for the SignalR 2 server transports of Microsoft.AspNet.SignalR and its Katana host,
// which no registry here serves: the SignalR 2 wire protocol (negotiate, connect, reconnect,
// start, send, poll, abort, ping) over System.Net.HttpListener, with the serverSentEvents and
// longPolling transports (no WebSockets: negotiate answers TryWebSockets=false).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>Serves the hubs under one path of an HttpListener prefix until disposed.</summary>
    internal sealed class HubServer : IDisposable
    {
        private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);
        // How long a long poll is held; below the client's 100 s HTTP request timeout.
        private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(90);
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _path;
        private Timer _sweeper;
        private volatile bool _stopped;

        /// <summary>url is the listening address; mappedPath (e.g. "/signalr") is null when nothing is mapped.</summary>
        public HubServer(string url, string mappedPath)
        {
            string prefix = url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            _listener.Prefixes.Add(prefix);
            int pathStart = prefix.IndexOf('/', prefix.IndexOf("://", StringComparison.Ordinal) + 3);
            _path = mappedPath == null ? null : prefix.Substring(pathStart).TrimEnd('/') + mappedPath;
        }

        public void Start()
        {
            _listener.Start();
            _sweeper = new Timer(_ => Sweep(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            Task.Run(() => ListenAsync());
        }

        /// <summary>Stops listening and forgets its connections without raising events.</summary>
        public void Dispose()
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            _sweeper.Dispose();
            foreach (HubConnectionState connection in HubConnectionState.Snapshot().Where(c => c.Owner == this))
            {
                HubConnectionState removed;
                HubConnectionState.TryRemove(connection.Id, out removed);
                connection.Close();
            }
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (!_stopped)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (_stopped)
                    {
                        return;
                    }
                    continue;
                }
                Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string action = _path != null && path.StartsWith(_path + "/", StringComparison.OrdinalIgnoreCase)
                    ? path.Substring(_path.Length + 1).ToLowerInvariant()
                    : null;
                switch (action)
                {
                    case "negotiate":
                        await NegotiateAsync(context);
                        break;
                    case "ping":
                        await WriteJsonAsync(context, new JObject { ["Response"] = "pong" });
                        break;
                    case "connect":
                    case "reconnect":
                    case "poll":
                        await TransportAsync(context, action);
                        break;
                    case "start":
                        await WriteJsonAsync(context, new JObject { ["Response"] = "started" });
                        break;
                    case "send":
                        await SendAsync(context);
                        break;
                    case "abort":
                        await AbortAsync(context);
                        break;
                    default:
                        EndWithStatus(context, 404);
                        break;
                }
            }
            catch (Exception)
            {
                EndWithStatus(context, 500);
            }
        }

        private Task NegotiateAsync(HttpListenerContext context)
        {
            // The connection token is the connection id itself.
            string id = Guid.NewGuid().ToString("D");
            return WriteJsonAsync(context, new JObject
            {
                ["Url"] = _path,
                ["ConnectionToken"] = id,
                ["ConnectionId"] = id,
                ["KeepAliveTimeout"] = KeepAlive.TotalSeconds * 2,
                ["DisconnectTimeout"] = DisconnectTimeout.TotalSeconds,
                ["ConnectionTimeout"] = ConnectionTimeout.TotalSeconds,
                ["TryWebSockets"] = false,
                ["ProtocolVersion"] = "2.1",
                ["TransportConnectTimeout"] = 5.0,
                ["LongPollDelay"] = 0.0
            });
        }

        /// <summary>connect, reconnect and poll: the requests that carry messages to the client.</summary>
        private async Task TransportAsync(HttpListenerContext context, string action)
        {
            HttpListenerRequest request = context.Request;
            string transport = request.QueryString["transport"];
            string id = request.QueryString["connectionToken"];
            bool streaming = transport == "serverSentEvents";
            if ((!streaming && transport != "longPolling") || string.IsNullOrEmpty(id))
            {
                EndWithStatus(context, 400);
                return;
            }
            long cursor;
            long.TryParse(request.QueryString["messageId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out cursor);

            bool added;
            HubConnectionState connection = HubConnectionState.GetOrAdd(id, HubsOf(request), out added);
            connection.Touch(request, this);
            CancellationToken cancel = connection.BeginRequest();
            try
            {
                if (action == "connect" && added)
                {
                    await RaiseAsync(connection, request.Headers, request.QueryString, hub => hub.OnConnected());
                }
                else if (action == "reconnect")
                {
                    await RaiseAsync(connection, request.Headers, request.QueryString, hub => hub.OnReconnected());
                }

                if (streaming)
                {
                    await StreamAsync(context, connection, cursor, action == "connect", cancel);
                }
                else if (action == "connect")
                {
                    await WriteJsonAsync(context, Persistent(cursor, new JArray(), true));
                }
                else
                {
                    await PollAsync(context, connection, cursor, cancel);
                }
            }
            finally
            {
                connection.EndRequest();
            }
        }

        /// <summary>serverSentEvents: one open response carrying every message, with keep-alives between.</summary>
        private static async Task StreamAsync(HttpListenerContext context, HubConnectionState connection,
            long cursor, bool initialize, CancellationToken cancel)
        {
            HttpListenerResponse response = context.Response;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            response.Headers["Cache-Control"] = "no-cache";
            Stream output = response.OutputStream;
            try
            {
                await WriteEventAsync(output, "initialized");
                if (initialize)
                {
                    await WriteEventAsync(output, Persistent(cursor, new JArray(), true).ToString(Formatting.None));
                }
                while (!cancel.IsCancellationRequested)
                {
                    Task arrived;
                    JArray messages = connection.Take(ref cursor, out arrived);
                    if (messages.Count > 0)
                    {
                        await WriteEventAsync(output, Persistent(cursor, messages, false).ToString(Formatting.None));
                        continue;
                    }
                    Task wait = Task.Delay(KeepAlive, cancel);
                    if (await Task.WhenAny(arrived, wait) == wait && !cancel.IsCancellationRequested)
                    {
                        await WriteEventAsync(output, "{}");
                    }
                }
            }
            catch (Exception)
            {
                // The client went away; the sweeper ends the connection if it does not come back.
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>longPolling: answers as soon as messages are queued, or empty after the connection timeout.</summary>
        private static async Task PollAsync(HttpListenerContext context, HubConnectionState connection,
            long cursor, CancellationToken cancel)
        {
            Task arrived;
            JArray messages = connection.Take(ref cursor, out arrived);
            if (messages.Count == 0)
            {
                await Task.WhenAny(arrived, Task.Delay(ConnectionTimeout, cancel));
                messages = connection.Take(ref cursor, out arrived);
            }
            await WriteJsonAsync(context, Persistent(cursor, messages, false));
        }

        /// <summary>A hub invocation: {"H":hub,"M":method,"A":[args],"I":id} in the form field "data".</summary>
        private static async Task SendAsync(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Utf8))
            {
                body = await reader.ReadToEndAsync();
            }
            JObject invocation = JObject.Parse(FormValue(body, "data"));
            var caller = new HubCallerContext(request.QueryString["connectionToken"], request.Headers, request.QueryString);
            await WriteJsonAsync(context, await InvokeAsync(invocation, caller));
        }

        private static async Task<JObject> InvokeAsync(JObject invocation, HubCallerContext caller)
        {
            var result = new JObject { ["I"] = (string)invocation["I"] };
            string hubName = (string)invocation["H"];
            string methodName = (string)invocation["M"];
            JArray args = invocation["A"] as JArray ?? new JArray();

            Type hubType = HubCatalog.Find(hubName);
            MethodInfo method = hubType == null ? null : hubType
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => !m.IsSpecialName
                    && m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object)
                    && string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase)
                    && m.GetParameters().Length == args.Count);
            if (method == null)
            {
                result["E"] = string.Format(CultureInfo.InvariantCulture,
                    "'{0}' method could not be resolved on hub '{1}'.", methodName, hubName);
                return result;
            }

            var hub = (IHub)Activator.CreateInstance(hubType);
            object[] values = new object[args.Count];
            try
            {
                hub.Context = caller;
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = args[i].ToObject(parameters[i].ParameterType);
                }
                object returned = method.Invoke(hub, values);
                var task = returned as Task;
                if (task != null)
                {
                    await task;
                    returned = method.ReturnType.IsGenericType
                        ? method.ReturnType.GetProperty("Result").GetValue(task)
                        : null;
                }
                if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                {
                    result["R"] = returned == null ? JValue.CreateNull() : JToken.FromObject(returned);
                }
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                GlobalHost.InternalPipeline.ReportIncomingError(new ExceptionContext(error),
                    new HubIncomingInvokerContext(hub, values));
                // This stub always sends the exception's own message back to the client, unlike
                // SignalR, which by default replaces it with a generic "There was an error
                // invoking Hub method" message unless detailed errors are enabled or the exception
                // is a HubException.
                result["E"] = error.Message;
            }
            finally
            {
                hub.Dispose();
            }
            return result;
        }

        private static async Task AbortAsync(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HubConnectionState connection;
            if (HubConnectionState.TryRemove(request.QueryString["connectionToken"] ?? "", out connection))
            {
                connection.Close();
                await RaiseAsync(connection, request.Headers, request.QueryString, hub => hub.OnDisconnected(true));
            }
            EndWithStatus(context, 200);
        }

        /// <summary>Ends the connections that have had no request for the disconnect timeout.</summary>
        private void Sweep()
        {
            DateTime limit = DateTime.UtcNow - DisconnectTimeout;
            foreach (HubConnectionState connection in HubConnectionState.Snapshot().Where(c => c.Owner == this))
            {
                HubConnectionState removed;
                if (!_stopped && connection.IsIdleSince(limit) && HubConnectionState.TryRemove(connection.Id, out removed))
                {
                    try
                    {
                        RaiseAsync(connection, connection.LastHeaders, connection.LastQuery,
                            hub => hub.OnDisconnected(false)).Wait();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>Runs a connection event on a new instance of each of the connection's hubs.</summary>
        private static async Task RaiseAsync(HubConnectionState connection, NameValueCollection headers,
            NameValueCollection query, Func<IHub, Task> handler)
        {
            foreach (Type hubType in connection.Hubs)
            {
                using (var hub = (IHub)Activator.CreateInstance(hubType))
                {
                    hub.Context = new HubCallerContext(connection.Id, headers, query);
                    await handler(hub);
                }
            }
        }

        /// <summary>The hub classes named in connectionData, e.g. [{"name":"dmshub"}].</summary>
        private static IList<Type> HubsOf(HttpListenerRequest request)
        {
            string data = request.QueryString["connectionData"];
            if (string.IsNullOrEmpty(data))
            {
                return new Type[0];
            }
            // Hub names in connectionData that match no hub class are silently dropped here,
            // unlike SignalR, which rejects the connect request with a "Hub could not be resolved"
            // error.
            return JArray.Parse(data).OfType<JObject>()
                .Select(hub => HubCatalog.Find((string)hub.GetValue("name", StringComparison.OrdinalIgnoreCase)))
                .Where(type => type != null)
                .Distinct()
                .ToList();
        }

        /// <summary>A persistent response: C is the cursor, M the messages, S=1 marks initialization.</summary>
        private static JObject Persistent(long cursor, JArray messages, bool initialized)
        {
            // Here the cursor C is just the decimal number of the last message sent, unlike
            // SignalR, whose cursor is an opaque encoded string of per-stream positions.
            var response = new JObject { ["C"] = cursor.ToString(CultureInfo.InvariantCulture) };
            if (initialized)
            {
                response["S"] = 1;
            }
            response["M"] = messages;
            return response;
        }

        private static async Task WriteEventAsync(Stream output, string data)
        {
            byte[] bytes = Utf8.GetBytes("data: " + data + "\n\n");
            await output.WriteAsync(bytes, 0, bytes.Length);
            await output.FlushAsync();
        }

        private static async Task WriteJsonAsync(HttpListenerContext context, JToken body)
        {
            byte[] bytes = Utf8.GetBytes(body.ToString(Formatting.None));
            HttpListenerResponse response = context.Response;
            response.ContentType = "application/json; charset=UTF-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void EndWithStatus(HttpListenerContext context, int status)
        {
            try
            {
                context.Response.StatusCode = status;
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private static string FormValue(string body, string name)
        {
            foreach (string pair in body.Split('&'))
            {
                int equals = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                if (key == name)
                {
                    return WebUtility.UrlDecode(equals < 0 ? "" : pair.Substring(equals + 1));
                }
            }
            return null;
        }
    }
}
