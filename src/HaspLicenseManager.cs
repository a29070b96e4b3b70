/*
 * Wraps the Aladdin HASP API for one license key. The vendor code is decrypted once in the static
 * constructor and passed to every GetInfo and Login call. ReadLicenseKey queries key info as XML
 * and parses two ulong values; AcquireHasp uses the first as the key id, claims a named mutex
 * built from that id, then logs in and hands the open handle to the caller, who must later pass it
 * to ReleaseHasp. BuildLicenseBlock logs in, reads the key's read-only file, trims it and decodes
 * its 64-byte blocks into 60-byte slots. EncryptBlock, DecryptBlock and CheckHasp run data through
 * an already logged-in handle and report failure by return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Gardalor;
using Gardalor.Util;
using Aladdin.HASP;
using Microsoft.CSharp.RuntimeBinder;

public static class HaspLicenseManager
{
    /// <summary>
    /// Immutable pair parsed from key info. FirstPart serves as the key id for login and for the
    /// mutex name. A pair of zeros is what ReadLicenseSafe returns on failure.
    /// </summary>
    public class LicenseKey
    {
        public readonly ulong FirstPart;

        public readonly ulong SecondPart;

        public LicenseKey(ulong firstPart, ulong secondPart)
        {
            FirstPart = firstPart;
            SecondPart = secondPart;
        }
    }

    /// <summary>
    /// Decrypted once in the static constructor and shared by GetHaspInfo, ReadLicenseKey and
    /// LoginHasp.
    /// </summary>
    private static string vendorCode;

    private static string encryptedVendorCode;

    /// <summary>
    /// Null until the first AcquireHasp call that gets past the zero-id check. Each later call
    /// disposes this mutex and recreates it under the same name.
    /// </summary>
    private static Mutex instanceMutex;

    /// <summary>
    /// The encrypted value must be assigned before it is decrypted. If DecryptString throws, type
    /// initialization fails, and every later use of this class throws TypeInitializationException.
    /// </summary>
    static HaspLicenseManager()
    {
        encryptedVendorCode = Module.r<string>(1720259286u);
        instanceMutex = null;
        vendorCode = CryptoHelper.DecryptString(encryptedVendorCode);
    }

    /// <summary>
    /// Returns the raw info string for a fixed scope and format. Any status other than StatusOk
    /// becomes a HaspException whose message is the status name.
    /// </summary>
    public static string GetHaspInfo()
    {
        string scope = Module.v<string>(962091141u);
        string format = Module.u<string>(384948938u);
        string info = null;
        HaspStatus status = Hasp.GetInfo(scope, format, vendorCode, ref info);
        if (status == HaspStatus.StatusOk)
        {
            return info;
        }
        throw new HaspException(status.ToString());
    }

    /// <summary>
    /// The acknowledge string is only logged, never returned. A failed update throws before
    /// anything is logged.
    /// </summary>
    public static void UpdateLicense(string update)
    {
        string acknowledge = null;
        HaspStatus status = Hasp.Update(update, ref acknowledge);
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException(Module.t<string>(2635334831u) + status.ToString());
        }

        ErrorLogger.GetLogger().LogInfo(Module.u<string>(230959343u) + acknowledge);
    }

    /// <summary>
    /// A failed info query throws HaspException directly, outside the wrapping try. On success the
    /// XML is read twice with the same dynamic chain: get a member, index it with a constant key,
    /// convert the result to string. ulong.Parse then turns "42" into 42, while "-1" or text above
    /// 18446744073709551615 fails and is wrapped.
    /// </summary>
    public static LicenseKey ReadLicenseKey()
    {
        string firstValue = default(string);
        string secondValue = default(string);
        LicenseKey result = default(LicenseKey);
        string scope = Module.v<string>(2584375617u);
        string format = Module.s<string>(3691440144u);
        string info = null;
        HaspStatus status = Hasp.GetInfo(scope, format, vendorCode, ref info);
        object xml;
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException(Module.r<string>(2368992954u) + status.ToString() + Module.s<string>(1285808616u));
        }

        // Every failure in this block, including a missing value or a ulong.Parse format or
        // overflow error, is rethrown as a GardalorException with the cause attached.
        try
        {
            xml = DynamicXmlParser.CreateFromString(info, false);
            // Each dynamic call site is created on first use and kept in CallSiteCache, so later
            // calls reuse it instead of binding again.
            if (CallSiteCache.ToStringSite == null)
            {
                CallSiteCache.ToStringSite = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspLicenseManager)));
            }

            Func<CallSite, object, string> convertFirst = CallSiteCache.ToStringSite.Target;
            CallSite<Func<CallSite, object, string>> convertFirstSite = CallSiteCache.ToStringSite;
            if (CallSiteCache.IndexGetSite == null)
            {
                CallSiteCache.IndexGetSite = CallSite<Func<CallSite, object, string, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspLicenseManager), new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null) }));
            }

            Func<CallSite, object, string, object> indexFirst = CallSiteCache.IndexGetSite.Target;
            CallSite<Func<CallSite, object, string, object>> indexFirstSite = CallSiteCache.IndexGetSite;
            if (CallSiteCache.MemberGetSite == null)
            {
                CallSiteCache.MemberGetSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.v<string>(1590001625u), typeof(HaspLicenseManager), new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }

            // Evaluated inside out: the member is read from the parsed XML, then indexed with a
            // constant key, and the result is converted to string. A null result is reported on
            // its own line below.
            firstValue = convertFirst(convertFirstSite, indexFirst(indexFirstSite, CallSiteCache.MemberGetSite.Target(CallSiteCache.MemberGetSite, xml), Module.s<string>(1553101008u)));
            if (firstValue == null)
            {
                throw new GardalorException(Module.v<string>(3199836245u));
            }

            // The second value uses its own three sites, with the same shape but a different
            // member name and index key.
            if (CallSiteCache.ToStringSecondSite == null)
            {
                CallSiteCache.ToStringSecondSite = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspLicenseManager)));
            }

            Func<CallSite, object, string> convertSecond = CallSiteCache.ToStringSecondSite.Target;
            CallSite<Func<CallSite, object, string>> convertSecondSite = CallSiteCache.ToStringSecondSite;
            if (CallSiteCache.IndexGetSecondSite == null)
            {
                CallSiteCache.IndexGetSecondSite = CallSite<Func<CallSite, object, string, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspLicenseManager), new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null) }));
            }

            Func<CallSite, object, string, object> indexSecond = CallSiteCache.IndexGetSecondSite.Target;
            CallSite<Func<CallSite, object, string, object>> indexSecondSite = CallSiteCache.IndexGetSecondSite;
            if (CallSiteCache.MemberGetSecondSite == null)
            {
                CallSiteCache.MemberGetSecondSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.r<string>(2254510542u), typeof(HaspLicenseManager), new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }

            secondValue = convertSecond(convertSecondSite, indexSecond(indexSecondSite, CallSiteCache.MemberGetSecondSite.Target(CallSiteCache.MemberGetSecondSite, xml), Module.v<string>(1182874274u)));
            if (secondValue == null)
            {
                throw new GardalorException(Module.r<string>(2241790274u));
            }

            // Parsing starts only after both strings have passed their null checks, so a missing
            // second value is reported before any format error in the first.
            ulong firstPart = ulong.Parse(firstValue);
            ulong secondPart = ulong.Parse(secondValue);
            result = new LicenseKey(firstPart, secondPart);
        }
        catch (Exception ex)
        {
            throw new GardalorException(Module.s<string>(2288155086u), ex);
        }

        return result;
    }

    /// <summary>
    /// Logs into feature 1 with a scope string that embeds keyId, limiting the login to that key.
    /// The returned handle stays logged in, so the caller owns the logout: ReadLicenseFile does it
    /// in a finally block, and AcquireHasp callers do it through ReleaseHasp.
    /// </summary>
    private static Hasp LoginHasp(ulong keyId)
    {
        HaspFeature feature = HaspFeature.FromFeature(1);
        string scope = Module.t<string>(1331043742u) + keyId.ToString() + Module.v<string>(2761584254u);
        Hasp hasp = new Hasp(feature);
        HaspStatus status = hasp.Login(vendorCode, scope);
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException(Module.v<string>(1552652057u) + status.ToString() + Module.s<string>(3806797316u));
        }

        return hasp;
    }

    /// <summary>
    /// Input layout is a 16-byte header, N blocks of 64 bytes and a 256-byte trailer. The output
    /// keeps the header and trailer and replaces each block with a 60-byte decoded slot. Example:
    /// trimmed length 16+64*20+256 = 1552 gives N = 20 and an output of 16+1200+256 = 1472 bytes;
    /// block i is read at 16+64i and written at 16+60i.
    /// </summary>
    public static byte[] BuildLicenseBlock(ulong keyId)
    {
        byte[] result = default(byte[]);
        int blockSize = default(int);
        int blockIndex = default(int);
        byte[] block = default(byte[]);
        byte[] data = TrimLicenseData(ReadLicenseFile(keyId));
        // TrimLicenseData returns exactly 16+64k+256 bytes, so this division has no remainder.
        int blockCount = (data.Length - 16 - 256) / 64;
        result = new byte[16 + 60 * blockCount + 256];
        System.Buffer.BlockCopy(data, 0, result, 0, 16);
        blockSize = 64;
        blockIndex = 0;
        while (blockIndex < blockCount)
        {
            block = new byte[blockSize];
            System.Buffer.BlockCopy(data, 16 + blockSize * blockIndex, block, 0, blockSize);
            CryptoHelper.DecodeBlock(block).CopyTo(result, 16 + blockIndex * 60);
            blockIndex++;
        }

        // The trailer starts right after the last input block and is copied unchanged after the
        // last output slot.
        System.Buffer.BlockCopy(data, 16 + 64 * blockCount, result, 16 + 60 * blockCount, 256);
        return result;
    }

    /// <summary>
    /// Cuts the buffer down to header, counted blocks and trailer. Bytes past that length are
    /// dropped.
    /// </summary>
    private static byte[] TrimLicenseData(byte[] data)
    {
        int blockCount = CountBlocks(data);
        int length = 16 + 64 * blockCount + 256;
        byte[] result = new byte[length];
        System.Buffer.BlockCopy(data, 0, result, 0, length);
        return result;
    }

    /// <summary>
    /// Tests block counts from 19 up to the most that fit. For each index it reads the 64 bytes at
    /// 16+64*index+192, which is where a layout of index-1 blocks plus trailer ends. As soon as
    /// that chunk holds any non-zero byte it returns index-1, so the smallest result is 18.
    /// Example: index 19 reads bytes 1424..1487. If the buffer is too short to reach index 19, or
    /// every chunk is all zeros, it throws.
    /// </summary>
    private static int CountBlocks(byte[] data)
    {
        byte[] block = default(byte[]);
        int maxBlocks = (data.Length - 16 - 256) / 64;
        int index = 19;
        while (index <= maxBlocks)
        {
            block = new byte[64];
            System.Buffer.BlockCopy(data, 16 + 64 * index + 256 - 64, block, 0, 64);
            if (!Array.TrueForAll(block, (byte value) =>
            {
                return value == 0;
            }))
            {
                return index - 1;
            }

            index++;
        }

        throw new HaspException(Module.r<string>(46605621u));
    }

    /// <summary>
    /// Reads the whole read-only file: it queries the size, then reads that many bytes. The logout
    /// in finally runs on success and on every failure.
    /// </summary>
    private static byte[] ReadLicenseFile(ulong keyId)
    {
        byte[] result = default(byte[]);
        Hasp hasp = LoginHasp(keyId);
        try
        {
            HaspFile file = hasp.GetFile(HaspFileId.ReadOnly);
            int size = 0;
            HaspStatus status = file.FileSize(ref size);
            if (status != HaspStatus.StatusOk)
            {
                throw new HaspException(Module.u<string>(442104985u) + status.ToString() + Module.s<string>(3096010275u));
            }

            byte[] buffer = new byte[size];
            status = file.Read(buffer, 0, size);
            if (status != HaspStatus.StatusOk)
            {
                throw new HaspException(Module.r<string>(1505821967u) + status.ToString() + Module.r<string>(1512182101u));
            }

            result = buffer;
        }
        finally
        {
            LogoutHasp(hasp);
        }

        return result;
    }

    private static void LogoutHasp(Hasp hasp)
    {
        hasp.Logout();
    }

    /// <summary>
    /// Takes object so that callers can hold the handle untyped. Null is ignored; any object that
    /// is not a Hasp throws InvalidCastException.
    /// </summary>
    public static void ReleaseHasp(object hasp)
    {
        if (hasp == null)
        {
            return;
        }

        LogoutHasp((Hasp)hasp);
    }

    /// <summary>
    /// Returns null without logging in when the key id is zero or the mutex could not be claimed.
    /// ReadLicenseKey runs twice here, once for each part, and each run queries the key.
    /// </summary>
    public static Hasp AcquireHasp()
    {
        ulong secondPart = default(ulong);
        IMcLogger logger = default(IMcLogger);
        int attempt = default(int);
        ulong keyId = ReadLicenseKey().FirstPart;
        if (keyId == 0)
        {
            logger = ErrorLogger.GetLogger();
            logger.LogInfo(string.Format(Module.r<string>(680811784u), keyId, secondPart));
            return null;
        }

        secondPart = ReadLicenseKey().SecondPart;
        bool createdNew = false;
        try
        {
            // The handle this class holds is disposed before the name is reopened. createdNew then
            // stays false only while some other handle to that name remains open. Up to 30
            // attempts are made, with SleepSmart(1000) between them.
            if (instanceMutex != null)
            {
                attempt = 0;
                while (attempt < 30)
                {
                    createdNew = true;
                    attempt++;
                    instanceMutex.Dispose();
                    instanceMutex = new Mutex(false, Module.r<string>(1086053123u) + keyId.ToString(), out createdNew);
                    if (instanceMutex != null && createdNew)
                    {
                        break;
                    }

                    ThreadUtils.SleepSmart(1000);
                }
            }
            else
            {
                instanceMutex = new Mutex(false, Module.s<string>(2586047513u) + keyId.ToString(), out createdNew);
            }
        }
        catch (Exception)
        {
            // An exception from Dispose or from the Mutex constructor counts as not acquired and
            // leads to the null return below.
            createdNew = false;
        }

        if (createdNew)
        {
            return LoginHasp(keyId);
        }

        logger = ErrorLogger.GetLogger();
        logger.LogInfo(string.Format(Module.v<string>(1832370195u)));
        return null;
    }

    /// <summary>
    /// Passes data to hasp.Encrypt. Failure is reported as false, never thrown, and the status is
    /// logged only when DateTimeHasher is initialized.
    /// </summary>
    public static bool EncryptBlock(Hasp hasp, int blockIndex, byte[] data, long position)
    {
        HaspStatus status = hasp.Encrypt(data);
        if (status != HaspStatus.StatusOk)
        {
            if (DateTimeHasher.IsInitialized)
            {
                ErrorLogger.GetLogger(Module.u<string>(48576020u)).LogInfo(Module.v<string>(3435979887u) + status.ToString());
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Mirrors EncryptBlock, using hasp.Decrypt.
    /// </summary>
    public static bool DecryptBlock(Hasp hasp, int blockIndex, byte[] data, long position)
    {
        HaspStatus status = hasp.Decrypt(data);
        if (status != HaspStatus.StatusOk)
        {
            if (DateTimeHasher.IsInitialized)
            {
                ErrorLogger.GetLogger(Module.s<string>(2470335356u)).LogInfo(Module.t<string>(1810140853u) + status.ToString());
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns 0 when the counter file is missing. Otherwise BinaryReader reads the first 8 bytes
    /// as a little-endian UInt64: 05 00 00 00 00 00 00 00 gives 5. A file shorter than 8 bytes
    /// throws EndOfStreamException, and bytes after the first 8 are ignored.
    /// </summary>
    public static ulong ReadStoredCounter()
    {
        if (!ByteBufferHelper.FileExists(AppPaths.GetCounterPath()))
        {
            return 0;
        }

        MemoryStream stream = new MemoryStream(ByteBufferHelper.ReadAllBytes(AppPaths.GetCounterPath()));
        try
        {
            BinaryReader reader = new BinaryReader(stream);
            try
            {
                return reader.ReadUInt64();
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Any failure is logged, and a key with FirstPart zero is returned instead, the same id
    /// AcquireHasp treats as no key.
    /// </summary>
    public static LicenseKey ReadLicenseSafe()
    {
        try
        {
            return ReadLicenseKey();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex, Module.t<string>(2820112250u));
            return new LicenseKey(0, 0);
        }
    }

    /// <summary>
    /// Returns one set-bit count per embedded record, in record order. Each record is 60 bytes at
    /// offset 24+312*i. Example: a record starting 0xFF, 0x03 followed by zeros gives 8+2 = 10.
    /// Data too short for the last record makes BlockCopy throw.
    /// </summary>
    public static IEnumerable<int> ExtractBits()
    {
        int bitCount = default(int);
        byte[] record = default(byte[]);
        int byteIndex = default(int);
        int bitIndex = default(int);
        List<int> result = new List<int>();
        byte[] data = EmbeddedData.GetData();
        for (int recordIndex = 0; recordIndex < EmbeddedData.GetRecordCount(); recordIndex++)
        {
            bitCount = 0;
            record = new byte[60];
            System.Buffer.BlockCopy(data, 24 + recordIndex * 312, record, 0, 60);
            for (byteIndex = 0; byteIndex < 60; byteIndex++)
            {
                for (bitIndex = 0; bitIndex < 8; bitIndex++)
                {
                    bitCount = bitCount + (int)((record[byteIndex] >> bitIndex) & 1);
                }
            }

            result.Add(bitCount);
        }

        return result;
    }

    /// <summary>
    /// Encrypts a 16-byte zero probe to test whether the handle still works. The status is logged
    /// on success and on failure alike, whenever DateTimeHasher is initialized.
    /// </summary>
    private static bool CheckHasp(Hasp hasp)
    {
        HaspStatus status = default(HaspStatus);
        byte[] probe = new byte[16];
        status = hasp.Encrypt(probe);
        if (DateTimeHasher.IsInitialized)
        {
            ErrorLogger.GetLogger(Module.v<string>(1826145267u)).LogInfo(Module.t<string>(3722161785u) + status.ToString());
        }

        if (status != HaspStatus.StatusOk)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A null handle gets a fresh login with the key's first part, and that login may throw. A
    /// handle that passes the probe is returned unchanged. A handle that fails is not logged in
    /// again; a GardalorException is thrown instead.
    /// </summary>
    public static Hasp EnsureHasp(Hasp hasp)
    {
        if (hasp == null)
        {
            return LoginHasp(ReadLicenseKey().FirstPart);
        }

        if (!CheckHasp(hasp))
        {
            if (DateTimeHasher.IsInitialized)
            {
                ErrorLogger.GetLogger(Module.r<string>(3573803940u)).LogInfo(Module.v<string>(2295521898u));
            }

            throw new GardalorException(Module.v<string>(1760985334u));
        }

        return hasp;
    }

    /// <summary>
    /// Holds the six dynamic call sites used by ReadLicenseKey: member get, index get and string
    /// conversion, in separate sets for the first and second value.
    /// </summary>
    private static class CallSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> MemberGetSite;

        public static CallSite<Func<CallSite, object, string, object>> IndexGetSite;

        public static CallSite<Func<CallSite, object, string>> ToStringSite;

        public static CallSite<Func<CallSite, object, object>> MemberGetSecondSite;

        public static CallSite<Func<CallSite, object, string, object>> IndexGetSecondSite;

        public static CallSite<Func<CallSite, object, string>> ToStringSecondSite;
    }
}
