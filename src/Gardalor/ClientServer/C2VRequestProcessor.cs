/*
 * Answers a C2V request with a single string from HaspLicense.GetKeyInfo, registered as needing no
 * auth, config, license or same version. Validation fetches the key info; preparation puts it into
 * a one-slot queue exposed as queueReader and marks the work done. Release drops the queue.
 */
using System;
using Gardalor.ServerCore;
using static Module;

namespace Gardalor.ClientServer
{
    [RequestProcessorRegInfo(NeedAuth = false, NeedConfig = false, NeedLicense = false, NeedSameVersion = false, CanExecuteWhenIncorrectState = true)]
    internal class C2VRequestProcessor : StreamedRequestProcessor<C2VRequest, string>
    {
        DataQueue<string> _queue;
        bool _workDone;
        string _c2V;
        
        public override string ToString() => t("Processing C2V request");

        public C2VRequestProcessor()
        {
            _queue = new DataQueue<string>(1, false, false);
            queueReader = _queue;
            MaxSentObjects = 1;
        }

        protected override bool _WorkDone => _workDone;

        protected override void _Initialize(C2VRequest request)
        {

        }

        protected override void _PrepareDataForSending(C2VRequest request)
        {
            // _c2V is only set in _ValidateRequestSafe, so if that has not run, null is enqueued.
            _queue.Enqueue(_c2V);
            _workDone = true;
        }

        protected override void _Release()
        {
            _queue = null;
        }

        protected override Exception _ValidateRequestSafe(C2VRequest request)
        {
            _c2V = HaspLicense.GetKeyInfo();
            return null;
        }
    }
}
