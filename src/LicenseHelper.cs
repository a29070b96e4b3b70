/*
 * Wraps a HASP dongle through the Aladdin.HASP library, using a developer code that the static
 * constructor decrypts once. It reads the key's info XML to get a product id and an enterprise id,
 * logs into that license, and reads and repacks the license records in the key's read-only file.
 * It also encrypts or decrypts buffers with a logged-in session and counts set bits in stored
 * records. AcquireDongle shares a global named mutex per license and device, kept in the static
 * _mutex, and logs in only when this process created that mutex. Every Login must be paired with a
 * Logout, either in ReadFromHASPFile's finally block or through ReleaseDongle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Aladdin.HASP;
using Gardalor;
using Gardalor.Util;

public static class LicenseHelper
{
    #region Private members

    /// <summary>
    /// Vendor code passed to every GetInfo and Login call; it is decrypted from GetInfoEncrOptions
    /// once, so the ciphertext must be assigned before the decrypt in the static constructor.
    /// </summary>
    private static readonly string DefaultDeveloperCode;
    private static readonly string GetInfoEncrOptions;
    /// <summary>
    /// Stays set after AcquireDongle creates it; while it is non-null, later AcquireDongle calls
    /// skip mutex creation and count as permitted.
    /// </summary>
    private static Mutex _mutex;
    #endregion

    static LicenseHelper()
    {
        GetInfoEncrOptions = "<encrypted-developer-code>";
        _mutex = null;
        DefaultDeveloperCode = LicenseCipher.Decrypt(GetInfoEncrOptions);
    }

    #region Hasp methods

    /// <summary>
    /// Залогиниться в ключ HASP и получить информацию о лицензиях
    /// </summary>
    public static string GetLicenseInfo()
    {
        string outxml = null;
        // The key info XML comes back through outxml; any non-OK status is thrown with only the
        // status name as its message.
        var status = Hasp.GetInfo(Constants.HaspScope, Constants.HaspLicense, DefaultDeveloperCode, ref outxml);
        if (status != HaspStatus.StatusOk) throw new HaspException(status.ToString());

        return outxml;
    }

    /// <summary>
    /// Залогиниться в ключе HASP и запросить обновление информации о лицензиях
    /// </summary>
    /// <param name="encryptedInfo">Обновленная информация о лицензиях</param>
    public static void ApplyUpdate(string encryptedInfo)
    {
        string infoUpdateResult = null;
        // The key's result text is logged only after a successful update.
        var status = Hasp.Update(encryptedInfo, ref infoUpdateResult);
        if (status != HaspStatus.StatusOk) throw new HaspException("Updating Hasp error, status: " + status);
        ExceptionLogger.GetLogger().LogInfo("Hasp updated. Upd result: " + infoUpdateResult);
    }

    /// <summary>
    /// Parses KeyInfo via HASP
    /// </summary>
    public static LicenseIdentity ParseLicenseRecord()
    {
        string outxml = null;
        var status = Hasp.GetInfo(Constants.HaspScope, Constants.HaspLicense, DefaultDeveloperCode, ref outxml);
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException("Getting KeyInfo returned " + status + ", make sure you attached HASP key");
        }

        try
        {
            // Any failure while parsing, including a missing section or a value that is not a
            // number, is rethrown as a GardalorException with the cause attached.
            dynamic xdoc = DynamicXmlParser.CreateFromString(outxml, false);

            // The first value becomes ProductId and the second EnterpriseId in LicenseIdentity.
            string count = xdoc.license["userdefined"];
            if (count == null) throw new GardalorException("haspscope section is missing in HASP xml");

            string capi = xdoc.license["userdefined2"];
            if (capi == null) throw new GardalorException("haspscope section is missing in HASP xml");

            var keyInfo = new LicenseIdentity(ulong.Parse(count), ulong.Parse(capi));

            return keyInfo;
        }
        catch (Exception ex)
        {
            throw new GardalorException("Parsing hasp xml error.", ex);
        }
    }

    private static Hasp Login(ulong licenseId)
    {
        // Logs into feature 1, limited by a scope naming one license; for licenseId 42 the scope
        // is <haspscope><license id="42" /></haspscope>.
        var feature = HaspFeature.FromFeature(1);
        string scope = $"<haspscope><license id=\"{licenseId}\" /></haspscope>";
        var hasp = new Hasp(feature);
        var status = hasp.Login(DefaultDeveloperCode, scope);
        if (status != HaspStatus.StatusOk)
        {
            throw new HaspException("Login with vendorCode returned " + status + ", vendor code rejected");
        }

        // The caller owns this session and must log it out.
        return hasp;
    }

    /// <summary>
    /// Read license from HASPfile
    /// </summary>
    /// <param name="licenseId"></param>
    public static byte[] AssembleLicensePayload(ulong licenseId)
    {
        // File layout: a 16-byte header, stored records of 64 bytes each, then a 256-byte trailer;
        // output records take 60 bytes each.
        int headerLength = 16;
        int storedLicenseLength = 64;
        int licenseLength = 60;
        int dummyCheckLength = 256;
        byte[] licenses = LoadLicense(ReadFromHASPFile(licenseId));
        // LoadLicense returns 16 + 64*n + 256 bytes, so count equals n; for n = 20 the input is
        // 1552 bytes and the output is 16 + 1200 + 256 = 1472 bytes.
        int count = (licenses.Length - headerLength - dummyCheckLength) / storedLicenseLength;
        var result = new byte[headerLength + licenseLength * count + dummyCheckLength];

        Buffer.BlockCopy(licenses, 0, result, 0, headerLength);

        for (int i = 0; i < count; i++)
        {
            int length = storedLicenseLength;
            var license = new byte[length];

            Buffer.BlockCopy(licenses, headerLength + length * i, license, 0, length);

            var encryptedLicense = LicenseCipher.EncryptRecord(license);
            // Each encrypted record goes into its own slot, placed 60 bytes apart after the
            // header.
            encryptedLicense.CopyTo(result, headerLength + i * licenseLength);
        }

        // The trailer is copied last, from just after the final stored record to just after the
        // final output slot.
        Buffer.BlockCopy(licenses, headerLength + storedLicenseLength * count, result, headerLength + licenseLength * count, dummyCheckLength);
        return result;
    }

    private static byte[] LoadLicense(byte[] data)
    {
        int currentLicense = GetCurrentLicenseNumber(data);
        // Keeps the header, the counted 64-byte records and the 256-byte trailer, and drops the
        // rest; BlockCopy throws if data is shorter than this.
        int length = 16 + 64 * currentLicense + 256;

        var result = new byte[length];
        Buffer.BlockCopy(data, 0, result, 0, length);
        return result;
    }

    private static int GetCurrentLicenseNumber(byte[] data)
    {
        const int FirstLicenseSlot = 19;
        // Number of 64-byte slots between the header and the trailer; a 1552-byte file gives (1552
        // - 272) / 64 = 20.
        int available = (data.Length - 16 - 256) / 64;

        for (int licenceNumber = FirstLicenseSlot; licenceNumber <= available; licenceNumber++)
        {
            var zeroLicense = new byte[64];

            // For licenceNumber n this reads 64 bytes at offset 208 + 64n; for n = 19 that is
            // offset 1424.
            Buffer.BlockCopy(data, 16 + (64 * licenceNumber) + 256 - 64, zeroLicense, 0, 64);

            // The first all-zero block ends the search, and the result is one less than n, so it
            // is never below 18.
            if (Array.TrueForAll(zeroLicense, value => value == 0)) return (licenceNumber - 1);
        }

        throw new HaspException("No license data on HASP");
    }

    private static byte[] ReadFromHASPFile(ulong licenseId)
    {
        var hasp = Login(licenseId);
        try
        {
            // The file size is queried first so the whole file can be read in one call.
            var file = hasp.GetFile(HaspFileId.ReadOnly);
            int size = 0;
            var status = file.FileSize(ref size);
            if (status != HaspStatus.StatusOk) throw new HaspException("Error in HASP file: " + status + ", reading size");

            var buffer = new byte[size];
            status = file.Read(buffer, 0, size);
            if (status != HaspStatus.StatusOk) throw new HaspException("Error in HASP file: " + status + ", reading data");

            return buffer;
        }
        finally
        {
            // Runs whether the read succeeds or throws, so the key session is never left open
            // here.
            Logout(hasp);
        }
    }

    private static void Logout(Hasp hasp)
    {
        hasp.Logout();
    }

    /// <summary>
    /// Разлогиниться из ключа HASP
    /// </summary>
    /// <param name="hasp"></param>
    public static void ReleaseDongle(object hasp)
    {
        // Accepts null so AcquireDongle's null result can be passed straight in; any non-Hasp
        // object fails at the cast.
        if (hasp == null) return;
        Logout((Hasp)hasp);
    }

    /// <summary>
    /// Залогиниться в ключе HASP с учетом параллельных процессов
    /// </summary>
    public static Hasp AcquireDongle()
    {
        // Each ParseLicenseRecord call is a separate GetInfo query. Product id 0 means there is no
        // license and returns before any mutex work.
        ulong licenseId = ParseLicenseRecord().ProductId;

        if (licenseId == 0)
        {
            return null;
        }

        ulong entId = ParseLicenseRecord().EnterpriseId;
        var logger = ExceptionLogger.GetLogger();
        logger.LogInfo(string.Format(Messages.HaspMsgAuth, licenseId, entId));

        var deviceId = AppPaths.GetDeviceId() ?? string.Empty;
        // With dashes removed, the mutex name becomes Global\RsLicenseFeatures, then the license
        // id, then the device id.
        deviceId = deviceId.Replace("-", string.Empty);

        bool createdNew = false;
        try
        {
            if (_mutex == null)
            {
                // The Global\ prefix shares the name across sessions; createdNew is false when
                // another handle to this name already exists.
                _mutex = new Mutex(false, @"Global\RsLicenseFeatures" + licenseId + deviceId, out createdNew);

                if (!createdNew)
                {
                    // Up to 30 retries: this process's handle is disposed so it does not keep the
                    // name alive, then recreated after SleepSmart(1000); the loop stops once
                    // creation reports a new mutex.
                    for (int i = 0; i < 30; i++)
                    {
                        if (_mutex != null)
                        {
                            _mutex.Dispose();
                        }

                        ThreadUtils.SleepSmart(1000);
                        _mutex = new Mutex(false, @"Global\RsLicenseFeatures" + licenseId + deviceId, out createdNew);
                        if (_mutex != null && createdNew) break;
                    }
                }
            }
            else
            {
                // A mutex this process already holds counts as permission to log in.
                createdNew = true;
            }
        }
        catch (Exception)
        {
            // Any exception while creating the mutex is treated as not permitted.
            createdNew = false;
        }

        if (createdNew)
        {
            // Only the mutex creator logs in; everyone else gets the logged message and null.
            return Login(licenseId);
        }

        logger.LogInfo(string.Format(Messages.HaspMsgHaspNotFound));
        return null;
    }

    /// <summary>
    /// Зашифровать подготовленную лицензию (включает в себя ID, permissions etc) с помощью dev key
    /// </summary>
    /// <param name="license">Расшифрованные данные лицензии</param>
    public static bool TryEncrypt(Hasp hasp, int licenseId, byte[] license, long ticks)
    {
        // Encrypts the buffer in place. Failure returns false and is logged only when
        // TicksHasher.PrimaryFlag is set.
        var status = hasp.Encrypt(license);
        if (status != HaspStatus.StatusOk)
        {
            if (TicksHasher.PrimaryFlag)
            {
                ExceptionLogger.GetLogger(Messages.HaspError).LogInfo("SaveLicense error: " + status);
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Расшифровать код лицензии полученный сервером или клиентом
    /// </summary>
    /// <param name="license">Зашифрованный код лицензии</param>
    public static bool TryDecrypt(Hasp hasp, int licenseId, byte[] license, long ticks)
    {
        // Decrypts the buffer in place, with the same false return and flag-gated logging as
        // TryEncrypt.
        var status = hasp.Decrypt(license);
        if (status != HaspStatus.StatusOk)
        {
            if (TicksHasher.PrimaryFlag)
            {
                ExceptionLogger.GetLogger(Messages.HaspError).LogInfo("CheckLicense error: " + status);
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Читает сохраненный ID лицензии
    /// </summary>
    public static ulong ReadStoredId()
    {
        // With no stored file the id is 0. Otherwise the first 8 bytes are read as an unsigned
        // 64-bit value, and a shorter file throws EndOfStreamException.
        if (!ByteStreamHelper.FileExists(AppPaths.GetLicenseIdPath()))
        {
            return 0;
        }

        using (var stream = new MemoryStream(ByteStreamHelper.ReadAllBytes(AppPaths.GetLicenseIdPath())))
        using (var reader = new BinaryReader(stream))
        {
            return reader.ReadUInt64();
        }
    }

    /// <summary>
    /// Возвращает ID лицензии IP-сервера
    /// </summary>
    public static LicenseIdentity GetLicenseIdentity()
    {
        // Unlike ParseLicenseRecord this never throws; failures are logged and return (0, 0), and
        // product id 0 is the value AcquireDongle treats as no license.
        try
        {
            return ParseLicenseRecord();
        }
        catch (Exception ex)
        {
            ExceptionLogger.LogException(ex, "GetHaspId Error");
            return new LicenseIdentity(0, 0);
        }
    }

    /// <summary>
    /// Returns one count per stored record: the set bits in the 60-byte block at offset 24 + 312i.
    /// A block starting 0x03, 0xFF with the rest zero gives 2 + 8 = 10.
    /// </summary>
    public static IEnumerable<int> EnumerateBits()
    {
        var res = new List<int>();

        var encrCode = LicenseStorage.ReadData();

        for (int i = 0; i < LicenseStorage.GetRecordCount(); i++)
        {
            var buffer = new byte[60];
            Buffer.BlockCopy(encrCode, 24 + i * 312, buffer, 0, 60);

            int sum = 0;
            for (int j = 0; j < 60; j++)
            {
                for (int p = 0; p < 8; p++)
                {
                    int val = (buffer[j] >> p) & 1;
                    sum += val;
                }
            }

            res.Add(sum);
        }
        return res;
    }

    #endregion Hasp methods

    #region HASP get info methods

    private static bool CheckValidKeysHasp(Hasp hasp)
    {
        // A zero-filled 16-byte probe; only the status is used and the encrypted bytes are
        // discarded.
        var code = new byte[16];
        var status = hasp.Encrypt(code);
        if (TicksHasher.PrimaryFlag)
        {
            ExceptionLogger.GetLogger(string.Empty).LogInfo("CheckValidKeysHasp: " + status);
        }

        return status == HaspStatus.StatusOk;
    }

    /// <summary>
    /// Returns the given session if the probe encrypt succeeds; otherwise it returns a new Login
    /// for the key's product id. Null input throws.
    /// </summary>
    public static Hasp EnsureDongleSession(Hasp hasp)
    {
        if (hasp == null)
        {
            throw new GardalorException("HASP не найден");
        }

        if (!CheckValidKeysHasp(hasp))
        {
            if (TicksHasher.PrimaryFlag)
            {
                ExceptionLogger.GetLogger(string.Empty).LogInfo("keys on HASP are invalid, building all information: ");
            }

            return Login(ParseLicenseRecord().ProductId);
        }

        return hasp;
    }

    #endregion HASP get info methods

    /// <summary>
    /// Pair of ids parsed from the key info; (0, 0) is what GetLicenseIdentity returns on failure.
    /// </summary>
    public class LicenseIdentity
    {
        public readonly ulong ProductId;
        public readonly ulong EnterpriseId;

        public LicenseIdentity(ulong productId, ulong enterpriseId)
        {
            ProductId = productId;
            EnterpriseId = enterpriseId;
        }
    }
}
