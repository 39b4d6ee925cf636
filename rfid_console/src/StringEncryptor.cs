/*
 * Encrypts a string with Rijndael in CBC mode and returns it as Base64, and turns such Base64 text
 * back into the original string. Both methods build the cipher identically: the same fixed IV, and
 * a key derived from the passphrase, or from a built-in one when none is given. Text therefore
 * decrypts only under the passphrase it was encrypted with. Two helpers run each direction through
 * files and the console.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class StringEncryptor
{

    /// <summary>
    /// The UTF-8 bytes of this 16-character string are the IV. Rijndael's default block size is 128
    /// bits, so the IV must stay exactly 16 bytes.
    /// </summary>
    private const string initVector = "fojUrayabrlp3t@i";
    // This constant is used to determine the keysize of the encryption algorithm
    private const int keysize = 256;

    public static string EncryptString(string plainText, string passPhrase = null)
    {
        byte[] initVectorBytes = Encoding.UTF8.GetBytes(StringEncryptor.initVector);
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
        if (passPhrase == null)
        {
            passPhrase = "PASSPHRASE_PLACEHOLDER";
        }
        PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
        // 256 / 8 gives 32 bytes, which selects a 256-bit key.
        byte[] keyBytes = password.GetBytes((int)(keysize / 8));
        RijndaelManaged rijndaelManaged = new RijndaelManaged();
        rijndaelManaged.Mode = CipherMode.CBC;
        ICryptoTransform encryptor = rijndaelManaged.CreateEncryptor(keyBytes, initVectorBytes);

        MemoryStream memoryStream = new MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
        // FlushFinalBlock writes the last, padded block; without it memoryStream would lack that
        // block. With the default PKCS7 padding the output is always a multiple of 16 bytes, so 5
        // input bytes give 16.
        cryptoStream.FlushFinalBlock();
        byte[] cipherTextBytes = memoryStream.ToArray();
        memoryStream.Close();
        cryptoStream.Close();
        string cipherText = Convert.ToBase64String(cipherTextBytes);
        return cipherText;
    }

    public static string DecryptString(string cipherText, string passPhrase = null)
    {
        byte[] initVectorBytes = Encoding.UTF8.GetBytes(StringEncryptor.initVector);
        // Throws FormatException when the input is not valid Base64.
        byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
        if (passPhrase == null)
        {
            passPhrase = "PASSPHRASE_PLACEHOLDER";
        }
        PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
        byte[] keyBytes = password.GetBytes((int)(keysize / 8));
        RijndaelManaged rijndaelManaged = new RijndaelManaged();
        rijndaelManaged.Mode = CipherMode.CBC;
        ICryptoTransform decryptor = rijndaelManaged.CreateDecryptor(keyBytes, initVectorBytes);

        MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
        CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, decryptor, CryptoStreamMode.Read);
        // Padding only adds bytes, so the ciphertext length bounds the plaintext length.
        // decryptedByteCount then limits decoding to the bytes actually produced.
        byte[] plainTextBytes = new byte[cipherTextBytes.Length];
        int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
        memoryStream.Close();
        cryptoStream.Close();
        string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
        return plainText;
    }

    public static void TestStringEncryptor(string inputFilename, string outputFilename)
    {
        string plainText = System.IO.File.ReadAllText(inputFilename);
        System.Console.WriteLine(plainText);
        // Encrypts under the built-in passphrase, so TestStringDecryptor can read the output file
        // back.
        string encryptedText = EncryptString(plainText);
        System.Console.WriteLine(encryptedText);
        System.IO.File.WriteAllText(outputFilename, encryptedText);
    }

    public static void TestStringDecryptor(string inputFilename)
    {
        string rawtext = System.IO.File.ReadAllText(inputFilename);
        // Expects the Base64 text written by TestStringEncryptor.
        System.Console.WriteLine(DecryptString(rawtext));
    }
    
}
