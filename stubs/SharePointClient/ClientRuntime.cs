// Stand-in for Microsoft's SharePoint CSOM client (Microsoft.SharePoint.Client), which no registry here
// serves: the runtime. Calls on client objects only queue work; Load queues a read; ExecuteQuery sends
// everything queued in ONE request to the SharePoint stand-in (stubs/SharePointServer) at
// POST {web URL}/_vti_bin/client.svc/ProcessQuery and fills the loaded objects from its answer.
// The request/answer format is the stand-in's own (XML; described at the top of the server's Csom.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>How a client object is reached on the server: a static root (Web, TaxonomySession ...),
    /// a property or method of another object, or an identity a former answer gave it.</summary>
    internal sealed class ObjectPath
    {
        internal readonly int Id;
        internal string Kind;
        internal string Name;
        internal ObjectPath Parent;
        internal object[] Args;

        internal ObjectPath(int id, string kind, string name, ObjectPath parent, object[] args)
        {
            Id = id; Kind = kind; Name = name; Parent = parent; Args = args ?? new object[0];
        }
    }

    /// <summary>A value object sent whole as an argument (CamlQuery, creation information ...).</summary>
    internal interface IValueArgument
    {
        IEnumerable<KeyValuePair<string, object>> Values { get; }
    }

    public class ClientRuntimeContext : IDisposable
    {
        sealed class Pending
        {
            internal string Kind;
            internal ObjectPath Target;
            internal string Name;
            internal object[] Args;
        }

        int _lastPathId;
        readonly List<Pending> _pending = new List<Pending>();
        readonly Dictionary<int, ClientObject> _objects = new Dictionary<int, ClientObject>();

        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
        }

        public string Url { get; private set; }

        /// <summary>Sent with each request; null until the caller sets them, as in the real client.</summary>
        public ICredentials Credentials { get; set; }

        /// <summary>Raised for every request before it is sent, so the caller can adjust it (cookies ...).</summary>
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>Queues a read of the object: every property it has. The retrievals are accepted; the
        /// stand-in answers all scalar properties whatever they name.</summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            Queue("Query", clientObject);
        }

        public virtual void ExecuteQuery()
        {
            if (_pending.Count == 0) return;
            List<Pending> pending = new List<Pending>(_pending);
            _pending.Clear();

            SortedDictionary<int, ObjectPath> paths = new SortedDictionary<int, ObjectPath>();
            foreach (Pending p in pending)
            {
                Collect(p.Target, paths);
                foreach (object arg in p.Args) CollectArgument(arg, paths);
            }
            XElement request = new XElement("Request");
            foreach (ObjectPath path in paths.Values)
            {
                XElement element = new XElement("Path", new XAttribute("Id", path.Id), new XAttribute("Kind", path.Kind), new XAttribute("Name", path.Name));
                if (path.Parent != null) element.Add(new XAttribute("Parent", path.Parent.Id));
                foreach (object arg in path.Args) element.Add(Argument(arg));
                request.Add(element);
            }
            foreach (Pending p in pending)
            {
                XElement element = new XElement(p.Kind, new XAttribute("Path", p.Target.Id));
                if (p.Name != null) element.Add(new XAttribute("Name", p.Name));
                foreach (object arg in p.Args) element.Add(Argument(arg));
                request.Add(element);
            }

            XElement response = Send(request);
            XElement error = response.Element("Error");
            if (error != null) throw new ServerException((string)error.Attribute("Message"), (string)error.Attribute("Type"));
            foreach (XElement answered in response.Elements("Path"))
            {
                ObjectPath path;
                if (!paths.TryGetValue((int)answered.Attribute("Id"), out path)) continue;
                string identity = (string)answered.Attribute("Identity");
                if (identity != null)
                {
                    // From now on the object is named by what the server called it, so a created
                    // object is not created again by a later request.
                    path.Kind = "Identity"; path.Name = identity; path.Parent = null; path.Args = new object[0];
                }
                ClientObject target;
                if (_objects.TryGetValue(path.Id, out target)) target.ServerObjectIsNull = (string)answered.Attribute("Null") == "true";
            }
            foreach (XElement answered in response.Elements("Object"))
            {
                ClientObject target;
                if (_objects.TryGetValue((int)answered.Attribute("Path"), out target)) target.Fill(answered);
            }
        }

        XElement Send(XElement request)
        {
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery");
            http.Method = "POST";
            http.ContentType = "text/xml; charset=utf-8";
            http.Credentials = Credentials;
            EventHandler<WebRequestEventArgs> handler = ExecutingWebRequest;
            if (handler != null) handler(this, new WebRequestEventArgs(new WebRequestExecutor(http)));
            byte[] body = Encoding.UTF8.GetBytes(request.ToString(SaveOptions.DisableFormatting));
            http.ContentLength = body.Length;
            using (Stream stream = http.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return XElement.Parse(reader.ReadToEnd());
        }

        public void Dispose()
        {
            _pending.Clear();
            _objects.Clear();
        }

        internal ObjectPath NewPath(string kind, string name, ObjectPath parent = null, params object[] args)
        {
            return new ObjectPath(++_lastPathId, kind, name, parent, args);
        }

        internal void Register(ClientObject clientObject) { _objects[clientObject.Path.Id] = clientObject; }

        internal void Queue(string kind, ClientObject target, string name = null, params object[] args)
        {
            _pending.Add(new Pending { Kind = kind, Target = target.Path, Name = name, Args = args ?? new object[0] });
        }

        static void Collect(ObjectPath path, SortedDictionary<int, ObjectPath> paths)
        {
            if (path == null || paths.ContainsKey(path.Id)) return;
            paths[path.Id] = path;
            Collect(path.Parent, paths);
            foreach (object arg in path.Args) CollectArgument(arg, paths);
        }

        static void CollectArgument(object value, SortedDictionary<int, ObjectPath> paths)
        {
            IValueArgument values = value as IValueArgument;
            if (values != null) foreach (KeyValuePair<string, object> v in values.Values) CollectArgument(v.Value, paths);
            else if (value is ClientObject) Collect(((ClientObject)value).Path, paths);
        }

        static XElement Argument(object value)
        {
            XElement arg = new XElement("Arg");
            IValueArgument values = value as IValueArgument;
            if (value == null) arg.Add(new XAttribute("Null", "true"));
            else if (values != null)
                foreach (KeyValuePair<string, object> v in values.Values)
                {
                    XElement prop = Argument(v.Value);
                    prop.Name = "Prop";
                    prop.Add(new XAttribute("Name", v.Key));
                    arg.Add(prop);
                }
            else if (value is ClientObject) arg.Add(new XAttribute("Path", ((ClientObject)value).Path.Id));
            else if (value is string[]) arg.Add(((string[])value).Select(s => new XElement("Item", s)));
            else arg.Value = Format(value);
            return arg;
        }

        internal static string Format(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        Web _web;

        public ClientContext(string webFullUrl) : base(webFullUrl) { }

        public ClientContext(Uri webFullUrl) : base(webFullUrl.AbsoluteUri) { }

        /// <summary>The web at the context's URL.</summary>
        public Web Web { get { return _web ?? (_web = new Web(this, NewPath("Static", "Web"))); } }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor webRequestExecutor) { WebRequestExecutor = webRequestExecutor; }
        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    public class WebRequestExecutor
    {
        public WebRequestExecutor(HttpWebRequest webRequest) { WebRequest = webRequest; }
        /// <summary>The request about to be sent; set its CookieContainer, headers ... here.</summary>
        public HttpWebRequest WebRequest { get; private set; }
    }

    /// <summary>The server refused or failed the work sent by ExecuteQuery.</summary>
    public class ServerException : Exception
    {
        public ServerException(string message, string serverErrorTypeName) : base(message) { ServerErrorTypeName = serverErrorTypeName; }
        public string ServerErrorTypeName { get; private set; }
    }

    /// <summary>A property was read that no executed Load answered.</summary>
    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException(string name)
            : base("The property or field '" + name + "' has not been initialized. It has not been requested or the request has not been executed.") { }
    }

    /// <summary>Anything on the server the client can name, read and act on.</summary>
    public class ClientObject
    {
        readonly Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, ClientObject> _children = new Dictionary<string, ClientObject>();

        internal ClientObject(ClientRuntimeContext context, ObjectPath path)
        {
            Context = context;
            Path = path;
            context.Register(this);
        }

        public ClientRuntimeContext Context { get; private set; }
        internal ObjectPath Path { get; private set; }

        /// <summary>Null until a request has touched the object; then whether the server found nothing.</summary>
        public bool? ServerObjectIsNull { get; internal set; }

        /// <summary>Queues the object to be read again by the next ExecuteQuery.</summary>
        public void RefreshLoad() { Context.Load(this); }

        internal virtual void Fill(XElement answer)
        {
            ServerObjectIsNull = (string)answer.Attribute("Null") == "true";
            foreach (XElement p in answer.Elements("P")) _properties[(string)p.Attribute("Name")] = p.Value;
        }

        internal bool Has(string name) { return _properties.ContainsKey(name); }

        internal string GetText(string name)
        {
            string value;
            if (_properties.TryGetValue(name, out value)) return value;
            throw new PropertyOrFieldNotInitializedException(name);
        }

        internal int GetInt(string name) { return int.Parse(GetText(name), CultureInfo.InvariantCulture); }
        internal bool GetBool(string name) { string v = GetText(name); return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); }
        internal Guid GetGuid(string name) { return Guid.Parse(GetText(name)); }

        /// <summary>Sets the property here and queues the change for the server.</summary>
        internal void SetValue(string name, object value)
        {
            _properties[name] = ClientRuntimeContext.Format(value);
            Context.Queue("Set", this, name, value);
        }

        /// <summary>An object-valued property; the same instance each time.</summary>
        internal T Child<T>(string property, Func<ClientRuntimeContext, ObjectPath, T> make) where T : ClientObject
        {
            ClientObject child;
            if (!_children.TryGetValue(property, out child))
                _children[property] = child = make(Context, Context.NewPath("Property", property, Path));
            return (T)child;
        }

        /// <summary>A method returning an object, evaluated on the server when first used.</summary>
        internal T Invoke<T>(string method, Func<ClientRuntimeContext, ObjectPath, T> make, params object[] args) where T : ClientObject
        {
            return make(Context, Context.NewPath("Method", method, Path, args));
        }

        /// <summary>A method that changes the server (creates ...): evaluated in order by the next ExecuteQuery.</summary>
        internal T Create<T>(string method, Func<ClientRuntimeContext, ObjectPath, T> make, params object[] args) where T : ClientObject
        {
            T created = Invoke(method, make, args);
            Context.Queue("Make", created);
            return created;
        }

        internal void Call(string method, params object[] args) { Context.Queue("Call", this, method, args); }
    }

    /// <summary>A collection the server fills on Load; enumerable and queryable (LINQ to objects).</summary>
    public class ClientObjectCollection<T> : ClientObject, IQueryable<T> where T : ClientObject
    {
        readonly Func<ClientRuntimeContext, ObjectPath, T> _make;
        List<T> _items = new List<T>();

        internal ClientObjectCollection(ClientRuntimeContext context, ObjectPath path, Func<ClientRuntimeContext, ObjectPath, T> make)
            : base(context, path)
        {
            _make = make;
        }

        internal override void Fill(XElement answer)
        {
            base.Fill(answer);
            // a new list, so a caller still enumerating the former contents is not disturbed
            _items = new List<T>();
            foreach (XElement child in answer.Elements("Child"))
            {
                T item = _make(Context, Context.NewPath("Identity", (string)child.Attribute("Identity")));
                item.Fill(child);
                _items.Add(item);
            }
        }

        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        Type IQueryable.ElementType { get { return typeof(T); } }
        Expression IQueryable.Expression { get { return _items.AsQueryable().Expression; } }
        IQueryProvider IQueryable.Provider { get { return _items.AsQueryable().Provider; } }
    }
}
