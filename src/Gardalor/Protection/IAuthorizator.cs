using Gardalor.ClientServer;

namespace Gardalor.Protection
{
    public interface IAuthorizator
    {
        /// <summary>
        /// The user that the sign-in names, or null when the name or password is wrong.
        /// </summary>
        User TryGetAuthenticatedUser(AuthInfo authInfo);
    }

    public class User
    {
        public string Name { get; set; }
        public UserGroup Group { get; set; }
    }

    public class UserGroup
    {
        public bool CanConfigure { get; set; }
    }
}
