/*
 * Carries the outcome of a login, which holds either a session or an error message.
 */
using GenLib.Utils;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model
{
    class LoginResult
    {
        private string m_errorMessage;

        public LoginResult(Session session) { this.Session = session; m_errorMessage = null; }

        public LoginResult(string error) { this.Session = null; m_errorMessage = error; }

        /// <summary>
        /// Success depends only on whether a session is present, so the error constructor always
        /// yields false.
        /// </summary>
        public bool Succ { get { return this.Session != null; } }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }

        internal Session Session { get; private set; }
    }
}
