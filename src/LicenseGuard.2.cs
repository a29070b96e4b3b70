/*
 * Wraps a HASP protection key: it reads key information, applies update packages, logs into the
 * key for a license id, and reads and decodes a read-only file stored on the key. The vendor code
 * is decrypted once in the static constructor and passed to every GetInfo and Login call.
 * AcquireHasp loads two license ids from the key's XML info, then creates a named system mutex
 * built from the primary id and logs in only if this process created it. That mutex handle stays
 * in a static field across calls. EnsureOpenHasp probes a session with an encryption and logs in
 * again when the probe fails.
 */
using System;
using System.Collections.Generic;
using Gardalor;
using Gardalor.Util;
using Aladdin.HASP;

public static class LicenseGuard {

	private static string VendorCode;
	private static string EncodedVendorCode;
	/// <summary>
	/// EncodedVendorCode has to be assigned before it is decrypted into VendorCode; the mutex field
	/// starts empty so the first AcquireHasp creates it.
	/// </summary>
	static LicenseGuard() {
		EncodedVendorCode = Module.t<string>(27429122u);
		AccessMutex = null;
		VendorCode = CryptoHelper.DecryptString(EncodedVendorCode);
	}

	/// <summary>
	/// Returns the raw GetInfo text for a fixed scope and format; any status other than StatusOk is
	/// thrown as a HaspException carrying only the status name.
	/// </summary>
	public static string ReadLicenseInfo() {
		string scope = Module.r<string>(1445064422u);
		string format = Module.r<string>(442163082u);
		string info = null;
		Aladdin.HASP.HaspStatus status = Aladdin.HASP.Hasp.GetInfo(scope, format, VendorCode, ref info);
		if (status != Aladdin.HASP.HaspStatus.StatusOk)
		{
			throw new Gardalor.HaspException(status.ToString());
		}
		return info;
	}

	/// <summary>
	/// Update does not take the vendor code; on success the acknowledgement string returned by the
	/// key runtime is only logged, not returned.
	/// </summary>
	public static void ApplyUpdate(string updateData) {
		string acknowledge = null;
		Aladdin.HASP.HaspStatus status = Aladdin.HASP.Hasp.Update(updateData, ref acknowledge);
		if (status != Aladdin.HASP.HaspStatus.StatusOk)
		{
			throw new Gardalor.HaspException(Module.r<string>(2155849593u) + status.ToString());
		}
		ErrorLogger.GetLogger().LogInfo(Module.u<string>(1031999978u) + acknowledge);
	}

	/// <summary>
	/// A GetInfo failure escapes as a HaspException because it happens before the try; every
	/// failure inside the try, including this method's own null checks and ulong parsing errors, is
	/// rethrown as one GardalorException wrapping the cause.
	/// </summary>
	public static LicenseIds LoadLicenseIds() {
		string primaryText = default(string), secondaryText = default(string);
		LicenseIds result = default(LicenseIds);
		string scope = Module.v<string>(3728063284u);
		string format = Module.v<string>(3927330126u);
		string info = null;
		Aladdin.HASP.HaspStatus status = Aladdin.HASP.Hasp.GetInfo(scope, format, VendorCode, ref info);
		if (status != Aladdin.HASP.HaspStatus.StatusOk)
		{
			throw new Gardalor.HaspException(Module.r<string>(2365184094u) + status.ToString() + Module.v<string>(473521206u));
		}
		try
		{
			object document = Gardalor.DynamicXmlParser.CreateFromString(info, false);
			// Each dynamic call site is built on first use and kept in CallSiteCache, so later
			// calls reuse the same binding.
			if (CallSiteCache.ToStringSite == null)
			{
				CallSiteCache.ToStringSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string>>.Create( Microsoft.CSharp.RuntimeBinder.Binder.Convert( Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(string), typeof(LicenseGuard) ) );
			}
			System.Func<System.Runtime.CompilerServices.CallSite, object, string> toStringTarget = CallSiteCache.ToStringSite.Target;
			System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string>> toStringSite = CallSiteCache.ToStringSite;
			if (CallSiteCache.StringIndexSite == null)
			{
				CallSiteCache.StringIndexSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string, object>>.Create( Microsoft.CSharp.RuntimeBinder.Binder.GetIndex( Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(LicenseGuard), new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create( Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create( Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType | Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.Constant, null) } ) );
			}
			System.Func<System.Runtime.CompilerServices.CallSite, object, string, object> stringIndexTarget = CallSiteCache.StringIndexSite.Target;
			System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string, object>> stringIndexSite = CallSiteCache.StringIndexSite;
			if (CallSiteCache.DynamicMemberSite == null)
			{
				CallSiteCache.DynamicMemberSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create( Microsoft.CSharp.RuntimeBinder.Binder.GetMember( Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultIndexed, Module.v<string>(4184963116u), typeof(LicenseGuard), new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create( Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) } ) );
			}
			// Reads a member of the parsed document, indexes it by a string key and converts the
			// result to string; a missing value reaches the null check below.
			primaryText = toStringTarget.Invoke(toStringSite, stringIndexTarget.Invoke(stringIndexSite, CallSiteCache.DynamicMemberSite.Target(CallSiteCache.DynamicMemberSite, document), Module.v<string>(2434386958u)));
			if (primaryText == null)
			{
				throw new Gardalor.GardalorException(Module.s<string>(3217537201u));
			}
			if (CallSiteCache.ResultMemberSite == null)
			{
				CallSiteCache.ResultMemberSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create( Microsoft.CSharp.RuntimeBinder.Binder.GetMember( Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultIndexed, Module.s<string>(548548989u), typeof(LicenseGuard), new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create( Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) } ) );
			}
			if (CallSiteCache.IndexSite == null)
			{
				CallSiteCache.IndexSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string, object>>.Create( Microsoft.CSharp.RuntimeBinder.Binder.GetIndex( Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(LicenseGuard), new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create( Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create( Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType | Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.Constant, null) } ) );
			}
			if (CallSiteCache.ConvertSite == null)
			{
				CallSiteCache.ConvertSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string>>.Create( Microsoft.CSharp.RuntimeBinder.Binder.Convert( Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(string), typeof(LicenseGuard) ) );
			}
			// Same member, index and convert chain as the first id, using a second member name and
			// key.
			secondaryText = CallSiteCache.ConvertSite.Target(CallSiteCache.ConvertSite, CallSiteCache.IndexSite.Target(CallSiteCache.IndexSite, CallSiteCache.ResultMemberSite.Target(CallSiteCache.ResultMemberSite, document), Module.r<string>(586224381u)));
			if (secondaryText == null)
			{
				throw new Gardalor.GardalorException(Module.t<string>(937462726u));
			}
			// ulong.Parse throws on empty or non-numeric text. The catch below wraps that in
			// GardalorException, along with the null checks above.
			ulong primaryId = ulong.Parse(primaryText);
			ulong secondaryId = ulong.Parse(secondaryText);
			result = new LicenseIds(primaryId, secondaryId);
			return result;
		}
		catch (System.Exception ex)
		{
			throw new Gardalor.GardalorException(Module.r<string>(477180014u), ex);
		}
	}

	/// <summary>
	/// Logs into feature 1 with a scope that places the license id between two fixed strings. Each
	/// call opens a new session that the caller owns and must end with Logout.
	/// </summary>
	private static Hasp Login(ulong licenseId) {
		Aladdin.HASP.HaspFeature feature = Aladdin.HASP.HaspFeature.FromFeature(1);
		string scope = Module.s<string>(1049565089u) + licenseId.ToString() + Module.s<string>(3010329320u);
		Aladdin.HASP.Hasp hasp = new Aladdin.HASP.Hasp(feature);
		Aladdin.HASP.HaspStatus status = hasp.Login(VendorCode, scope);
		if (status != Aladdin.HASP.HaspStatus.StatusOk)
		{
			throw new Gardalor.HaspException(Module.s<string>(466595133u) + status.ToString() + Module.t<string>(4245493264u));
		}
		return hasp;
	}

	/// <summary>
	/// The file is a 16-byte header, N encrypted 64-byte blocks and a 256-byte trailer; each block
	/// decrypts into a 60-byte slot. Example: 20 blocks give a trimmed input of 16+1280+256=1552
	/// bytes and an output of 16+1200+256=1472 bytes.
	/// </summary>
	public static byte[] ReadProtectedPayload(ulong licenseId) {
		byte[] raw = TrimToUsedBlocks(ReadProtectedFile(licenseId));
		// The trimmed array is exactly 16+64N+256 bytes, so this division has no remainder.
		int blockCount = (raw.Length - 16 - 256) / 64;
		byte[] result = new byte[16 + (60 * blockCount) + 256];
		System.Buffer.BlockCopy(raw, 0, result, 0, 16);
		int blockSize = 64;
		for (int index = 0; index < blockCount; index++)
		{
			byte[] block = new byte[blockSize];
			System.Buffer.BlockCopy(raw, 16 + (blockSize * index), block, 0, blockSize);
			CryptoHelper.DecryptBlock(block).CopyTo(result, 16 + (index * 60));
		}
		// The trailer follows the last encrypted block in the input and the last 60-byte slot in
		// the output.
		System.Buffer.BlockCopy(raw, 16 + 64 * blockCount, result, 16 + 60 * blockCount, 256);
		return result;
	}

	/// <summary>
	/// Keeps the header, the counted blocks and the 256 bytes that directly follow them, dropping
	/// whatever lies beyond in the file.
	/// </summary>
	private static byte[] TrimToUsedBlocks(byte[] data) {
		byte[] result = default(byte[]);
		int length = 16 + 64 * CountUsedBlocks(data) + 256;
		result = new byte[length];
		System.Buffer.BlockCopy(data, 0, result, 0, length);
		return result;
	}

	/// <summary>
	/// For each candidate count from 19 up, it checks the last 64 bytes of a header+blocks+trailer
	/// layout of that size; the first all-zero tail gives candidate minus one. Example: for 19 it
	/// tests bytes 1424 to 1487 and returns 18 if all are zero. Files shorter than 1488 bytes, or
	/// with no zero tail, throw.
	/// </summary>
	private static int CountUsedBlocks(byte[] data) {
		int maxBlocks = (data.Length - 16 - 256) / 64;
		byte[] tail = new byte[64];
		for (int index = 19; index <= maxBlocks; index++)
		{
			System.Buffer.BlockCopy(data, 16 + 64 * index + 256 - 64, tail, 0, 64);
			if (Array.TrueForAll(tail, value => value == 0))
			{
				return index - 1;
			}
		}
		throw new Gardalor.HaspException(Module.u<string>(1747062534u));
	}

	/// <summary>
	/// The finally logs out even when reading fails, so this session never outlives the call.
	/// </summary>
	private static byte[] ReadProtectedFile(ulong licenseId) {
		byte[] result = default(byte[]);
		Aladdin.HASP.Hasp hasp = Login(licenseId);
		try
		{
			Aladdin.HASP.HaspFile file = hasp.GetFile(Aladdin.HASP.HaspFileId.ReadOnly);
			int size = 0;
			Aladdin.HASP.HaspStatus status;
			if ((status = file.FileSize(ref size)) != Aladdin.HASP.HaspStatus.StatusOk)
			{
				throw new Gardalor.HaspException(Module.t<string>(363064367u) + status.ToString() + Module.t<string>(3640201521u));
			}
			byte[] buffer = new byte[size];
			if ((status = file.Read(buffer, 0, size)) != Aladdin.HASP.HaspStatus.StatusOk)
			{
				throw new Gardalor.HaspException(Module.t<string>(363064367u) + status.ToString() + Module.u<string>(417212262u));
			}
			result = buffer;
		}
		finally
		{
			Logout(hasp);
		}
		return result;
	}

	/// <summary>
	/// The status returned by Logout is not checked.
	/// </summary>
	private static void Logout(Aladdin.HASP.Hasp hasp) {
		hasp.Logout();
	}

	/// <summary>
	/// A null session is a no-op; any non-null argument is cast to Hasp, so other types throw.
	/// </summary>
	public static void ReleaseOpenHasp(object hasp) {
		if (hasp == null)
		{
			return;
		}
		Logout((Aladdin.HASP.Hasp)hasp);
	}

	/// <summary>
	/// LoadLicenseIds runs twice, querying the key each time; a primary id of zero returns null
	/// before any mutex is touched.
	/// </summary>
	public static Aladdin.HASP.Hasp AcquireHasp() {
		ulong secondaryId = default(ulong);
		Gardalor.IMcLogger logger = default(Gardalor.IMcLogger);
		ulong primaryId = LoadLicenseIds().PrimaryId;
		if (primaryId == 0ul)
		{
			return null;
		}
		secondaryId = LoadLicenseIds().SecondaryId;
		logger = ErrorLogger.GetLogger();
		logger.LogInfo(string.Format(Module.t<string>(2595339668u), primaryId, secondaryId));
		bool acquired = false;
		try
		{
			// A mutex kept from an earlier successful call counts as acquired without creating a
			// new one.
			if (AccessMutex != null)
			{
				acquired = true;
			}
			else
			{
				// The out flag is true only when this call created the named mutex. It is created
				// unowned, so only the open handle marks the id as taken. Up to 30 retries, one
				// second apart, dispose the own handle first so it does not keep the name alive.
				AccessMutex = new System.Threading.Mutex(false, Module.u<string>(724606120u) + primaryId.ToString(), out acquired);
				for (int attempt = 0; !acquired && attempt < 30; attempt++)
				{
					if (AccessMutex != null)
					{
						AccessMutex.Dispose();
					}
					Gardalor.Util.ThreadUtils.SleepSmart(1000);
					AccessMutex = new System.Threading.Mutex(false, Module.u<string>(724606120u) + primaryId.ToString(), out acquired);
				}
			}
		}
		catch (System.Exception)
		{
			// Any failure creating the mutex is treated as not acquired.
			acquired = false;
		}
		if (acquired)
		{
			return Login(primaryId);
		}
		// Clearing the field lets the next call try to create the mutex again.
		if (AccessMutex != null)
		{
			AccessMutex.Dispose();
			AccessMutex = null;
		}
		logger.LogInfo(string.Format(Module.s<string>(1719135383u)));
		return null;
	}

	private static System.Threading.Mutex AccessMutex;

	/// <summary>
	/// Passes the whole array to hasp.Encrypt; failures are logged only when
	/// DateTimeHashing.IsEnabled and are reported as false instead of thrown.
	/// </summary>
	public static bool TryEncrypt(Aladdin.HASP.Hasp hasp, int index, byte[] data, long length) {
		Aladdin.HASP.HaspStatus status = hasp.Encrypt(data);
		if (status != Aladdin.HASP.HaspStatus.StatusOk)
		{
			if (DateTimeHashing.IsEnabled)
			{
				ErrorLogger.GetLogger(Module.v<string>(3506750938u)).LogInfo(Module.s<string>(93156299u) + status.ToString());
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Mirror of TryEncrypt using hasp.Decrypt, with the same logging and false result on failure.
	/// </summary>
	public static bool TryDecrypt(Aladdin.HASP.Hasp hasp, int index, byte[] data, long length) {
		Aladdin.HASP.HaspStatus status = hasp.Decrypt(data);
		if (status != Aladdin.HASP.HaspStatus.StatusOk)
		{
			if (DateTimeHashing.IsEnabled)
			{
				ErrorLogger.GetLogger(Module.u<string>(1429111699u)).LogInfo(Module.u<string>(1886247730u) + status.ToString());
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// A missing state file reads as 0; otherwise the first eight bytes are read as a little-endian
	/// UInt64, and a shorter file throws from ReadUInt64.
	/// </summary>
	public static ulong ReadStoredValue() {
		if (!StorageFile.Exists(AppPaths.GetLicenseStatePath()))
		{
			return 0ul;
		}
		using (System.IO.MemoryStream stream = new System.IO.MemoryStream(StorageFile.ReadAllBytes(AppPaths.GetLicenseStatePath())))
		using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
		{
			return reader.ReadUInt64();
		}
	}

	/// <summary>
	/// Any failure is logged and reported as ids (0, 0), the same zero that AcquireHasp treats as
	/// no license.
	/// </summary>
	public static LicenseIds TryLoadLicenseIds() {
		try
		{
			return LoadLicenseIds();
		}
		catch (System.Exception ex)
		{
			ErrorLogger.LogException(ex, Module.r<string>(3202522098u));
		}
		return new LicenseIds(0ul, 0ul);
	}

	/// <summary>
	/// Counts the set bits in a 60-byte record taken every 312 bytes starting at offset 24, giving
	/// one value from 0 to 480 per record. Example: a record whose first byte is 0xFF and rest zero
	/// yields 8.
	/// </summary>
	public static IEnumerable<int> ExtractBitSequence() {
		int bitCount = default(int);
		byte[] record = default(byte[]);
		int byteIndex = default(int), bitIndex = default(int);
		List<int> result = new List<int>();
		byte[] data = LicensePayload.GetData();
		int recordIndex = 0;
		// GetRecordCount is called again on every pass, not cached.
		while (recordIndex < LicensePayload.GetRecordCount())
		{
			bitCount = 0;
			record = new byte[60];
			System.Buffer.BlockCopy(data, 24 + (recordIndex * 312), record, 0, 60);
			for (byteIndex = 0; byteIndex < 60; byteIndex++)
			{
				for (bitIndex = 0; bitIndex < 8; bitIndex++)
				{
					bitCount += (record[byteIndex] >> bitIndex) & 1;
				}
			}
			result.Add(bitCount);
			recordIndex++;
		}
		return result;
	}

	/// <summary>
	/// Encrypts 16 zero bytes as a probe; only a StatusOk result counts as a live session, and the
	/// failure is logged only when DateTimeHashing.IsEnabled.
	/// </summary>
	private static bool IsSessionAlive(Aladdin.HASP.Hasp hasp) {
		Aladdin.HASP.HaspStatus status = default(Aladdin.HASP.HaspStatus);
		byte[] probe = new byte[16];
		if ((status = hasp.Encrypt(probe)) != Aladdin.HASP.HaspStatus.StatusOk)
		{
			if (DateTimeHashing.IsEnabled)
			{
				ErrorLogger.GetLogger(Module.r<string>(2299910892u)).LogInfo(Module.s<string>(2167558350u) + status.ToString());
			}
		}
		return status == Aladdin.HASP.HaspStatus.StatusOk;
	}

	/// <summary>
	/// Returns the given session if the probe succeeds, otherwise a fresh Login for the primary id;
	/// callers must use the returned session. A null session throws.
	/// </summary>
	public static Aladdin.HASP.Hasp EnsureOpenHasp(Aladdin.HASP.Hasp hasp) {
		if (object.ReferenceEquals(hasp, null))
		{
			throw new Gardalor.GardalorException(Module.u<string>(4103323976u));
		}
		if (!IsSessionAlive(hasp))
		{
			if (DateTimeHashing.IsEnabled)
			{
				ErrorLogger.GetLogger(Module.s<string>(1678158455u)).LogInfo(Module.u<string>(307050532u));
			}
			return Login(LoadLicenseIds().PrimaryId);
		}
		return hasp;
	}

	/// <summary>
	/// Immutable pair of the two ids parsed from the key's info XML.
	/// </summary>
	public class LicenseIds {
		public LicenseIds(ulong primaryId, ulong secondaryId) {
			PrimaryId = primaryId;
			SecondaryId = secondaryId;
		}
		public readonly ulong PrimaryId;
		public readonly ulong SecondaryId;
	}

	/// <summary>
	/// Holds the dynamic call sites used by LoadLicenseIds; the two string conversions use separate
	/// fields, one per lookup chain.
	/// </summary>
	private static class CallSiteCache {
		public static System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string>> ToStringSite;
		public static System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>> DynamicMemberSite;
		public static System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>> ResultMemberSite;
		public static System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string, object>> StringIndexSite;
		public static System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string, object>> IndexSite;
		public static System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, string>> ConvertSite;
	}
}
