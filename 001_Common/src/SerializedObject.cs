/*
 * Serializable holder for an authentication setting, user name, password, domain and a cached
 * cookie container.
 */
namespace Common {
    using System;
    using System.Net;

    [Serializable]
    public class SerializedObject {
        public int Authentication;
        public string UserName;
        public string Password;
        public string Domain;
        public CookieContainer CachedCookieContainer;
    }
}
