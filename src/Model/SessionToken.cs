/*
 * Pairs a session ID string with the User it belongs to; both are fixed at construction because
 * their setters are private.
 */
using System;

namespace WeighbridgeModule.Model
{
    [Serializable]
    internal class SessionToken
    {
        private User m_user;

        public SessionToken(string guid, User user)
        {
            Guid = guid;
            User = user;
        }
        internal User User
        {
            get { return m_user; }
            private set { m_user = value; }
        }

        /// <summary>
        /// Web service session ID
        /// </summary>
        public string Guid { get; private set; }
    }
}
