using System;
using Gardalor.ClientServer.Response;

namespace Gardalor.ClientServer
{
    /// <summary>
    /// Registers a request processor with the server and says what the server checks before it runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class RequestProcessorRegInfoAttribute : Attribute
    {
        public bool NeedAuth { get; set; }
        public bool NeedConfig { get; set; }
        public bool NeedLicense { get; set; }
        public bool NeedSameVersion { get; set; }
        public bool CanExecuteWhenIncorrectState { get; set; }
    }

    public abstract class RequestProcessorBase : ErrorLogger
    {
        /// <summary>
        /// The client of the processor being created, so that a constructor can read ClientData.
        /// </summary>
        [ThreadStatic]
        internal static ClientContext CreatingFor;

        protected RequestProcessorBase()
        {
            ClientData = CreatingFor;
        }

        public ClientContext ClientData { get; }

        /// <summary>
        /// Runs the request. An exception that leaves it is the error reply.
        /// </summary>
        internal abstract void Run(ServerRequest request, IReplySink sink);
    }

    public abstract class RequestProcessor<T> : RequestProcessorBase where T : ServerRequest
    {
        protected virtual Exception _ValidateRequestSafe(T request)
        {
            return null;
        }

        protected abstract void ProcessRequestInternal(T request);

        internal override void Run(ServerRequest request, IReplySink sink)
        {
            Exception error = _ValidateRequestSafe((T)request);
            if (error != null)
            {
                throw error;
            }
            ProcessRequestInternal((T)request);
        }
    }

    public abstract class StreamedRequestProcessor<T, D> : RequestProcessorBase where T : ServerRequest
    {
        /// <summary>
        /// How long a round waits for data before preparing again.
        /// </summary>
        internal const int WaitForDataMilliseconds = 250;

        protected DataQueue<D> queueReader;

        /// <summary>
        /// The most items sent in one round.
        /// </summary>
        protected int MaxSentObjects = 1;

        protected abstract bool _WorkDone { get; }

        protected virtual Exception _ValidateRequestSafe(T request)
        {
            return null;
        }

        protected abstract void _Initialize(T request);

        protected abstract void _PrepareDataForSending(T request);

        protected abstract void _Release();

        internal override void Run(ServerRequest serverRequest, IReplySink sink)
        {
            T request = (T)serverRequest;
            try
            {
                Exception error = _ValidateRequestSafe(request);
                if (error != null)
                {
                    throw error;
                }
                _Initialize(request);
                while (true)
                {
                    _PrepareDataForSending(request);
                    D item;
                    for (int sent = 0; sent < MaxSentObjects && queueReader.TryDequeue(out item); sent++)
                    {
                        if (!sink.Send(item))
                        {
                            return;
                        }
                    }
                    if (_WorkDone && queueReader.Count == 0)
                    {
                        return;
                    }
                    queueReader.WaitForData(WaitForDataMilliseconds);
                }
            }
            finally
            {
                _Release();
            }
        }
    }
}

namespace Gardalor.ClientServer.Response
{
    /// <summary>
    /// Where a processor's replies go. Send answers false once the client is gone.
    /// </summary>
    public interface IReplySink
    {
        bool Send(object data);
    }
}
