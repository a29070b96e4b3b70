// Stand-in for the vendor-code decryption and the cipher of the key's file blocks, which the files
// don't give. DecryptString decodes nothing; TransformBlock passes a 64-byte block's first 60 bytes
// through unchanged.
using System;

public static class CryptoHelper
{
    public static string DecryptString(string encrypted)
    {
        return string.Empty;
    }

    public static byte[] TransformBlock(byte[] block)
    {
        byte[] result = new byte[60];
        Buffer.BlockCopy(block, 0, result, 0, result.Length);
        return result;
    }
}
