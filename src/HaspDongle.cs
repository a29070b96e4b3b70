/*
 * Wraps an Aladdin HASP dongle. It reads licence ids from the dongle's info XML, logs in to
 * feature 1 with a password built around the primary id, reads and reshapes the dongle's read-only
 * file, and encrypts or decrypts through an open session. ReadLicense feeds GetLicenseIdsSafe and
 * LoginToProtection, which takes a named mutex per id before OpenHasp opens the session, and
 * EnsureLoggedIn probes a session and reopens it when the probe fails. Shared static state is
 * KeyPassOld, computed once in the static constructor, the _mutex kept between LoginToProtection
 * calls, and lazily built dynamic call sites. Sessions returned to callers are ended through
 * CloseHasp or LogoutIfNotNull.
 */
using Aladdin.HASP;
using Gardalor;
using Gardalor.Util;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

public static class HaspDongle
{
#pragma warning disable CS0649
#pragma warning disable CS0414
    /// <summary>
    /// Digest of KeyPass; it is the value passed to every GetInfo and Login call in this class.
    /// </summary>
    private static string KeyPassOld;

    private static string KeyPass;
    /// <summary>
    /// Null until the first LoginToProtection that gets past the zero-id check; afterwards it holds
    /// the most recently constructed named mutex.
    /// </summary>
    private static Mutex _mutex;
#pragma warning restore CS0414
#pragma warning restore CS0649

    /// <summary>
    /// KeyPass must be assigned before KeyPassOld, because the digest is taken from it.
    /// </summary>
    static HaspDongle()
    {
        KeyPass = Module.t<string>(38406141u);
        _mutex = null;

        KeyPassOld = CryptoHelper.MD5a(KeyPass);
    }

    /// <summary>
    /// Returns the XML text that GetInfo writes into its ref argument; any non-OK status is thrown
    /// with the status name as the message.
    /// </summary>
    public static string GetDongleInfo()
    {
        string keyType = Module.v<string>(1954878854u);
        string xml = Module.t<string>(1771600821u);
        string xmlErr = null;

        HaspStatus res = Aladdin.HASP.Hasp.GetInfo(keyType, xml, KeyPassOld, ref xmlErr);
        if (res != HaspStatus.StatusOk)
            throw new HaspException(res.ToString());

        return xmlErr;
    }

    public static void ApplyUpdate(string update)
    {
        string err = null;
        // On success err holds the text the API returns for the update, and that text is logged.
        HaspStatus st = Aladdin.HASP.Hasp.Update(update, ref err);
        if (st != HaspStatus.StatusOk)
            throw new HaspException("Ошибка при обновлении ключа: " + st);

        ErrorLogger.GetLogger().LogInfo("Ключ обновлен: " + err);
    }

    /// <summary>
    /// PrimaryId doubles as the session id for the login password and the mutex name; (0, 0) is
    /// what GetLicenseIdsSafe returns on failure.
    /// </summary>
    public class LicenseIds
    {
        public readonly ulong PrimaryId;
        public readonly ulong SecondaryId;

        public LicenseIds(ulong primaryId, ulong secondaryId)
        {
            PrimaryId = primaryId;
            SecondaryId = secondaryId;
        }
    }

    /// <summary>
    /// Each site is built on its first use and then reused by later ReadLicense calls. The two
    /// Convert sites and the two GetIndex sites have identical binders but are kept in separate
    /// fields.
    /// </summary>
    private static class CallSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> GetMemberSite;
        public static CallSite<Func<CallSite, object, string, object>> GetIndexSite;
        public static CallSite<Func<CallSite, object, string>> ConvertToStringSite;
        public static CallSite<Func<CallSite, object, object>> GetPropertySite;
        public static CallSite<Func<CallSite, object, string, object>> GetIndexWithKeySite;
        public static CallSite<Func<CallSite, object, string>> ConvertDynamicSite;
    }

    /// <summary>
    /// Any failure after GetInfo, including a missing node or an id that does not parse as ulong,
    /// surfaces as one GardalorException that wraps the original.
    /// </summary>
    public static LicenseIds ReadLicense()
    {
        // The HaspException from a failed GetInfo is thrown before the try block, so it is not
        // wrapped.
        string xml = null;
        string key = Module.s<string>(1273506403u);
        string format = Module.v<string>(4255818700u);
        var status = Aladdin.HASP.Hasp.GetInfo(key, format, KeyPassOld, ref xml);
        if (status != HaspStatus.StatusOk)
            throw new HaspException("Ошибка при работе с ключом: " + status.ToString() + Module.s<string>(1609406333u));

        try
        {
            object xmlInfo = DynamicXmlParser.CreateFromString(xml, false);

            if (CallSiteCache.ConvertToStringSite == null)
                CallSiteCache.ConvertToStringSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspDongle)));
            if (CallSiteCache.GetIndexSite == null)
                CallSiteCache.GetIndexSite = CallSite<Func<CallSite, object, string, object>>.Create(
                    Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspDongle), new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
                    }));
            if (CallSiteCache.GetMemberSite == null)
                CallSiteCache.GetMemberSite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.t<string>(289252517u), typeof(HaspDongle), new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));

            // Dynamic path for the first id: read a member of the parsed XML, index the result
            // with a string key, then convert it to string.
            object stateNode = CallSiteCache.GetMemberSite.Target(CallSiteCache.GetMemberSite, xmlInfo);
            object stateValue = CallSiteCache.GetIndexSite.Target(CallSiteCache.GetIndexSite, stateNode, Module.s<string>(1919399669u));
            string state = CallSiteCache.ConvertToStringSite.Target(CallSiteCache.ConvertToStringSite, stateValue);
            if (state == null)
                throw new GardalorException("Ошибка ключа: Не удается создать ссылку");

            if (CallSiteCache.ConvertDynamicSite == null)
                CallSiteCache.ConvertDynamicSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspDongle)));
            if (CallSiteCache.GetIndexWithKeySite == null)
                CallSiteCache.GetIndexWithKeySite = CallSite<Func<CallSite, object, string, object>>.Create(
                    Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspDongle), new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
                    }));
            if (CallSiteCache.GetPropertySite == null)
                CallSiteCache.GetPropertySite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.v<string>(3942929882u), typeof(HaspDongle), new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));

            // Same three-step path for the second id, with a different member name and key.
            object idNode = CallSiteCache.GetPropertySite.Target(CallSiteCache.GetPropertySite, xmlInfo);
            object idValue = CallSiteCache.GetIndexWithKeySite.Target(CallSiteCache.GetIndexWithKeySite, idNode, Module.u<string>(1723465844u));
            string id = CallSiteCache.ConvertDynamicSite.Target(CallSiteCache.ConvertDynamicSite, idValue);
            if (id == null)
                throw new GardalorException("Ошибка ключа: Не удается создать ссылку");

            // Both strings must parse as ulong; for example, "12x" makes Parse throw, and the
            // catch below wraps that exception.
            return new LicenseIds(ulong.Parse(state), ulong.Parse(id));
        }
        catch (Exception memeEx)
        {
            throw new GardalorException("Ошибка ключа: Произошла какая-то странная беда, которой не ожидал увидеть ни один разработчик :(", memeEx);
        }
    }

    /// <summary>
    /// Opens a session on feature 1. The caller owns the returned Hasp and must log it out. A
    /// failed login throws, and no object is returned.
    /// </summary>
    private static Hasp OpenHasp(ulong sessionID)
    {
        Aladdin.HASP.HaspFeature fmt = Aladdin.HASP.HaspFeature.FromFeature(1);
        // The password is the session id in decimal between two fixed pieces; for example, id 42
        // gives the first piece, then "42", then the second piece.
        string pass = Module.r<string>(1334536467u) + sessionID + Module.s<string>(292507470u);

        Aladdin.HASP.Hasp hasp = new Aladdin.HASP.Hasp(fmt);

        HaspStatus status = hasp.Login(KeyPassOld, pass);

        if (status != HaspStatus.StatusOk)
            throw new HaspException("Ошибка при работе с ключом: " + status + Module.v<string>(2821358272u));

        return hasp;
    }

    /// <summary>
    /// Output is the 16-byte header, each 64-byte block of the trimmed file packed and written at
    /// 60-byte steps, then the final 256 bytes. Example: 18 blocks give a 1424-byte input and a 16
    /// + 1080 + 256 = 1352-byte result.
    /// </summary>
    public static byte[] ReadProtectedData(ulong sessionId)
    {
        byte[] keyData = TrimKeyData(GetKeyRawData(sessionId));

        // The trimmed length is exactly 16 + 64 × count + 256, so this division has no remainder.
        int count = (keyData.Length - 16 - 256) / 64;
        byte[] data = new byte[16 + 60 * count + 256];
        Buffer.BlockCopy(keyData, 0, data, 0, 16);

        int blockSize = 64;
        for (int k = 0; k < count; ++k)
        {
            byte[] block = new byte[blockSize];
            Buffer.BlockCopy(keyData, 16 + blockSize * k, block, 0, blockSize);
            CryptoHelper.PackBlock(block).CopyTo(data, 16 + k * 60);
        }

        // The trailing 256 bytes sit right after the last 64-byte block in the source and after
        // the last 60-byte slot in the result.
        Buffer.BlockCopy(keyData, 16 + 64 * count, data, 16 + 60 * count, 256);

        return data;
    }

    /// <summary>
    /// Keeps the header, the CalcCnt blocks and the 256-byte tail, and drops everything from the
    /// first all-zero block onward.
    /// </summary>
    private static byte[] TrimKeyData(byte[] keyData)
    {
        int count = CalcCnt(keyData);

        int length = 16 + 64 * count + 256;
        byte[] result = new byte[length];
        Buffer.BlockCopy(keyData, 0, result, 0, length);
        return result;
    }

    /// <summary>
    /// Scans 64-byte blocks starting at index 19 and returns how many blocks precede the first
    /// all-zero one, so the smallest possible result is 18.
    /// </summary>
    private static int CalcCnt(byte[] keyData)
    {
        int count = (keyData.Length - 16 - 256) / 64;
        byte[] data;
        // The block read for offset n starts at 16 + 64 × (n − 1) + 256, which is where the tail
        // would begin if the block count were n − 1.
        int offset = 19;
        while (true)
        {
            data = new byte[64];
            // Example: at offset 19 this reads bytes 1424 to 1487; if they are all zero the result
            // is 18, and TrimKeyData keeps 16 + 1152 + 256 = 1424 bytes. The file must be long
            // enough for this first read.
            Buffer.BlockCopy(keyData, 16 + 64 * offset + 256 - 64, data, 0, 64);
            if (Array.TrueForAll(data, (b) => b == 0)) break;
            offset++;
            // If no all-zero block turns up before the offset passes the number of whole blocks
            // the file can hold, the scan stops with a HaspException.
            if (offset > count) throw new HaspException("Ошибка перебора ключа");
        }
        return offset - 1;
    }

    /// <summary>
    /// Get key data
    /// </summary>
    private static byte[] GetKeyRawData(ulong sessionId)
    {
        // Opens its own session, reads the whole read-only file into memory, and logs out in the
        // finally block, whether the read succeeds or throws.
        Aladdin.HASP.Hasp hasp = OpenHasp(sessionId);
        try
        {
            HaspFile file = hasp.GetFile(HaspFileId.ReadOnly);
            int length = 0;
            // The size is queried first so that the buffer matches the file exactly.
            HaspStatus status = file.FileSize(ref length);
            if (status != HaspStatus.StatusOk)
                throw new HaspException("Ошибка файла ключа: " + status + " (получение размера)");
            byte[] keyData = new byte[length];
            status = file.Read(keyData, 0, length);
            if (status != HaspStatus.StatusOk)
                throw new HaspException("Ошибка файла ключа: " + status + " (чтение файла)");

            return keyData;
        }
        finally
        {
            CloseHasp(hasp);
        }
    }

    private static void CloseHasp(Aladdin.HASP.Hasp hasp)
    {
        hasp.Logout();
    }

    /// <summary>
    /// Accepts object so that callers can pass an untyped handle; a non-null value that is not a
    /// Hasp fails at the cast.
    /// </summary>
    public static void LogoutIfNotNull(object hasp)
    {
        if (hasp == null) return;
        CloseHasp((Aladdin.HASP.Hasp)hasp);
    }

    /// <summary>
    /// Returns an open session, or null when no licence id can be read, the id is zero, or the
    /// mutex is not newly created.
    /// </summary>
    public static Aladdin.HASP.Hasp LoginToProtection()
    {
        var sessionId = GetLicenseIdsSafe().PrimaryId;
        if (sessionId == 0)
            return null;
        // This reads the dongle a second time, and unlike the first read a failure here throws to
        // the caller.
        var secondaryId = ReadLicense().SecondaryId;

        IMcLogger logger = ErrorLogger.GetLogger();
        logger.LogInfo(string.Format(Module.s<string>(2274332413u), sessionId, secondaryId));

        bool created = false;
        try
        {
            // On later calls the previous mutex is disposed and a new one is tried up to 30 times,
            // with ThreadUtils.SleepSmart(1000) between failed attempts; the loop stops once a
            // newly created mutex is obtained.
            if (_mutex != null)
            {
                for (var retry = 0; retry < 30; retry++)
                {
                    _mutex.Dispose(); created = true;
                    _mutex = new Mutex(false, Module.s<string>(2812811046u) + sessionId.ToString(), out created);
                    if (_mutex != null && created) break;
                    ThreadUtils.SleepSmart(1000);
                }
            }
            else
            {
                // On the first call only the created flag from this construction decides whether
                // login goes ahead. If another process holds a mutex of the same name, created is
                // false and null is returned.
                _mutex = new Mutex(false, Module.t<string>(1378738092u) + sessionId.ToString(), out created);
            }
        }
        catch (Exception)
        {
            // Any exception while creating or disposing the mutex counts as not created, so null
            // is returned instead of throwing.
            created = false;
        }

        if (created)
            return OpenHasp(sessionId);
        else
            logger.LogInfo("Не удалось подключиться к ключу");

        return null;
    }

    /// <summary>
    /// Only the status decides the result; type and key are not used. The failure is logged only
    /// while DateTimeHasher.FirstFlag is set.
    /// </summary>
    public static bool TryEncrypt(Aladdin.HASP.Hasp hasp, int type, byte[] data, long key)
    {
        var result = hasp.Encrypt(data);
        if (result != Aladdin.HASP.HaspStatus.StatusOk)
        {
            if (DateTimeHasher.FirstFlag)
                ErrorLogger.GetLogger(Module.v<string>(1046329496u)).LogInfo(Module.t<string>(1705491571u) + result);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Mirrors TryEncrypt: returns false on a non-OK status, ignores type and key, and logs only
    /// when DateTimeHasher.FirstFlag is set.
    /// </summary>
    public static bool Decrypt(Aladdin.HASP.Hasp hasp, int type, byte[] data, long key)
    {
        var status = hasp.Decrypt(data);
        if (status != HaspStatus.StatusOk)
        {
            if (DateTimeHasher.FirstFlag)
                ErrorLogger.GetLogger(Module.t<string>(3059019031u)).LogInfo(Module.t<string>(31742534u) + status);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns 0 when the client id file does not exist; otherwise it reads the first eight bytes
    /// as a little-endian UInt64, and a shorter file makes BinaryReader throw EndOfStreamException.
    /// </summary>
    public static ulong ReadStoredUInt64()
    {
        if (!FileStore.Exists(PathProvider.GetClientIdFilePath())) return 0;

        ulong clientId;
        using (var stream = new MemoryStream(FileStore.ReadAllBytes(PathProvider.GetClientIdFilePath())))
        using (BinaryReader rdr = new BinaryReader(stream))
        {
            clientId = rdr.ReadUInt64();
        }

        return clientId;
    }

    /// <summary>
    /// Turns any ReadLicense failure into a logged error and LicenseIds(0, 0), which
    /// LoginToProtection treats as no licence.
    /// </summary>
    public static LicenseIds GetLicenseIdsSafe()
    {
        try
        {
            return ReadLicense();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex, Module.s<string>(2208068931u));
            return new LicenseIds(0, 0);
        }
    }

    /// <summary>
    /// Returns, for each block, the number of set bits in 60 bytes taken at offset 24 + 312 × j of
    /// LicenseChecker's encoded data. Each count lies between 0 and 480.
    /// </summary>
    public static IEnumerable<int> ReadBitCounts()
    {
        List<int> values = new List<int>();

        var data = LicenseChecker.GetEncodedData();
        var k = new byte[60];
        for (int j = 0; j < LicenseChecker.GetBlockCount(); j++)
        {
            Buffer.BlockCopy(data, 24 + j * 312, k, 0, 60);

            int v = 0;
            for (int i = 0; i < 60; i++)
            {
                for (int s = 0; s < 8; s++)
                {
                    // Adds bit s of byte i; for example, byte 0x0F adds 4 over the eight shifts.
                    v += (k[i] >> s) & 1;
                }
            }

            values.Add(v);
        }

        return values;
    }

    /// <summary>
    /// Uses the encryption of a 16-byte zero buffer as a liveness check for the session; only the
    /// status matters.
    /// </summary>
    private static bool Test(Aladdin.HASP.Hasp hasp)
    {
        byte[] data = new byte[16];
        var result = hasp.Encrypt(data);
        if (result != HaspStatus.StatusOk)
        {
            if (DateTimeHasher.FirstFlag)
                ErrorLogger.GetLogger(Module.u<string>(491950623u)).LogInfo(Module.u<string>(286210558u) + result);
        }
        return result == HaspStatus.StatusOk;
    }

    /// <summary>
    /// With a null session it returns null when DateTimeHasher.FirstFlag is set and throws
    /// otherwise; a live session is returned unchanged.
    /// </summary>
    public static Aladdin.HASP.Hasp EnsureLoggedIn(Aladdin.HASP.Hasp hasp)
    {
        if (hasp == null)
        {
            ErrorLogger.GetLogger(Module.v<string>(1046329496u)).LogInfo(Module.r<string>(1170465790u));
            if (DateTimeHasher.FirstFlag)
            {
                return hasp;
            }
            else
            {
                throw new GardalorException(Module.t<string>(3362779148u));
            }
        }
        else
        {
            if (Test(hasp))
                return hasp;
            // The dead session is logged out before its replacement is opened.
            CloseHasp(hasp);
            // The new session uses the primary id from a fresh ReadLicense, so a failed read
            // throws here instead of returning null.
            return OpenHasp(ReadLicense().PrimaryId);
        }
    }
}
