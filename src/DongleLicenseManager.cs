/*
 * Reads fixed-size records from a guard file and works a Guardant USB dongle through GrdApi: it
 * lists attached dongles, opens one by ID under a named cross-process mutex, checks it, runs
 * crypto on it and verifies signed blocks from a record. GrdStartup runs at most once per process,
 * and its result is cached in static state behind a lock that both TryOpenDongle and
 * EnumerateDongleIds go through. A handle from TryOpenDongle is logged in and is released with
 * CloseDongle. VerifyRecordSignature takes such a handle and reads its record through ReadRecord.
 */
using Gardalor;
using Gardalor.Util;
using Guardant;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
public class DongleLicenseManager
{
    /// <summary>
    /// Record layout: bytes 0–59 hold three 20-byte hashes and bytes 60–179 hold three 40-byte
    /// signatures (60 + 3 × 40 = 180), which matches the 180-byte buffer ReadRecord fills.
    /// </summary>
    private const int SignatureOffset = 60;

    private const int SignatureLength = 40;
    private static IMcLogger _logger;
    static readonly object _startupLock;
    /// <summary>
    /// Stays null until the first EnsureStartup call, then keeps that result, including a failure,
    /// so startup is not attempted again.
    /// </summary>
    private static GrdE? _startupResult;
    /// <summary>
    /// Once created, it is kept for the life of the process, and a non-null value makes later
    /// TryOpenDongle calls skip the mutex step and count as owning it.
    /// </summary>
    private static Mutex _instanceMutex;

    static DongleLicenseManager()
    {
        _startupLock = new object();
        _instanceMutex = null;
        _logger = ErrorLogger.GetLogger();

    }

    /// <summary>
    /// Returns the guard file's first four bytes as a little-endian uint, or 0 when the file is not
    /// present after ExecuteWithFile runs; a file shorter than four bytes makes ReadUInt32 throw.
    /// </summary>
    public static uint ReadEmbeddedHeaderUInt()
    {
        FileInfo sourceFile = null;
        _logger.LogInfo(string.Format("read guard {0}", string.Empty));
        EmbeddedResources.ExecuteWithFile(ModulePaths.GetGuardFilePath(), delegate {
            sourceFile = new FileInfo(ModulePaths.GetGuardFilePath());
        });

        if (sourceFile == null || !sourceFile.Exists)
        {
            return 0u;
        }
        _logger.LogInfo(string.Format("guard file length : {0}", sourceFile.Length));
        _logger.LogInfo(string.Format("guard file md5 : {0}", MD5Helper.MD5HashFromFile(sourceFile.FullName)));
        using (MemoryStream stream = new MemoryStream(EmbeddedResources.ReadAllBytes(ModulePaths.GetGuardFilePath())))
        {
            using (BinaryReader br = new BinaryReader(stream))
            {
                return br.ReadUInt32();
            }
        }
    }

    /// <summary>
    /// Record i starts at 4 + 432 × i, and only its first 180 bytes are read. For example, index 2
    /// seeks to 868 and needs a file of at least 4 + 432 × 3 = 1300 bytes. On a missing or short
    /// file it returns 0 and leaves record unchanged, and a real header of 0 looks the same.
    /// </summary>
    private static uint ReadRecord(ref byte[] record, int recordIndex)
    {
        FileInfo sourceFile = null;
        EmbeddedResources.ExecuteWithFile(ModulePaths.GetGuardFilePath(), delegate {
            sourceFile = new FileInfo(ModulePaths.GetGuardFilePath());
        });
        if (sourceFile == null || !sourceFile.Exists)
        {
            return 0u;
        }
        if (sourceFile.Length < 4L + 432L * (long)(recordIndex + 1))
        {
            return 0u;
        }

        using (MemoryStream stream = new MemoryStream(EmbeddedResources.ReadAllBytes(ModulePaths.GetGuardFilePath())))
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint header = reader.ReadUInt32();
                stream.Seek(4 + 432 * recordIndex, SeekOrigin.Begin);
                record = new byte[180];
                stream.Read(record, 0, record.Length);
                return header;
            }
        }
    }

    /// <summary>
    /// Logs out before closing the handle. The failure paths in this class pass cleanup false, so
    /// the library stays started and the cached startup result still matches.
    /// </summary>
    public static void CloseDongle(Guardant.Handle handle, bool cleanup)
    {
        GrdApi.GrdLogout(handle);
        GrdApi.GrdCloseHandle(handle);
        if (cleanup)
        {
            GrdApi.GrdCleanup();
        }
    }

    /// <summary>
    /// Returns true, with a logged-in handle, only when this process owns the mutex and the first
    /// local USB dongle found has exactly deviceId. The mutex name joins the hex ID with the
    /// executable path minus "zjx.exe". If the first name is taken, the retries poll a name with
    /// the second prefix up to 30 times, one second apart. Any exception counts as not owning the
    /// mutex.
    /// </summary>
    public static bool TryOpenDongle(uint deviceId, ref Guardant.Handle handle)
    {
        string modulePath = ModulePaths.GetExecutablePath() ?? string.Empty;
        modulePath = modulePath.Replace("zjx.exe", string.Empty);
        bool createdNew = false;
        try
        {
            if (_instanceMutex != null)
            {
                createdNew = true;
            }
            else
            {
                _instanceMutex = new Mutex(false, "mgp_" + deviceId.ToString("x") + modulePath, out createdNew);
                if (!createdNew)
                {
                    for (int attempt = 0; attempt < 30; attempt++)
                    {
                        if (_instanceMutex != null)
                        {
                            _instanceMutex.Dispose();
                        }
                        ThreadUtils.SleepSmart(1000);
                        _instanceMutex = new Mutex(false, "mid_" + deviceId.ToString("x") + modulePath, out createdNew);
                        if (_instanceMutex != null && createdNew)
                        {
                            break;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            createdNew = false;
        }

        if (!createdNew)
        {
            _logger.LogInfo(string.Format("this is not hardkey {0}", string.Empty));
            return false;
        }
        IntPtr currentAddress = handle.Address;
        // Startup is ensured only when the incoming handle's address is zero, and the handle is
        // replaced in the next step either way.
        if (currentAddress.ToString() == "0" && EnsureStartup() != GrdE.OK)
        {
            return false;
        }
        handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
        IntPtr handleAddress = handle.Address;
        if (handleAddress.ToString() == "0")
        {
            return false;
        }
        // From here on, every failure closes the new handle without cleanup before returning
        // false.
        if (GrdApi.GrdSetAccessCodes(handle, 2894719143u, 215940426u) != GrdE.OK)
        {
            CloseDongle(handle, cleanup: false);
            return false;
        }
        // Searches local USB devices by ID. The serial check below rejects any dongle the search
        // returns whose ID differs.
        if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, GrdFM.ID, 0u, deviceId, 0u, 0u, 0u, default(GrdDT), default(GrdFMM), GrdFMI.USB) != GrdE.OK)
        {
            CloseDongle(handle, cleanup: false);
            return false;
        }
        uint deviceSerialNumber = 0u;
        Guardant.FindInfo findInfo;
        GrdE findResult = GrdApi.GrdFind(handle, GrdF.First, out deviceSerialNumber, out findInfo);
        _logger.LogInfo(string.Format("deviceSerialNumber={0}", deviceSerialNumber.ToString("x")));
        if (findResult != GrdE.OK)
        {
            CloseDongle(handle, cleanup: false);
            return false;
        }
        if (deviceId != deviceSerialNumber)
        {
            CloseDongle(handle, cleanup: false);
            return false;
        }
        // Per-process login is the last step, so a true return means the handle is ready for
        // GrdCheck, GrdCrypt and GrdVerifySign.
        if (GrdApi.GrdLogin(handle, GrdLM.PerProcess) != GrdE.OK)
        {
            CloseDongle(handle, cleanup: false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Walks every local USB dongle with a First find and then Next finds until a find fails. It
    /// returns an empty list if startup, handle creation or search setup fails, and it closes the
    /// handle before returning.
    /// </summary>
    public static List<uint> EnumerateDongleIds()
    {
        List<uint> dongleIds = new List<uint>();
        if (EnsureStartup() != GrdE.OK)
        {
            return dongleIds;
        }
        Guardant.Handle handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
        IntPtr handleAddress = handle.Address;
        if (handleAddress.ToString() == "0")
        {
            return dongleIds;
        }
        if (GrdApi.GrdSetAccessCodes(handle, 2894719143u, 215940426u) != GrdE.OK)
        {
            CloseDongle(handle, cleanup: false);
            return dongleIds;
        }
        if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, default(GrdFM), 0u, 0u, 0u, 0u, 0u, default(GrdDT), default(GrdFMM), GrdFMI.USB) != GrdE.OK)
        {
            CloseDongle(handle, cleanup: false);
            return dongleIds;
        }
        bool isFirst = true;
        while (true)
        {
            GrdF findMode = isFirst ? GrdF.First : GrdF.Next;
            isFirst = false;
            uint dongleId;
            Guardant.FindInfo findInfo;
            if (GrdApi.GrdFind(handle, findMode, out dongleId, out findInfo) != GrdE.OK)
            {
                break;
            }
            dongleIds.Add(dongleId);
        }
        CloseDongle(handle, cleanup: false);
        return dongleIds;
    }

    /// <summary>
    /// The lock makes concurrent first callers share one GrdStartup call and all read the same
    /// cached result.
    /// </summary>
    static GrdE EnsureStartup()
    {
        lock (_startupLock)
        {
            if (!_startupResult.HasValue)
            {
                _startupResult = GrdApi.GrdStartup(GrdFMR.Local);
            }
            return _startupResult.Value;
        }
    }

    /// <summary>
    /// Returns the number of set bits across the three hashes when all three signatures verify, and
    /// 0 otherwise. isValid becomes false if any block fails or the record cannot be read. For
    /// example, hashes with 80, 81 and 79 set bits that all verify give 240.
    /// </summary>
    public static int VerifyRecordSignature(Guardant.Handle handle, int recordIndex, out bool isValid)
    {
        isValid = true;
        byte[] record = null;
        try
        {
            // Exceptions from reading are swallowed. record then stays null and the check below
            // reports it as invalid.
            ReadRecord(ref record, recordIndex);
        }
        catch
        {
        }
        if (record == null || record.Length < 180)
        {
            isValid = false;
            return 0;
        }
        // The same fixed bytes are the data argument for every block; only the hash and signature
        // differ per block.
        byte[] signedData = Encoding.UTF8.GetBytes("zjxLfo35LE");
        int bitCount = 0;
        int validCount = 0;
        for (int block = 0; block < 3; block++)
        {
            byte[] hash = new byte[20];
            byte[] signature = new byte[SignatureLength];
            System.Array.Copy(record, block * 20, hash, 0, 20);
            System.Array.Copy(record, SignatureOffset + block * SignatureLength, signature, 0, SignatureLength);
            GrdE verifyResult = GrdApi.GrdVerifySign(handle, signedData, hash, signature);
            if (verifyResult == GrdE.OK)
            {
                validCount++;
            }
            else
            {
                isValid = false;
            }
            for (int byteIndex = 0; byteIndex < 20; byteIndex++)
            {
                for (int bit = 0; bit < 8; bit++)
                {
                    // Shift binds tighter than &, so this adds bit number bit of the byte,
                    // counting from the least significant bit.
                    bitCount += hash[byteIndex] >> bit & 1;
                }
            }
            if (verifyResult != GrdE.OK)
            {
                // A failed block also discards the bits counted from earlier blocks, not just its
                // own.
                bitCount = 0;
            }
        }
        // With all three valid the factor is 1. With two valid it is 0, and with one valid it is
        // −1, which the check below then zeroes.
        bitCount *= 1 - (3 - validCount);
        if (validCount != 3)
        {
            bitCount = 0;
        }
        return bitCount;
    }

    public static bool CheckDongle(Guardant.Handle handle)
    {
        if (GrdApi.GrdCheck(handle) == GrdE.OK)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The result code is only logged, not returned, so callers cannot detect a failed call.
    /// </summary>
    public static void RunCrypto(Guardant.Handle handle, Guardant.GrdAlgNum algorithm, byte[] data, Guardant.GrdAM mode, byte[] initVector)
    {
        GrdE cryptResult = GrdApi.GrdCrypt(handle, algorithm, data, mode, initVector);
        ErrorLogger.GetLogger().LogInfo("GrdApi.GrdCrypt=" + cryptResult);
    }
}
