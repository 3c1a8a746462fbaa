using System;
using System.Security.Cryptography;
using System.Text;

namespace PELDEBEX.ServerCluster.Channel.Encrypted;

// The session key travels RSA-encrypted (OAEP) for the client's public key, which goes as the
// RSA key XML text of its public part.
public static class RSAEncryptionService
{
    public static string Encrypt(string data, string publicKey)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(publicKey);
        return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(data), true));
    }

    public static void GetKeyPairs(ref CngKey key, ref string publicKey)
    {
        key = CngKey.Create(CngAlgorithm.Rsa);
        using var rsa = new RSACng(key);
        publicKey = rsa.ToXmlString(false);
    }

    public static string Decrypt(string data, CngKey key)
    {
        using var rsa = new RSACng(key);
        return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(data), RSAEncryptionPadding.OaepSHA1));
    }
}
