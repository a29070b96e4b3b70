/*
 * Defines what each request carries (an id and a sign-in), the client it came from, and the errors
 * a request can fail with.
 */
using System;

namespace Gardalor.ClientServer
{
    public class AuthInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public abstract class ServerRequest
    {
        /// <summary>
        /// The id under which InfoChannelRegistry keeps an info channel, and which
        /// SubscribeEventsRequest.InfoChannelId refers to.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// The sign-in that IAuthorizator.TryGetAuthenticatedUser checks; a wrong name or password
        /// gives null.
        /// </summary>
        public AuthInfo AuthInfo { get; set; }
    }

    /// <summary>
    /// The client a request came from.
    /// </summary>
    public class ClientContext
    {
        public string ClientId { get; set; }
        public int RouteId { get; set; }
        public int ProtocolVersion { get; set; }
    }

    public class ServerRequestErrorException : Exception
    {
        public ServerRequestErrorException(string message) : base(message)
        {
        }
    }

    public class ServerAccessDeniedException : ServerRequestErrorException
    {
        public ServerAccessDeniedException(string processorName) : base("Access denied: " + processorName)
        {
        }
    }
}
