using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Gardalor.ServerCore;

namespace Gardalor.Tests
{
    /// <summary>
    /// One server started through the program's own start, on a free port, for all tests.
    /// </summary>
    public static class TestServer
    {
        private static readonly GardalorSettings _settings = GardalorSettings.Load(Path.Combine(AppContext.BaseDirectory, "gardalor.json"));

        private static readonly Lazy<GardalorServer> _server = new Lazy<GardalorServer>(() =>
        {
            _settings.Port = 0;
            _settings.DataFolder = Path.Combine(Path.GetTempPath(), "gardalor-tests-" + Guid.NewGuid().ToString("N"));
            return Program.Start(_settings);
        });

        /// <summary>
        /// The started server's settings.
        /// </summary>
        public static GardalorSettings Settings
        {
            get
            {
                _ = _server.Value;
                return _settings;
            }
        }

        public static GardalorServer Server
        {
            get { return _server.Value; }
        }

        /// <summary>
        /// Sends one request line and reads the reply lines until the server closes.
        /// </summary>
        public static List<string> Send(string requestLine)
        {
            using (var client = new TcpClient("127.0.0.1", Server.Port))
            using (NetworkStream stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(requestLine + "\n");
                stream.Write(bytes, 0, bytes.Length);
                var lines = new List<string>();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                return lines;
            }
        }
    }
}
