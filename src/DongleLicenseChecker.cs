/*
 * Reads signed records from a key file on disk and checks them with a Guardant hardware dongle,
 * alongside helpers that open, list, query and release dongles. TryOpenDongle first takes a named
 * mutex built from the dongle ID and the application directory. It then starts the Guardant API
 * once through EnsureStartup, creates a handle, sets access codes and find mode, finds the dongle
 * by ID and logs in. VerifyKeyRecord reads one record through ReadKeyRecord and has the dongle
 * verify each of its three digest and signature pairs. The cached startup result and the mutex are
 * static and shared by every call.
 */
#pragma warning disable 0414


using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using Guardant;
using System;
using System.Security.Permissions;

using Gardalor;
using Gardalor.Util;

using Localization;



public class DongleLicenseChecker
{
    const int DigestSize = 20;
    const int DigestAreaSize = 60;
    const int SignatureSize = 40;
    const int SignatureCount = 3;
    /// <summary>
    /// 60 + 3 * 40 = 180 bytes: three 20-byte digests followed by three 40-byte signatures.
    /// </summary>
    const int RecordLength = DigestAreaSize + SignatureCount * SignatureSize;
    /// <summary>
    /// Records sit 432 bytes apart after the 4-byte header, so record n starts at 4 + 432 * n, and
    /// only the first 180 bytes of each slot are read.
    /// </summary>
    const int RecordStride = 432;

    /// <summary>
    /// Both codes are zero and are passed to GrdSetAccessCodes for every handle this class creates.
    /// </summary>
    const uint PublicAccessCode = 0u;
    const uint ReadAccessCode = 0u;

    /// <summary>
    /// Returns the key file's first four bytes as a little-endian uint, or 0 if the file is absent,
    /// and logs the file's length and MD5 hash. A file shorter than four bytes makes ReadUInt32
    /// throw.
    /// </summary>
    static public uint ReadHeaderWord()
    {
        FileInfo keyFile = null;
        FileAccessGuard.Execute(AppPaths.GetKeyFilePath(), delegate()
        {
            keyFile = new FileInfo(AppPaths.GetKeyFilePath());
        });
        if (keyFile == null || !keyFile.Exists)
        {
            _log.LogInfo(string.Format(Module.r<string>(864825655u)));
            return 0;
        }

        _log.LogInfo(string.Format(Module.v<string>(200483582u), keyFile.Length));
        _log.LogInfo(string.Format(Module.r<string>(1558102360u), Gardalor.MD5Helper.MD5HashFromFile(keyFile.FullName)));

        uint header;
        using (MemoryStream stream = new MemoryStream(FileAccessGuard.ReadAllBytes(AppPaths.GetKeyFilePath())))
        {
            using (BinaryReader reader = new BinaryReader(stream))
                header = reader.ReadUInt32();
        }

        return header;
    }

    /// <summary>
    /// Fills record with RecordLength bytes from slot recordIndex and returns the header. If the
    /// file is missing or too short, it returns 0 and leaves record untouched, so callers should
    /// test record rather than the return value.
    /// </summary>
    static uint ReadKeyRecord(ref byte[] record, int recordIndex)
    {
        FileInfo keyFile = null;
        FileAccessGuard.Execute(AppPaths.GetKeyFilePath(), delegate()
        {
            keyFile = new FileInfo(AppPaths.GetKeyFilePath());
        });
        if (keyFile == null || !keyFile.Exists)
        {
            return 0;
        }

        // The whole 432-byte slot must fit. For example, index 2 needs at least 4 + 432 * 3 = 1300
        // bytes and is read from offset 868.
        if (keyFile.Length < sizeof(uint) + RecordStride * (recordIndex + 1))
        {
            return 0;
        }

        uint header;
        using (MemoryStream stream = new MemoryStream(FileAccessGuard.ReadAllBytes(AppPaths.GetKeyFilePath())))
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                header = reader.ReadUInt32();

                stream.Seek(sizeof(uint) + RecordStride * recordIndex, SeekOrigin.Begin);
                record = new byte[RecordLength];
                // The length check above ensures the stream holds all RecordLength bytes at this
                // offset, so the ignored count is the full length.
                stream.Read(record, 0, record.Length);
            }
        }

        return header;
    }

    /// <summary>
    /// Logs out and closes the handle. GrdCleanup runs only when cleanup is true, and every failure
    /// path in this class passes false.
    /// </summary>
    static public void ReleaseDongle(Handle dongleHandle, bool cleanup)
    {
        GrdApi.GrdLogout(dongleHandle);

        GrdApi.GrdCloseHandle(dongleHandle);

        if (cleanup)
            GrdApi.GrdCleanup();
    }

    /// <summary>
    /// Returns true with dongleHandle logged in. After a handle has been created, any failed step
    /// releases that handle before returning false.
    /// </summary>
    static public bool TryOpenDongle(uint dongleId, ref Handle dongleHandle)
    {
        string instanceSuffix = AppPaths.GetApplicationDirectory() ?? string.Empty;
        instanceSuffix = instanceSuffix.Replace(Module.v<string>(3830452393u), string.Empty);

        bool createdNew = false;
        try
        {
            // The mutex is created once per process and kept, so later calls skip this block and
            // count as acquired.
            if (_instanceMutex == null)
            {
                _instanceMutex = new Mutex(false, Module.v<string>(119010483u) + dongleId.ToString(Module.s<string>(2579650871u)) + instanceSuffix, out createdNew);

                // If the name is already held elsewhere, creation is retried up to 30 times, one
                // second apart, disposing the previous Mutex object before each retry.
                if (!createdNew)
                {
                    const int MaxAttempts = 30;
                    for (int attempt = 0; attempt < MaxAttempts; attempt++)
                    {
                        if (_instanceMutex != null)
                            _instanceMutex.Dispose();
                        ThreadUtils.SleepSmart(1000);

                        _instanceMutex = new Mutex(false, Module.r<string>(3454860673u) + dongleId.ToString(Module.v<string>(2955164314u)) + instanceSuffix, out createdNew);
                        if (_instanceMutex != null && createdNew)
                            break;
                    }
                }
            }
            else
            {
                createdNew = true;
            }
        }
        catch (System.Exception)
        {
            // An exception while creating the mutex counts as not acquired.
            createdNew = false;
        }

        if (!createdNew)
        {
            _log.LogInfo(string.Format(Module.u<string>(932395225u)));
            return false;
        }

        // EnsureStartup runs only when the incoming handle's address string equals this fixed
        // value, and a startup failure ends the call.
        if (dongleHandle.Address.ToString() == Module.t<string>(1049120937u) && EnsureStartup() != GrdE.OK)
        {
            return false;
        }

        dongleHandle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);

        // A new handle whose address string equals this fixed value is rejected without being
        // released.
        if (dongleHandle.Address.ToString() == Module.r<string>(782043987u))
        {
            return false;
        }

        if (GrdApi.GrdSetAccessCodes(dongleHandle, PublicAccessCode, ReadAccessCode) != GrdE.OK)
        {
            ReleaseDongle(dongleHandle, false);
            return false;
        }

        // Searches only local USB dongles whose ID equals dongleId.
        if (GrdApi.GrdSetFindMode(dongleHandle, GrdFMR.Local, GrdFM.ID, 0, dongleId, 0, 0, 0,
            GrdDT.DOS, GrdFMM.ALL, GrdFMI.USB) != GrdE.OK)
        {
            ReleaseDongle(dongleHandle, false);
            return false;
        }

        uint foundId = 0;
        FindInfo findInfo;
        GrdE findResult = GrdApi.GrdFind(dongleHandle, GrdF.First, out foundId, out findInfo);

        _log.LogInfo(string.Format(Module.s<string>(1620918840u), foundId.ToString(Module.r<string>(1357522092u))));

        // The reported ID is compared again, so finding some other dongle still fails.
        if (findResult != GrdE.OK || foundId != dongleId)
        {
            ReleaseDongle(dongleHandle, false);
            return false;
        }

        if (GrdApi.GrdLogin(dongleHandle, GrdLM.PerProcess) != GrdE.OK)
        {
            ReleaseDongle(dongleHandle, false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns an empty list if startup, handle creation, access codes or find mode fail.
    /// </summary>
    public static List<uint> EnumerateDongleIds()
    {
        List<uint> dongleIds = new List<uint>();

        if (EnsureStartup() != GrdE.OK)
            return dongleIds;

        Handle dongleHandle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);

        if (dongleHandle.Address.ToString() == Module.r<string>(782043987u))
            return dongleIds;

        if (GrdApi.GrdSetAccessCodes(dongleHandle, PublicAccessCode, ReadAccessCode) != GrdE.OK)
        {
            ReleaseDongle(dongleHandle, false);
            return dongleIds;
        }

        if (GrdApi.GrdSetFindMode(dongleHandle, GrdFMR.Local, default(GrdFM), 0, 0, 0, 0, 0,
            GrdDT.DOS, GrdFMM.ALL, GrdFMI.USB) != GrdE.OK)
        {
            ReleaseDongle(dongleHandle, false);
            return dongleIds;
        }

        bool isFirst = true;
        // The first search uses GrdF.First and the rest use GrdF.Next, until any non-OK result
        // stops the loop.
        while (true)
        {
            GrdF findMode = isFirst ? GrdF.First : GrdF.Next;
            isFirst = false;

            uint dongleId;
            FindInfo findInfo;
            if (GrdApi.GrdFind(dongleHandle, findMode, out dongleId, out findInfo) != GrdE.OK)
                break;

            dongleIds.Add(dongleId);
        }

        ReleaseDongle(dongleHandle, false);

        return dongleIds;
    }




    static readonly object _startupLock = new object();
    /// <summary>
    /// Calls GrdStartup at most once per process under the lock and caches its result, so a failed
    /// startup is never retried.
    /// </summary>
    static GrdE EnsureStartup()
    {
        lock (_startupLock)
        {
            if (!_startupResult.HasValue)
                _startupResult = GrdApi.GrdStartup(GrdFMR.Local);

            return _startupResult.Value;
        }

    }

    static GrdE? _startupResult = null;

    static Mutex _instanceMutex = null; 
    static Gardalor.IMcLogger _log = ErrorLogger.GetLogger();

    /// <summary>
    /// Always returns 0. The outcome is in recordFound, which stays true only if the record was
    /// read and all three signatures verified.
    /// </summary>
    static public int VerifyKeyRecord(Handle dongleHandle, int recordIndex, out bool recordFound)
    {
        recordFound = true;

        byte[] record = null;
        try
        {
            ReadKeyRecord(ref record, recordIndex);
        }
        catch { }

        if (record == null || record.Length < RecordLength)
        {
            recordFound = false;

            return 0;
        }

        byte[] publicKey = Module.r<byte[]>(3212889571u);

        for (int i = 0; i < SignatureCount; i++)
        {
            var digest = new byte[DigestSize];
            var signature = new byte[SignatureSize];
            // Pair i takes its digest from offset 20 * i and its signature from offset 60 + 40 *
            // i. For i = 1 that is bytes 20–39 and 100–139.
            Array.Copy(record, i * DigestSize, digest, 0, DigestSize);
            Array.Copy(record, DigestAreaSize + i * SignatureSize, signature, 0, SignatureSize);

            GrdE verifyResult = GrdApi.GrdVerifySign(dongleHandle, publicKey, digest, signature);

            if (verifyResult != GrdE.OK)
                recordFound = false;
        }

        return 0;
    }

    static public bool IsDongleHealthy(Handle dongleHandle)
    {
        if (GrdApi.GrdCheck(dongleHandle) == GrdE.OK)
            return true;

        return false;
    }

    /// <summary>
    /// Failure is not reported to the caller and is logged only when DateTimeHashing.IsEnabled is
    /// set.
    /// </summary>
    static public void DecryptWithDongle(Handle dongleHandle, GrdAlgNum algorithm, byte[] data, GrdAM cryptMode, byte[] initVector)
    {
        GrdE result = GrdApi.GrdCrypt(dongleHandle, algorithm, data, cryptMode, initVector);

        if (result != GrdE.OK)
        {
            if (DateTimeHashing.IsEnabled)
                ErrorLogger.GetLogger().LogInfo(Module.u<string>(142796626u) + result);
        }
    }
}


#pragma warning restore 0414
