/*
 * Static connection settings for a local hub: a per-user SID computed once on first use, a fixed
 * port, and the localhost URL built from that port.
 */
using System;
using System.Security.Principal;

namespace Common {
    public static class SignalRHub {
        /// <summary>
        /// Lazy runs the lookup only once and is thread-safe by default; a failure or a blank SID
        /// yields "all" instead.
        /// </summary>
        private static Lazy<string> _userSidInitializer = new Lazy<string>(() => {
            var userSid = string.Empty;
            try {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                if (identity != null) {
                    userSid = identity.User.Value;
                }
            }
            catch (Exception) {
                userSid = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(userSid)) {
                return "all";
            }

            return userSid;
        });

        public static string UserSid {
            get {
                return _userSidInitializer.Value;
            }
        }

        public static int PortNo {
            get {
                return 5050;
            }
        }

        public static string HubUrl {
            get {
                return string.Format("http://localhost:{0}", PortNo);
            }
        }
    }
}
