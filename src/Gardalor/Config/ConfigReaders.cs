using System;
using Gardalor.ServerCore;

namespace Gardalor.Config
{
    public interface IChannelsConfigReader
    {
        bool IsChannelExist(Guid channelId);
    }

    public interface IMultiServerConfigReader
    {
        /// <summary>
        /// The server of that name, or null.
        /// </summary>
        ServerSettings FindServer(string name);
    }

    /// <summary>
    /// The camera channels and servers of the settings file.
    /// </summary>
    public class SettingsConfigReader : IChannelsConfigReader, IMultiServerConfigReader
    {
        private readonly GardalorSettings _settings;

        public SettingsConfigReader(GardalorSettings settings)
        {
            _settings = settings;
        }

        public bool IsChannelExist(Guid channelId)
        {
            return _settings.CameraChannels.Contains(channelId);
        }

        public ServerSettings FindServer(string name)
        {
            return _settings.Servers.Find(s => s.Name == name);
        }
    }
}
