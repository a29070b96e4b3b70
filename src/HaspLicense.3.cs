/*
 * Wraps the Hasp key API for licensing: it reads key details as XML, logs into a key by id, reads
 * and unpacks the license file stored on it, and runs encrypt and decrypt calls through a
 * logged-in session. ReadLicenseInfo supplies the key id that LoginHasp, AcquireSingleHasp and
 * EnsureHaspLogin use. Every GetInfo and Login call needs the vendor code that the static
 * constructor decodes first. AcquireSingleHasp ties its session to a named mutex per key id, held
 * in a static field, so that another process asking for the same key waits for that name to be
 * freed. Callers give sessions back through ReleaseHasp, which logs them out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Aladdin.HASP;
using Gardalor;
using Gardalor.Util;

public static class HaspLicense
{
	/// <summary>
	/// Decoded vendor code passed to every Hasp.GetInfo and Login call in this class.
	/// </summary>
	static string vendorCode;
    static String encodedVendorCode;
	/// <summary>
	/// Named mutex for the acquired key id; it stays referenced here so the name remains held for
	/// the life of the process.
	/// </summary>
	static Mutex licenseMutex = null;

	/// <summary>
	/// Runs before any member is used, so vendorCode is ready for the first Hasp call.
	/// </summary>
	static HaspLicense ()
	{
		encodedVendorCode = "Ri7pBM7AQ4Xmjbz8DiMaxhIe8nb";
		vendorCode = ByteTransform.DecodeString (encodedVendorCode);
	}

	/// <summary>
	/// Uses an empty scope and asks for the feature map plus each key's id attribute; any non-OK
	/// status becomes a HaspException carrying the status name.
	/// </summary>
	public static string GetHaspInfo()
	{
		string scope = "<haspscope/>";
		string format = "<haspformat root = \"hasp_info\">" +
			"<feature_map/>" + 
			"<hasp>" + 
			"<attribute name = \"id\" />" +
            "</hasp>" +
            "</haspformat>";

		String info = null;
		HaspStatus status = Hasp.GetInfo(scope, format, vendorCode, ref info);
		if (status != HaspStatus.StatusOk)
			throw new HaspException(status.ToString());    

		return info;
	}

	/// <summary>
	/// Applies update data to the key and logs the acknowledge text Hasp returns; a failed update
	/// throws before anything is logged.
	/// </summary>
	public static void UpdateHaspLicense(String updateData)
    {
		String acknowledge = null;
		HaspStatus status = Hasp.Update (updateData, ref acknowledge);
		if (status != HaspStatus.StatusOk)
			throw new HaspException ("Hasp update failed: " + status.ToString ());

        LogManager.GetLogger().LogInfo("Request to aladdin update resulted in Message: " + acknowledge);
    }

    /// <summary>
    /// FirstPart is the key id used for login and the mutex name; SecondPart is only logged in this
    /// class.
    /// </summary>
    public class KeyPair
	{
		public readonly ulong FirstPart;
		public readonly ulong SecondPart;

		public KeyPair(ulong firstPart, ulong secondPart)
		{
			FirstPart = firstPart;
			SecondPart = secondPart;
		}
	}

    /// <summary>
    /// Reads both values from the session info; every failure inside the try, including the null
    /// checks and an invalid or overflowing ulong.Parse, is rethrown as one wrapping exception with
    /// the cause as inner exception.
    /// </summary>
    public static KeyPair ReadLicenseInfo()
	{
		string scope = "<haspscope/>";
		string format = @"
            <haspformat root = ""hasp_info"">
                <sessioninfo>
                    <attribute name = ""${ id_speed }"" />
                </sessioninfo>
            </haspformat>";

		String info = null;
		HaspStatus status = Hasp.GetInfo (scope, format, vendorCode, ref info);
		if (status != HaspStatus.StatusOk) 
			throw new HaspException ("Hasp error: " + status.ToString () + " in function GetHaspInfo()");

		try 
		{
			dynamic xml = DynamicXmlParser.CreateFromString(info, false);

			string firstText = xml.id_speed["id"];
			if (firstText == null)
				throw new GardalorException ("Invalid answer from system to request for license id");

			string secondText = xml.id_speed["speed"];
	        if (secondText == null)
				throw new GardalorException ("Unexpected answer from system to request for license id");

			ulong firstPart = ulong.Parse (firstText);
			ulong secondPart = ulong.Parse(secondText);

			KeyPair result = new KeyPair(firstPart, secondPart);
			return result;
		} 
		catch (Exception ex) 
		{
			throw new GardalorException ("Failed to retrieve unique id for hasp", ex);
		}
	}
		
	/// <summary>
	/// Logs into feature 1 on the one key whose id is given; the caller owns the returned session
	/// and must log it out.
	/// </summary>
	private static Hasp LoginHasp(ulong haspId)
	{
		HaspFeature feature = HaspFeature.FromFeature (1);

		String scope = "<haspscope> " + 
			"<hasp id=\"" + haspId.ToString () + "\" />" + 
			"</haspscope>";
		
		Hasp hasp = new Hasp (feature);
		HaspStatus status = hasp.Login (vendorCode, scope);
		if (status != HaspStatus.StatusOk)
			throw new HaspException ("Hasp error: " + status.ToString() + " in function LoginHasp()");
		
		return hasp;
    }

    /// <summary>
    /// Input layout is a 16-byte header, N 64-byte blocks and a 256-byte trailer; each block is
    /// decoded to 60 bytes. Example: a trimmed length of 1552 gives N = (1552-16-256)/64 = 20 and a
    /// result of 16+1200+256 = 1472 bytes.
    /// </summary>
    public static byte[] BuildLicenseBlob(ulong haspId)
    {
        byte[] encrypted = TrimLicense(ReadEncryptedLicense(haspId));

        int blockCount = (((encrypted.Length - 16) - 256) / 64);
        byte[] result = new byte[16 + 60 * blockCount + 256];

        Buffer.BlockCopy(encrypted, 0, result, 0, 16);

        int blockSize = 64;
        int blockIndex = 0;

        while (blockIndex < blockCount)
        {
            byte[] block = new byte[blockSize];
            Buffer.BlockCopy(encrypted, 16 + blockSize * blockIndex, block, 0, blockSize);
            ByteTransform.DecodeBlock(block).CopyTo(result, 16 + blockIndex * 60);
            blockIndex++;
        }

        Buffer.BlockCopy(encrypted, 16 + 64 * blockCount, result, 16 + 60 * blockCount, 256);

        return result;
    }

    /// <summary>
    /// Cuts the raw file to header, counted blocks and trailer, dropping the bytes after them.
    /// </summary>
    static byte[] TrimLicense(byte[] data)
    {
        int blockCount = CountLicenseBlocks(data);
        int size = 16 + 64 * blockCount + 256;

        byte[] result = new byte[size];
        Buffer.BlockCopy(data, 0, result, 0, size);

        return result;
    }

    /// <summary>
    /// For each count from 19 up, tests the 64 bytes ending where a layout of count blocks would
    /// end; the first all-zero window gives count-1. Example: at count 19 it tests bytes 1424 to
    /// 1487. If the data is too short for 19 blocks or no window is zero, it throws.
    /// </summary>
    static int CountLicenseBlocks(byte[] data)
    {
        int maxBlocks = (data.Length - 16 - 256) / 64;
        byte[] block = new byte[64];

        for (int count = 19; count <= maxBlocks; count++)
        {
            Buffer.BlockCopy(data, 16 + 64 * count + 256 - 64, block, 0, 64);
            if (Array.TrueForAll(block, value => value == 0))
                return count - 1;
        }

        throw new HaspException("License data has no free block");
    }

    /// <summary>
    /// The finally block logs out even when reading the size or the data fails.
    /// </summary>
    static byte[] ReadEncryptedLicense(ulong haspId)
    {
        byte[] result = null;

        Hasp hasp = LoginHasp(haspId);
        try
        {
            HaspFile file = hasp.GetFile(HaspFileId.ReadOnly);
            int size = 0;

            HaspStatus status = file.FileSize(ref size);
            if (status != HaspStatus.StatusOk)
                throw new HaspException ("Hasp error: " + status.ToString() + " in function ReadEncryptedLicense()");

            byte[] buffer = new byte[size];
            status = file.Read(buffer, 0, size);
            if (status != HaspStatus.StatusOk)
				throw new HaspException ("Hasp error: " + status.ToString() + " in function ReadEncryptedLicense()");

            result = buffer;
        }
        finally
        {
            LogoutHasp(hasp);
        }

        return result;
    }

    static void LogoutHasp(Hasp hasp)
    {
        hasp.Logout();
    }

    /// <summary>
    /// Accepts a null session as a no-op, so callers can pass the result of AcquireSingleHasp
    /// unchecked.
    /// </summary>
    public static void ReleaseHasp(Object session)
	{
		if (session == null)
			return;
		
		LogoutHasp ((Hasp)session);
	}
		
	/// <summary>
	/// Returns null when the key id is 0, when the mutex name stays held by another owner for 30
	/// one-second retries, or when creating the mutex throws; otherwise returns a logged-in
	/// session. ReadLicenseInfo is called twice, so two GetInfo queries are made.
	/// </summary>
	public static Hasp AcquireSingleHasp() 
	{
		ulong haspId = ReadLicenseInfo ().FirstPart;
		if (haspId == 0) 
			return null;

		IMcLogger logger = LogManager.GetLogger ();
		ulong secondPart = ReadLicenseInfo ().SecondPart;
		logger.LogInfo (String.Format ("Requested license from aladdin for camera count {0}, days {1}", haspId, secondPart));

		bool createdNew = false;
		try 
		{
			if (licenseMutex == null) 
			{
				licenseMutex = new Mutex (false, "AlpLib1" + haspId.ToString (), out createdNew);
			} 
			else
			{
				// A mutex already held in this process counts as owned, so repeat calls log in
				// again without waiting.
				createdNew = true;
			}

			if (!createdNew)
			{
				for (int attempt = 0; attempt < 30; attempt++) 
				{
					if (licenseMutex != null)
						licenseMutex.Dispose ();

					Gardalor.Util.ThreadUtils.SleepSmart (1000);

					licenseMutex = new Mutex (false, "AlpLib1" + haspId.ToString(), out createdNew);
					if (licenseMutex != null & createdNew)
						break;
				}
			}
		} 
		catch (Exception) 
		{
			createdNew = false;
		}

		if (createdNew)
			return LoginHasp (haspId);

		logger.LogInfo (String.Format ("Failed to obtain lock for current license for millisecond, limit license will be used [timeout accepted]"));

		return null;
	}
	
	/// <summary>
	/// Logs a failed status only when RuntimeFlags.ActiveFlag is set; the result is reported as
	/// true or false and never thrown.
	/// </summary>
	public static bool EncryptWithHasp(Hasp hasp, int index, byte[] data, long length)
	{
		HaspStatus status = hasp.Encrypt(data);
		
		if (status != HaspStatus.StatusOk)
		{
			if (RuntimeFlags.ActiveFlag)
				LogManager.GetLogger("SERVER").LogInfo("Encrypt fail "+status.ToString());
			return false;
		}
		return true;
	}
	
	public static bool DecryptWithHasp(Hasp hasp, int index, byte[] data, long length)
	{
		HaspStatus status = hasp.Decrypt(data);
		
		if (status != HaspStatus.StatusOk)
		{
			if (RuntimeFlags.ActiveFlag)
				LogManager.GetLogger("SERVER").LogInfo("DecryptByFlash" + status.ToString());
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns 0 when no store file exists; otherwise its first 8 bytes are read as a little-endian
	/// ulong, and a shorter file throws.
	/// </summary>
	public static ulong ReadStoredValue()
	{
        if (!BlobStore.Exists(AppPaths.GetStorePath()))
            return 0;

        using (MemoryStream stream = new MemoryStream(BlobStore.Read(AppPaths.GetStorePath())))
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                return reader.ReadUInt64();
            }
        }
    }

	/// <summary>
	/// Any failure is logged and turned into a KeyPair of zeros.
	/// </summary>
	public static KeyPair TryReadLicenseInfo()
	{
		KeyPair result = null;
		
		try
		{
			result = ReadLicenseInfo();
		}
		catch (Exception ex)
		{
			LogManager.LogException(ex, "Process TryRequestLicenseId() failed");
			result = new KeyPair(0, 0);
		}
		
		return result;
	}

    /// <summary>
    /// Each entry's 60 bytes start at 24 + j*312 in the table data; the value added is the number
    /// of set bits, from 0 to 480, so 60 bytes of 0xFF give 480.
    /// </summary>
    public static IEnumerable<int> ExtractBits()
    {
        int j;
        List<int> trackIds = new List<int>();
        byte[] info = ResourceTable.GetData();

        for (j = 0; j < ResourceTable.GetCount(); j++)
        {
            int res = 0;
            byte[] block = new byte[60];
            Buffer.BlockCopy(info, 24 + j * (8 * 39), block, 0, 60);

            for (int i = 0; i < 60; i++)
            {
                for (int b = 0; b < 8; b++)
                    res += ((block[i] >> b) & 1);
            }
            trackIds.Add(res);
        }
        return trackIds;
    }

    /// <summary>
    /// Encrypts a 16-byte zero probe; an OK status is taken as proof the session still works.
    /// </summary>
    static bool ValidLock(Hasp hasp)
    {
        HaspStatus status;
        byte[] probe = new byte[16];

        status = hasp.Encrypt(probe);
        if (RuntimeFlags.ActiveFlag && status != HaspStatus.StatusOk)
            LogManager.GetLogger("SERVER").LogInfo("Verifying the lock; status：" + status.ToString());

        return status == HaspStatus.StatusOk;
    }

    /// <summary>
    /// When the probe fails, a fresh login is made with the key id read again.
    /// </summary>
    public static Hasp EnsureHaspLogin(Hasp hasp)
    {
        if (hasp == null)
            throw new GardalorException("No hasp is logged in");

        if (ValidLock(hasp))
            return hasp;

        if (RuntimeFlags.ActiveFlag)
            LogManager.GetLogger("SERVER").LogInfo("Runtime: acquiring session lock - requesting update info");

        return LoginHasp(ReadLicenseInfo().FirstPart);
    }
}
