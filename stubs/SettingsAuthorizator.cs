// Stand-in for the sign-in service: it checks the user name and password against the users in the
// settings file. No real account store is behind it.
using Gardalor.ClientServer;
using Gardalor.Protection;
using Gardalor.ServerCore;

namespace Gardalor.Stubs
{
    public class SettingsAuthorizator : IAuthorizator
    {
        private readonly GardalorSettings _settings;

        public SettingsAuthorizator(GardalorSettings settings)
        {
            _settings = settings;
        }

        public User TryGetAuthenticatedUser(AuthInfo authInfo)
        {
            if (authInfo == null)
            {
                return null;
            }
            UserSettings user = _settings.Users.Find(u => u.Name == authInfo.UserName && u.Password == authInfo.Password);
            return user == null ? null : new User { Name = user.Name, Group = new UserGroup { CanConfigure = user.CanConfigure } };
        }
    }
}
