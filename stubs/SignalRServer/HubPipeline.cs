// Stand-in for the hub pipeline of Microsoft.AspNet.SignalR (server), which no registry here
// serves: modules registered on GlobalHost.HubPipeline are told when a hub method throws.
using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>The modules that observe hub invocations.</summary>
    public interface IHubPipeline
    {
        /// <summary>Adds a module; returns the pipeline so calls can be chained.</summary>
        IHubPipeline AddModule(HubPipelineModule pipelineModule);
    }

    /// <summary>Base class of a pipeline module; override the hooks of interest.</summary>
    public abstract class HubPipelineModule
    {
        /// <summary>Called when a hub method invoked by a client throws.</summary>
        protected virtual void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
        }

        internal void RaiseIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            OnIncomingError(exceptionContext, invokerContext);
        }
    }

    /// <summary>The error raised by a hub method.</summary>
    public class ExceptionContext
    {
        /// <summary>Wraps the error a hub method threw.</summary>
        public ExceptionContext(Exception error)
        {
            Error = error;
        }

        /// <summary>The exception the hub method threw.</summary>
        public Exception Error { get; set; }
    }

    /// <summary>The hub and arguments of a client's invocation.</summary>
    public interface IHubIncomingInvokerContext
    {
        /// <summary>The hub instance that served the call.</summary>
        IHub Hub { get; }

        /// <summary>The deserialized arguments.</summary>
        IList<object> Args { get; }
    }

    internal sealed class HubIncomingInvokerContext : IHubIncomingInvokerContext
    {
        public HubIncomingInvokerContext(IHub hub, IList<object> args)
        {
            Hub = hub;
            Args = args;
        }

        public IHub Hub { get; private set; }

        public IList<object> Args { get; private set; }
    }

    internal sealed class HubPipeline : IHubPipeline
    {
        private readonly List<HubPipelineModule> _modules = new List<HubPipelineModule>();

        public IHubPipeline AddModule(HubPipelineModule pipelineModule)
        {
            lock (_modules)
            {
                _modules.Add(pipelineModule);
            }
            return this;
        }

        /// <summary>Tells every registered module, in order of registration, about a failed invocation.</summary>
        public void ReportIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            HubPipelineModule[] modules;
            lock (_modules)
            {
                modules = _modules.ToArray();
            }
            foreach (HubPipelineModule module in modules)
            {
                module.RaiseIncomingError(exceptionContext, invokerContext);
            }
        }
    }
}
