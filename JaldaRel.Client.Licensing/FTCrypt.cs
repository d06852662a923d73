using System.Security.Cryptography;

namespace JaldaRel.Client.Licensing
{
    public static class FTCrypt
    {
   // You should change Initialization Vector (IV) variable (and ALL members of the pair) to some other value for YOUR application.
    private static readonly byte[] iv = new byte[8] { 0x01,0x02,0x03,0x04, 0x05,0x06,0x07,0x08 };
   // You should change Key variable (and ALL members of the pair) to some other value for YOUR application.
    private static readonly byte[] key = new byte[16] { 0x01,0x02,0x03,0x04, 0x05,0x06,0x07,0x08, 0x09,0x0A,0x0B,0x0C, 0x0D,0x0E,0x0F,0x10 };

    public static byte[] enc(byte[] sourceBytes)
    {
        TripleDESCryptoServiceProvider desProvider = new TripleDESCryptoServiceProvider();
        ICryptoTransform encryptor;

        encryptor = desProvider.CreateEncryptor(key, iv);
        byte[] ret = encryptor.TransformFinalBlock(sourceBytes, 0, sourceBytes.Length);
        return ret;
    }

    public static byte[] dec(byte[] sourceBytes)
    {
        TripleDESCryptoServiceProvider desProvider = new TripleDESCryptoServiceProvider();
        ICryptoTransform encryptor;

        encryptor = desProvider.CreateDecryptor(key, iv);
        byte[] ret = encryptor.TransformFinalBlock(sourceBytes, 0, sourceBytes.Length); ;
        return ret;
    }

    public static byte[] calccrc(byte[] bytes)
    {
        SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
        byte[] crc = sha.ComputeHash(bytes, 0, bytes.Length);
        return enc(crc);
    }

    }
}
