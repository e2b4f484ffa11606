/*
 * Encrypts and decrypts text with Triple DES in ECB mode and PKCS7 padding, passing the result as
 * Base64. The key comes from the SecurityKey app setting, either hashed with MD5 to 16 bytes or
 * used as raw UTF-8 bytes. Both directions must use the same useHashing value and setting. Unlike
 * CommonBL, errors go to the caller.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace VelbeNia
{
    public class CryptorEngine
    {
        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            byte[] keyArray;
            byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(toEncrypt);

            System.Configuration.AppSettingsReader settingsReader = new System.Configuration.AppSettingsReader();
            string key = (string)settingsReader.GetValue("SecurityKey", typeof(String));

            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                // MD5 always yields 16 bytes, a valid two-key Triple DES key length.
                keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
            {
                // The raw UTF-8 key must be 16 or 24 bytes long, or assigning tdes.Key throws.
                keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            }

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            // ECB uses no IV, so Decrypt needs only the key, and equal input blocks produce equal
            // output blocks.
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            // A single call encrypts the whole input; for example, 20 bytes pad to 24, which
            // become 32 Base64 characters.
            byte[] resultArray =
            cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }
        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] keyArray;
            // Invalid Base64 throws FormatException here, before the key is read.
            byte[] toDecryptArray = Convert.FromBase64String(cipherString);

            System.Configuration.AppSettingsReader settingsReader = new System.Configuration.AppSettingsReader();
            string key = (string)settingsReader.GetValue("SecurityKey", typeof(String));

            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = System.Text.Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateDecryptor();
            // PKCS7 padding is checked and removed in this call.
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0,toDecryptArray.Length);
            tdes.Clear();
            return System.Text.Encoding.UTF8.GetString(resultArray);
        }
    }
}
