// Stand-in for the maker's encryption library, which no registry serves. It only decrypts:
// Base64 text, TripleDES (ECB, PKCS7) with this stand-in's own key, MD5-hashed when useHashing is true.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Melmeza.MiracleService.Encrypt
{
    public static class MS_Encrypt
    {
        const string Key = "MS_ImportPO stand-in key";

        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] key = Encoding.UTF8.GetBytes(Key);
            if (useHashing)
            {
                using (MD5 md5 = MD5.Create())
                    key = md5.ComputeHash(key);
            }

            using (TripleDES des = TripleDES.Create())
            {
                des.Key = key;
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] cipher = Convert.FromBase64String(cipherString);
                byte[] plain = des.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
