/*
 * Wraps the Aladdin HASP key API: it queries key info, applies updates, reads two product
 * identifiers from the key's XML description, logs into a feature on the local license manager,
 * and reads and unpacks a signed read-only file from the key. Static state is the decrypted vendor
 * key, used by every GetInfo and Login call here, and a named mutex that AcquireHasp takes before
 * logging in. Sessions are opened only in GetCurrentHasp; ReadSignature closes its own, while
 * handles returned by AcquireHasp and EnsureLoggedIn stay open until passed to ReleaseHasp.
 * ReadLicenseBlob chains ReadSignature, Unsign and per-block decoding.
 */
using Aladdin.HASP;
using Gardalor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

public static class HaspLicense
{
    /// <summary>
    /// Holds the two identifiers parsed by ReadLicense; ReadLicenseSafe substitutes (0, 0) when
    /// reading fails, and AcquireHasp treats a product code of 0 as no product.
    /// </summary>
    public class Constants
    {
        public readonly ulong productCode;
        public readonly ulong SecondaryId;
        public Constants(ulong productCode, ulong secondaryId)
        {
            this.productCode = productCode;
            this.SecondaryId = secondaryId;
        }
    }
    static string VENDOR_KEY;
    static string HASP_VENDOR_CODE;
    static Mutex hasp_lock_;

    /// <summary>
    /// Runs once per process before any member is used, so every call below sees the same decrypted
    /// VENDOR_KEY.
    /// </summary>
    static HaspLicense()
    {
        HASP_VENDOR_CODE = "<encrypted-vendor-code>";
        hasp_lock_ = null;
        VENDOR_KEY = CryptoHelper.Decrypt(HASP_VENDOR_CODE);
    }

    public static string GetKeyInfo()
    {
        string info = null;
        HaspStatus status = Hasp.GetInfo("<haspscope/>", "<haspformat/>", VENDOR_KEY, ref info);
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException(status.ToString());
        }
        return info;
    }

    public static void ApplyUpdate(string update)
    {
        string acknowledgement = null;
        HaspStatus status = Hasp.Update(update, ref acknowledgement);
        if (status == HaspStatus.StatusOk)
        {
            ErrorLogger.GetDefaultLogger().LogInfo("Hasp update acknowledgement: " + acknowledgement);
        }
        else
        {
            throw new HaspException("Hasp update error " + status.ToString());
        }
    }

    /// <summary>
    /// productCode and time are not read; the key decrypts signature in place, and the result is
    /// true only on StatusOk. Failures are logged only while DateTimeHasher.FirstFlag is set.
    /// </summary>
    public static bool DecryptBlock(Hasp implementation, int productCode, byte[] signature, long time)
    {
        HaspStatus status = implementation.Decrypt(signature);
        if (status != HaspStatus.StatusOk)
        {
            if (DateTimeHasher.FirstFlag)
            {
                ErrorLogger.GetLogger("Hasp").LogInfo("Hasp Decrypt error " + status.ToString());
            }
            return false;
        }
        return true;
    }
    /// <summary>
    /// Same contract as DecryptBlock but encrypts signature in place.
    /// </summary>
    public static bool EncryptBlock(Hasp implementation, int productCode, byte[] signature, long time)
    {
        HaspStatus status = implementation.Encrypt(signature);
        if (status != HaspStatus.StatusOk)
        {
            if (DateTimeHasher.FirstFlag)
            {
                ErrorLogger.GetLogger("Hasp").LogInfo("Hasp Encrypt error " + status.ToString());
            }
            return false;
        }
        return true;
    }
    /// <summary>
    /// Parses the GetInfo XML as a dynamic tree and reads attribute "ю" of element product and "ь"
    /// of element secondary as unsigned decimal numbers. Everything inside the try, including both
    /// "not found" exceptions, a missing element and a ulong.Parse error, is rethrown as a
    /// GardalorException wrapping the original; a GetInfo failure throws HaspException before that.
    /// </summary>
    public static Constants ReadLicense()
    {
        string scopeXml = null;
        HaspStatus status = Hasp.GetInfo("<haspscope/>", "<haspformat/>", VENDOR_KEY, ref scopeXml);
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException("GetInfo returned = " + status.ToString() + ".");
        }
        Constants constants = null;
        try
        {
            dynamic root = DynamicXmlParser.CreateFromString(scopeXml, false);
            string productCodeText = root.product["ю"];
            if (productCodeText != null)
            {
                string secondaryIdText = root.secondary["ь"];
                if (secondaryIdText != null)
                {
                    ulong productCode = ulong.Parse(productCodeText);
                    ulong secondaryId = ulong.Parse(secondaryIdText);
                    constants = new Constants(productCode, secondaryId);
                }
                else
                    throw new GardalorException("License description not found");
            }
            else
                throw new GardalorException("BinaryReleaseModule system identifier is null");
        }
        catch (Exception ex)
        {
            throw new GardalorException("LicenseManager setLicConfigurations error", ex);
        }
        return constants;
    }
    /// <summary>
    /// The scope picks the feature: product code 42 yields feature id = "42" on the localhost
    /// license manager, while the object passed to the constructor is always feature 1. The caller
    /// owns the logged-in handle and must log it out.
    /// </summary>
    static Hasp GetCurrentHasp(ulong productCode_)
    {
        HaspFeature feature = HaspFeature.FromFeature(1);
        string scope = @"<haspscope>
	<license_manager hostname = ""localhost""/>
	<feature id = """ + productCode_ + @"""/>
</haspscope>";
        Hasp hasp_ = new Hasp(feature);
        HaspStatus status = hasp_.Login(VENDOR_KEY, scope);
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException("Login returned = " + status.ToString() + ".");
        }
        return hasp_;
    }
    /// <summary>
    /// The unsigned data is a 16-byte header, blockCount 64-byte blocks and a 256-byte tail; each
    /// block is decoded to 60 bytes. Example: 1552 unsigned bytes give (1552 - 272) / 64 = 20
    /// blocks and a 16 + 1200 + 256 = 1472-byte result.
    /// </summary>
    public static byte[] ReadLicenseBlob(ulong productCode)
    {
        byte[] signed = ReadSignature(productCode);
        byte[] unsigned = Unsign(signed);
        int blockCount = (unsigned.Length - 16 - 256) / 64;
        byte[] result = new byte[16 + 60 * blockCount + 256];
        Buffer.BlockCopy(unsigned, 0, result, 0, 16);
        for (int i = 0; i < blockCount; i++)
        {
            int blockSize = 64;
            byte[] block = new byte[blockSize];
            Buffer.BlockCopy(unsigned, 16 + blockSize * i, block, 0, blockSize);
            CryptoHelper.DecodeBlock(block).CopyTo(result, 16 + i * 60);
        }
        Buffer.BlockCopy(unsigned, 16 + 64 * blockCount, result, 16 + 60 * blockCount, 256);
        return result;
    }
    /// <summary>
    /// Keeps the header, signItemCount blocks and the 256-byte tail and drops any bytes after them;
    /// a count of 20 keeps the first 1552 bytes.
    /// </summary>
    static byte[] Unsign(byte[] signed)
    {
        int signItemCount = GetSignItemCount(signed);
        int unsignedLength = 16 + 64 * signItemCount + 256;
        byte[] newData = new byte[unsignedLength];
        Buffer.BlockCopy(signed, 0, newData, 0, unsignedLength);
        return newData;
    }
    /// <summary>
    /// Tries i from 19 up to the number of whole 64-byte slots left after removing 272 bytes,
    /// testing the 64-byte window that starts at 208 + 64 * i; the first all-zero window makes i -
    /// 1 the block count. Example: i = 19 tests bytes 1424 to 1487. With no zero window it throws.
    /// </summary>
    static int GetSignItemCount(byte[] data)
    {
        byte[] check_zero_bytes = new byte[64];
        int numRetrives = (data.Length - 16 - 256) / 64;
        int i = 19;
        for (; i <= numRetrives; i++)
        {
            Buffer.BlockCopy(data, 16 + 64 * i + 256 - 64, check_zero_bytes, 0, 64);
            if (Array.TrueForAll(check_zero_bytes, (x) => x == 0))
            {
                return i - 1;
            }
        }
        throw new HaspException("Signature end not found");
    }
    static byte[] ReadSignature(ulong productCode)
    {
        // Login, size query and read share one session; the finally block logs out even when a
        // status check throws.
        Hasp hasp_ = GetCurrentHasp(productCode);
        try
        {
            HaspFile file = hasp_.GetFile(HaspFileId.ReadOnly);
            int file_size = 0;
            HaspStatus status = file.FileSize(ref file_size);
            if (status != HaspStatus.StatusOk)
            {
                throw new HaspException("FileSize returned = " + status.ToString() + ".");
            }
            byte[] result = new byte[file_size];
            status = file.Read(result, 0, file_size);
            if (status != HaspStatus.StatusOk)
            {
                throw new HaspException("Read returned = " + status.ToString() + ".");
            }
            return result;
        }
        finally
        {
            Logout(hasp_);
        }
    }
    static void Logout(Hasp hasp)
    {
        hasp.Logout();
    }
    /// <summary>
    /// Takes an untyped handle; null is ignored, and an object that is not a Hasp fails at the
    /// cast.
    /// </summary>
    public static void ReleaseHasp(object hasp)
    {
        if (hasp == null) return;
        Logout((Hasp)hasp);
    }
    public static Hasp AcquireHasp()
    {
        // ReadLicense throws on key errors rather than returning zeros; a product code of 0
        // returns null without taking the lock.
        ulong productCode = ReadLicense().productCode;
        if (productCode == 0)
            return null;
        ulong secondaryId = ReadLicense().SecondaryId;
        IMcLogger logger = ErrorLogger.GetDefaultLogger();
        logger.LogInfo(String.Format("GetConstants productCode = {0} oldProductCode = {1}", productCode, secondaryId));
        bool createdMutexSuccessfully = false;
        try
        {
            // The mutex name is per product, e.g. "HaspLock_42", so it is visible to other
            // processes; createdNew is false when another one already made it. Once hasp_lock_ is
            // set, later calls count as created.
            if (hasp_lock_ == null)
            {
                hasp_lock_ = new Mutex(false, "HaspLock_" + productCode.ToString(), out createdMutexSuccessfully);
            }
            else
            {
                createdMutexSuccessfully = true;
            }

            if (!createdMutexSuccessfully)
            {
                // Retries up to 30 times about a second apart, disposing the previous handle
                // first, and stops as soon as this process creates the mutex.
                int count = 0;
                while (count < 30)
                {
                    if (hasp_lock_ != null)
                        hasp_lock_.Dispose();
                    Gardalor.Util.ThreadUtils.SleepSmart(1000);
                    hasp_lock_ = new Mutex(false, "HaspLock_" + productCode.ToString(), out createdMutexSuccessfully);
                    if (hasp_lock_ != null & createdMutexSuccessfully)
                        break;
                    count++;
                }
            }
        }
        catch (Exception)
        {
            // Any exception while creating the mutex counts as a failed lock, so the method
            // returns null instead of throwing.
            createdMutexSuccessfully = false;
        }
        if (createdMutexSuccessfully)
            return GetCurrentHasp(productCode);
        logger.LogInfo(String.Format("Failed to aquire lock!"));
        return null;
    }

    public static ulong ReadStoredCounter()
    {
        // Returns 0 when the counter file is absent; otherwise BinaryReader takes the first 8
        // bytes as a little-endian UInt64 and throws if fewer exist.
        if (!FileStore.Exists(AppInfo.GetCounterPath()))
            return 0;
        using (MemoryStream readStream = new MemoryStream(FileStore.ReadAllBytes(AppInfo.GetCounterPath())))
        using (BinaryReader br = new BinaryReader(readStream))
        {
            return br.ReadUInt64();
        }
    }
    public static Constants ReadLicenseSafe()
    {
        // Never lets a ReadLicense exception escape: it is logged and Constants(0, 0) is returned.
        Constants constants = null;
        try
        {
            constants = ReadLicense();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "Error HASP key reading ");
            constants = new Constants(0, 0);
        }
        return constants;
    }
    static bool CheckEncrypt(Hasp hasp_)
    {
        HaspStatus haspStatus;
        byte[] bytes = new byte[16];
        haspStatus = hasp_.Encrypt(bytes);
        if (DateTimeHasher.FirstFlag && haspStatus != HaspStatus.StatusOk)
        {
            ErrorLogger.GetLogger("Hasp").LogInfo("HaspCheckEncrypt failed hs=" + haspStatus.ToString());
        }
        return haspStatus == HaspStatus.StatusOk;
    }
    public static Hasp EnsureLoggedIn(Hasp hasp)
    {
        // Null means no session yet, so one is opened for the licensed product code; an existing
        // handle is returned unchanged only if the encrypt probe succeeds, else this throws.
        if (hasp == null)
        {
            if (DateTimeHasher.FirstFlag)
            {
                ErrorLogger.GetLogger("Hasp").LogInfo(String.Format("HASP развернут, загружаем параметры лицензии"));
            }
            return GetCurrentHasp(ReadLicense().productCode);
        }
        else
        if (CheckEncrypt(hasp))
        {
            return hasp;
        }
        else
            throw new GardalorException("Hasp key check failed");
    }

    /// <summary>
    /// For each of FrameHelper.GetCount() records, takes 60 bytes at offset 24 + i * 312 of
    /// FrameHelper.GetData() and counts their set bits, giving 0 to 480. Example: record 2 starts
    /// at byte 648; if all 60 bytes are 0x03 its count is 120.
    /// </summary>
    public static IEnumerable<int> GetUserNumberList()
    {
        List<int> resultNumberList = new List<int>();
        byte[] data = FrameHelper.GetData();
        for (int i = 0; i < FrameHelper.GetCount(); i++)
        {
            int sum = 0;
            byte[] local_data = new byte[60];
            Buffer.BlockCopy(data, 24 + i * 312, local_data, 0, 60);
            for (int j = 0; j < 60; j++)
            {
                for (int k = 0; k < 8; k++)
                {
                    sum = sum + (((local_data[j]) >> k) & 0x1);
                }
            }
            resultNumberList.Add(sum);
        }
        return resultNumberList;
    }
}
