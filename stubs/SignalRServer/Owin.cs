// Stand-in for Owin, Microsoft.Owin and Microsoft.Owin.Hosting (Katana), which no registry here
// serves: just enough to run a startup class's Configuration and self-host hubs mapped with
// MapSignalR on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNet.SignalR;
using Owin;

namespace Owin
{
    /// <summary>Collects what a startup class's Configuration asks the host to serve.</summary>
    public interface IAppBuilder
    {
        /// <summary>Adds a component to the app; returns the builder so calls can be chained.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    /// <summary>SignalR's registration on an app.</summary>
    public static class OwinExtensions
    {
        /// <summary>Serves the hubs of the loaded assemblies under "/signalr".</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder builder)
        {
            return builder.Use(new SignalRMapping("/signalr"));
        }
    }

    internal sealed class SignalRMapping
    {
        public SignalRMapping(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    internal sealed class AppBuilder : IAppBuilder
    {
        public readonly List<object> Components = new List<object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            Components.Add(middleware);
            return this;
        }
    }
}

namespace Microsoft.Owin
{
    /// <summary>Names the class whose Configuration(IAppBuilder) WebApp.Start runs.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class OwinStartupAttribute : Attribute
    {
        /// <summary>Names the startup class.</summary>
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        /// <summary>The startup class.</summary>
        public Type StartupType { get; private set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    /// <summary>Self-hosts the app named by the OwinStartup attribute.</summary>
    public static class WebApp
    {
        /// <summary>
        /// Runs the startup class's Configuration and listens on url (for example
        /// "http://localhost:5050"); disposing the result stops listening.
        /// </summary>
        public static IDisposable Start(string url)
        {
            Type startupType = FindStartupType();
            var app = new AppBuilder();
            object startup = Activator.CreateInstance(startupType, true);
            MethodInfo configuration = startupType.GetMethod("Configuration",
                BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(IAppBuilder) }, null);
            if (configuration == null)
            {
                throw new MissingMethodException(startupType.FullName, "Configuration");
            }
            configuration.Invoke(startup, new object[] { app });

            SignalRMapping mapping = app.Components.OfType<SignalRMapping>().FirstOrDefault();
            var server = new HubServer(url, mapping == null ? null : mapping.Path);
            server.Start();
            return server;
        }

        private static Type FindStartupType()
        {
            // The entry assembly goes first, so the program's own startup class wins.
            IEnumerable<Assembly> assemblies = new[] { Assembly.GetEntryAssembly() }
                .Concat(AppDomain.CurrentDomain.GetAssemblies())
                .Where(a => a != null && !a.IsDynamic);
            foreach (Assembly assembly in assemblies)
            {
                var attribute = (OwinStartupAttribute)Attribute.GetCustomAttribute(assembly, typeof(OwinStartupAttribute));
                if (attribute != null)
                {
                    return attribute.StartupType;
                }
            }
            throw new InvalidOperationException("No assembly carries an OwinStartup attribute.");
        }
    }
}
