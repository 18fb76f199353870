/*
 * Lists order and invoice entity kinds, and token kinds: none, session or API.
 */
using PelraRio.Common;

namespace PelraRio.Classes.Security.Session
{
    public enum ApplicationTokenEntity
    {
        Order = 1,
        Invoice = 2,
    }
    public enum TokenType
    {
        /// <summary>
        /// Zero is the default, so an unset TokenType reads as None.
        /// </summary>
        None = 0,
        Session = 1,
        API = 2,
    }
}
