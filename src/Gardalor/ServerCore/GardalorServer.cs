/*
 * Serves each TCP connection on its own long-running task: one JSON request line goes to
 * RequestDispatcher.Handle, which gets a LineSink so a processor can stream objects back, each
 * wrapped as Data on its own line. Handle's return value is written last as the closing line. Stop
 * closes the listener, which ends the accept loop, and completes Stopped.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Gardalor.ClientServer;
using Gardalor.ClientServer.Response;

namespace Gardalor.ServerCore
{
    /// <summary>
    /// Listens on 127.0.0.1: each connection carries one request line of JSON and gets back one JSON
    /// line for each object that the processor sends, then a closing line.
    /// </summary>
    public class GardalorServer
    {
        private readonly TcpListener _listener;
        private readonly RequestDispatcher _dispatcher;
        private readonly TaskCompletionSource<bool> _stopped = new TaskCompletionSource<bool>();

        public GardalorServer(int port, RequestDispatcher dispatcher)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _dispatcher = dispatcher;
        }

        public int Port
        {
            // Reads the bound endpoint, so when made with port 0 it reports the port the system
            // picked once Start has run.
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public Task Stopped
        {
            get { return _stopped.Task; }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            // Stopping the listener makes a pending AcceptTcpClientAsync throw, which ends
            // AcceptLoop.
            _listener.Stop();
            _stopped.TrySetResult(true);
        }

        private async Task AcceptLoop()
        {
            while (!_stopped.Task.IsCompleted)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Any accept failure, the one Stop causes included, ends the loop for good.
                    return;
                }
                // LongRunning, because Serve blocks for as long as a processor keeps streaming.
                _ = Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                {
                    // A null or blank line, as when the client closes without sending, ends the
                    // connection with no reply.
                    string line = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        return;
                    }
                    var sink = new LineSink(writer);
                    sink.WriteLine(_dispatcher.Handle(line, sink));
                }
            }
            catch (Exception ex)
            {
                // Closed sockets and dispatcher failures alike end up here, logged at debug level
                // only.
                LoggerFactory.GetLogger().LogDebug("Connection ended: " + ex.Message);
            }
        }

        private class LineSink : IReplySink
        {
            private readonly StreamWriter _writer;

            public LineSink(StreamWriter writer)
            {
                _writer = writer;
            }

            public bool Send(object data)
            {
                try
                {
                    // Writes without a BOM and with AutoFlush, so each object reaches the client
                    // at once as one JSON line.
                    WriteLine(new { Data = data });
                    return true;
                }
                catch (IOException)
                {
                    // False tells a streaming processor that the client is gone; other exceptions
                    // propagate.
                    return false;
                }
            }

            public void WriteLine(object line)
            {
                // JsonSerializer writes unindented by default, so each object fits on one line.
                _writer.WriteLine(JsonSerializer.Serialize(line));
            }
        }
    }
}
