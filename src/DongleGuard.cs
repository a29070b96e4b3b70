/*
 * Checks for a hardware protection key through the GrdApi library and reads signed data from the
 * loader hash file. That file starts with a 4-byte number and then holds fixed 432-byte blocks.
 * Each block carries three 20-byte codes followed by three 40-byte signatures, which are checked
 * against the key. TryOpenDongle opens one key by product number, and GetDongleIds lists every key
 * it can find. Both go through open_handle, which starts the library once per process and caches
 * the result. The static mutex and the cached startup status are shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Gardalor;
using Gardalor.Util;
using Guardant;

public class DongleGuard
{
    private static bool use_mutex = false;
    /// <summary>
    /// Byte offset where the signatures start inside a block, just past the three 20-byte codes.
    /// </summary>
    private const int vendorCodesSize = 60;
    /// <summary>
    /// Length in bytes of each signature.
    /// </summary>
    private const int vendorCodeSize = 40;
    private static Gardalor.IMcLogger logger;
    private static readonly object locker = new object();
    /// <summary>
    /// Holds the GrdStartup status from the first call and is reused for all later calls, whether
    /// that first call succeeded or failed.
    /// </summary>
    private static GrdE? result_for_open_handle;
    /// <summary>
    /// Kept across calls, so once it is set, later TryOpenDongle calls treat the mutex as already
    /// created.
    /// </summary>
    private static Mutex mutex;




    #region "static constructor"

    /// Инициализирует поля, которые требуют вычислений.
    static DongleGuard()
    {
        mutex = null;
        logger = LoggerFactory.GetLogger();
    }
    #endregion




    #region "public methods"

    public static uint ReadStoredVersion()
    {
        FileInfo file = null;
        // Only the FileInfo is built under the file lock. The content is read later, without the
        // lock.
        ByteBufferHelper.WithFileLock(AppPaths.GetLoaderHashFilePath(), () => { file = new FileInfo(AppPaths.GetLoaderHashFilePath()); });

        if (file == null || !file.Exists)
        {
            logger.LogInfo(string.Format("Не найден файл с вычисленным md5"));

            return 0;
        }
        logger.LogInfo(string.Format("длинна файла= {0}", file.Length));

        logger.LogInfo(string.Format("md5= {0}", MD5Helper.MD5HashFromFile(file.FullName)));

        using (var md5File = new MemoryStream(ByteValidator.ReadAll(AppPaths.GetLoaderHashFilePath())))
        using (var reader = new BinaryReader(md5File))
        {
            // BinaryReader reads little-endian, so the result is the file's first four bytes in
            // that order. A file shorter than four bytes makes this throw.
            return reader.ReadUInt32();
        }
    }

    /// <summary>
    /// Puts 180 bytes of block num into codes and returns the file's leading number. It returns 0
    /// and leaves codes unchanged if the file is missing or too short.
    /// </summary>
    private static uint read_vendor_codes(ref byte[] codes, int num)
    {
        FileInfo file = null;
        ByteBufferHelper.WithFileLock(AppPaths.GetLoaderHashFilePath(), () => { file = new FileInfo(AppPaths.GetLoaderHashFilePath()); });

        if (file == null || !file.Exists)
        {
            return 0;
        }

        // The file must hold the header plus blocks 0 through num. For example, num = 1 needs at
        // least 4 + 864 = 868 bytes.
        if (file.Length < 4 + (432 * (num + 1)))
        {
            return 0;
        }

        using (var md5File = new MemoryStream(ByteValidator.ReadAll(AppPaths.GetLoaderHashFilePath())))
        using (var reader = new BinaryReader(md5File))
        {
            var result = reader.ReadUInt32();

            // With num = 1, the block starts at byte 436.
            md5File.Seek(4 + (432 * num), SeekOrigin.Begin);

            codes = new byte[180];

            md5File.Read(codes, 0, codes.Length);

            return result;
        }
    }

    /// <summary>
    /// отключение
    /// </summary>
    public static void ReleaseHandle(Handle h, bool empty)
    {
        GrdApi.GrdLogout(h);
        GrdApi.GrdCloseHandle(h);

        if (empty)
        {
            GrdApi.GrdCleanup();
        }
    }

    /// <summary>
    /// Создает глобальный мьютекс. Можно проверять был ли он создан.
    /// </summary>
    public static bool TryOpenDongle(uint product_number, ref Handle hg)
    {
        var path = AppPaths.GetMyPath() ?? string.Empty;
        // Backslashes are stripped from the path because the mutex name is built from it.
        path = path.Replace(@"\", string.Empty);
        var mut_create = false;

        try
        {
            if (mutex != null)
            {
                mut_create = true;
            }
            else
            {
                mutex = new Mutex(false, "ELMELIN.ServerCore" + product_number.ToString("x") + path, out mut_create);
                if (!mut_create)
                {
                    var count = 0;

                    while (count < 30)
                    {
                        if (mutex != null)
                        {
                            mutex.Dispose();
                        }

                        Gardalor.Util.ThreadUtils.SleepSmart(1000);

                        mutex = new Mutex(false, "ELMELIN.ServerCore" + product_number.ToString("X") + path, out mut_create);
                        if (mutex != null & mut_create)
                        {
                            break;
                        }

                        count++;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any exception counts as not having the mutex.
            mut_create = false;
        }

        if (!mut_create)
        {
            logger.LogInfo(string.Format("Нет подключения к ключу"));
            return false;
        }

        var address = hg.Address;
        if (address.ToString() == "00000000")
        {
            if (open_handle() != GrdE.OK)
            {
                return false;
            }
        }

        hg = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);

        address = hg.Address;
        if (address.ToString() == "00000000")
        {
            return false;
        }

        if (GrdApi.GrdSetAccessCodes(hg, 0xabababab, 0x0ccdf02) != GrdE.OK)
        {
            ReleaseHandle(hg, false);
            return false;
        }

        if (GrdApi.GrdSetFindMode(hg, GrdFMR.Local, GrdFM.ID, 0, product_number, 0, 0, 0, GrdDT.Win, GrdFMM.ALL, GrdFMI.USB) != GrdE.OK)
        {
            ReleaseHandle(hg, false);
            return false;
        }

        uint id = 0;
        FindInfo fi_rems;
        var findStatus = GrdApi.GrdFind(hg, GrdF.First, out id, out fi_rems);
        logger.LogInfo(string.Format(@"id_product= \t{0}", id.ToString("X")));
        if (findStatus != GrdE.OK)
        {
            ReleaseHandle(hg, false);
            return false;
        }

        // A key was found, but it must carry exactly the requested product number.
        if (product_number != id)
        {
            ReleaseHandle(hg, false);
            return false;
        }

        if (GrdApi.GrdLogin(hg, GrdLM.PerProcess) != GrdE.OK)
        {
            ReleaseHandle(hg, false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the ids of all keys found, or an empty list if startup, handle creation or setup
    /// fails.
    /// </summary>
    public static List<uint> GetDongleIds()
    {
        var result = new List<uint>();

        if (open_handle() != GrdE.OK)
            return result;

        var handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);

        var address = handle.Address;
        if (address.ToString() == "00000000")
            return result;

        var s = GrdApi.GrdSetAccessCodes(handle, 0xabababab, 0x0ccdf02);
        if (s != GrdE.OK)
        {
            ReleaseHandle(handle, false);
            return result;
        }

        s = GrdApi.GrdSetFindMode(handle, GrdFMR.Local, 0, 0, 0, 0, 0, 0, GrdDT.Win, GrdFMM.ALL, GrdFMI.USB);
        if (s != GrdE.OK)
        {
            ReleaseHandle(handle, false);
            return result;
        }

        var first = true;

        // Calls GrdFind with First and then Next until it returns something other than OK. That
        // ends the listing, releases the handle and returns the ids collected so far.
        while (true)
        {
            var findMode = first ? GrdF.First : GrdF.Next;
            first = false;

            uint id;
            FindInfo frems;
            var res = GrdApi.GrdFind(handle, findMode, out id, out frems);
            if (res != GrdE.OK)
            {
                ReleaseHandle(handle, false);
                return result;
            }

            result.Add(id);
        }
    }

    private static GrdE open_handle()
    {
        GrdE result;

        lock (locker)
        {
            if (!result_for_open_handle.HasValue)
                result_for_open_handle = GrdApi.GrdStartup(GrdFMR.Local);

            result = result_for_open_handle.Value;
        }

        return result;
    }

    /// <summary>
    /// Verifies the three code/signature pairs of block N with key hg. It returns the total count
    /// of set bits across the three codes only when all three verify. Otherwise it returns 0 and
    /// sets ok to false.
    /// </summary>
    public static int VerifySignedBlock(Handle hg, int N, out bool ok)
    {
        ok = true;

        byte[] file = null;
        try
        {
            // Read errors are swallowed. A missing block is caught by the null check below.
            read_vendor_codes(ref file, N);
        }
        catch
        {
        }

        if (file == null || file.Length < 180)
        {
            ok = false;

            return 0;
        }

        var vendorCodes = file;
        var key = Encoding.ASCII.GetBytes("ELMELIN.Loader");

        var _checker = 0;
        var valid = 0;

        for (var i = 0; i < 3; i++)
        {
            byte[] code = new byte[20];
            byte[] sign = new byte[vendorCodeSize];
            // For i = 2, the code is bytes 40–59 and the signature is bytes 140–179.
            Array.Copy(vendorCodes, i * 20, code, 0, 20);
            Array.Copy(vendorCodes, vendorCodesSize + (i * vendorCodeSize), sign, 0, vendorCodeSize);

            var res = GrdApi.GrdVerifySign(hg, key, code, sign);

            if (res == GrdE.OK)
                valid++;
            else
                ok = false;

            for (var j = 0; j < 20; j++)
                for (var k = 0; k < 8; k++)
                    _checker += (code[j] >> k) & 1;

            // A failed signature discards the bits counted so far.
            if (res != GrdE.OK)
                _checker = 0;
        }

        // The factor is 1 when valid = 3 and 0 when valid = 2. A smaller count gives a negative
        // factor, but the check below returns 0 for any count below 3.
        _checker *= (1 - (3 - valid));

        if (valid == 3)
        {
            return _checker;
        }

        return 0;
    }

    /// <summary>
    /// Function to check the protective key presence
    /// </summary>
    public static bool IsDonglePresent(Handle hg)
    {
        return GrdApi.GrdCheck(hg) == GrdE.OK;
    }

    /// <summary>
    /// Writes the output into res. A failed GrdCrypt call is not reported to the caller. It is only
    /// logged, and only when DateTimeHasher.IsInitialized is true.
    /// </summary>
    public static void CryptWithKey(Handle hg, GrdAlgNum alg, byte[] data, GrdAM op, byte[] res)
    {
        var k = GrdApi.GrdCrypt(hg, alg, data, op, res);

        if (k != GrdE.OK)
        {
            if (DateTimeHasher.IsInitialized)
            {
                LoggerFactory.GetLogger().LogInfo("CryptWithKey error " + k);
            }
        }
    }
    #endregion




}
