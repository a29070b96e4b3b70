/*
 * Wraps a license dongle for the application: it reads key info, applies updates, logs in to a
 * feature, and encrypts or decrypts through a logged-in session. ReadLicenseInfo pulls two numeric
 * ids out of the key's XML info; the primary id picks the feature that Login, AcquireFeature and
 * EnsureLoggedIn open. ReadKeyData logs in, reads the key's read-only file, logs out again, and
 * then re-packs the file's blocks. AcquireFeature uses a named mutex so that only one instance per
 * feature and instance suffix logs in at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Aladdin.HASP;
using Gardalor;
using Gardalor.Util;
using Microsoft.CSharp.RuntimeBinder;

public static class HaspLicense
{
	/// <summary>
	/// An immutable pair of ids read from the key; TryReadLicenseInfo returns (0, 0) on failure,
	/// and AcquireFeature treats a primary id of 0 as no feature.
	/// </summary>
	public class LicenseInfo
	{
		public readonly ulong PrimaryId;

		public readonly ulong SecondaryId;

		public LicenseInfo(ulong primaryId, ulong secondaryId)
		{
			PrimaryId = primaryId;
			SecondaryId = secondaryId;
		}
	}

	/// <summary>
	/// Dynamic-binding call sites used by ReadLicenseInfo; each is created on its first use and
	/// then reused by later calls.
	/// </summary>
	private static class DynamicCallSites
	{
		public static CallSite<Func<CallSite, object, string>> ConvertElementSite;

		public static CallSite<Func<CallSite, object, string, object>> IndexSiteFirst;

		public static CallSite<Func<CallSite, object, string>> ConvertValueSite;

		public static CallSite<Func<CallSite, object, object>> MemberSiteSecond;

		public static CallSite<Func<CallSite, object, string, object>> IndexSiteSecond;

		public static CallSite<Func<CallSite, object, object>> MemberSiteFirst;
	}

	private static string _encryptedVendorCode = Module.t<string>(48338715u);

	/// <summary>
	/// Field initializers run in textual order, so _encryptedVendorCode has to be declared above
	/// this line or it would still be null when decrypted.
	/// </summary>
	private static string _vendorCode = CryptoHelper.DecryptString(_encryptedVendorCode);

	private static Mutex _instanceMutex;

	/// <summary>
	/// Returns the raw info text for the query, or throws HaspException carrying the status name if
	/// the key does not answer with StatusOk.
	/// </summary>
	public static string GetKeyInfo()
	{
		string text = null;
		HaspStatus haspStatus = Hasp.GetInfo(Module.v<string>(2717451386u), Module.t<string>(2348807955u), _vendorCode, ref text);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(haspStatus.ToString());
		}
		return text;
	}

	public static void ApplyUpdate(string update)
	{
		string text = null;
		// The acknowledgement text that comes back from a successful update is written to the info
		// log.
		HaspStatus haspStatus = Hasp.Update(update, ref text);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(Module.s<string>(3119986617u) + haspStatus);
		}
		LoggerFactory.GetLogger().LogInfo(Module.u<string>(1072091987u) + text);
	}

	/// <summary>
	/// The GetInfo failure is thrown before the try block, so it surfaces as a HaspException; any
	/// later failure, including ulong.Parse rejecting a non-numeric or out-of-range value, is
	/// wrapped in a GardalorException.
	/// </summary>
	public static LicenseInfo ReadLicenseInfo()
	{
		string text3 = Module.v<string>(4244685886u);
		string text4 = Module.r<string>(2569541257u);
		string text5 = null;
		HaspStatus haspStatus = Hasp.GetInfo(text3, text4, _vendorCode, ref text5);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(Module.v<string>(2665063890u) + haspStatus.ToString() + Module.r<string>(4281691329u));
		}
		try
		{
			object obj = DynamicXmlParser.CreateFromString(text5, throwErrorIfNull: false);
			if (DynamicCallSites.ConvertElementSite == null)
			{
				DynamicCallSites.ConvertElementSite = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspLicense)));
			}
			if (DynamicCallSites.IndexSiteSecond == null)
			{
				DynamicCallSites.IndexSiteSecond = CallSite<Func<CallSite, object, string, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspLicense), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
				}));
			}
			if (DynamicCallSites.MemberSiteSecond == null)
			{
				DynamicCallSites.MemberSiteSecond = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.v<string>(4046357414u), typeof(HaspLicense), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			// Each id is read the same way: member access on the parsed XML, then an index by a
			// string key, then a conversion to string; a null result throws before parsing.
			object primarySection = DynamicCallSites.MemberSiteSecond.Target(DynamicCallSites.MemberSiteSecond, obj);
			object primaryElement = DynamicCallSites.IndexSiteSecond.Target(DynamicCallSites.IndexSiteSecond, primarySection, Module.s<string>(2613498074u));
			string text = DynamicCallSites.ConvertElementSite.Target(DynamicCallSites.ConvertElementSite, primaryElement);
			if (text == null)
			{
				throw new GardalorException(Module.u<string>(3549962100u));
			}
			if (DynamicCallSites.ConvertValueSite == null)
			{
				DynamicCallSites.ConvertValueSite = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspLicense)));
			}
			if (DynamicCallSites.IndexSiteFirst == null)
			{
				DynamicCallSites.IndexSiteFirst = CallSite<Func<CallSite, object, string, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspLicense), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
				}));
			}
			if (DynamicCallSites.MemberSiteFirst == null)
			{
				DynamicCallSites.MemberSiteFirst = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.s<string>(2296156612u), typeof(HaspLicense), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			object secondarySection = DynamicCallSites.MemberSiteFirst.Target(DynamicCallSites.MemberSiteFirst, obj);
			object secondaryElement = DynamicCallSites.IndexSiteFirst.Target(DynamicCallSites.IndexSiteFirst, secondarySection, Module.r<string>(3458246062u));
			string text2 = DynamicCallSites.ConvertValueSite.Target(DynamicCallSites.ConvertValueSite, secondaryElement);
			if (text2 == null)
			{
				throw new GardalorException(Module.r<string>(4163197355u));
			}
			return new LicenseInfo(ulong.Parse(text), ulong.Parse(text2));
		}
		catch (Exception inner)
		{
			throw new GardalorException(Module.r<string>(2160824899u), inner);
		}
	}

	/// <summary>
	/// The feature object is always built from id 1, and the requested feature number only goes
	/// into the scope string; callers own the returned session and must log it out.
	/// </summary>
	private static Hasp Login(ulong feature)
	{
		HaspFeature haspFeature = HaspFeature.FromFeature(1);
		string text5 = Module.v<string>(2008329498u) + feature + Module.r<string>(2853751090u);
		Hasp hasp = new Hasp(haspFeature);
		HaspStatus haspStatus = hasp.Login(_vendorCode, text5);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(Module.s<string>(2817820676u) + haspStatus + Module.t<string>(213852009u));
		}
		return hasp;
	}

	/// <summary>
	/// The file is laid out as a 16-byte header, N blocks of 64 bytes and a 256-byte trailer; each
	/// block is transformed down to 60 bytes. For example, a trimmed length of 1552 gives N=20 and
	/// an output of 16+1200+256=1472 bytes.
	/// </summary>
	public static byte[] ReadKeyData(ulong feature)
	{
		byte[] array = TrimData(ReadFile(feature));
		int num = (array.Length - 16 - 256) / 64;
		byte[] array2 = new byte[16 + 60 * num + 256];
		int num2 = 64;
		byte[] destinationArray = new byte[num2];
		Buffer.BlockCopy(array, 0, array2, 0, 16);
		for (int i = 0; i < num; i++)
		{
			Buffer.BlockCopy(array, 16 + num2 * i, destinationArray, 0, num2);
			CryptoHelper.TransformBlock(destinationArray).CopyTo(array2, 16 + i * 60);
		}
		Buffer.BlockCopy(array, 16 + 64 * num, array2, 16 + 60 * num, 256);
		return array2;
	}

	/// <summary>
	/// Keeps only the header, the counted blocks and the trailer, and drops anything that follows
	/// them.
	/// </summary>
	private static byte[] TrimData(byte[] data)
	{
		int num = CountBlocks(data);
		int num2 = 16 + 64 * num + 256;
		byte[] array = new byte[num2];
		Buffer.BlockCopy(data, 0, array, 0, num2);
		return array;
	}

	/// <summary>
	/// Scans for the first all-zero 64-byte chunk that sits right after the trailer, assuming
	/// result-1 blocks. For result=25 it reads offset 16+1600+192=1808, which is just past the
	/// trailer of 24 blocks, and returns 24. The smallest count it can return is 18. If the data
	/// holds fewer than 19 blocks, or no zero chunk is found, it throws.
	/// </summary>
	private static int CountBlocks(byte[] data)
	{
		int num = (data.Length - 16 - 256) / 64;
		byte[] array = new byte[64];
		for (int result = 19; result <= num; result++)
		{
			Buffer.BlockCopy(data, 16 + 64 * result + 256 - 64, array, 0, 64);
			if (Array.TrueForAll(array, (byte value) => value == 0))
			{
				return result - 1;
			}
		}
		throw new HaspException(Module.s<string>(2098373607u));
	}

	/// <summary>
	/// The finally block logs the session out even when reading the size or the content fails.
	/// </summary>
	private static byte[] ReadFile(ulong feature)
	{
		byte[] result = null;
		Hasp hasp = Login(feature);
		try
		{
			HaspFile file = hasp.GetFile(HaspFileId.ReadOnly);
			int fileSize = 0;
			HaspStatus haspStatus = file.FileSize(ref fileSize);
			if (haspStatus != HaspStatus.StatusOk)
			{
				throw new HaspException(Module.r<string>(4145159702u) + haspStatus + Module.s<string>(194324835u));
			}
			byte[] array = new byte[fileSize];
			haspStatus = file.Read(array, 0, fileSize);
			if (haspStatus != HaspStatus.StatusOk)
			{
				throw new HaspException(Module.s<string>(1894051005u) + haspStatus + Module.r<string>(4263653676u));
			}
			result = array;
		}
		finally
		{
			Logout(hasp);
		}
		return result;
	}

	private static void Logout(Hasp hasp)
	{
		hasp.Logout();
	}

	/// <summary>
	/// Takes an object so that callers can pass an untyped handle; null is ignored, and a non-Hasp
	/// value fails the cast.
	/// </summary>
	public static void Release(object hasp)
	{
		if (hasp != null)
		{
			Logout((Hasp)hasp);
		}
	}

	public static Hasp AcquireFeature()
	{
		// Each ReadLicenseInfo call queries the key again, so one acquisition reads the info
		// twice.
		ulong feature = ReadLicenseInfo().PrimaryId;
		if (feature == 0L)
		{
			return null;
		}
		ulong secondaryId = ReadLicenseInfo().SecondaryId;
		IMcLogger iMcLogger = LoggerFactory.GetLogger();
		iMcLogger.LogInfo(string.Format(Module.u<string>(601578614u), feature, secondaryId));
		string text = AppPaths.GetInstanceSuffix() ?? string.Empty;
		text = text.Replace(Module.u<string>(1820554491u), string.Empty);
		bool createdNew = false;
		try
		{
			// When this process already holds the mutex, it skips straight to logging in.
			if (_instanceMutex == null)
			{
				_instanceMutex = new Mutex(initiallyOwned: false, Module.r<string>(1373454938u) + feature + text, out createdNew);
				// createdNew is false when another process already holds a handle to the same
				// name. The loop then retries up to 30 times, one second apart, and disposes each
				// handle before making a new one, so it waits about 30 seconds at most.
				if (!createdNew)
				{
					for (int attempt = 0; attempt < 30; attempt++)
					{
						if (_instanceMutex != null)
						{
							_instanceMutex.Dispose();
						}
						ThreadUtils.SleepSmart(1000);
						_instanceMutex = new Mutex(initiallyOwned: false, Module.s<string>(2372284833u) + feature + text, out createdNew);
						if (_instanceMutex != null && createdNew)
						{
							break;
						}
					}
				}
			}
			else
			{
				createdNew = true;
			}
		}
		catch (Exception)
		{
			// Any failure while creating the mutex is treated like a busy instance: no login
			// happens and null is returned.
			createdNew = false;
		}
		if (createdNew)
		{
			return Login(feature);
		}
		iMcLogger.LogInfo(string.Format(Module.u<string>(3472287706u)));
		return null;
	}

	/// <summary>
	/// Returns the status as a bool; the failure is logged only once DateTimeHashUtil.IsPrimed is
	/// set.
	/// </summary>
	public static bool Encrypt(Hasp hasp, int slot, byte[] data, long tag)
	{
		HaspStatus haspStatus = hasp.Encrypt(data);
		if (haspStatus != HaspStatus.StatusOk)
		{
			if (DateTimeHashUtil.IsPrimed)
			{
				LoggerFactory.GetNamedLogger(Module.u<string>(1543686522u)).LogInfo(Module.r<string>(857391185u) + haspStatus);
			}
			return false;
		}
		return true;
	}

	public static bool Decrypt(Hasp hasp, int slot, byte[] data, long tag)
	{
		HaspStatus haspStatus = hasp.Decrypt(data);
		if (haspStatus != HaspStatus.StatusOk)
		{
			if (DateTimeHashUtil.IsPrimed)
			{
				LoggerFactory.GetNamedLogger(Module.s<string>(744243614u)).LogInfo(Module.r<string>(4210419240u) + haspStatus);
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns 0 when the validator rejects the id file; otherwise returns the first 8 bytes read
	/// as a little-endian ulong, and a shorter file makes ReadUInt64 throw.
	/// </summary>
	public static ulong ReadStoredId()
	{
		if (!ByteValidator.IsValid(AppPaths.GetIdFilePath()))
		{
			return 0uL;
		}
		using (MemoryStream memoryStream = new MemoryStream(ByteValidator.ReadAll(AppPaths.GetIdFilePath())))
		{
			using (BinaryReader binaryReader = new BinaryReader(memoryStream))
			{
				return binaryReader.ReadUInt64();
			}
		}
	}

	/// <summary>
	/// Never throws: it logs the error and returns zero ids, the same value that marks "no feature"
	/// elsewhere.
	/// </summary>
	public static LicenseInfo TryReadLicenseInfo()
	{
		try
		{
			return ReadLicenseInfo();
		}
		catch (Exception innerException)
		{
			LoggerFactory.LogError(innerException, Module.t<string>(47580667u));
			return new LicenseInfo(0uL, 0uL);
		}
	}

	/// <summary>
	/// Counts the set bits in the 60 bytes of each record. Records are 312 bytes apart starting at
	/// offset 24, so record 2 starts at 24+624=648. Each count lies between 0 and 480.
	/// </summary>
	public static IEnumerable<int> CountBitsPerRecord()
	{
		byte[] array = KeyDataStore.GetData();
		List<int> list = new List<int>();
		int num = 0;
		byte[] array2 = new byte[60];
		while (num < KeyDataStore.GetRecordCount())
		{
			int num2 = 0;
			Buffer.BlockCopy(array, 24 + num * 312, array2, 0, 60);
			for (int i = 0; i < 60; i++)
			{
				for (int num3 = 0; num3 < 8; num3++)
				{
					num2 += (array2[i] >> num3) & 1;
				}
			}
			list.Add(num2);
			num++;
		}
		return list;
	}

	/// <summary>
	/// Encrypting 16 zero bytes serves as a probe that the session still answers with StatusOk.
	/// </summary>
	private static bool TestEncrypt(Hasp hasp)
	{
		byte[] array = new byte[16];
		HaspStatus haspStatus = hasp.Encrypt(array);
		if (DateTimeHashUtil.IsPrimed && haspStatus != HaspStatus.StatusOk)
		{
			LoggerFactory.GetNamedLogger(Module.v<string>(2005756624u)).LogInfo(Module.t<string>(2929999604u) + haspStatus);
		}
		return haspStatus == HaspStatus.StatusOk;
	}

	/// <summary>
	/// A null session causes a fresh login to the primary feature without the instance mutex; a
	/// session that fails the probe throws rather than being replaced.
	/// </summary>
	public static Hasp EnsureLoggedIn(Hasp hasp)
	{
		if (hasp != null)
		{
			if (TestEncrypt(hasp))
			{
				return hasp;
			}
			if (DateTimeHashUtil.IsPrimed)
			{
				LoggerFactory.GetNamedLogger(Module.r<string>(1384601517u)).LogInfo(Module.u<string>(1986999621u));
			}
			throw new GardalorException(Module.r<string>(2960219962u));
		}
		return Login(ReadLicenseInfo().PrimaryId);
	}
}
