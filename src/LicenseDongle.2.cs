/*
 * Wraps the Aladdin HASP API for licensing: it reads dongle info as XML with the vendor code,
 * parses a feature ID and product ID from it, and logs into that feature to get a Hasp handle. It
 * reads the dongle's read-only file and reshapes it into key data, and it encrypts or decrypts
 * buffers through a logged-in handle. All methods share VendorCode, which the static constructor
 * sets, and AcquireDongle also keeps a named mutex in DongleMutex. A handle returned by
 * AcquireDongle or EnsureDongle is owned by the caller and should be passed to ReleaseDongle,
 * which logs it out.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Aladdin.HASP;
using Gardalor;

public static class LicenseDongle
{
	private static string VendorCode;

	private static string EncryptedVendorCode;

	private static System.Threading.Mutex DongleMutex;

	/// <summary>
	/// EncryptedVendorCode must be assigned before VendorCode is derived from it by
	/// Cipher._Cwl6ohnc0wl9SW8DKzYU67lMPlM, so these two assignments keep their order.
	/// </summary>
	static LicenseDongle()
	{
		EncryptedVendorCode = Module.u<string>(1483745382U);
		LicenseDongle.DongleMutex = null;
		LicenseDongle.VendorCode = Cipher._Cwl6ohnc0wl9SW8DKzYU67lMPlM(LicenseDongle.EncryptedVendorCode);
	}

	public static string GetDongleInfo()
	{
		string scope = Module.s<string>(4009125601U);
		string format = Module.s<string>(1707009989U);
		string xml = null;
		// The XML comes back through the ref argument and is returned as is; any status other than
		// StatusOk becomes a HaspException that carries the status name.
		HaspStatus haspStatus = Hasp.GetInfo(scope, format, LicenseDongle.VendorCode, ref xml);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(haspStatus.ToString());
		}
		return xml;
	}

	public static void ApplyUpdate(string itemN)
	{
		string text = null;
		// On success the text filled in by Hasp.Update is written to the info log; on failure
		// nothing is logged and a HaspException is thrown.
		HaspStatus haspStatus = Hasp.Update(itemN, ref text);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(Module.t<string>(1111740073U) + haspStatus.ToString());
		}
		ErrorLogger._omYCe8B3O6ImVeoddf1cp5CXBcV().LogInfo(Module.u<string>(3949373261U) + text);
	}

	public static LicenseIds ReadLicenseIds()
	{
		string scope = Module.v<string>(1017501706U);
		string format = Module.u<string>(3918555724U);
		string xml = null;
		// A failed GetInfo throws a HaspException here, before the try block, so it reaches the
		// caller unwrapped.
		HaspStatus haspStatus = Hasp.GetInfo(scope, format, LicenseDongle.VendorCode, ref xml);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(Module.s<string>(2994130713U) + haspStatus.ToString() + Module.s<string>(3112829783U));
		}
		try
		{
			// The XML is read dynamically: for each ID a member of the parsed object is indexed by
			// a string key and converted to string. The call sites for this are created on first
			// use and cached in DynamicCallSites.
			object obj = DynamicXmlParser.CreateFromString(xml, false);
			if (LicenseDongle.DynamicCallSites.ValueStringSite == null)
			{
				LicenseDongle.DynamicCallSites.ValueStringSite = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(LicenseDongle)));
			}
			Func<CallSite, object, string> target = LicenseDongle.DynamicCallSites.ValueStringSite.Target;
			CallSite valueStringSite = LicenseDongle.DynamicCallSites.ValueStringSite;
			if (LicenseDongle.DynamicCallSites.ValueIndexSite == null)
			{
				LicenseDongle.DynamicCallSites.ValueIndexSite = CallSite<Func<CallSite, object, string, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(LicenseDongle), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
				}));
			}
			Func<CallSite, object, string, object> target2 = LicenseDongle.DynamicCallSites.ValueIndexSite.Target;
			CallSite valueIndexSite = LicenseDongle.DynamicCallSites.ValueIndexSite;
			if (LicenseDongle.DynamicCallSites.ValueMemberSite == null)
			{
				LicenseDongle.DynamicCallSites.ValueMemberSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.r<string>(179440506U), typeof(LicenseDongle), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			string arg = target(valueStringSite, target2(valueIndexSite, LicenseDongle.DynamicCallSites.ValueMemberSite.Target(LicenseDongle.DynamicCallSites.ValueMemberSite, obj), Module.v<string>(3393751893U)));
			if (arg == null)
			{
				throw new GardalorException(Module.v<string>(1000889262U));
			}
			if (LicenseDongle.DynamicCallSites.NameStringSite == null)
			{
				LicenseDongle.DynamicCallSites.NameStringSite = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(LicenseDongle)));
			}
			Func<CallSite, object, string> target3 = LicenseDongle.DynamicCallSites.NameStringSite.Target;
			CallSite nameStringSite = LicenseDongle.DynamicCallSites.NameStringSite;
			if (LicenseDongle.DynamicCallSites.NameIndexSite == null)
			{
				LicenseDongle.DynamicCallSites.NameIndexSite = CallSite<Func<CallSite, object, string, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(LicenseDongle), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
				}));
			}
			Func<CallSite, object, string, object> target4 = LicenseDongle.DynamicCallSites.NameIndexSite.Target;
			CallSite nameIndexSite = LicenseDongle.DynamicCallSites.NameIndexSite;
			if (LicenseDongle.DynamicCallSites.NameMemberSite == null)
			{
				LicenseDongle.DynamicCallSites.NameMemberSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.u<string>(722768414U), typeof(LicenseDongle), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			// arg2 becomes the feature ID and arg the product ID. A missing value, a non-numeric
			// value or one too large for ulong makes ulong.Parse or the null checks throw, and the
			// catch below wraps that in a GardalorException.
			string arg2 = target3(nameStringSite, target4(nameIndexSite, LicenseDongle.DynamicCallSites.NameMemberSite.Target(LicenseDongle.DynamicCallSites.NameMemberSite, obj), Module.s<string>(573316031U)));
			if (arg2 == null)
			{
				throw new GardalorException(Module.u<string>(3706459570U));
			}
			ulong featureId = ulong.Parse(arg2);
			ulong productId = ulong.Parse(arg);
			return new LicenseDongle.LicenseIds(featureId, productId);
		}
		catch (Exception innerException)
		{
			throw new GardalorException(Module.t<string>(3342812434U), innerException);
		}
	}

	private static Hasp LoginFeature(ulong featureId)
	{
		// Only feature 1 is passed to the Hasp constructor; the dongle is chosen by the scope
		// string, which embeds featureId.
		HaspFeature feature = HaspFeature.FromFeature(1);
		string scope = Module.u<string>(526435618U) + featureId.ToString() + Module.u<string>(1633497283U);
		Hasp hasp = new Hasp(feature);
		HaspStatus haspStatus = hasp.Login(LicenseDongle.VendorCode, scope);
		if (haspStatus != HaspStatus.StatusOk)
		{
			throw new HaspException(Module.t<string>(327430422U) + haspStatus.ToString() + Module.u<string>(1264476728U));
		}
		return hasp;
	}

	/// <summary>
	/// Output layout: a 16-byte header, then one 60-byte slot per 64-byte block, then a 256-byte
	/// tail. Example: a trimmed key of 1488 bytes gives (1488 - 272) / 64 = 19 blocks and a 16 +
	/// 1140 + 256 = 1412-byte result.
	/// </summary>
	public static byte[] ReadKeyData(ulong featureId)
	{
		byte[] array = LicenseDongle.TrimKey(LicenseDongle.ReadKeyFile(featureId));
		int num2 = (array.Length - 16 - 256) / 64;
		byte[] array2 = new byte[16 + 60 * num2 + 256];
		Buffer.BlockCopy(array, 0, array2, 0, 16);
		int blockSize = 64;
		for (int i = 0; i < num2; i++)
		{
			byte[] array3 = new byte[blockSize];
			Buffer.BlockCopy(array, 16 + blockSize * i, array3, 0, blockSize);
			// Each 64-byte block is passed separately to Cipher._oLUcEp2PkDPGqMpPj0NBujp3q9g, and
			// its result is copied into the slot starting at 16 + 60 * i.
			Cipher._oLUcEp2PkDPGqMpPj0NBujp3q9g(array3).CopyTo(array2, 16 + i * 60);
		}
		Buffer.BlockCopy(array, 16 + 64 * num2, array2, 16 + 60 * num2, 256);
		return array2;
	}

	private static byte[] TrimKey(byte[] byteLogKey)
	{
		// TrimKey keeps only the header, the counted blocks and the 256-byte tail, and drops the
		// rest of the file.
		int num = LicenseDongle.CountBlocks(byteLogKey);
		int num2 = 16 + 64 * num + 256;
		byte[] array = new byte[num2];
		Buffer.BlockCopy(byteLogKey, 0, array, 0, num2);
		return array;
	}

	/// <summary>
	/// The count starts at 19. For a candidate i it checks the last 64 bytes of a 16 + 64*i + 256
	/// layout, at offset 208 + 64*i, and returns i - 1 when they are all zero. The lowest possible
	/// result is therefore 18.
	/// </summary>
	private static int CountBlocks(byte[] byteLogKey)
	{
		int i = 19;
		// num is the largest i whose layout fits in the array, so every read stays in bounds. For
		// a 2000-byte file num = 1728 / 64 = 27, and i runs from 19 to 27.
		int num = (byteLogKey.Length - 16 - 256) / 64;
		while (i <= num)
		{
			byte[] buffer = new byte[64];
			Buffer.BlockCopy(byteLogKey, 16 + 64 * i + 256 - 64, buffer, 0, 64);
			if (Array.TrueForAll<byte>(buffer, (byte a) => a == 0))
			{
				return i - 1;
			}
			i++;
		}
		// The exception is reached when no all-zero block turns up, including files shorter than
		// 1488 bytes, where the loop never runs.
		throw new HaspException(Module.r<string>(2684228539U));
	}

	private static byte[] ReadKeyFile(ulong featureId)
	{
		byte[] array = null;
		Hasp hasp = LicenseDongle.LoginFeature(featureId);
		try
		{
			HaspFile file = hasp.GetFile(HaspFileId.ReadOnly);
			int num = 0;
			HaspStatus haspStatus = file.FileSize(ref num);
			if (haspStatus != HaspStatus.StatusOk)
			{
				throw new HaspException(Module.u<string>(1437164487U) + haspStatus.ToString() + Module.r<string>(3667338335U));
			}
			byte[] array2 = new byte[num];
			haspStatus = file.Read(array2, 0, num);
			if (haspStatus != HaspStatus.StatusOk)
			{
				throw new HaspException(Module.s<string>(3718841386U) + haspStatus.ToString() + Module.r<string>(1680223835U));
			}
			array = array2;
		}
		finally
		{
			// The logout sits in finally, so the handle from LoginFeature is released even when
			// the size query or the read fails.
			LicenseDongle.Logout(hasp);
		}
		return array;
	}

	private static void Logout(Hasp hasp)
	{
		hasp.Logout();
	}

	/// <summary>
	/// Accepts an untyped handle; null is ignored and anything else must be a Hasp, or the cast
	/// throws InvalidCastException.
	/// </summary>
	public static void ReleaseDongle(object obj)
	{
		if (obj != null)
		{
			LicenseDongle.Logout((Hasp)obj);
		}
	}

	public static Hasp AcquireDongle()
	{
		ulong featureId = LicenseDongle.ReadLicenseIds().FeatureId;
		// A feature ID of 0 means no feature to log into, and null is returned without touching
		// the mutex.
		if (featureId == 0UL)
		{
			return null;
		}
		ulong productId = LicenseDongle.ReadLicenseIds().ProductId;
		IMcLogger imcLogger = ErrorLogger._omYCe8B3O6ImVeoddf1cp5CXBcV();
		imcLogger.LogInfo(string.Format(Module.r<string>(2177002460U), featureId, productId));
		bool flag = false;
		try
		{
			// A mutex already held in DongleMutex counts as success, so later calls in this
			// process skip creation and go straight to login.
			if (LicenseDongle.DongleMutex != null)
			{
				flag = true;
			}
			else
			{
				// createdNew, stored in flag, is true only when this call created the named mutex.
				// The mutex is never waited on; its existence is the only signal used.
				LicenseDongle.DongleMutex = new System.Threading.Mutex(false, Module.r<string>(2820045441U) + featureId.ToString(), out flag);
				if (!flag)
				{
					// Up to 30 retries: each one disposes the current handle and calls
					// ThreadUtil._3xLcYEp6dCgnv6CIfNkWIqQyCJZ with 1000 before creating the mutex
					// again, and the loop stops as soon as the mutex is newly created.
					for (int num = 0; num < 30; num++)
					{
						if (LicenseDongle.DongleMutex != null)
						{
							LicenseDongle.DongleMutex.Dispose();
						}
						ThreadUtil._3xLcYEp6dCgnv6CIfNkWIqQyCJZ(1000);
						LicenseDongle.DongleMutex = new System.Threading.Mutex(false, Module.s<string>(1316595750U) + featureId.ToString(), out flag);
						if (LicenseDongle.DongleMutex != null && flag)
						{
							break;
						}
					}
				}
			}
		}
		catch (Exception)
		{
			// Any exception while creating or disposing the mutex is treated as failure, and the
			// method logs and returns null.
			flag = false;
		}
		if (flag)
		{
			return LicenseDongle.LoginFeature(featureId);
		}
		imcLogger.LogInfo(string.Format(Module.t<string>(114947340U), new object[0]));
		return null;
	}

	/// <summary>
	/// Encrypts buffer in place through the handle; set and longSize are not read. A bad status is
	/// logged and reported as false instead of being thrown.
	/// </summary>
	public static bool TryEncrypt(Hasp hasp, int set, byte[] buffer, long longSize)
	{
		HaspStatus haspStatus = hasp.Encrypt(buffer);
		if (haspStatus != HaspStatus.StatusOk)
		{
			IMcLogger imcLogger = ErrorLogger._X8ZP3Rwg5rVkXGYCYE5KVomcoIc(Module.t<string>(3552170988U));
			imcLogger.LogInfo(Module.r<string>(1535525868U) + haspStatus.ToString());
			return false;
		}
		return true;
	}

	public static bool TryDecrypt(Hasp hasp, int set, byte[] buffer, long longSize)
	{
		HaspStatus haspStatus = hasp.Decrypt(buffer);
		if (haspStatus != HaspStatus.StatusOk)
		{
			IMcLogger imcLogger = ErrorLogger._X8ZP3Rwg5rVkXGYCYE5KVomcoIc(Module.r<string>(873154368U));
			imcLogger.LogInfo(Module.u<string>(3847620613U) + haspStatus.ToString());
			return false;
		}
		return true;
	}

	public static ulong ReadStoredUInt64()
	{
		// Returns 0 when ResourceReader reports the resource as unavailable; otherwise the first 8
		// bytes are read as a little-endian UInt64, and fewer than 8 bytes makes BinaryReader
		// throw EndOfStreamException.
		if (!ResourceReader._eggNd5FGA2KgxO00gT6wP8IbvBT(_u9GrP22i81oolnPO0fBsuzTSwYB._NJjo7OdrxPhtebNLJxSSLemzUdA))
		{
			return 0UL;
		}
		ulong result;
		using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(ResourceReader._oTNWou4K3Uu4rLt4tFkBWju4Hhb(_u9GrP22i81oolnPO0fBsuzTSwYB._NJjo7OdrxPhtebNLJxSSLemzUdA)))
		{
			using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(memoryStream))
			{
				result = binaryReader.ReadUInt64();
			}
		}
		return result;
	}

	public static LicenseDongle.LicenseIds TryReadLicenseIds()
	{
		try
		{
			return LicenseDongle.ReadLicenseIds();
		}
		catch (Exception e)
		{
			ErrorLogger._zcYBXfvTxBHp06rEPJjX7hVN3IS(e, Module.s<string>(1476075309U));
		}
		// Any failure is logged and turned into IDs of 0, the same feature value that
		// AcquireDongle treats as no feature.
		return new LicenseDongle.LicenseIds(0UL, 0UL);
	}

	public static System.Collections.Generic.IEnumerable<int> ExtractBits()
	{
		System.Collections.Generic.List<int> list = new System.Collections.Generic.List<int>();
		byte[] array = BlockSource._TFpw7mpPvwKYUbK4oJqbWZgPEPB();
		int i = 0;
		while (i < BlockSource._cUvucmNqXAouBo4BfBpEecTrvWz())
		{
			byte[] array2 = new byte[60];
			// Records are 312 bytes apart, and the 60 bytes examined in each start 24 bytes into
			// the record.
			Buffer.BlockCopy(array, 24 + i * 312, array2, 0, 60);
			int num = 0;
			for (int j = 0; j < 8; j++)
			{
				for (int k = 0; k < 60; k++)
				{
					// The two loops count the set bits in all 60 bytes, giving 0 to 480 per
					// record. For example, a 0x03 byte adds 2, and 60 bytes of 0xFF give 480.
					num += ((int)array2[k] >> j & 1);
				}
			}
			list.Add(num);
			i++;
		}
		return list;
	}

	private static bool CheckDongle(Hasp hasp)
	{
		// Encrypting 16 zero bytes checks that the handle still works; the encrypted bytes are
		// discarded and only the status matters.
		byte[] buffer = new byte[16];
		HaspStatus haspStatus = hasp.Encrypt(buffer);
		if (haspStatus != HaspStatus.StatusOk)
		{
			IMcLogger imcLogger = ErrorLogger._X8ZP3Rwg5rVkXGYCYE5KVomcoIc(Module.r<string>(873154368U));
			imcLogger.LogInfo(Module.v<string>(2167413707U) + haspStatus.ToString());
		}
		return haspStatus == HaspStatus.StatusOk;
	}

	public static Hasp EnsureDongle(Hasp hasp)
	{
		if (hasp == null)
		{
			IMcLogger imcLogger = ErrorLogger._X8ZP3Rwg5rVkXGYCYE5KVomcoIc(Module.u<string>(1036617216U));
			imcLogger.LogInfo(Module.u<string>(1398465271U));
			throw new GardalorException(Module.v<string>(1466171833U));
		}
		if (!LicenseDongle.CheckDongle(hasp))
		{
			// When the check fails, a new handle is made by logging in again with a freshly read
			// feature ID, and the passed-in handle is not reused.
			return LicenseDongle.LoginFeature(LicenseDongle.ReadLicenseIds().FeatureId);
		}
		return hasp;
	}

	public class LicenseIds
	{
		public readonly ulong FeatureId;

		public readonly ulong ProductId;

		public LicenseIds(ulong featureId, ulong productId)
		{
			this.FeatureId = featureId;
			this.ProductId = productId;
		}
	}

	/// <summary>
	/// Each call site binds one dynamic step in ReadLicenseIds: member access, string indexing,
	/// then conversion to string. The Name sites serve the feature ID and the Value sites the
	/// product ID.
	/// </summary>
	private static class DynamicCallSites
	{
		public static CallSite<Func<CallSite, object, object>> NameMemberSite;

		public static CallSite<Func<CallSite, object, string, object>> NameIndexSite;

		public static CallSite<Func<CallSite, object, string>> NameStringSite;

		public static CallSite<Func<CallSite, object, object>> ValueMemberSite;

		public static CallSite<Func<CallSite, object, string, object>> ValueIndexSite;

		public static CallSite<Func<CallSite, object, string>> ValueStringSite;
	}
}
