/*
 * Reads a license file and works with a Guardant USB dongle through GrdApi. The license file
 * starts with a 32-bit header followed by 432-byte slots. ReadSignatureRecord takes the first 180
 * bytes of one slot, and CountVerifiedBits checks that slot's three data/signature pairs with the
 * dongle and sums the set bits of the data. TryOpenDongle uses a named mutex kept in a static
 * field to keep processes from sharing one dongle, runs the shared one-time GrdStartup through
 * EnsureStartup, then creates a handle, sets access codes and an ID search, finds and logs in.
 * Each failure after a handle is created goes through ReleaseDongle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Guardant;

public class DongleLicense
{
    /// <summary>
    /// A record holds three 20-byte data blocks at bytes 0–59, then three 40-byte signatures
    /// starting here at bytes 60–179, which is why records are 180 bytes long.
    /// </summary>
    private const int SignatureBlockOffset = 60;
    private const int SignatureLength = 40;
    private const uint DonglePublicCodePlaceholder = 0x00000000u;
    private const uint DonglePrivateReadCodePlaceholder = 0x00000000u;

    private static readonly object StartupLock = new object();
    /// <summary>
    /// Nullable so that "not started" differs from every return code. The first GrdStartup result,
    /// success or failure, is cached and returned from then on.
    /// </summary>
    private static GrdE? startupResult;
    /// <summary>
    /// Non-null means this process already created the named mutex for an earlier open, so later
    /// TryOpenDongle calls skip the wait.
    /// </summary>
    private static Mutex dongleMutex = null;
    private static Gardalor.IMcLogger logger = LoggerProvider.GetLogger();

    /// <summary>
    /// Returns the file's first four bytes as a little-endian uint, or 0 when the file is missing,
    /// so a header of 0 looks the same as no file. It also logs the file length and its MD5 hash.
    /// </summary>
    public static uint ReadLicenseFileHeader()
    {
        FileInfo fileInfo = null;
        // Only the FileInfo is built under BlobStore.ExecuteLocked; the bytes are read later,
        // outside that call.
        BlobStore.ExecuteLocked(AppPaths.GetLicenseFilePath(), delegate
        {
            fileInfo = new FileInfo(AppPaths.GetLicenseFilePath());
        });
        if (fileInfo == null)
        {
            logger.LogInfo(string.Format(Module.u<string>(4236495657u)));
            return 0u;
        }
        if (!fileInfo.Exists)
        {
            logger.LogInfo(string.Format(Module.u<string>(4236495657u)));
            return 0u;
        }
        logger.LogInfo(string.Format(Module.t<string>(3546495263u), fileInfo.Length));
        logger.LogInfo(string.Format(Module.u<string>(3935229914u), Gardalor.MD5Helper.MD5HashFromFile(fileInfo.FullName)));
        // The whole file is loaded into memory. A file shorter than 4 bytes makes ReadUInt32 throw
        // EndOfStreamException.
        MemoryStream input = new MemoryStream(BlobStore.ReadAllBytes(AppPaths.GetLicenseFilePath()));
        uint result;
        using (BinaryReader binaryReader = new BinaryReader(input))
        {
            result = binaryReader.ReadUInt32();
        }
        return result;
    }

    /// <summary>
    /// Returns the header and fills record with slot index's first 180 bytes. Returns 0 and leaves
    /// record untouched when the file is missing or too short. For index 1, the file needs at least
    /// 4 + 432*2 = 868 bytes, and the read starts at offset 436.
    /// </summary>
    private static uint ReadSignatureRecord(ref byte[] record, int index)
    {
        FileInfo fileInfo = null;
        BlobStore.ExecuteLocked(AppPaths.GetLicenseFilePath(), delegate
        {
            fileInfo = new FileInfo(AppPaths.GetLicenseFilePath());
        });
        if (fileInfo == null)
        {
            return 0u;
        }
        if (!fileInfo.Exists)
        {
            return 0u;
        }
        // The whole 432-byte slot must be present, even though only 180 of its bytes are read.
        if (fileInfo.Length < 4 + 432 * (index + 1))
        {
            return 0u;
        }
        MemoryStream input = new MemoryStream(BlobStore.ReadAllBytes(AppPaths.GetLicenseFilePath()));
        uint result;
        using (BinaryReader binaryReader = new BinaryReader(input))
        {
            uint num = binaryReader.ReadUInt32();
            input.Seek((long)(4 + 432 * index), SeekOrigin.Begin);
            record = new byte[180];
            // The length check leaves at least 432 bytes after the seek, so this read fills all
            // 180 bytes.
            input.Read(record, 0, record.Length);
            result = num;
        }
        return result;
    }

    /// <summary>
    /// Logs out, then closes the handle. With cleanup true it also calls GrdCleanup, but
    /// startupResult stays set, so EnsureStartup will not call GrdStartup again.
    /// </summary>
    public static void ReleaseDongle(Handle handle, bool cleanup)
    {
        GrdApi.GrdLogout(handle);
        GrdApi.GrdCloseHandle(handle);
        if (cleanup)
        {
            GrdApi.GrdCleanup();
        }
    }

    /// <summary>
    /// Returns true with handle logged in to the dongle whose ID equals dongleId. The mutex name
    /// joins a prefix, the formatted ID and the application directory with one substring removed,
    /// so different install folders get separate mutexes.
    /// </summary>
    public static bool TryOpenDongle(uint dongleId, ref Handle handle)
    {
        uint num = default(uint);
        IntPtr intPtr = default(IntPtr);
        string text = AppPaths.GetApplicationDirectory() ?? string.Empty;
        text = text.Replace(Module.r<string>(3892981783u), string.Empty);
        bool createdNew = false;
        try
        {
            if (dongleMutex != null)
            {
                createdNew = true;
            }
            else
            {
                dongleMutex = new Mutex(false, Module.u<string>(4098168495u) + dongleId.ToString(Module.s<string>(3603920906u)) + text, out createdNew);
                if (!createdNew)
                {
                    // Waits at most about 30 seconds, one second per try, for other processes to
                    // close the mutex. Each try disposes the old handle and recreates it, stopping
                    // once a creation is new.
                    for (int attempt = 0; attempt < 30; attempt++)
                    {
                        if (dongleMutex != null)
                        {
                            dongleMutex.Dispose();
                        }
                        Gardalor.Util.ThreadUtils.SleepSmart(1000);
                        dongleMutex = new Mutex(false, Module.t<string>(1173740932u) + dongleId.ToString(Module.s<string>(3603920906u)) + text, out createdNew);
                        if (dongleMutex != null & createdNew)
                        {
                            break;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any exception from creating the mutex counts as not acquired.
            createdNew = false;
        }
        if (!createdNew)
        {
            // A handle this process did not create is dropped, so a later open waits afresh
            // instead of counting another process's mutex as acquired.
            if (dongleMutex != null)
            {
                dongleMutex.Dispose();
                dongleMutex = null;
            }
            logger.LogInfo(string.Format(Module.v<string>(4184251584u)));
            return false;
        }
        // EnsureStartup runs only when the incoming handle's address text equals the compared
        // value; otherwise the handle is created without calling it here.
        intPtr = handle.Address;
        if (intPtr.ToString() == Module.r<string>(2549519279u))
        {
            if (EnsureStartup() != GrdE.OK)
            {
                return false;
            }
        }
        // The incoming handle is overwritten without being closed.
        handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
        intPtr = handle.Address;
        if (intPtr.ToString() == Module.s<string>(3293768491u))
        {
            return false;
        }
        if (GrdApi.GrdSetAccessCodes(handle, DonglePublicCodePlaceholder, DonglePrivateReadCodePlaceholder) != GrdE.OK)
        {
            ReleaseDongle(handle, false);
            return false;
        }
        if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, GrdFM.ID, 0u, dongleId, 0u, 0u, 0u, default(GrdDT), default(GrdFMM), GrdFMI.USB) != GrdE.OK)
        {
            ReleaseDongle(handle, false);
            return false;
        }
        // The find mode was filtered by ID, so GrdF.First returns the first matching dongle. The
        // found ID is logged before the result code is checked.
        GrdE grdE = GrdApi.GrdFind(handle, GrdF.First, out num, out FindInfo _);
        logger.LogInfo(string.Format(Module.u<string>(731609847u), num.ToString(Module.u<string>(2720825590u))));
        if (grdE != GrdE.OK)
        {
            ReleaseDongle(handle, false);
            return false;
        }
        if (dongleId != num)
        {
            ReleaseDongle(handle, false);
            return false;
        }
        // The mutex stays held in dongleMutex after a successful login.
        if (GrdApi.GrdLogin(handle, GrdLM.PerProcess) != GrdE.OK)
        {
            ReleaseDongle(handle, false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Collects the ID of each local USB dongle, searching with First and then Next until any
    /// non-OK code. An error partway through therefore ends the list instead of throwing, and setup
    /// failures return an empty list.
    /// </summary>
    public static List<uint> EnumerateDongleIds()
    {
        List<uint> list = new List<uint>();
        if (EnsureStartup() != GrdE.OK)
        {
            return list;
        }
        Handle handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
        IntPtr intPtr = handle.Address;
        if (intPtr.ToString() == Module.u<string>(218182685u))
        {
            return list;
        }
        if (GrdApi.GrdSetAccessCodes(handle, DonglePublicCodePlaceholder, DonglePrivateReadCodePlaceholder) != GrdE.OK)
        {
            ReleaseDongle(handle, false);
            return list;
        }
        if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, default(GrdFM), 0u, 0u, 0u, 0u, 0u, default(GrdDT), default(GrdFMM), GrdFMI.USB) != GrdE.OK)
        {
            ReleaseDongle(handle, false);
            return list;
        }
        bool findStarted = false;
        while (true)
        {
            GrdF grdF = findStarted ? GrdF.Next : GrdF.First;
            uint foundId;
            FindInfo findInfo;
            if (GrdApi.GrdFind(handle, grdF, out foundId, out findInfo) != GrdE.OK)
            {
                break;
            }
            list.Add(foundId);
            findStarted = true;
        }
        ReleaseDongle(handle, false);
        return list;
    }

    private static GrdE EnsureStartup()
    {
        GrdE result;
        // The lock makes concurrent first callers run GrdStartup only once.
        lock (StartupLock)
        {
            if (!startupResult.HasValue)
            {
                startupResult = GrdApi.GrdStartup(GrdFMR.Local);
            }
            result = startupResult.Value;
        }
        return result;
    }

    /// <summary>
    /// Returns the total set bits of the three 20-byte blocks when all three signatures verify,
    /// otherwise 0. isValid is false when the record is unreadable or any signature fails. Example:
    /// blocks with 80, 75 and 90 set bits, all verified, return 245; the maximum is 480.
    /// </summary>
    public static int CountVerifiedBits(Handle handle, int index, out bool isValid)
    {
        isValid = true;
        byte[] array = null;
        try
        {
            // Read exceptions are swallowed and the header value is ignored; a null record then
            // yields isValid false and 0.
            ReadSignatureRecord(ref array, index);
        }
        catch
        {
        }
        if (array == null)
        {
            isValid = false;
            return 0;
        }
        if (array.Length < 180)
        {
            isValid = false;
            return 0;
        }
        // The same byte array is passed as the first GrdVerifySign argument for all three pairs.
        byte[] sign = Module.s<byte[]>(2169123483u);
        int num = 0;
        int verifiedCount = 0;
        for (int i = 0; i < 3; i++)
        {
            byte[] array2 = new byte[20];
            byte[] array3 = new byte[SignatureLength];
            Array.Copy(array, i * 20, array2, 0, 20);
            Array.Copy(array, SignatureBlockOffset + i * SignatureLength, array3, 0, SignatureLength);
            GrdE grdE = GrdApi.GrdVerifySign(handle, sign, array2, array3);
            if (grdE != GrdE.OK)
            {
                isValid = false;
            }
            else
            {
                verifiedCount++;
            }
            for (int j = 0; j < 20; j++)
            {
                for (int k = 0; k < 8; k++)
                {
                    // Adds bit k of byte j, so each byte adds its count of set bits.
                    num += (array2[j] >> k) & 1;
                }
            }
            if (grdE != GrdE.OK)
            {
                num = 0;
            }
        }
        // With three verified pairs the factor is 1 - 0 = 1, so num is kept; any other count is
        // zeroed just below.
        num *= 1 - (3 - verifiedCount);
        if (verifiedCount != 3)
        {
            num = 0;
        }
        return num;
    }

    public static bool IsDongleConnected(Handle handle)
    {
        // Any non-OK code from GrdCheck, such as a removed dongle, gives false.
        return GrdApi.GrdCheck(handle) == GrdE.OK;
    }

    public static void EncryptWithDongle(Handle handle, GrdAlgNum messageNum, byte[] inputBuf, GrdAM cryptMode, byte[] outputBuf)
    {
        // The GrdCrypt result code is only logged, not returned or thrown, so the caller receives
        // no status for outputBuf.
        GrdE obj = GrdApi.GrdCrypt(handle, messageNum, inputBuf, cryptMode, outputBuf);
        LoggerProvider.GetLogger().LogInfo(Module.s<string>(1785439619u) + obj);
    }
}
