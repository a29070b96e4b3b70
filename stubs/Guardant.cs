// Stand-in for the Guardant dongle driver, a device. The driver starts and hands out handles, but
// no dongle is attached: finding, logging in, checking, verifying and crypting all answer that no
// dongle is there.
using System;

namespace Guardant
{
    public enum GrdE
    {
        OK = 0,
        DongleNotFound = 1
    }

    public enum GrdCHM { MultiThread }

    public enum GrdFMR { Local }

    public enum GrdFM { ID = 1 }

    public enum GrdDT { Win }

    public enum GrdFMM { ALL }

    public enum GrdFMI { USB }

    public enum GrdF { First, Next }

    public enum GrdLM { PerProcess }

    public enum GrdAlgNum { }

    [Flags]
    public enum GrdAM
    {
        Encrypt = 0,
        Decrypt = 1,
        CFB = 2
    }

    public struct FindInfo
    {
    }

    public struct Handle
    {
        internal uint Value;

        /// <summary>
        /// The handle's address as eight hex digits; all zeros for no handle.
        /// </summary>
        public string Address
        {
            get { return Value.ToString("X8"); }
        }
    }

    public static class GrdApi
    {
        private static uint _lastHandle;

        public static GrdE GrdStartup(GrdFMR remoteMode)
        {
            return GrdE.OK;
        }

        public static GrdE GrdCleanup()
        {
            return GrdE.OK;
        }

        public static Handle GrdCreateHandle(GrdCHM mode)
        {
            return new Handle { Value = System.Threading.Interlocked.Increment(ref _lastHandle) };
        }

        public static GrdE GrdCloseHandle(Handle handle)
        {
            return GrdE.OK;
        }

        public static GrdE GrdSetAccessCodes(Handle handle, uint publicCode, uint readCode)
        {
            return GrdE.OK;
        }

        public static GrdE GrdSetFindMode(Handle handle, GrdFMR remoteMode, GrdFM flags, uint programNumber, uint id, uint serialNumber, uint version, uint mask, GrdDT dongleType, GrdFMM models, GrdFMI interfaces)
        {
            return GrdE.OK;
        }

        public static GrdE GrdFind(Handle handle, GrdF mode, out uint id, out FindInfo findInfo)
        {
            id = 0;
            findInfo = new FindInfo();
            return GrdE.DongleNotFound;
        }

        public static GrdE GrdLogin(Handle handle, GrdLM mode)
        {
            return GrdE.DongleNotFound;
        }

        public static GrdE GrdLogout(Handle handle)
        {
            return GrdE.DongleNotFound;
        }

        public static GrdE GrdCheck(Handle handle)
        {
            return GrdE.DongleNotFound;
        }

        public static GrdE GrdVerifySign(Handle handle, byte[] key, byte[] data, byte[] signature)
        {
            return GrdE.DongleNotFound;
        }

        public static GrdE GrdCrypt(Handle handle, GrdAlgNum algorithm, byte[] data, GrdAM mode, byte[] iv)
        {
            return GrdE.DongleNotFound;
        }
    }
}
