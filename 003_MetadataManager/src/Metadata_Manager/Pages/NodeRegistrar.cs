/*
 * Keeps a process-wide, thread-safe map from node name to ExecutiveNode, filled through extension
 * methods on the hub caller context. IsNode decides from two query-string values whether a caller
 * is a node, RegisterNode stores it under its node-name header, IsRegistered checks that the
 * stored entry belongs to the same connection, and GetExecutiveNode looks one up by name.
 */
using Common;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Collections.Concurrent;
using System.Windows;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages
{
    public static class NodeRegistrar
    {
        private static ConcurrentDictionary<string, ExecutiveNode> _executiveNodes
                   = new ConcurrentDictionary<string, ExecutiveNode>();

        public static bool IsNode(this HubCallerContext context)
        {
            string userType = context.QueryString[Constants.UserTypeHeaderKey];
            string appName = context.QueryString[Constants.ApplicationHeaderKey];
            // This string.Equals overload is ordinal and case-sensitive, so both values must match
            // the constants exactly.
            return string.Equals(userType, Constants.UserType) &&
                    string.Equals(appName, Constants.ApplicationName);
        }

        public static bool IsRegistered(this HubCallerContext context)
        {
            string nodeName = context.Headers[Constants.NodeNameKey];
            string connectionId = context.ConnectionId;

            ExecutiveNode node = null;
            // A name match is not enough: the stored connection id must equal the caller's,
            // ignoring case, so an entry left by an older connection under the same name does not
            // count.
            return _executiveNodes.TryGetValue(nodeName, out node)
                    && string.Equals(node.ConnectionId, connectionId, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool RegisterNode(this HubCallerContext context)
        {
            bool result = true;
            try
            {
                string nodeName = context.Headers[Constants.NodeNameKey];
                Guid jobId = Guid.Empty;
                string connectionId = context.ConnectionId;
                ExecutiveNode node = new ExecutiveNode(nodeName, jobId, connectionId);
                // Registration always records Guid.Empty as the job id, and a later registration
                // under the same name replaces the earlier one, so the newest connection wins.
                _executiveNodes.AddOrUpdate(nodeName, node, (k, v) => { return node; });
            }
            catch (Exception ex)
            {
                // A missing node-name header gives a null key, which the dictionary rejects; the
                // error is logged here and the method returns false.
                result = false;

                LogService.ActiveLogWriter.WriteError(Guid.Empty, Constants.LogCategory, "SingalR Registration",ex.Message);

            }
            return result;

        }

        public static void UnregisterNode(this HubCallerContext context)
        {
            try
            {
                string nodeName = context.Headers[Constants.NodeNameKey];
                // new Guid throws on a missing or malformed job-id header; that is caught and
                // logged below.
                Guid jobId = new Guid(context.Headers[Constants.NodeJobId]);
                string connectionId = context.ConnectionId;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, Constants.LogCategory, "SingalR UnRegistration", ex.Message);

            }
        }

        public static ExecutiveNode GetExecutiveNode(string name)
        {
            ExecutiveNode node = null;
            if (!_executiveNodes.TryGetValue(name, out node))
            {
                // On a miss the lookup is logged and null is returned, so callers must check for
                // null.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, Constants.LogCategory, "Get Executive Node");
            }
            return node;
        }
    }
}
