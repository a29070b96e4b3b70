/*
 * Wraps the HASP dongle API to read key info, apply updates, fetch device credentials, log into a
 * scope tied to a device id, read and reshape a license file, and encrypt or decrypt buffers. The
 * static constructor decrypts the vendor code that every GetInfo and Login call passes.
 * Credentials come from parsing GetInfo XML through dynamic call sites cached in CallSiteCache,
 * and the device id feeds Login, whose Hasp session the caller keeps until ReleaseDongle logs it
 * out. AcquireDongle guards that login with a named mutex per device id, and EnsureLoggedIn either
 * opens a session or checks an existing one with a probe encryption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Aladdin.HASP;
using Gardalor;
using Microsoft.CSharp.RuntimeBinder;

public static class HaspDongle {

    /// <summary>
    /// Plain vendor code, set once by the static constructor before any member runs and passed to
    /// every GetInfo and Login call.
    /// </summary>
    private static string _vendorCode;
    private static string _encryptedVendorCode;

    public static string ReadHaspInfo() {
        string info = null;
        // A non-OK status becomes a HaspException carrying only the status name.
        var status = Hasp.GetInfo(Module.u<string>(1578916874u), Module.u<string>(3851877894u), _vendorCode, ref info);

        if (status != HaspStatus.StatusOk) {
            throw new HaspException(status.ToString());
        }
        return info;
    }

    public static void ApplyUpdate(string data) {
        string resultData = null;
        // resultData is only logged on success; a failed update throws before the log line.
        var status = Hasp.Update(data, ref resultData);

        if (status != HaspStatus.StatusOk) {
            throw new HaspException(Module.v<string>(2237817387u) + status.ToString());
        }
        ErrorLogger.GetLogger().LogInfo(Module.v<string>(1684314469u) + resultData);
    }

    static HaspDongle() {
        _encryptedVendorCode = Module.u<string>(4102832638u);
        // Decryption happens here so _vendorCode is ready before the first HASP call; if it
        // throws, the type fails to initialize and every later use of HaspDongle fails too.
        _vendorCode = CryptoHelper.DecryptString(_encryptedVendorCode);
    }


    /// <summary>
    /// Immutable pair; a value of 0 in both fields is what TryGetDeviceCredentials returns on
    /// failure and what AcquireDongle treats as no device.
    /// </summary>
    public class DeviceCredentials {

        public readonly ulong DeviceId;
        public readonly ulong SecretKey;

        public DeviceCredentials(ulong deviceId, ulong secretKey) {
            DeviceId = deviceId;
            SecretKey = secretKey;
        }
    }


    /// <summary>
    /// Any failure here, including a missing node or a value ulong.Parse rejects, is rethrown as
    /// GardalorException with the original as inner exception.
    /// </summary>
    public static DeviceCredentials GetDeviceCredentials() {
        string data = Module.s<string>(3177367609u);
        string info = null;
        // The GetInfo status check sits outside the try below, so its HaspException reaches the
        // caller unwrapped.
        var status = Hasp.GetInfo(data, Module.u<string>(1569626556u), _vendorCode, ref info);

        if (status != HaspStatus.StatusOk) {
            throw new HaspException(Module.u<string>(3615291474u) + status.ToString() + Module.v<string>(2605964724u));
        }
        try {
            object parsed = DynamicXmlParser.CreateFromString(info, false);

            // Each dynamic site is built only on first use and then reused, so later calls skip
            // binder setup.
            if (CallSiteCache.ConvertSecondSite == null) {
                CallSiteCache.ConvertSecondSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspDongle)));
            }
            if (CallSiteCache.IndexLookupSite == null) {
                CallSiteCache.IndexLookupSite = CallSite<Func<CallSite, object, string, object>>.Create(
                    Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspDongle), new[] {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
                    }));
            }
            if (CallSiteCache.MemberLookupSite == null) {
                CallSiteCache.MemberLookupSite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.u<string>(2658789782u), typeof(HaspDongle), new[] {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            }
            // The secret is read first as a member lookup, then an index by a constant key, then a
            // string conversion; a null result stops before the id is read.
            object secretNode = CallSiteCache.MemberLookupSite.Target(CallSiteCache.MemberLookupSite, parsed);
            object secretValue = CallSiteCache.IndexLookupSite.Target(CallSiteCache.IndexLookupSite, secretNode, Module.s<string>(2603893062u));
            string secretText = CallSiteCache.ConvertSecondSite.Target(CallSiteCache.ConvertSecondSite, secretValue);
            if (secretText == null) {
                throw new GardalorException(Module.t<string>(1184052199u));
            }

            // A second, separate triple of sites serves the device id lookup, which follows the
            // same member, index and convert steps.
            if (CallSiteCache.ConvertFirstSite == null) {
                CallSiteCache.ConvertFirstSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HaspDongle)));
            }
            if (CallSiteCache.IndexGetSite == null) {
                CallSiteCache.IndexGetSite = CallSite<Func<CallSite, object, string, object>>.Create(
                    Binder.GetIndex(CSharpBinderFlags.None, typeof(HaspDongle), new[] {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
                    }));
            }
            if (CallSiteCache.MemberGetSite == null) {
                CallSiteCache.MemberGetSite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.ResultIndexed, Module.t<string>(860691219u), typeof(HaspDongle), new[] {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            }
            object idNode = CallSiteCache.MemberGetSite.Target(CallSiteCache.MemberGetSite, parsed);
            object idValue = CallSiteCache.IndexGetSite.Target(CallSiteCache.IndexGetSite, idNode, Module.r<string>(2508215366u));
            string idText = CallSiteCache.ConvertFirstSite.Target(CallSiteCache.ConvertFirstSite, idValue);
            if (idText == null) {
                throw new GardalorException(Module.v<string>(1034160002u));
            }

            // Both values must be plain unsigned decimal text; the id is parsed before the secret,
            // so a bad id fails first.
            ulong deviceId = ulong.Parse(idText);
            ulong secretKey = ulong.Parse(secretText);

            return new DeviceCredentials(deviceId, secretKey);

        } catch (Exception e) {
            throw new GardalorException(Module.v<string>(3292523690u), e);
        }
    }

    private static Hasp Login(ulong deviceId) {
        // Login always targets feature 1; the scope string embeds the decimal device id between
        // two fixed parts.
        HaspFeature feature = HaspFeature.FromFeature(1);
        string scope = Module.r<string>(149752520u) + deviceId.ToString() + Module.u<string>(1197839599u);
        Hasp hasp = new Hasp(feature);
        var status = hasp.Login(_vendorCode, scope);
        if (status != HaspStatus.StatusOk) {
            throw new HaspException(Module.t<string>(3497116371u) + status.ToString() + Module.s<string>(3479624823u));
        }
        // The returned session stays logged in; the caller must pass it to Logout or
        // ReleaseDongle.
        return hasp;
    }

    public static byte[] BuildLicenseData(ulong deviceId) {
        byte[] newBuffer = TrimLicenseData(ReadLicenseFile(deviceId));
        // The layout is a 16-byte header, blockCount 64-byte blocks, then a 256-byte tail; for a
        // 1552-byte trimmed buffer blockCount is (1552 - 272) / 64 = 20.
        int blockCount = (newBuffer.Length - 16 - 256) / 64;

        // Each block shrinks to 60 bytes in the output, so 20 blocks give 16 + 1200 + 256 = 1472
        // bytes.
        byte[] result = new byte[16 + 60 * blockCount + 256];
        System.Buffer.BlockCopy(newBuffer, 0, result, 0, 16);

        int blockSize = 64;
        byte[] block = new byte[blockSize];
        for (int i = 0; i < blockCount; i++) {
            System.Buffer.BlockCopy(newBuffer, 16 + blockSize * i, block, 0, blockSize);
            // Transformed output is written at a 60-byte stride, so only its first 60 bytes fit
            // before the next block's slot.
            CryptoHelper.TransformBlock(block).CopyTo(result, 16 + i * 60);
        }
        // The 256-byte tail is taken right after the last 64-byte input block and placed after the
        // last 60-byte output block.
        System.Buffer.BlockCopy(newBuffer, 16 + 64 * blockCount, result, 16 + 60 * blockCount, 256);
        return result;
    }

    private static byte[] TrimLicenseData(byte[] source) {
        int blockCount = CountBlocks(source);

        // Keeps only the header, the counted blocks and the 256-byte tail, dropping any bytes
        // beyond them.
        int length = 16 + 64 * blockCount + 256;
        byte[] trimmed = new byte[length];

        System.Buffer.BlockCopy(source, 0, trimmed, 0, (length));

        return trimmed;
    }

    private static int CountBlocks(byte[] source) {
        // For a 2192-byte source maxBlocks is (2192 - 272) / 64 = 30.
        int maxBlocks = (source.Length - 16 - 256) / 64;

        // The scan starts at i = 19, reading 64 bytes at offset 208 + 64 * i; the first all-zero
        // window returns i - 1, so the smallest possible count is 18.
        for (int i = 19; i <= maxBlocks; i++) {
            byte[] block = new byte[64];
            System.Buffer.BlockCopy(source, 16 + (64 * i) + 256 - 64, block, 0, 64);

            if (Array.TrueForAll(block, (value => value == 0)))
                return i - 1;
        }
        // No all-zero window up to maxBlocks means the data cannot be sized, and this throws.
        throw new HaspException(Module.s<string>(2573342828u));
    }


    private static byte[] ReadLicenseFile(ulong deviceId) {
        Hasp hasp = Login(deviceId);

        byte[] to_return = null;
        try {
            // The file is opened by a fixed numeric id within the session just logged into.
            HaspFile file = hasp.GetFile((HaspFileId)65525);

            int fileSize = 0;
            var status = file.FileSize(ref fileSize);

            if (status != HaspStatus.StatusOk) {
                throw new HaspException(Module.v<string>(3215356303u) + status.ToString() + Module.s<string>(231017432u));
            }

            // The whole file is read in one call using the size reported just before.
            byte[] content = new byte[fileSize];
            status = file.Read(content, 0, fileSize);

            if (status != HaspStatus.StatusOk) {
                throw new HaspException(Module.v<string>(3215356303u) + status.ToString() + Module.u<string>(4152688925u));
            }
            to_return = content;

        } finally {
            // Logout runs whether the read succeeds or throws, so no session is left open by this
            // method.
            Logout(hasp);
        }

        return to_return;
    }

    private static void Logout(Hasp hasp) {
        hasp.Logout();
    }

    /// <summary>
    /// Null is a no-op; any non-null value must be a Hasp or the cast throws InvalidCastException.
    /// </summary>
    public static void ReleaseDongle(object dongle) {
        if (dongle == null) {
            return;
        }
        Logout((Hasp)dongle);
    }

    /// <summary>
    /// Holds the named mutex for the device across calls; AcquireDongle sets and clears it.
    /// </summary>
    static System.Threading.Mutex _dongleMutex = null;

    public static Hasp AcquireDongle() {

        // Credential failures yield device id 0, which returns null here instead of throwing.
        ulong deviceId = TryGetDeviceCredentials().DeviceId;
        if (deviceId == 0) {
            return null;
        }

        // Credentials are read a second time here, and this call can throw.
        ulong secretKey = GetDeviceCredentials().SecretKey;
        var logger = ErrorLogger.GetLogger();

        // The secret is masked in the log line.
        logger.LogInfo(string.Format(Module.t<string>(541230273u), deviceId, "***"));

        bool creatingNew = false;
        try {
            // A mutex already held by this process counts as owned, so the method logs in again
            // without waiting.
            if (_dongleMutex != null) {
                creatingNew = true;
            } else {
                _dongleMutex = new System.Threading.Mutex(false, Module.s<string>(4004672162u) + deviceId.ToString(), out creatingNew);
                if (!creatingNew) {
                    // If another process holds the name, this retries up to 30 times, one second
                    // apart, recreating the handle each time until one reports it was newly
                    // created.
                    for (int attempt = 0; attempt < 30; ++attempt) {
                        TimingHelper.Sleep(1000);
                        if (_dongleMutex != null) {
                            _dongleMutex.Dispose();
                        }
                        _dongleMutex = new System.Threading.Mutex(false, Module.t<string>(3366054588u) + deviceId.ToString(), out creatingNew);

                        if (_dongleMutex != null & creatingNew) {
                            break;
                        }
                    }
                }
            }
        } catch (Exception) {
            // Any failure while creating or waiting on the mutex is treated as not owning it, so
            // the method falls through to return null.
            creatingNew = false;
        }
        if (creatingNew) {
            return Login(deviceId);
        }
        // A handle this process did not create is dropped, so a later call waits afresh instead of
        // treating another process's mutex as owned.
        if (_dongleMutex != null) {
            _dongleMutex.Dispose();
            _dongleMutex = null;
        }
        logger.LogInfo(string.Format(Module.r<string>(1619732266u)));
        return null;
    }


    public static bool EncryptBlock(Hasp hasp, int index, byte[] data, long offset) {

        HaspStatus status;
        // Returns true only for StatusOk; the status is logged when verbose timing is on.
        status = hasp.Encrypt(data);
        if (TimingHelper.IsVerbose) {
            ErrorLogger.GetLogger(Module.v<string>(4156490720u)).LogInfo(Module.s<string>(3759780643u) + status.ToString());
        }
        if (status != HaspStatus.StatusOk) {
            return false;
        }

        return true;
    }

    public static bool DecryptBlock(Hasp hasp, int index, byte[] data, long offset) {
        // Mirrors EncryptBlock: only StatusOk gives true, and verbose mode logs the status.
        HaspStatus status = hasp.Decrypt(data);
        if (TimingHelper.IsVerbose) {
            ErrorLogger.GetLogger(Module.v<string>(4156490720u)).LogInfo(Module.u<string>(4105371641u) + status.ToString());
        }
        if (status != HaspStatus.StatusOk) {
            return false;
        }
        return true;
    }



    public static ulong ReadEmbeddedValue() {

        // A missing resource yields 0 rather than an exception.
        if (!ResourceStreamHelper.Exists(EmbeddedResources.KeyValue)) {
            return 0;
        }
        using (MemoryStream stream = new MemoryStream(ResourceStreamHelper.ReadBytes(EmbeddedResources.KeyValue)))
        using (BinaryReader reader = new BinaryReader(stream)) {
            // Reads the first 8 bytes as a little-endian ulong; fewer than 8 bytes throws
            // EndOfStreamException.
            return reader.ReadUInt64();
        }
    }

    public static HaspDongle.DeviceCredentials TryGetDeviceCredentials() {
        try {
            return GetDeviceCredentials();
        } catch (Exception e) {
            // Any failure is logged and converted to a zero pair, so callers test DeviceId against
            // 0 instead of catching.
            ErrorLogger.LogError(e, Module.s<string>(441134297u));
            return new HaspDongle.DeviceCredentials(0, 0);
        }
    }

    public static IEnumerable<int> ExtractBits() {
        List<int> counts = new List<int>();

        byte[] data = ProtectedDataSource.GetData();
        // Each block yields the number of set bits in a 60-byte window starting at 24 + i * 312; a
        // window of all 0xFF gives 60 * 8 = 480.
        for (int i = 0; i < ProtectedDataSource.GetBlockCount(); i++) {
            int sum = 0;
            byte[] buffer = new byte[60];
            System.Buffer.BlockCopy(data, 24 + i * 312, buffer, 0, 60);
            for (int j = 0; j < 60; j++) {
                for (int k = 0; k < 8; k++) {
                    sum += (buffer[j] >> k) & 0x01;
                }
            }
            counts.Add(sum);
        }
        return counts;
    }

    private static bool CheckSession(Hasp hasp) {
        // A 16-byte buffer of zeros is encrypted purely as a probe; an OK status means the session
        // still works.
        byte[] buffer = new byte[16];
        var status = hasp.Encrypt(buffer);

        if (TimingHelper.IsVerbose) {
            ErrorLogger.GetLogger(Module.v<string>(4156490720u)).LogInfo(Module.u<string>(733957077u) + status.ToString());
        }
        return status == HaspStatus.StatusOk;
    }


    public static Hasp EnsureLoggedIn(Hasp hasp) {
        if (hasp == null) {
            if (TimingHelper.IsVerbose) {
                ErrorLogger.GetLogger(Module.r<string>(3527078922u)).LogInfo(Module.u<string>(2528667251u));
            }
            // With no session, a fresh login is made from the device id; credential errors
            // propagate from GetDeviceCredentials.
            return Login(GetDeviceCredentials().DeviceId);
        }
        if (!CheckSession(hasp)) {
            // A session that fails the probe is not replaced; the caller gets a GardalorException
            // instead.
            throw new GardalorException(Module.v<string>(955198051u));
        }
        return hasp;
    }

    /// <summary>
    /// Lazily filled dynamic sites used only by GetDeviceCredentials, one triple per value it
    /// extracts.
    /// </summary>
    private static class CallSiteCache {
        public static CallSite<Func<CallSite, object, object>> MemberGetSite;
        public static CallSite<Func<CallSite, object, string, object>> IndexGetSite;
        public static CallSite<Func<CallSite, object, string>> ConvertFirstSite;
        public static CallSite<Func<CallSite, object, object>> MemberLookupSite;
        public static CallSite<Func<CallSite, object, string, object>> IndexLookupSite;
        public static CallSite<Func<CallSite, object, string>> ConvertSecondSite;
    }

}
