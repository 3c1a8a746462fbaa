/*
 * Encrypts and decrypts whole message streams with AES, using a Base64 key and a fresh IV for each
 * message. Encrypt writes the IV in front of the ciphertext, and Decrypt reads it back from there,
 * so the two work only as a pair. With the default CBC mode and PKCS7 padding, a 7-byte message
 * becomes 16 IV bytes plus one 16-byte block, which is 32 bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PELDEBEX.ServerCluster.Channel.Encrypted;

// AES-256 with the Base64 session key; each message carries its own random IV in front.
public class EncryptionProvider
{
    public Stream Encrypt(Stream source, string key)
    {
        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor(Convert.FromBase64String(key), aes.IV);
        var plain = ReadToEnd(source);
        var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var result = new MemoryStream();
        result.Write(aes.IV, 0, aes.IV.Length);
        result.Write(cipher, 0, cipher.Length);
        result.Position = 0;
        return result;
    }

    public Stream Decrypt(Stream source, string key)
    {
        using var aes = Aes.Create();
        var data = ReadToEnd(source);
        var iv = new byte[aes.IV.Length];
        Array.Copy(data, iv, iv.Length);
        using var decryptor = aes.CreateDecryptor(Convert.FromBase64String(key), iv);
        return new MemoryStream(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
    }

    private static byte[] ReadToEnd(Stream source)
    {
        var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return buffer.ToArray();
    }
}
