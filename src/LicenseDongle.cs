/*
 * Wraps a Guardant USB dongle used for licensing. It opens a handle to one dongle by ID, guarded
 * by a named system-wide mutex, lists the IDs of attached dongles, and checks signed records from
 * a local data file against the dongle. OpenDevice and EnumerateDeviceIds share one library
 * startup, which runs once per process and whose result is cached. A caller opens a device and
 * passes the handle to VerifyRecord, IsDevicePresent or EncryptWithDevice, then returns it through
 * ReleaseHandle. The data file holds a 4-byte header followed by 432-byte records, and it is read
 * whole into memory on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Guardant;

public class LicenseDongle
{
    /// <summary>
    /// Each record begins with three 20-byte hashes in bytes 0 to 59, so the three 40-byte
    /// signatures sit at offsets 60, 100 and 140 and end at byte 180.
    /// </summary>
    private const int SignatureOffset = 60;
    private const int SignatureLength = 40;
    private const uint PublicCode = 0u;
    private const uint PrivateReadCode = 0u;

    /// <summary>
    /// Guards startupResult so that concurrent first callers run GrdStartup only once.
    /// </summary>
    private static readonly object StartupLock = new object();
    private static readonly Gardalor.IMcLogger Logger = ErrorLogger.GetLogger();
    /// <summary>
    /// Null until the first EnsureStartup call, then holds that call's result, failure included, so
    /// a failed startup is never retried in this process.
    /// </summary>
    private static GrdE? startupResult;
    /// <summary>
    /// Once set, it is reused by later OpenDevice calls in the process instead of being recreated.
    /// </summary>
    private static Mutex instanceMutex;

    /// <summary>
    /// Returns the file's first four bytes as a little-endian uint, or 0 if the file is absent. A
    /// file shorter than four bytes makes ReadUInt32 throw EndOfStreamException.
    /// </summary>
    public static uint LoadHeaderValue()
    {
        FileInfo dataFile = null;
        FileStore.RunLocked(PathProvider.GetDataFilePath(), () =>
        {
            dataFile = new FileInfo(PathProvider.GetDataFilePath());
        });

        if (dataFile == null || !dataFile.Exists)
        {
            Logger.LogInfo(string.Format(Module.v<string>(46878205u), new object[0]));
            return 0u;
        }
        Logger.LogInfo(string.Format(Module.r<string>(3039540849u), new object[]
        {
            dataFile.Length
        }));
        Logger.LogInfo(string.Format(Module.s<string>(2004695965u), new object[]
        {
            Gardalor.MD5Helper.MD5HashFromFile(dataFile.FullName)
        }));
        uint result;
        using (var memoryStream = new MemoryStream(FileStore.ReadAllBytes(PathProvider.GetDataFilePath())))
        using (var binaryReader = new BinaryReader(memoryStream))
        {
            result = binaryReader.ReadUInt32();
        }
        return result;
    }

    /// <summary>
    /// Copies the first 180 bytes of record index into record and returns the header value. It
    /// returns 0 and leaves record unchanged when the file is missing or too short. Records start
    /// at byte 4, 432 bytes apart, so index 2 starts at byte 868 and needs a file of at least 4 +
    /// 432*3 = 1300 bytes.
    /// </summary>
    private static uint ReadRecord(ref byte[] record, int index)
    {
        FileInfo dataFile = null;
        FileStore.RunLocked(PathProvider.GetDataFilePath(), () =>
        {
            dataFile = new FileInfo(PathProvider.GetDataFilePath());
        });
        if (dataFile == null || !dataFile.Exists)
        {
            return 0u;
        }
        if (dataFile.Length < (long) (4 + 432 * (index + 1)))
        {
            return 0u;
        }
        uint result;
        using (var memoryStream = new MemoryStream(FileStore.ReadAllBytes(PathProvider.GetDataFilePath())))
        using (var binaryReader = new BinaryReader(memoryStream))
        {
            var num = binaryReader.ReadUInt32();
            memoryStream.Seek(4 + 432 * index, SeekOrigin.Begin);
            record = new byte[180];
            memoryStream.Read(record, 0, record.Length);
            result = num;
        }
        return result;
    }

    /// <summary>
    /// When cleanup is true, GrdCleanup is also called for the whole library; the failure paths in
    /// this class always pass false.
    /// </summary>
    public static void ReleaseHandle(Handle handle, bool cleanup)
    {
        GrdApi.GrdLogout(handle);
        GrdApi.GrdCloseHandle(handle);
        if (cleanup)
        {
            GrdApi.GrdCleanup();
        }
    }

    public static bool OpenDevice(uint deviceId, ref Handle handle)
    {
        var instanceName = PathProvider.GetInstanceName() ?? string.Empty;
        instanceName = instanceName.Replace(Module.t<string>(1514090838u), string.Empty);
        var createdNew = false;
        try
        {
            // The mutex is not initially owned, so createdNew tells whether the name was new
            // system-wide; it is false while another process keeps a mutex of that name open.
            if (instanceMutex == null)
            {
                instanceMutex = new Mutex(false, Module.v<string>(3109555771u) + deviceId.ToString(Module.s<string>(322202321u)) + instanceName, out createdNew);
            }
            else
            {
                // A mutex already created by an earlier call in this process counts as free.
                createdNew = true;
            }
            if (!createdNew)
            {
                // Retries once a second, up to 30 times, recreating the mutex until its name is
                // new, meaning the other holder has closed it.
                for (var attempt = 0; attempt < 30; attempt++)
                {
                    Gardalor.Util.ThreadUtils.SleepSmart(1000);
                    if (instanceMutex != null)
                    {
                        instanceMutex.Dispose();
                    }
                    instanceMutex = new Mutex(false, Module.u<string>(4216980128u) + deviceId.ToString(Module.v<string>(2093276504u)) + instanceName, out createdNew);
                    if (instanceMutex != null && createdNew)
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any mutex error is treated like a busy device.
            createdNew = false;
        }
        if (!createdNew)
        {
            return false;
        }
        // The handle reaches the caller through ref from here on, even if a later step fails.
        handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
        if (EnsureStartup() != GrdE.OK)
        {
            return false;
        }
        if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, GrdFM.ID, 0u, deviceId, 0u, 0u, 0u, GrdDT.Win, GrdFMM.ALL, GrdFMI.USB) != GrdE.OK)
        {
            ReleaseHandle(handle, false);
            return false;
        }
        if (GrdApi.GrdSetAccessCodes(handle, PublicCode, PrivateReadCode) != GrdE.OK)
        {
            ReleaseHandle(handle, false);
            return false;
        }
        var foundId = 0u;
        // foundId starts at 0, so the explicit search runs only for a nonzero deviceId; with 0 the
        // code goes straight to the address check and login.
        if (deviceId != foundId)
        {
            var findResult = GrdApi.GrdFind(handle, GrdF.Next, out foundId, out _);
            Logger.LogInfo(string.Format(Module.r<string>(1566538938u), foundId.ToString(Module.r<string>(1002145861u))));
            if (findResult != GrdE.OK)
            {
                ReleaseHandle(handle, false);
                return false;
            }
        }
        var address = handle.Address.ToString();
        if (address == Module.v<string>(736428889u) || address == Module.t<string>(1982860670u))
        {
            Logger.LogInfo(string.Format(Module.s<string>(1318445811u), new object[0]));
            return false;
        }
        // On success the caller owns the logged-in handle and must later pass it to ReleaseHandle.
        if (GrdApi.GrdLogin(handle, GrdLM.PerProcess) != GrdE.OK)
        {
            ReleaseHandle(handle, false);
            return false;
        }
        return true;
    }

    public static List<uint> EnumerateDeviceIds()
    {
        var list = new List<uint>();
        if (EnsureStartup() != GrdE.OK)
        {
            return list;
        }
        var handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);
        // Unlike OpenDevice, this passes default find flags and a zero ID, so the search is not
        // set up to match a single ID.
        if (GrdApi.GrdSetFindMode(handle, GrdFMR.Local, default(GrdFM), 0u, 0u, 0u, 0u, 0u, GrdDT.Win, GrdFMM.ALL, GrdFMI.USB) != GrdE.OK)
        {
            ReleaseHandle(handle, false);
            return list;
        }
        if (GrdApi.GrdSetAccessCodes(handle, PublicCode, PrivateReadCode) != GrdE.OK)
        {
            ReleaseHandle(handle, false);
            return list;
        }
        var found = false;
        while (true)
        {
            // The first call uses GrdF.First and each later one GrdF.Next; the loop ends at the
            // first non-OK result.
            var findMode = found ? GrdF.Next : GrdF.First;
            if (GrdApi.GrdFind(handle, findMode, out var id, out _) != GrdE.OK)
            {
                break;
            }
            // This address value stops the enumeration and returns the IDs found so far.
            if (handle.Address.ToString() == Module.v<string>(736428889u))
            {
                return list;
            }
            found = true;
            list.Add(id);
        }
        ReleaseHandle(handle, false);
        return list;
    }

    private static GrdE EnsureStartup()
    {
        var obj = StartupLock;
        GrdE result;
        lock (obj)
        {
            if (startupResult == null)
            {
                startupResult = new GrdE?(GrdApi.GrdStartup(GrdFMR.Local));
            }
            result = startupResult.Value;
        }
        return result;
    }

    /// <summary>
    /// Returns the number of set bits across the record's three hashes when all three signatures
    /// verify; otherwise it returns 0 and sets valid to false. An exception in ReadRecord is
    /// swallowed and shows up as a null record.
    /// </summary>
    public static int VerifyRecord(Handle handle, int recordIndex, out bool valid)
    {
        valid = true;
        byte[] record = null;
        try
        {
            ReadRecord(ref record, recordIndex);
        }
        catch
        {
        }
        if (record == null)
        {
            valid = false;
            return 0;
        }
        if (record.Length < 180)
        {
            valid = false;
            return 0;
        }
        var key = Module.u<byte[]>(2874973914u);
        var result = 0;
        var verified = 0;
        // Example: hashes with 70, 85 and 80 set bits that all verify give 235; the maximum is
        // 3*160 = 480.
        for (var i = 0; i < 3; i++)
        {
            var hash = new byte[20];
            var signature = new byte[SignatureLength];
            Array.Copy(record, i * 20, hash, 0, 20);
            Array.Copy(record, SignatureOffset + i * SignatureLength, signature, 0, SignatureLength);
            var err = GrdApi.GrdVerifySign(handle, key, hash, signature);
            if (err != GrdE.OK)
            {
                valid = false;
            }
            else
            {
                verified++;
            }
            for (var b = 0; b < 20; b++)
            {
                for (var bit = 0; bit < 8; bit++)
                {
                    result += hash[b] >> bit & 1;
                }
            }
            if (err != GrdE.OK)
            {
                result = 0;
            }
        }
        // With three verified the factor is 1 and result is kept; with fewer, the following check
        // forces 0 anyway.
        result *= 1 - (3 - verified);
        if (verified != 3)
        {
            result = 0;
        }
        return result;
    }

    public static bool IsDevicePresent(Handle handle)
    {
        return GrdApi.GrdCheck(handle) == GrdE.OK;
    }

    /// <summary>
    /// A GrdCrypt failure is neither returned nor thrown. It is logged only when
    /// DateTimeHasher.FirstFlag is set, so callers cannot detect it.
    /// </summary>
    public static void EncryptWithDevice(Handle handle, GrdAlgNum algorithm, byte[] data, GrdAM mode, byte[] context)
    {
        var err = GrdApi.GrdCrypt(handle, algorithm, data, mode, context);
        if (err == GrdE.OK)
        {
            return;
        }
        if (!DateTimeHasher.FirstFlag)
        {
            return;
        }
        ErrorLogger.GetLogger().LogInfo(Module.v<string>(2511457665u) + err);
    }
}
