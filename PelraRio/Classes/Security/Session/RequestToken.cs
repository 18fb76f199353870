/*
 * Holds a Guid token paired with its TokenType; both properties stay settable after construction.
 */
using System;
using PelraRio.Classes.Security.Session;
namespace PelraRio.Classes.Security.Session
{
    public class RequestToken
    {
        /// <summary>
        /// Leaves Token at its default Guid and marks Type as None.
        /// </summary>
        public RequestToken()
        {
            Type = TokenType.None;
        }
        public RequestToken(Guid token, TokenType type)
        {
            Token = token;
            Type = type;
        }
        public Guid Token { get; set; }
        public TokenType Type { get; set; }

    }
}
