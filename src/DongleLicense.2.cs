/*
 * Reads signed license records from an image file and checks them against a Guardant dongle.
 * TryOpenDongle guards each dongle serial with a named mutex kept in _dongleMutex. It relies on
 * the library startup that EnsureStartup runs once and caches, then opens, finds and logs into the
 * dongle whose ID matches. The open handle then goes to VerifySignature, IsDongleValid or
 * CryptData and finally to ReleaseHandle. VerifySignature takes a 180-byte record from the image
 * via ReadImage and has the dongle check three signatures in it.
 */
using Gardalor;
using Guardant;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

public class DongleLicense
{
	/// <summary>
	/// Returns the image's first four bytes as a little-endian uint, or 0 when the file is missing,
	/// and logs the file's size and MD5 along the way.
	/// </summary>
	public static uint ReadEmbeddedVersion()
	{
		DongleLicense.LibraryFile libraryFile = new DongleLicense.LibraryFile();
		libraryFile.Target = null;
		// Load is handed to Extract as a callback; if it is never invoked, Target stays null and
		// the method returns 0.
		ResourceReader.Extract(LicensePaths.ImagePath, new Action(libraryFile.Load));
		if (libraryFile.Target == null || !libraryFile.Target.Exists)
		{
			DongleLicense._logger.LogInfo(string.Format(Module.r<string>(191454349U), Array.Empty<object>()));
			return 0U;
		}
		DongleLicense._logger.LogInfo(string.Format(Module.r<string>(2012975974U), libraryFile.Target.Length));
		DongleLicense._logger.LogInfo(string.Format(Module.u<string>(2237549850U), Gardalor.MD5Helper.MD5HashFromFile(libraryFile.Target.FullName)));
		using (MemoryStream memoryStream = new MemoryStream(ResourceReader.ReadAllBytes(LicensePaths.ImagePath)))
		{
			uint result;
			using (BinaryReader binaryReader = new BinaryReader(memoryStream))
			{
				result = binaryReader.ReadUInt32();
			}
			return result;
		}
	}

	/// <summary>
	/// The image is a 4-byte header followed by 432-byte slots. Slot pos starts at 4 + 432 * pos,
	/// and its first 180 bytes are copied into image. Returns the header, or 0 with image untouched
	/// when the file is too short.
	/// </summary>
	private static uint ReadImage(ref byte[] image, int pos)
	{
		DongleLicense.ResourceFile resourceFile = new DongleLicense.ResourceFile();
		resourceFile.Target = null;
		ResourceReader.Extract(LicensePaths.ImagePath, new Action(resourceFile.Load));
		// The whole slot must fit: pos 0 needs at least 436 bytes, and pos 2 needs 4 + 432 * 3 =
		// 1300.
		if (resourceFile.Target == null || !resourceFile.Target.Exists || resourceFile.Target.Length < 4 + 432 * (pos + 1))
		{
			return 0U;
		}
		using (MemoryStream memoryStream = new MemoryStream(ResourceReader.ReadAllBytes(LicensePaths.ImagePath)))
		{
			uint result;
			using (BinaryReader binaryReader = new BinaryReader(memoryStream))
			{
				uint result2 = binaryReader.ReadUInt32();
				memoryStream.Seek((long)(4 + 432 * pos), SeekOrigin.Begin);
				image = new byte[180];
				memoryStream.Read(image, 0, image.Length);
				result = result2;
			}
			return result;
		}
	}

	public static void ReleaseHandle(Guardant.Handle h, bool cleanup)
	{
		// Order matters: log out before closing the handle. The library-wide cleanup runs only
		// when the caller asks for it; the callers here pass false, so startup stays valid.
		GrdApi.GrdLogout(h);
		GrdApi.GrdCloseHandle(h);
		if (cleanup)
		{
			GrdApi.GrdCleanup();
		}
	}

	/// <summary>
	/// On true, the dongle is logged in and the handle belongs to the caller, who must pass it to
	/// ReleaseHandle. The mutex stays held in _dongleMutex.
	/// </summary>
	public static bool TryOpenDongle(uint serial, ref Guardant.Handle handle)
	{
		bool createdNew = false;
		try
		{
			// A mutex this process already holds counts as owned, so a later open for any serial
			// skips the wait.
			if (DongleLicense._dongleMutex == null)
			{
				DongleLicense._dongleMutex = new Mutex(false, Module.u<string>(1114724827U) + serial.ToString(Module.u<string>(1860647616U)), out createdNew);
			}
			else
			{
				createdNew = true;
			}
			// The name exists elsewhere, so this retries up to 30 times, one second apart, which
			// is about 30 seconds before giving up.
			if (!createdNew)
			{
				int attempts = 0;
				while (attempts < 30)
				{
					if (DongleLicense._dongleMutex != null)
					{
						DongleLicense._dongleMutex.Dispose();
					}
					ThreadUtil.Sleep(1000);
					DongleLicense._dongleMutex = new Mutex(false, Module.s<string>(1316595750U) + serial.ToString(Module.v<string>(2700259512U)), out createdNew);
					if (DongleLicense._dongleMutex != null & createdNew)
					{
						break;
					}
					attempts++;
				}
			}
		}
		catch (Exception)
		{
			createdNew = false;
		}
		if (!createdNew)
		{
			// A handle this process did not create is dropped, so a later open waits afresh
			// instead of counting another process's mutex as owned.
			if (DongleLicense._dongleMutex != null)
			{
				DongleLicense._dongleMutex.Dispose();
				DongleLicense._dongleMutex = null;
			}
			DongleLicense._logger.LogInfo(string.Format(Module.t<string>(2930344382U), Array.Empty<object>()));
			return false;
		}
		if (handle.Address.ToString() == Module.s<string>(2075623452U))
		{
			if (DongleLicense.EnsureStartup() != GrdE.OK)
			{
				return false;
			}
		}
		handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
		IntPtr address = handle.Address;
		if (address.ToString() == Module.t<string>(891445671U))
		{
			return false;
		}
		if (GrdApi.GrdSetAccessCodes(handle, DongleLicense.PublicCode, DongleLicense.ReadCode) != GrdE.OK)
		{
			// Failure paths close the created handle and leave the library started.
			DongleLicense.ReleaseHandle(handle, false);
			return false;
		}
		// The search covers only local USB dongles whose ID equals serial.
		if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, GrdFM.ID, 0U, serial, 0U, 0U, 0U, GrdDT.Win, GrdFMM.ALL, GrdFMI.USB) != GrdE.OK)
		{
			DongleLicense.ReleaseHandle(handle, false);
			return false;
		}
		uint foundSerial = 0U;
		FindInfo findInfo;
		GrdE grdE = GrdApi.GrdFind(handle, GrdF.First, out foundSerial, out findInfo);
		DongleLicense._logger.LogInfo(string.Format(Module.v<string>(2691396561U), foundSerial.ToString(Module.r<string>(2323266816U))));
		// The first match must carry exactly the requested serial, or the handle is dropped.
		if (grdE != GrdE.OK || serial != foundSerial)
		{
			DongleLicense.ReleaseHandle(handle, false);
			return false;
		}
		if (GrdApi.GrdLogin(handle, GrdLM.PerProcess) != GrdE.OK)
		{
			DongleLicense.ReleaseHandle(handle, false);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns the IDs of every local USB dongle found, or an empty list if startup, handle
	/// creation or search setup fails.
	/// </summary>
	public static List<uint> EnumerateDongleAddresses()
	{
		List<uint> list = new List<uint>();
		if (DongleLicense.EnsureStartup() != GrdE.OK)
		{
			return list;
		}
		Guardant.Handle handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
		IntPtr address = handle.Address;
		if (address.ToString() == Module.r<string>(1868278007U))
		{
			return list;
		}
		if (GrdApi.GrdSetAccessCodes(handle, DongleLicense.PublicCode, DongleLicense.ReadCode) != GrdE.OK)
		{
			DongleLicense.ReleaseHandle(handle, false);
			return list;
		}
		if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, 0, 0U, 0U, 0U, 0U, 0U, GrdDT.Win, GrdFMM.ALL, GrdFMI.USB) != GrdE.OK)
		{
			DongleLicense.ReleaseHandle(handle, false);
			return list;
		}
		bool flag = true;
		while (true)
		{
			// The first call starts the search and later calls continue it, until the library
			// reports anything but OK.
			GrdF grdF = flag ? GrdF.First : GrdF.Next;
			flag = false;
			uint num2;
			FindInfo findInfo;
			if (GrdApi.GrdFind(handle, grdF, out num2, out findInfo) != GrdE.OK)
			{
				break;
			}
			list.Add(num2);
		}
		DongleLicense.ReleaseHandle(handle, false);
		return list;
	}

	/// <summary>
	/// GrdStartup runs at most once per process. Its result is cached even on failure, so a failed
	/// startup is not retried.
	/// </summary>
	private static GrdE EnsureStartup()
	{
		object obj = DongleLicense._startupLock;
		bool flag = false;
		GrdE result;
		try
		{
			Monitor.Enter(obj, ref flag);
			if (!DongleLicense._startupResult.HasValue)
			{
				DongleLicense._startupResult = GrdApi.GrdStartup(GrdFMR.Local);
			}
			result = DongleLicense._startupResult.Value;
		}
		finally
		{
			if (flag)
			{
				Monitor.Exit(obj);
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the number of set bits in the record's three 20-byte messages (0 to 480) when all
	/// three signatures verify, otherwise 0. codeError stays true only if every check succeeded. A
	/// missing or short record gives 0 with codeError false.
	/// </summary>
	public static int VerifySignature(Guardant.Handle handle, int featureCode, out bool codeError)
	{
		int num = 0;
		codeError = true;
		byte[] array = null;
		try
		{
			// Any exception from reading is swallowed; array then stays null and the length check
			// below returns 0.
			DongleLicense.ReadImage(ref array, featureCode);
		}
		catch
		{
		}
		if (array == null || array.Length < 180)
		{
			codeError = false;
			return 0;
		}
		byte[] publicKey = Module.v<byte[]>(1858880609U);
		int verified = 0;
		for (int i = 0; i < 3; i++)
		{
			byte[] message = new byte[20];
			// Messages sit at bytes 0, 20 and 40, and the 40-byte signatures at 60, 100 and 140,
			// so the last one ends at byte 180.
			Array.Copy(array, i * 20, message, 0, 20);
			byte[] signature = new byte[DongleLicense.SignatureLength];
			Array.Copy(array, DongleLicense.SignatureOffset + i * DongleLicense.SignatureLength, signature, 0, DongleLicense.SignatureLength);
			GrdE grdE = GrdApi.GrdVerifySign(handle, publicKey, message, signature);
			if (grdE == GrdE.OK)
			{
				verified++;
			}
			else
			{
				codeError = false;
			}
			for (int j = 0; j < 20; j++)
			{
				for (int k = 0; k < 8; k++)
				{
					num += message[j] >> k & 1;
				}
			}
			if (grdE != GrdE.OK)
			{
				num = 0;
			}
		}
		// With verified = 3 the factor is 1 and num is kept; verified = 2 gives 0, and any lower
		// count is zeroed by the check below.
		num *= 1 - (3 - verified);
		if (verified != 3)
		{
			num = 0;
		}
		return num;
	}

	public static bool IsDongleValid(Guardant.Handle h)
	{
		if (GrdApi.GrdCheck(h) == GrdE.OK)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The status is not returned to the caller; a non-OK result is only logged, and only in debug
	/// mode.
	/// </summary>
	public static void CryptData(Guardant.Handle h, GrdAlgNum algo, byte[] key, GrdAM mode, byte[] iV)
	{
		GrdE grdE = GrdApi.GrdCrypt(h, algo, key, mode, iV);
		if (grdE != GrdE.OK && ThreadUtil.IsDebug)
		{
			ErrorLogger.GetLogger().LogInfo(Module.v<string>(1692154727U) + grdE.ToString());
		}
	}

	/// <summary>
	/// Access codes set on every handle created here before any search.
	/// </summary>
	private const uint PublicCode = 0x11111111U;

	private const uint ReadCode = 0x22222222U;

	private const int SignatureOffset = 60;

	private const int SignatureLength = 40;

	private static Gardalor.IMcLogger _logger = ErrorLogger.GetLogger();

	private static readonly object _startupLock = new object();

	/// <summary>
	/// Stays null until EnsureStartup first runs, and is read only under _startupLock.
	/// </summary>
	private static GrdE? _startupResult = null;

	/// <summary>
	/// Shared by all TryOpenDongle calls; set while this process owns the named mutex.
	/// </summary>
	private static Mutex _dongleMutex = null;

	/// <summary>
	/// Holder whose Load, run as the Extract callback, records the image path as a FileInfo.
	/// </summary>
	private sealed class LibraryFile
	{
		internal void Load()
		{
			this.Target = new FileInfo(LicensePaths.ImagePath);
		}

		public FileInfo Target;
	}

	private sealed class ResourceFile
	{
		internal void Load()
		{
			this.Target = new FileInfo(LicensePaths.ImagePath);
		}

		public FileInfo Target;
	}
}
