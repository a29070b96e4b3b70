/*
 * Answers a one-shot request for the list of available license keys, and needs no authentication,
 * configuration or license. The queue has capacity 1, and MaxSentObjects is 1.
 * _PrepareDataForSending collects and logs the keys, enqueues the whole list as one object and
 * sets _workDone. _WorkDone then reports completion after that single list. _Release drops the
 * queue reference.
 */
namespace Gardalor.ClientServer.LicenceInstall
{
	using Gardalor.Config;
	using Gardalor.Monitoring;
	using Gardalor.ClientServer.LicenseInstall;
	using System.Collections.Generic;
	using System.Linq;

	[RequestProcessorRegInfo(NeedAuth = false,NeedConfig = false,NeedLicense=false,NeedSameVersion = false,
		CanExecuteWhenIncorrectState = true)]
	internal class AvailableLicenseKeysRequestProcessor : 
		StreamedRequestProcessor<AvailableLicenseKeysRequest, List<LicenseKeyInfo>>
	{
		#region Fields
		private DataQueue<List<LicenseKeyInfo>> _queue;
		private bool _workDone;
		private readonly IMcLogger _licenseInstallLogger;
		#endregion

		public override string ToString()
		{
			return "ЗАПРОС ДОСТУПНЫХ КЛЮЧЕЙ ЛИЦЕНЗИЙ";
		}

		public AvailableLicenseKeysRequestProcessor()
		{
			this._queue = new DataQueue<List<LicenseKeyInfo>>(1, false, false);
			this._licenseInstallLogger = LoggerFactory.GetLogger("S01");
			// The queue is handed over as the reader so that the list enqueued in
			// _PrepareDataForSending is what gets sent.
			this.queueReader = this._queue;
			this._licenseInstallLogger.LogInfo("Входной запрос на получение списка доступных ключей лицензии");
			base.MaxSentObjects = 1;
		}

		private void LogFoundKeys(List<LicenseKeyInfo> licenseKeys)
		{
			this._licenseInstallLogger.LogInfo("Найдено лицензионных ключей: " + licenseKeys.Count);
			foreach (LicenseKeyInfo current in licenseKeys)
			{
				this._licenseInstallLogger.LogInfo(string.Format("Тип ключа '{0}', Id ключа '{1}', активирован={2}, счетчик soft-ключа={3}", new object[]
				{
					current.LicenseKeyType,
					current.Id,
					current.IsActivated,
					current.SoftKeyUpdateCounter
				}));
			}
		}

		protected override bool _WorkDone
		{
			get
			{
				return this._workDone;
			}
		}

		protected override void _Initialize(AvailableLicenseKeysRequest request)
		{
		}

		protected override void _PrepareDataForSending(AvailableLicenseKeysRequest request)
		{
			List<LicenseKeyInfo> list = LicenseKeyCollector.BuildLicenseKeyInfos();
			this.LogFoundKeys(list);
			this._queue.Enqueue(list);
			// Set after the enqueue so completion is reported only once the list is queued.
			this._workDone = true;
		}

		protected override void _Release()
		{
			this._queue = null;
		}
	}
}
