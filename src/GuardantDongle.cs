/*
 * Wraps the Guardant API to find, open and check local USB dongles, and reads signed blocks from a
 * license file. TryAcquireDongle first takes a named mutex tied to the dongle ID and instance
 * name. It then runs library startup through EnsureStartup, creates a handle, sets access codes,
 * searches by ID and logs in. ReleaseHandle undoes the handle steps, and GetDongleIds enumerates
 * every dongle with the same setup. VerifyBlockSignature reads a 180-byte block via
 * ReadSignatureBlock and checks three signatures over it. The startup result and the mutex are
 * static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

public class GuardantDongle
{
    /// <summary>
    /// The three 20-byte data chunks fill bytes 0..59 (3 × 20 = 60), so signatures start at 60 and
    /// three 40-byte signatures end exactly at byte 180.
    /// </summary>
    private const int SignatureOffset = 60;

    private const int SignatureLength = 40;

    // placeholder
    private const uint PublicAccessCode = 0x00000000u;

    // placeholder
    private const uint PrivateReadCode = 0x00000000u;

    private static Gardalor.IMcLogger _logger = ErrorLogger.GetLogger();

    private static readonly object _startupLock = new object();

    /// <summary>
    /// Null until EnsureStartup first runs. After that the result is kept, even an error code, and
    /// GrdStartup is not called again.
    /// </summary>
    private static Guardant.GrdE? _startupResult;

    /// <summary>
    /// Kept for the life of the process once created, so later TryAcquireDongle calls skip the wait
    /// loop.
    /// </summary>
    private static Mutex _instanceMutex = null;

    /// <summary>
    /// Returns the first four bytes of the embedded license data read as a little-endian uint,
    /// after logging the file size and MD5. A missing file yields 0, which cannot be told apart
    /// from a stored header of 0.
    /// </summary>
    public static uint ReadEmbeddedHeader()
    {
        FileInfo file = null;
        // file is set only inside this callback. If the callback does not run, file stays null and
        // the method returns 0.
        EmbeddedData.WithFile(AppPaths.GetLicenseFilePath(), delegate
        {
            file = new FileInfo(AppPaths.GetLicenseFilePath());
        });
        if (file == null || !file.Exists)
        {
            _logger.LogInfo(string.Format(Module.v<string>(4176548682u), Array.Empty<object>()));
            return 0u;
        }
        _logger.LogInfo(string.Format(Module.r<string>(1456567354u), file.Length));
        _logger.LogInfo(string.Format(Module.u<string>(3988856841u), Gardalor.MD5Helper.MD5HashFromFile(file.FullName)));
        using (MemoryStream stream = new MemoryStream(EmbeddedData.Read(AppPaths.GetLicenseFilePath())))
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                return reader.ReadUInt32();
            }
        }
    }

    /// <summary>
    /// The license data is a 4-byte header followed by 432-byte records. Only the first 180 bytes
    /// of record blockIndex are copied into block, and the header is returned. For blockIndex 1 the
    /// data must be at least 4 + 432 × 2 = 868 bytes long, and the read starts at offset 436. If
    /// the check fails, block is left untouched and 0 is returned.
    /// </summary>
    private static uint ReadSignatureBlock(ref byte[] block, int blockIndex)
    {
        FileInfo file = null;
        EmbeddedData.WithFile(AppPaths.GetLicenseFilePath(), delegate
        {
            file = new FileInfo(AppPaths.GetLicenseFilePath());
        });
        if (file == null || !file.Exists || file.Length < 4 + 432 * (blockIndex + 1))
        {
            return 0u;
        }
        using (MemoryStream memoryStream = new MemoryStream(EmbeddedData.Read(AppPaths.GetLicenseFilePath())))
        {
            using (BinaryReader binaryReader = new BinaryReader(memoryStream))
            {
                uint result = binaryReader.ReadUInt32();
                // Reading the header moved the position to 4, so an absolute seek is needed to
                // land on the record.
                memoryStream.Seek(4 + 432 * blockIndex, SeekOrigin.Begin);
                block = new byte[180];
                memoryStream.Read(block, 0, block.Length);
                return result;
            }
        }
    }

    /// <summary>
    /// Logs out and closes this handle. With cleanup true it also calls GrdCleanup for the whole
    /// library, not just this handle.
    /// </summary>
    public static void ReleaseHandle(Guardant.Handle handle, bool cleanup)
    {
        Guardant.GrdApi.GrdLogout(handle);
        Guardant.GrdApi.GrdCloseHandle(handle);
        if (cleanup)
        {
            Guardant.GrdApi.GrdCleanup();
        }
    }

    /// <summary>
    /// Returns true only with handle logged in to a dongle whose ID equals dongleId; any failure
    /// returns false.
    /// </summary>
    public static bool TryAcquireDongle(uint dongleId, ref Guardant.Handle handle)
    {
        uint foundId = 0u;
        int attempts = 0;
        IntPtr address;
        string instanceName = AppPaths.GetInstanceName() ?? string.Empty;
        instanceName = instanceName.Replace(Module.r<string>(330593563u), string.Empty);
        bool createdNew = false;
        try
        {
            if (_instanceMutex == null)
            {
                // createdNew is false when another handle to this mutex name already exists, for
                // example in another process.
                _instanceMutex = new Mutex(initiallyOwned: false, Module.t<string>(3071838119u) + dongleId.ToString(Module.s<string>(3352296041u)) + instanceName, out createdNew);
            }
            else
            {
                createdNew = true;
            }
            if (!createdNew)
            {
                attempts = 0;
                // Waits up to 30 rounds of one second each, about 30 s in all, for the name to
                // become free.
                while (attempts < 30)
                {
                    if (_instanceMutex != null)
                    {
                        // Dropping this process's own reference first lets the name disappear, so
                        // createdNew can turn true once every other holder has closed it.
                        _instanceMutex.Dispose();
                    }
                    Gardalor.Util.ThreadUtils.SleepSmart(1000);
                    _instanceMutex = new Mutex(initiallyOwned: false, Module.u<string>(4082133098u) + dongleId.ToString(Module.t<string>(402075156u)) + instanceName, out createdNew);
                    if (_instanceMutex != null && createdNew)
                    {
                        break;
                    }
                    attempts++;
                }
            }
        }
        catch (Exception)
        {
            // Any exception while creating the mutex is treated the same as the name being taken.
            createdNew = false;
        }
        if (!createdNew)
        {
            _logger.LogInfo(string.Format(Module.t<string>(3652483822u), new object[0]));
            return false;
        }
        address = handle.Address;
        // When the incoming handle's address text matches this stored string, library startup runs
        // first, and a startup error aborts.
        if (address.ToString() == Module.v<string>(917932118u))
        {
            if (EnsureStartup() != 0)
            {
                return false;
            }
        }
        // The caller's handle is replaced by a new multi-threaded handle whatever it held before.
        handle = Guardant.GrdApi.GrdCreateHandle(Guardant.GrdCHM.MultiThread);
        address = handle.Address;
        if (address.ToString() == Module.r<string>(3997371843u))
        {
            return false;
        }
        if (Guardant.GrdApi.GrdSetAccessCodes(handle, PublicAccessCode, PrivateReadCode) != 0)
        {
            ReleaseHandle(handle, cleanup: false);
            return false;
        }
        // Restricts the search to local USB dongles matching dongleId.
        if (Guardant.GrdApi.GrdSetFindMode(handle, Guardant.GrdFMR.Local, Guardant.GrdFM.ID, 0u, dongleId, 0u, 0u, 0u, 0, 0, Guardant.GrdFMI.USB) != 0)
        {
            return false;
        }
        foundId = 0u;
        Guardant.FindInfo findInfo;
        Guardant.GrdE grdE = Guardant.GrdApi.GrdFind(handle, Guardant.GrdF.First, out foundId, out findInfo);
        _logger.LogInfo(string.Format(Module.u<string>(1406793906u), foundId.ToString(Module.r<string>(1142472846u))));
        if (grdE != 0)
        {
            ReleaseHandle(handle, cleanup: false);
            return false;
        }
        // GrdFind may still report a different ID, so it is compared again before logging in.
        if (dongleId != foundId)
        {
            ReleaseHandle(handle, cleanup: false);
            return false;
        }
        if (Guardant.GrdApi.GrdLogin(handle, Guardant.GrdLM.PerProcess) != 0)
        {
            ReleaseHandle(handle, cleanup: false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns an empty list if any setup step fails. Otherwise it collects IDs until GrdFind
    /// returns a non-zero code, and the handle is always released afterwards.
    /// </summary>
    public static List<uint> GetDongleIds()
    {
        List<uint> list = new List<uint>();
        if (EnsureStartup() != 0)
        {
            return list;
        }
        Guardant.Handle handle = Guardant.GrdApi.GrdCreateHandle(Guardant.GrdCHM.MultiThread);
        if (handle.Address.ToString() == Module.t<string>(3065801765u))
        {
            return list;
        }
        if (Guardant.GrdApi.GrdSetAccessCodes(handle, PublicAccessCode, PrivateReadCode) != 0)
        {
            ReleaseHandle(handle, cleanup: false);
            return list;
        }
        if (Guardant.GrdApi.GrdSetFindMode(handle, Guardant.GrdFMR.Local, 0, 0u, 0u, 0u, 0u, 0u, 0, 0, Guardant.GrdFMI.USB) != 0)
        {
            ReleaseHandle(handle, cleanup: false);
            return list;
        }
        Guardant.GrdF findMode;
        bool first = true;
        Guardant.FindInfo findInfo;
        while (true)
        {
            // The first call uses First to start the search, and every later call uses Next.
            findMode = first ? Guardant.GrdF.First : Guardant.GrdF.Next;
            first = false;
            if (Guardant.GrdApi.GrdFind(handle, findMode, out var id, out findInfo) != 0)
            {
                break;
            }
            list.Add(id);
        }
        ReleaseHandle(handle, cleanup: false);
        return list;
    }

    /// <summary>
    /// The lock keeps concurrent first callers from running GrdStartup twice.
    /// </summary>
    private static Guardant.GrdE EnsureStartup()
    {
        lock (_startupLock)
        {
            if (!_startupResult.HasValue)
            {
                _startupResult = Guardant.GrdApi.GrdStartup(Guardant.GrdFMR.Local);
            }
            return _startupResult.Value;
        }
    }

    /// <summary>
    /// Returns the total number of set bits in the 60 data bytes when all three signatures verify,
    /// else 0. isValid is false if any verification fails or the block cannot be read.
    /// </summary>
    public static int VerifyBlockSignature(Guardant.Handle handle, int blockIndex, out bool isValid)
    {
        isValid = true;
        byte[] block = null;
        try
        {
            // A read exception is ignored here and shows up below as a null block.
            ReadSignatureBlock(ref block, blockIndex);
        }
        catch
        {
        }
        if (block == null || block.Length < 180)
        {
            isValid = false;
            return 0;
        }
        byte[] publicKey = Module.r<byte[]>(2032524403u);
        int bitCount = 0;
        int validCount = 0;
        for (int i = 0; i < 3; i++)
        {
            byte[] data = new byte[20];
            byte[] signature = new byte[SignatureLength];
            // Chunk i is data bytes i*20..i*20+19, checked against the signature at 60 + i*40.
            Array.Copy(block, i * 20, data, 0, 20);
            Array.Copy(block, SignatureOffset + i * SignatureLength, signature, 0, SignatureLength);
            Guardant.GrdE grdE = Guardant.GrdApi.GrdVerifySign(handle, publicKey, data, signature);
            if (grdE == 0)
            {
                validCount++;
            }
            else
            {
                isValid = false;
            }
            for (int j = 0; j < 20; j++)
            {
                for (int k = 0; k < 8; k++)
                {
                    bitCount += (data[j] >> k) & 1;
                }
            }
            if (grdE != 0)
            {
                bitCount = 0;
            }
        }
        // The factor is 1 when validCount is 3, 0 when it is 2, and negative below that. The check
        // that follows forces the result to 0 in every case except 3.
        bitCount *= 1 - (3 - validCount);
        if (validCount != 3)
        {
            bitCount = 0;
        }
        return bitCount;
    }

    /// <summary>
    /// Only GrdE.OK counts as alive; every other code returns false.
    /// </summary>
    public static bool IsDongleAlive(Guardant.Handle handle)
    {
        if (Guardant.GrdApi.GrdCheck(handle) == Guardant.GrdE.OK)
        {
            return true;
        }
        return false;
    }

    public static void RunCrypt(Guardant.Handle handle, Guardant.GrdAlgNum algorithm, byte[] data, Guardant.GrdAM mode, byte[] context)
    {
        // Errors are not thrown or returned. They are logged only when TickHasher.IsReady is true,
        // so the caller cannot see a failure.
        Guardant.GrdE grdE = Guardant.GrdApi.GrdCrypt(handle, algorithm, data, mode, context);
        if (grdE != 0 && TickHasher.IsReady)
        {
            ErrorLogger.GetLogger().LogInfo(Module.u<string>(37322312u) + grdE);
        }
    }
}
