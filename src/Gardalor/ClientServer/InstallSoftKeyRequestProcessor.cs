/*
 * Installs license updates on a soft key and rewrites the license file. Validation checks the
 * edition and the user's configure right, then splits the payload into ordered update blobs and
 * applies the ones not yet applied. It then reads back the key id and key data into fields.
 * ProcessRequestInternal serializes those fields, backs up and saves the license file, and
 * requests shutdown. Validation must therefore run first, because keyId and keyData are set only
 * there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Gardalor.Config;
using Gardalor.Monitoring;
using Gardalor.Protection;
using Gardalor.Util;
using ServerLib.LicenceInstall;

namespace Gardalor.ClientServer
{
	[RequestProcessorRegInfo(NeedAuth = true, NeedConfig = false, NeedLicense = false, 
		NeedSameVersion = false, CanExecuteWhenIncorrectState = true)]
	public class InstallSoftKeyRequestProcessor : RequestProcessor<InstallSoftKeyRequest>
	{
		private readonly IAppTerminator _appTerminator;
		private readonly IAuthorizator _authorizator;
		private readonly IMcLogger _infoLogger = LoggerFactory.GetLogger("S01");
		private ulong keyId;
		private byte[] keyData;
		
		public InstallSoftKeyRequestProcessor(IAppTerminator appTerminator, IAuthorizator authorizator)
		{
			this._appTerminator = appTerminator;
			this._authorizator = authorizator;
		}
		
		public override string ToString()
		{
			return "НАСТРОЙКА SOFT-КЛЮЧА ЛИЦЕНЗИИ";
		}

		protected override Exception _ValidateRequestSafe(InstallSoftKeyRequest request)
		{
			if (LtvGorizontEditionCapabilities.IsSupportInstallLicence(LtvGorizontEditionCapabilities.GetCurrentServerEdition()) == false)
			{
				return new Exception(Localization.Strings.ServerLib.IncorrectCounters);
			}
			User user = this._authorizator.TryGetAuthenticatedUser(request.AuthInfo);
			if (user == null)
			{
				return new ServerAccessDeniedException(base.GetType().Name);
			}
			if (!user.Group.CanConfigure)
			{
				return new ServerAccessDeniedException(base.GetType().Name);
			}
	
			_infoLogger.LogInfo("Количество байт входного пакета: " + request.Bytes.Length);
			var list = this.UnpackInstallUpdates(request.Bytes);
			// The secondary id is taken as the count of updates already applied, so applying
			// resumes after them.
			int counterSafe = (int)this.GetUpdateCounterSafe();
			_infoLogger.LogInfo("Начинается цикл записи обновлений лицензии в key-файл. Начинается со счетчика #: " + counterSafe);
			// Clamping ensures at least the last update is applied. With 3 updates and a counter
			// of 5, counterSafe becomes 2 and only the third is applied. With a counter of 1, the
			// second and third are applied.
			if (counterSafe >= list.Count)
			{
				counterSafe = list.Count - 1;
			}
			if (counterSafe < 0)
			{
				counterSafe = 0;
			}
			foreach (byte[] item in list.Skip(counterSafe))
			{
				_infoLogger.LogInfo("Читается обновление лицензии размером байт: " + item.Length);
				try
				{
					HaspLicense.ApplyUpdate(System.Text.Encoding.UTF8.GetString(item));
				}
				catch (Exception ex)
				{
					// A failure carrying the counters_unequal message is tolerated and the loop
					// moves on to the next update. Any other failure propagates out of validation.
					if (!ex.Message.Contains(Localization.Strings.ServerLib.counters_unequal))
					{
						throw;
					}
				}
				_infoLogger.LogInfo("Конец цикла чтения обновлений лицензии из входного пакета");
			}
			this.keyId = HaspLicense.ReadLicenseInfo().PrimaryId;
			this.keyData = HaspLicense.ReadKeyData(this.keyId);
			return null;
		}
		
		/// <summary>
		/// On a read failure it returns 0, so every update in the package is applied from the
		/// first.
		/// </summary>
		private ulong GetUpdateCounterSafe()
		{
			ulong result;
			try
			{
				result = HaspLicense.ReadLicenseInfo().SecondaryId;
			}
			catch (Exception ex)
			{
                LoggerFactory.LogException(ex, Localization.Strings.ServerLib.Error_upred_licence_cluster );
				result = 0uL;
			}
			return result;
		}

		/// <summary>
		/// Zip entries named "0", "1", and so on are collected in numeric order. Collection stops
		/// at the first missing number or when the index reaches the entry count. For entries "0",
		/// "1" and "3", index 2 is not found, so only "0" and "1" are used. If unzipping fails or
		/// no entry "0" exists, the whole payload becomes the single update.
		/// </summary>
		private List<byte[]> UnpackInstallUpdates(byte[] licenceBytes)
		{
			List<byte[]> list = new List<byte[]>();
			try
			{
                List<ZipHelper.ZipItem> zippedItems = ZipHelper.UnzipItems(licenceBytes);
				int updateNumber = 0;
				ZipHelper.ZipItem zipItem;
				do
				{
					zipItem = zippedItems.Find((ZipHelper.ZipItem item) => item.Name.ToLowerInvariant() == updateNumber.ToString(CultureInfo.InvariantCulture));
					if (zipItem != null)
					{
						list.Add(zipItem.Data);
					}
					updateNumber++;
				}
				while (updateNumber < zippedItems.Count && zipItem != null);
			}
			catch (Exception exception)
			{
				_infoLogger.LogInfo("Входной файл не является архивом!");
				LoggerFactory.LogError("Ошибка при разархивировании обновлений лицензии" + exception);
				list.Clear();
			}
			if (list.Count == 0)
			{
				list.Add(licenceBytes);
			}
			_infoLogger.LogInfo(Localization.Strings.ServerLib.Read_updates_count + list.Count);
			return list;
		}

        protected override void ProcessRequestInternal(InstallSoftKeyRequest request)
		{
			try
			{
				// The size is 8 bytes for the ulong id, plus the key data, plus 16 bytes for the
				// Guid. This exactly matches the three writes into the fixed-size MemoryStream.
				byte[] data = new byte[8 + this.keyData.Length + 16];
				using (MemoryStream memoryStream = new MemoryStream(data))
				{
					using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
					{
						binaryWriter.Write(this.keyId);
						binaryWriter.Write(this.keyData);
						binaryWriter.Write(GuidHelper.ZeroGuid(LicFileTypes.SoftKey).ToByteArray());
					}
				}
				// The current license file is backed up before the new content overwrites it.
				ByteValidator.BackupLicenceFiles(AppPaths.GetPathToLicFile());
				ByteValidator.SavePackedUpdates(AppPaths.GetPathToLicFile(), data);
                // Shutdown is requested only after the save succeeds. Any earlier exception skips
                // it and is only logged below.
                _appTerminator.ShutdownAsync(12, "");
			}
			catch (Exception ex)
			{
				LoggerFactory.LogException(ex, "Обработка запроса на установку soft-ключа");
			}
		}
	}
}
