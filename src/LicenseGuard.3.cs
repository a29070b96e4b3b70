/*
 * Wraps Guardant dongle calls for one process: a startup result cached under a lock, a per-project
 * named mutex that gates opening a dongle handle, enumeration of attached dongle serials, and
 * signature checks on records read from an embedded data file. The data file starts with a 4-byte
 * unsigned value followed by 432-byte slots. The first 180 bytes of each slot hold three 20-byte
 * blocks and then three 40-byte signatures. A handle from TryOpenHandle is what
 * VerifyBlockSignatures, CheckDevicePresent and EncryptBuffer expect, and ReleaseHandle ends its
 * session.
 */
using Gardalor;
using Guardant;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

public class LicenseGuard
{
	/// <summary>
	/// Used as the byte offset where signatures start inside a slot, since three 20-byte blocks
	/// fill bytes 0 to 59.
	/// </summary>
	private const int COUNT_RECORDS = 60;

	/// <summary>
	/// Three signatures of this length fill bytes 60 to 179 of a slot.
	/// </summary>
	private const int LENGHT_SIGN = 40;

	private const uint ACCESS_CODE_PUBLIC = 0x00000000u;

	private const uint ACCESS_CODE_PRIVATE = 0x00000000u;

	private static IMcLogger log;

	private static readonly object _syncRoot;

	/// <summary>
	/// Null until init first runs; after that the same result, including a failure code, is
	/// returned on every call.
	/// </summary>
	private static GrdE? stdRet;

	/// <summary>
	/// Created once and kept for the process lifetime; later TryOpenHandle calls reuse it.
	/// </summary>
	private static Mutex mutex;

	static LicenseGuard()
	{
		LicenseGuard._syncRoot = new object();
		LicenseGuard.mutex = null;
		LicenseGuard.log = ErrorLogger.GetInstance();
	}

	public static uint ReadFileVersion()
	{
		FileInfo fileInfo = null;
		ResourceStreamHelper.WaitTaskProcess(EmbeddedResources.HVALUE, delegate
		{
			fileInfo = new FileInfo(EmbeddedResources.HVALUE);
		});
		// The null check covers the callback not assigning fileInfo; a missing file gives 0, which
		// matches a stored value of 0.
		if (fileInfo == null || !fileInfo.Exists)
		{
			LicenseGuard.log.LogInfo(string.Format(Module.r<string>(3426685877u), new object[0]));
			return 0u;
		}
		LicenseGuard.log.LogInfo(string.Format(Module.t<string>(1796836983u), fileInfo.Length));
		LicenseGuard.log.LogInfo(string.Format(Module.v<string>(1695851114u), Gardalor.MD5Helper.MD5HashFromFile(fileInfo.FullName)));
		using (MemoryStream memoryStream = new MemoryStream(ResourceStreamHelper.ReadAllBytes(EmbeddedResources.HVALUE)))
		using (BinaryReader binaryReader = new BinaryReader(memoryStream))
		{
			return binaryReader.ReadUInt32();
		}
	}

	private static uint getterRecordValue(ref byte[] value, int idx)
	{
		FileInfo fileInfo = null;
		ResourceStreamHelper.WaitTaskProcess(EmbeddedResources.HVALUE, delegate
		{
			fileInfo = new FileInfo(EmbeddedResources.HVALUE);
		});
		if (fileInfo == null || !fileInfo.Exists)
		{
			return 0u;
		}
		// The whole slot must exist; for idx 2 the file needs at least 4 + 432 * 3 = 1300 bytes.
		// On a short file, value keeps what the caller passed in.
		if (fileInfo.Length < 4 + 432 * (idx + 1))
		{
			return 0u;
		}
		using (MemoryStream memoryStream = new MemoryStream(ResourceStreamHelper.ReadAllBytes(EmbeddedResources.HVALUE)))
		using (BinaryReader binaryReader = new BinaryReader(memoryStream))
		{
			uint result = binaryReader.ReadUInt32();
			// The header is read first, then skipped by seeking past its 4 bytes to the start of
			// slot idx.
			memoryStream.Seek(4 + 432 * idx, SeekOrigin.Begin);
			value = new byte[180];
			memoryStream.Read(value, 0, value.Length);
			return result;
		}
	}

	public static void ReleaseHandle(Handle handle, bool terminate)
	{
		GrdApi.GrdLogout(handle);
		GrdApi.GrdCloseHandle(handle);
		if (terminate)
		{
			GrdApi.GrdCleanup();
		}
	}

	public static bool TryOpenHandle(uint idProject, ref Handle handle)
	{
		bool flag = false;
		try
		{
			if (LicenseGuard.mutex == null)
			{
				// flag receives createdNew, so it is true only when this process created the mutex
				// named for idProject.
				LicenseGuard.mutex = new Mutex(initiallyOwned: false, Module.s<string>(4004672162u) + idProject.ToString(Module.s<string>(86225455u)), out flag);
			}
			else
			{
				flag = true;
			}
			// Retries up to 30 times, one second apart, so a mutex created elsewhere stalls this
			// call for about 30 seconds before giving up.
			for (int i = 0; i < 30; i++)
			{
				if (!flag)
				{
					LicenseGuard.mutex.Dispose();
					TimingHelper.Sleep(1000);
					LicenseGuard.mutex = new Mutex(initiallyOwned: false, Module.v<string>(334269827u) + idProject.ToString(Module.v<string>(2205002016u)), out flag);
				}
				if (LicenseGuard.mutex != null && flag)
				{
					break;
				}
			}
		}
		catch (Exception)
		{
			flag = false;
		}
		if (!flag)
		{
			return false;
		}
		IntPtr address = handle.Address;
		// A handle whose address differs from the sentinel string is treated as open and is
		// released before a new one is created.
		if (address.ToString() != Module.r<string>(4169380007u))
		{
			ReleaseHandle(handle, terminate: false);
		}
		if (init() != GrdE.OK)
		{
			return false;
		}
		handle = GrdApi.GrdCreateHandle(GrdCHM.CHM_MEMORY);
		address = handle.Address;
		if (address.ToString() == Module.r<string>(4169380007u))
		{
			return false;
		}
		LicenseGuard.log.LogInfo(string.Format(Module.s<string>(839266633u), new object[0]));
		uint sn = 0u;
		// Restricts the search to dongles whose ID equals idProject; the serial check below
		// repeats that requirement.
		if (GrdApi.GrdSetFindMode(handle, GrdFMR.FM_USB_AUTOSEARCH, GrdFM.FM_ID, 0u, idProject, 0u, 0u, 0u, GrdDT.DT_COMMON_DATA, GrdFMM.FMM_ALL, GrdFMI.FMI_FIND_NOLOCKED) != GrdE.OK)
		{
			ReleaseHandle(handle, terminate: false);
			return false;
		}
		GrdE grdE = GrdApi.GrdFind(handle, GrdF.F_FIRST_DONGLE, out sn, out FindInfo di);
		LicenseGuard.log.LogInfo(string.Format(Module.v<string>(2636985531u), sn.ToString(Module.u<string>(333433472u))));
		if (grdE != GrdE.OK)
		{
			return false;
		}
		if (idProject != sn)
		{
			ReleaseHandle(handle, terminate: false);
			return false;
		}
		if (GrdApi.GrdLogin(handle, GrdLM.LM_SERVER) != GrdE.OK)
		{
			return false;
		}
		if (GrdApi.GrdSetAccessCodes(handle, ACCESS_CODE_PUBLIC, ACCESS_CODE_PRIVATE) != GrdE.OK)
		{
			ReleaseHandle(handle, terminate: false);
			return false;
		}
		return true;
	}

	public static List<uint> EnumerateDeviceSerials()
	{
		List<uint> list = new List<uint>();
		if (init() != GrdE.OK)
		{
			return list;
		}
		Handle handle = GrdApi.GrdCreateHandle(GrdCHM.CHM_MEMORY);
		IntPtr address = handle.Address;
		if (address.ToString() == Module.u<string>(3887365857u))
		{
			return list;
		}
		if (GrdApi.GrdSetFindMode(handle, GrdFMR.FM_USB_AUTOSEARCH, GrdFM.FM_ALL, 0u, 0u, 0u, 0u, 0u, GrdDT.DT_COMMON_DATA, GrdFMM.FMM_ALL, GrdFMI.FMI_FIND_NOLOCKED) != GrdE.OK)
		{
			ReleaseHandle(handle, terminate: false);
			return list;
		}
		// Asks for the first dongle, then the next one, until GrdFind reports anything other than
		// OK.
		for (GrdF grdF = GrdF.F_FIRST_DONGLE; ; grdF = GrdF.F_NEXT_DONGLE)
		{
			if (GrdApi.GrdFind(handle, grdF, out uint sn, out FindInfo di) != GrdE.OK)
			{
				break;
			}
			list.Add(sn);
		}
		if (GrdApi.GrdSetAccessCodes(handle, ACCESS_CODE_PUBLIC, ACCESS_CODE_PRIVATE) != GrdE.OK)
		{
			ReleaseHandle(handle, terminate: false);
			return list;
		}
		ReleaseHandle(handle, terminate: false);
		return list;
	}

	private static GrdE init()
	{
		// The lock keeps concurrent first callers from each calling GrdStartup.
		lock (LicenseGuard._syncRoot)
		{
			if (!stdRet.HasValue)
			{
				stdRet = GrdApi.GrdStartup(GrdFMR.FM_USB_AUTOSEARCH);
			}
			return stdRet.Value;
		}
	}

	/// <summary>
	/// Returns the number of set bits in the third block only when all three signatures verify,
	/// otherwise 0. terminate ends up false when no record could be read or any signature fails.
	/// </summary>
	public static int VerifyBlockSignatures(Handle handle, int idx, out bool terminate)
	{
		terminate = true;
		byte[] value = null;
		try
		{
			// Read errors are swallowed; value then stays null and the method returns 0 with
			// terminate false.
			getterRecordValue(ref value, idx);
		}
		catch
		{
		}
		if (value == null)
		{
			terminate = false;
			return 0;
		}
		if (value.Length < 180)
		{
			return 0;
		}
		byte[] context = Module.r<byte[]>(1457586313u);
		int num = 0;
		int verified = 0;
		for (int record = 0; record < 3; record++)
		{
			byte[] array = new byte[20];
			byte[] signature = new byte[LENGHT_SIGN];
			/// <summary>
			/// For record 1 the block is bytes 20 to 39 and its signature is bytes 100 to 139.
			/// </summary>
			Array.Copy(value, record * 20, array, 0, 20);
			Array.Copy(value, COUNT_RECORDS + record * LENGHT_SIGN, signature, 0, LENGHT_SIGN);
			GrdE grdE = GrdApi.GrdVerifySign(handle, context, array, signature);
			if (grdE == GrdE.OK)
			{
				// The count is reset for each verified block, so only the last verified block's
				// bit count survives.
				num = 0;
				for (int i = 0; i < 20; i++)
				{
					for (int bit = 0; bit < 8; bit++)
					{
						// Adds each bit of the block; a block of all 0xFF bytes gives 160.
						num += array[i] >> bit & 1;
					}
				}
				verified++;
			}
			if (grdE != GrdE.OK)
			{
				terminate = false;
			}
		}
		// The factor is 1 only when verified is 3; with 2 it is 0, and any other case is cleared
		// below anyway.
		num *= 1 - (3 - verified);
		if (verified == 3)
		{
			return num;
		}
		num = 0;
		return num;
	}

	public static bool CheckDevicePresent(Handle handle)
	{
		return GrdApi.GrdCheck(handle) == GrdE.OK;
	}

	public static void EncryptBuffer(Handle handle, GrdAlgNum _nan, byte[] buf, GrdAM _adm, byte[] string_key)
	{
		// A failure is only logged, so callers cannot tell whether buf was processed.
		GrdE grdE = GrdApi.GrdCrypt(handle, _nan, buf, _adm, string_key);
		if (grdE != GrdE.OK)
		{
			ErrorLogger.GetInstance().LogInfo(Module.u<string>(1159812633u) + grdE);
		}
	}
}
