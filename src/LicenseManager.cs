/*
 * Wraps a HASP dongle: it reads key information as XML, logs in to feature 1, and reads and
 * decrypts the read-only file into a fixed layout. It also offers encrypt and decrypt calls on a
 * logged-in handle and reads a stored 8-byte value. The static password set in the type
 * initializer is used for every GetInfo and Login call. AcquireDongle admits one process per
 * product id and module path through a named mutex kept in the static field mut, then logs in;
 * EnsureDongle probes an existing handle and logs in again if the probe fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Aladdin.HASP;
using Gardalor;
using Gardalor.Util;

public static class LicenseManager
{
    private const string InfoScope = "<dummy/>";

    /// <summary>
    /// Attribute selection passed to Hasp.GetInfo with root element hasp_info; both GetLicenseInfo
    /// and ReadLicenseIdentity use it unchanged.
    /// </summary>
    private const string InfoFormat = @"<haspscope>
  <haspformat root=""hasp_info"">
    <hasp id =""TEST"" >
      <attribute name=""id"" />
      <attribute name=""key_type"" />
      <attribute name=""production_date"" />
      <attribute name=""expiration_date"" />
      <attribute name=""type"" />
      <attribute name =""max_users"" />
      <attribute name=""sessions"" />
      <attribute name=""master_clock"" />
      <attribute name=""key_ram_quota"" />
      <attribute name=""key_quota"" />
      <attribute name=""ddns"" >
        <condition value=""0"" />
      </attribute>
      <attribute name=""ddnstype"" >
        <condition value=""0"" />
      </attribute>
      <attribute name=""ddnsfilter"" >
        <condition value=""0"" />
      </attribute>
      <attribute name=""usbtethering"" >
        <condition value=""0"" />
      </attribute>
      <attribute name=""protocol"" >
        <condition value=""0"" />
      </attribute>
      <attribute name=""fingerprint"" />
      <attribute name=""clock"" />
      <attribute name=""lmversion"" />
      <attribute name=""copyright"" />
      <attribute name=""memory"" />
    </hasp>
  </haspformat>
</haspscope>
";

    private static string _password;
    private static string _protdate = "25.09.2020";
    /// <summary>
    /// Kept for the process lifetime so the named mutex stays in existence; AcquireDongle disposes
    /// and recreates it while retrying.
    /// </summary>
    private static Mutex mut = null;

    static LicenseManager()
    {
        // Runs once before first use, so _password is set before GetInfo or Login reads it.
        _password = CryptoUtility.Decrypt(_protdate);
    }

    public static string GetLicenseInfo()
    {
        string info = null;
        // Returns the raw XML text; callers parse it themselves.
        var ret = Hasp.GetInfo(InfoScope, InfoFormat, _password, ref info);
        if (ret != HaspStatus.StatusOk)
            throw new HaspException(ret.ToString());
        return info;
    }

    public static void UpdateLicense(string v2cdata)
    {
        string response = null;
        var ret = Hasp.Update(v2cdata, ref response);
        if (ret != HaspStatus.StatusOk)
            throw new HaspException("Hasp v2c update:" + ret.ToString());
        // The response string is only logged, and failure is reported by throwing instead of
        // returning a status.
        ErrorLogger.GetLogger().LogInfo("Hasp response:" + response);
    }

    /// <summary>
    /// Memento to fill in all the useful 8-byte long values inside a HASP.
    /// </summary>
    public class LicenseIdentity
    {
        public readonly ulong ProductId;
        public readonly ulong Serial;

        public LicenseIdentity(ulong productId, ulong serial)
        {
            this.ProductId = productId;
            this.Serial = serial;
        }
    }

    /// <summary>
    /// Actually access the parsed XML output from HASP and return these useful values.
    /// </summary>
    public static LicenseIdentity ReadLicenseIdentity()
    {
        string text = null;
        HaspStatus status = Hasp.GetInfo(InfoScope, InfoFormat, _password, ref text);
        if (status != HaspStatus.StatusOk)
            throw new HaspException("could not read hasp info, status = " + status.ToString() + "!");

        LicenseIdentity identity;
        try
        {
            dynamic o = DynamicXmlParser.CreateFromString(text, false);
            // ProductId is filled from the key_id attribute and Serial from id; any missing value,
            // parse failure or overflow is rethrown wrapped as "failed to parse hasp".
            string keyId = o.hasp["key_id"];
            if (keyId == null)
                throw new GardalorException("null key id");
            string haspId = o.hasp["id"];
            if (haspId == null)
                throw new GardalorException("null hasp id");

            identity = new LicenseIdentity(ulong.Parse(keyId), ulong.Parse(haspId));
        }
        catch (Exception ex)
        {
            throw new GardalorException("failed to parse hasp", ex);
        }
        return identity;
    }

    /// <summary>
    /// Same as ReadLicenseIdentity, but returns an empty identity when the HASP is not available.
    /// </summary>
    public static LicenseIdentity GetLicenseIdentitySafe()
    {
        try
        {
            return ReadLicenseIdentity();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "HaspUtil.ParseInfo: HASP IS NOT AVAILABLE!");
            // An identity of (0, 0) marks "no dongle".
            return new LicenseIdentity(0, 0);
        }
    }

    private static Hasp Login(ulong haspId)
    {
        var feature = HaspFeature.FromFeature(1);
        // application_id carries the product id, so the session is scoped to that key.
        var scope = "<vendor_code><developer_id>3231724561</developer_id><application_id>" + haspId + "</application_id><scope><and></and></scope></vendor_code>";
        var hasp = new Hasp(feature);
        HaspStatus status = hasp.Login(_password, scope);
        if (status != HaspStatus.StatusOk)
            throw new HaspException("could not login, status = " + status.ToString() + "!");
        return hasp;
    }

    public static byte[] ReadProtectedData(ulong haspId)
    {
        byte[] secretHeader = TrimSecret(ReadSecretFile(haspId));
        // The trimmed secret is a 16-byte header, N 64-byte encrypted blocks and a 256-byte
        // trailer; for a trimmed length of 1552, N = (1552-16-256)/64 = 20.
        int howManyRounds = (secretHeader.Length - 16 - 256) / 64;
        // Each 64-byte block decrypts to 60 bytes, so 20 blocks give 16 + 1200 + 256 = 1472 bytes.
        byte[] data = new byte[16 + 60 * howManyRounds + 256];
        Buffer.BlockCopy(secretHeader, 0, data, 0, 16); //copy initial meta
        // The trailer is copied from just after the last encrypted block to just after the last
        // decrypted slot.
        Buffer.BlockCopy(secretHeader, 16 + 64 * howManyRounds, data, 16 + 60 * howManyRounds, 256); //copy rsa

        int len = 64;
        int rounds = 0;

        while (rounds < howManyRounds)
        {
            byte[] encInData = new byte[len];
            Buffer.BlockCopy(secretHeader, 16 + len * rounds, encInData, 0, len);
            // Slot positions advance by 60 while source positions advance by 64.
            CryptoUtility.DecryptBlock(encInData).CopyTo(data, 16 + rounds * 60);
            rounds++;
        }
        return data;
    }

    private static byte[] TrimSecret(byte[] secret)
    {
        int rounds = CountSecretRounds(secret);
        int len = 16 + 64 * rounds + 256;
        byte[] result = new byte[len];
        Buffer.BlockCopy(secret, 0, result, 0, len);
        return result;
    }

    private static int CountSecretRounds(byte[] secret)
    {
        // Integer division drops any partial block; if maxRounds is below 19 the loop body never
        // runs and the method throws.
        int maxRounds = (secret.Length - 16 - 256) / 64;
        for (int rounds = 19; rounds <= maxRounds; rounds++)
        {
            byte[] block = new byte[64];
            // Looks at the 64 bytes that end at 16 + 64*rounds + 256; the first candidate whose
            // slice is all zeros yields rounds - 1, for example a zero slice at rounds = 21 gives
            // 20 blocks.
            Buffer.BlockCopy(secret, 16 + 64 * rounds + 256 - 64, block, 0, 64);
            if (Array.TrueForAll(block, b => b == 0))
                return rounds - 1;
        }
        throw new HaspException("could not find the end of the secret data!");
    }

    private static byte[] ReadSecretFile(ulong haspId)
    {
        Hasp hasp = Login(haspId);
        try
        {
            HaspFile file = hasp.GetFile(HaspFileId.ReadOnly);
            int nSize = 0;
            // The file size is queried first so the whole file is read in a single call.
            HaspStatus status = file.FileSize(ref nSize);
            if (status != HaspStatus.StatusOk)
                throw new HaspException("could not read file size, status = " + status.ToString() + "!");
            byte[] out1 = new byte[nSize];
            status = file.Read(out1, 0, nSize);
            if (status != HaspStatus.StatusOk)
                throw new HaspException("could not read file, status = " + status.ToString() + "!");
            return out1;
        }
        finally
        {
            // In finally so the session is released even when size or read fails.
            LogoutInternal(hasp);
        }
    }

    private static void LogoutInternal(Hasp hasp)
    {
        hasp.Logout();
    }

    public static void Logout(object hasp)
    {
        if (hasp == null)
            return;
        // A non-Hasp argument throws InvalidCastException from the cast.
        LogoutInternal((Hasp)hasp);
    }

    public static Hasp AcquireDongle()
    {
        // Reads the key information twice, once for each field; failures here propagate instead of
        // returning null.
        ulong haspId = ReadLicenseIdentity().ProductId;
        IMcLogger log = ErrorLogger.GetLogger();
        ulong serial = ReadLicenseIdentity().Serial;
        log.LogInfo(string.Format("MUTEXNAME:{0}:/{1}:/", haspId, serial));

        if (haspId == 0L)
            return null;

        string modulePath = ModulePaths.GetModulePath() ?? string.Empty;
        // Backslashes are removed so the module path adds no separator beyond the Global\ prefix.
        modulePath = modulePath.Replace("\\", string.Empty);

        bool createdNew = false;

        try
        {
            if (mut == null)
                mut = new Mutex(false, "Global\\GardalorDataMonitoringServerMutex." + haspId + modulePath, out createdNew);

            // Ownership is decided only by whether this call created the named mutex; the mutex is
            // never waited on, so another process holding the name blocks entry until it disposes
            // it.
            if (!createdNew)
            {
                // Up to 30 attempts one second apart, roughly 30 seconds in all, recreating the
                // mutex each time to test whether the name has been released.
                for (int i = 0; i < 30; i++)
                {
                    ThreadUtils.SleepSmart(1000);
                    if (mut != null)
                        mut.Dispose();
                    mut = new Mutex(false, "Global\\GardalorDataMonitoringServerMutex." + haspId + modulePath, out createdNew);
                    if (mut != null & createdNew)
                    {
                        createdNew = true;
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any failure creating the mutex counts as not acquired, so the method logs and
            // returns null.
            createdNew = false;
        }

        if (createdNew)
            return Login(haspId);

        log.LogInfo(string.Format("GetInstance: failed to acquire lock, expired HASP?"));
        return null;
    }

    public static bool TryEncryptBlock(Hasp hasp, int offset, byte[] bytes, long length)
    {
        // The buffer is passed whole to Hasp.Encrypt; a non-OK status is logged only when logging
        // is on.
        var ret = hasp.Encrypt(bytes);
        if (ret != HaspStatus.StatusOk)
        {
            if (DateTimeHashUtility.IsLoggingEnabled)
                ErrorLogger.Get("err2-sv").LogInfo("HAspEncrypt:" + ret.ToString());
            return false;
        }
        return true;
    }

    public static bool TryDecryptBlock(Hasp hasp, int offset, byte[] bytes, long length)
    {
        var ret = hasp.Decrypt(bytes);
        if (ret != HaspStatus.StatusOk)
        {
            if (DateTimeHashUtility.IsLoggingEnabled)
                ErrorLogger.Get("err2-sv").LogInfo("HAspDecrypt:" + ret.ToString());
            return false;
        }

        return true;
    }

    public static ulong ReadStoredValue()
    {
        // A missing resource gives 0.
        if (!EmbeddedResources.Exists(ModulePaths.GetStoredValuePath()))
            return 0;

        using (MemoryStream stream = new MemoryStream(EmbeddedResources.ReadAllBytes(ModulePaths.GetStoredValuePath())))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            // Reads the first 8 bytes as a little-endian ulong; fewer than 8 bytes throws
            // EndOfStreamException.
            return reader.ReadUInt64();
        }
    }

    public static IEnumerable<int> ExtractBits()
    {
        List<int> list = new List<int>();
        byte[] array = RequestHelper.GetBuffer();
        // Records are 312 bytes apart, and the 60 bytes at offset 24 of each are counted.
        for (int i = 0; i < RequestHelper.GetRecordCount(); i++)
        {
            int sum = 0;
            byte[] data = new byte[60];
            Buffer.BlockCopy(array, 24 + i * 312, data, 0, 60);
            for (int j = 0; j < 60; j++)
                for (int k = 0; k < 8; k++)
                    sum += (data[j] >> k) & 1;
            list.Add(sum);
        }
        return list;
    }

    private static bool CheckDongle(Hasp hasp)
    {
        byte[] buf = new byte[16];
        // Encrypting a zero 16-byte buffer serves as a liveness probe, since only the status is
        // used.
        HaspStatus status = hasp.Encrypt(buf);
        if (DateTimeHashUtility.IsLoggingEnabled && status != HaspStatus.StatusOk)
            ErrorLogger.Get("err2-sv").LogInfo("CHECK_HASP_FAIL" + status.ToString());
        return status == HaspStatus.StatusOk;
    }

    public static Hasp EnsureDongle(Hasp hasp)
    {
        if (hasp == null)
            throw new GardalorException("hasp is null");
        if (!CheckDongle(hasp))
        {
            if (DateTimeHashUtility.IsLoggingEnabled)
                ErrorLogger.Get("err2-sv").LogInfo("hasp is null or hasp check fail, trying WaitForInstance");
            // Opens a fresh session for the current product id; a failed ReadLicenseIdentity or
            // Login throws out of this method.
            return Login(ReadLicenseIdentity().ProductId);
        }
        return hasp;
    }
}
