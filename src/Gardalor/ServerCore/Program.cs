using System;
using System.IO;
using System.Threading.Tasks;
using Gardalor.Config;
using Gardalor.Monitoring;
using Gardalor.Stubs;

namespace Gardalor.ServerCore
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an argument, the settings file is looked for next to the executable.
            string settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "gardalor.json");
            GardalorServer server = Start(GardalorSettings.Load(settingsPath));
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination lets Stop complete Stopped, so Main returns
                // 0.
                e.Cancel = true;
                server.Stop();
            };
            // Blocks until Stop runs, from Ctrl+C or from AppTerminator.
            server.Stopped.Wait();
            return 0;
        }

        /// <summary>
        /// Takes the settings, reads the licence keys and starts listening.
        /// </summary>
        public static GardalorServer Start(GardalorSettings settings)
        {
            ServerContext.Configure(settings);
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(settings.DataFolder);
            ReadLicenceKeys();
            var terminator = new AppTerminator();
            var server = new GardalorServer(settings.Port, new RequestDispatcher(terminator, new SettingsAuthorizator(settings), new SettingsConfigReader(settings)));
            // The dispatcher needs the terminator before the server exists. The server is set
            // before Start, so no request can reach a terminator whose Server is null.
            terminator.Server = server;
            server.Start();
            LoggerFactory.GetLogger().LogInfo(string.Format("Server {0} listening on 127.0.0.1:{1}, state {2}", settings.ServerName, server.Port, ServerContext.GetState()));
            return server;
        }

        /// <summary>
        /// Looks for a HASP key, then a Guardant dongle; without one the server stays in the Licensing state.
        /// </summary>
        private static void ReadLicenceKeys()
        {
            // A PrimaryId of 0 is taken to mean no HASP key was read.
            if (HaspLicense.TryReadLicenseInfo().PrimaryId != 0)
            {
                ServerContext.SetHasp(HaspLicense.AcquireFeature());
            }
            // The first dongle that opens is kept, and the remaining ids are not tried.
            foreach (uint dongleId in DongleGuard.GetDongleIds())
            {
                Guardant.Handle handle = default(Guardant.Handle);
                if (DongleGuard.TryOpenDongle(dongleId, ref handle))
                {
                    ServerContext.SetGuardantHandle(handle);
                    break;
                }
            }
            // The state is set only after both key checks.
            ServerContext.SetState(ServerContext.IsLicensed() ? ServerStates.Working : ServerStates.Licensing);
        }

        private class AppTerminator : IAppTerminator
        {
            public GardalorServer Server;

            public Task ShutdownAsync(int exitCode, string reason)
            {
                return Task.Run(() =>
                {
                    LoggerFactory.GetLogger().LogInfo(string.Format("Shutting down with code {0} {1}", exitCode, reason));
                    Server.Stop();
                    // Ends the process, so Main never reaches its return.
                    Environment.Exit(exitCode);
                });
            }
        }
    }
}
