/*
 * Reads a license file made of a 4-byte unsigned header followed by 432-byte blocks, and drives
 * Guardant dongles through GrdApi: opening one by ID, listing all attached IDs, checking a handle
 * and running crypto. Before TryOpenDongle touches a dongle, it creates a named mutex built from
 * the dongle ID and the data directory. GrdStartup runs at most once, and its result is cached
 * under syncRoot. CountSignedBits links the file and the dongle: it reads one block and, for index
 * 0, verifies three signed records through the handle before counting bits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Gardalor;
using Gardalor.Util;
using Guardant;

public class LicenseGuard
{
	private static bool initialized;

	/// <summary>
	/// The three 20-byte data records fill bytes 0 to 59 of a block, so the signatures start at 60;
	/// three 40-byte signatures then end at byte 180, the block size that is read.
	/// </summary>
	private const int SignatureOffset = 60;

	private const int SignatureLength = 40;

	private static IMcLogger logger;

	private static readonly object syncRoot;

	/// <summary>
	/// Null until EnsureStartup first runs; after that it keeps the first result, failures
	/// included, so GrdStartup is never retried.
	/// </summary>
	private static GrdE? startupResult;

	/// <summary>
	/// Created once by TryOpenDongle and kept afterwards; later calls skip mutex creation and go on
	/// as if it succeeded.
	/// </summary>
	private static Mutex instanceMutex;

	static LicenseGuard()
	{
		LicenseGuard.initialized = false;
		LicenseGuard.syncRoot = new object();
		LicenseGuard.instanceMutex = null;
		LicenseGuard.logger = ErrorLogger.GetLogger();
	}

	/// <summary>
	/// Returns the header as BinaryReader reads it (little-endian), or 0 when the file is missing,
	/// so a stored 0 and a missing file look the same. The FileInfo is resolved inside
	/// FileStorage.RunLocked, but the bytes are read after that call returns.
	/// </summary>
	public static uint ReadEmbeddedSignature()
	{
		LicenseGuard.PrimaryFileRef fileRef = new LicenseGuard.PrimaryFileRef();
		fileRef.TargetFile = null;
		FileStorage.RunLocked(AppDataLocator.GetLicenseFilePath(), new Action(fileRef.ResolveTargetFile));
		if (fileRef.TargetFile == null || !fileRef.TargetFile.Exists)
		{
			LicenseGuard.logger.LogInfo(string.Format(Module.u<string>(1780394409U), Array.Empty<object>()));
			return 0U;
		}
		LicenseGuard.logger.LogInfo(string.Format(Module.s<string>(3641475989U), fileRef.TargetFile.Length));
		LicenseGuard.logger.LogInfo(string.Format(Module.s<string>(3400977517U), MD5Helper.MD5HashFromFile(fileRef.TargetFile.FullName)));
		MemoryStream memoryStream = new MemoryStream(FileStorage.ReadAllBytes(AppDataLocator.GetLicenseFilePath()));
		uint result;
		try
		{
			BinaryReader binaryReader = new BinaryReader(memoryStream);
			try
			{
				result = binaryReader.ReadUInt32();
			}
			finally
			{
				if (binaryReader != null)
				{
					((IDisposable)binaryReader).Dispose();
				}
			}
		}
		finally
		{
			if (memoryStream != null)
			{
				((IDisposable)memoryStream).Dispose();
			}
		}
		return result;
	}

	/// <summary>
	/// Puts the 180 bytes at offset 4 + 432*index into block and returns the header. For example,
	/// index 1 needs a file of at least 4 + 432*2 = 868 bytes and reads bytes 436 to 615. If the
	/// file is missing or too short, it returns 0 and leaves block unchanged.
	/// </summary>
	private static uint ReadSignatureBlock(ref byte[] block, int index)
	{
		LicenseGuard.SecondaryFileRef fileRef = new LicenseGuard.SecondaryFileRef();
		fileRef.TargetFile = null;
		FileStorage.RunLocked(AppDataLocator.GetLicenseFilePath(), new Action(fileRef.ResolveTargetFile));
		if (fileRef.TargetFile == null || !fileRef.TargetFile.Exists)
		{
			return 0U;
		}
		if (fileRef.TargetFile.Length < (long)(4 + 432 * (index + 1)))
		{
			return 0U;
		}
		MemoryStream memoryStream = new MemoryStream(FileStorage.ReadAllBytes(AppDataLocator.GetLicenseFilePath()));
		try
		{
			BinaryReader binaryReader = new BinaryReader(memoryStream);
			try
			{
				uint result = binaryReader.ReadUInt32();
				memoryStream.Seek((long)(4 + 432 * index), SeekOrigin.Begin);
				block = new byte[180];
				memoryStream.Read(block, 0, block.Length);
				return result;
			}
			finally
			{
				if (binaryReader != null)
				{
					((IDisposable)binaryReader).Dispose();
				}
			}
		}
		finally
		{
			if (memoryStream != null)
			{
				((IDisposable)memoryStream).Dispose();
			}
		}
	}

	public static void ReleaseDongle(Handle handle, bool cleanup)
	{
		GrdApi.GrdLogout(handle);
		GrdApi.GrdCloseHandle(handle);
		if (cleanup)
		{
			GrdApi.GrdCleanup();
		}
	}

	/// <summary>
	/// Returns true only with handle logged in to the dongle whose ID equals dongleId. Each failure
	/// after the handle is created releases it without GrdCleanup.
	/// </summary>
	public static bool TryOpenDongle(uint dongleId, ref Handle handle)
	{
		string text = AppDataLocator.GetDataDirectory() ?? string.Empty;
		// Removes one fixed substring from the directory path, so the mutex name uses only what
		// remains.
		text = text.Replace(Module.s<string>(1640903366U), string.Empty);
		bool flag = false;
		try
		{
			if (LicenseGuard.instanceMutex == null)
			{
				LicenseGuard.instanceMutex = new Mutex(false, Module.u<string>(1789800991U) + dongleId.ToString(Module.u<string>(4062777214U)) + text, out flag);
				if (!flag)
				{
					for (int attempt = 0; attempt < 30; attempt++)
					{
						if (LicenseGuard.instanceMutex != null)
						{
							LicenseGuard.instanceMutex.Dispose();
						}
						ThreadUtils.SleepSmart(1000);
						LicenseGuard.instanceMutex = new Mutex(false, Module.v<string>(1624472033U) + dongleId.ToString(Module.t<string>(691650658U)) + text, out flag);
						// Leaves the loop once a newly created mutex is obtained; if all 30
						// one-second attempts fail, flag stays false and the method returns false.
						if (LicenseGuard.instanceMutex != null & flag)
						{
							break;
						}
					}
				}
			}
			else
			{
				flag = true;
			}
		}
		catch (Exception)
		{
			flag = false;
		}
		if (!flag)
		{
			LicenseGuard.logger.LogInfo(string.Format(Module.r<string>(4098753172U), Array.Empty<object>()));
			return false;
		}
		IntPtr value = handle.Address;
		// EnsureStartup runs only when the incoming handle's address text equals a fixed string;
		// otherwise the code goes straight on to create a handle.
		if (value.ToString() == Module.v<string>(2442928595U) && LicenseGuard.EnsureStartup() != GrdE.OK)
		{
			return false;
		}
		// Replaces the caller's handle with a new one; the earlier handle is not released here.
		handle = GrdApi.GrdCreateHandle((GrdCHM)1);
		value = handle.Address;
		if (value.ToString() == Module.v<string>(2442928595U))
		{
			return false;
		}
		if (GrdApi.GrdSetAccessCodes(handle, 2894719143U, 215940426U) != GrdE.OK)
		{
			LicenseGuard.ReleaseDongle(handle, false);
			return false;
		}
		if (GrdApi.GrdSetFindMode(handle, (GrdFMR)1, (GrdFM)2, 0U, dongleId, 0U, 0U, 0U, (GrdDT)0, (GrdFMM)0, (GrdFMI)2) != GrdE.OK)
		{
			LicenseGuard.ReleaseDongle(handle, false);
			return false;
		}
		uint foundId = 0U;
		FindInfo findInfo;
		GrdE findResult = GrdApi.GrdFind(handle, (GrdF)1, out foundId, out findInfo);
		LicenseGuard.logger.LogInfo(string.Format(Module.s<string>(4092410624U), foundId.ToString(Module.v<string>(4025826362U))));
		if (findResult != GrdE.OK)
		{
			LicenseGuard.ReleaseDongle(handle, false);
			return false;
		}
		// A successful find is not enough: the ID found must equal the one requested.
		if (dongleId != foundId)
		{
			LicenseGuard.ReleaseDongle(handle, false);
			return false;
		}
		if (GrdApi.GrdLogin(handle, (GrdLM)2) != GrdE.OK)
		{
			LicenseGuard.ReleaseDongle(handle, false);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Lists the ID of each dongle GrdFind reports. Returns an empty list if startup, handle
	/// creation or search setup fails.
	/// </summary>
	public static List<uint> EnumerateDongleIds()
	{
		List<uint> list = new List<uint>();
		if (LicenseGuard.EnsureStartup() != GrdE.OK)
		{
			return list;
		}
		Handle handle = GrdApi.GrdCreateHandle((GrdCHM)1);
		IntPtr value = handle.Address;
		if (value.ToString() == Module.s<string>(2362398782U))
		{
			return list;
		}
		if (GrdApi.GrdSetAccessCodes(handle, 2894719143U, 215940426U) != GrdE.OK)
		{
			LicenseGuard.ReleaseDongle(handle, false);
			return list;
		}
		if (GrdApi.GrdSetFindMode(handle, (GrdFMR)1, (GrdFM)0, 0U, 0U, 0U, 0U, 0U, (GrdDT)0, (GrdFMM)0, (GrdFMI)2) != GrdE.OK)
		{
			LicenseGuard.ReleaseDongle(handle, false);
			return list;
		}
		bool findNext = false;
		while (true)
		{
			// Uses mode 0 on the first pass and mode 1 once a dongle has been found; the loop ends
			// at the first non-OK result.
			GrdF grdF = findNext ? ((GrdF)1) : ((GrdF)0);
			uint dongleId;
			FindInfo findInfo;
			if (GrdApi.GrdFind(handle, grdF, out dongleId, out findInfo) != GrdE.OK)
			{
				break;
			}
			list.Add(dongleId);
			findNext = true;
		}
		LicenseGuard.ReleaseDongle(handle, false);
		return list;
	}

	/// <summary>
	/// The lock ensures that callers racing on first use share a single GrdStartup call.
	/// </summary>
	private static GrdE EnsureStartup()
	{
		lock (LicenseGuard.syncRoot)
		{
			if (!LicenseGuard.startupResult.HasValue)
			{
				LicenseGuard.startupResult = new GrdE?(GrdApi.GrdStartup((GrdFMR)1));
			}
			return LicenseGuard.startupResult.Value;
		}
	}

	/// <summary>
	/// Returns the number of 1 bits across the three data records of the block, or 0 on any
	/// failure, which isValid reports. Only index 0 is checked with GrdVerifySign; other indices
	/// count as verified. Example: three verified records with 50 set bits each give 150.
	/// </summary>
	public static int CountSignedBits(Handle handle, int index, out bool isValid)
	{
		isValid = true;
		byte[] block = null;
		try
		{
			// Exceptions from the file read are swallowed; block stays null, and the method then
			// reports invalid.
			LicenseGuard.ReadSignatureBlock(ref block, index);
		}
		catch
		{
		}
		if (block == null || block.Length < 180)
		{
			isValid = false;
			return 0;
		}
		byte[] publicKey = Module.t<byte[]>(1337525929U);
		int bitCount = 0;
		int verifiedCount = 0;
		for (int record = 0; record < 3; record++)
		{
			byte[] data = new byte[20];
			byte[] signature = new byte[LicenseGuard.SignatureLength];
			Array.Copy(block, record * 20, data, 0, 20);
			Array.Copy(block, LicenseGuard.SignatureOffset + record * LicenseGuard.SignatureLength, signature, 0, LicenseGuard.SignatureLength);
			GrdE grdE = GrdE.OK;
			if (index == 0)
			{
				grdE = GrdApi.GrdVerifySign(handle, publicKey, data, signature);
			}
			if (grdE != GrdE.OK)
			{
				isValid = false;
			}
			else
			{
				verifiedCount++;
			}
			for (int i = 0; i < 20; i++)
			{
				for (int bit = 0; bit < 8; bit++)
				{
					bitCount += data[i] >> bit & 1;
				}
			}
			/// <summary>
			/// Resets the running total, but later records can still add to it.
			/// </summary>
			if (grdE != GrdE.OK)
			{
				bitCount = 0;
			}
		}
		// Makes the result 0 unless all three records passed verification.
		if (verifiedCount != 3)
		{
			bitCount = 0;
		}
		return bitCount;
	}

	public static bool IsDongleValid(Handle handle)
	{
		return GrdApi.GrdCheck(handle) == GrdE.OK;
	}

	/// <summary>
	/// GrdCrypt errors are only logged, and only when DateTimeHashHelper.IsInitialized is true; the
	/// caller gets no status back.
	/// </summary>
	public static void RunCryptoOperation(Handle handle, GrdAlgNum algorithm, byte[] data, GrdAM mode, byte[] context)
	{
		GrdE grdE = GrdApi.GrdCrypt(handle, algorithm, data, mode, context);
		if (grdE != GrdE.OK && DateTimeHashHelper.IsInitialized)
		{
			ErrorLogger.GetLogger().LogInfo(Module.s<string>(4032286006U) + grdE);
		}
	}

	/// <summary>
	/// Holds the FileInfo set inside the RunLocked callback, so the calling method can read it
	/// after that call returns.
	/// </summary>
	private sealed class PrimaryFileRef
	{
		public FileInfo TargetFile;

		internal void ResolveTargetFile()
		{
			this.TargetFile = new FileInfo(AppDataLocator.GetLicenseFilePath());
		}
	}

	private sealed class SecondaryFileRef
	{
		public FileInfo TargetFile;

		internal void ResolveTargetFile()
		{
			this.TargetFile = new FileInfo(AppDataLocator.GetLicenseFilePath());
		}
	}
}
