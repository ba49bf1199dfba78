/*
 * Encrypts text to Base64 and back using AES in CBC mode, with one key and initialization vector
 * shared by all instances. Each call builds and disposes its own Aes object.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace UtilesGenerales.Encriptar
{
    /// <summary>
    /// Cifrado simétrico, determinista y reversible, con una clave fija.
    /// </summary>
    public class CEncriptador
    {
        private static readonly byte[] mClave = Encoding.UTF8.GetBytes("S3v3nAuth#Cl4v3P5IG!2013.Peltezo");
        private static readonly byte[] mVector = Encoding.UTF8.GetBytes("PsigSevenVector!");

        public string Encrypt(string pTexto)
        {
            using (Aes vAes = CrearAes())
            {
                byte[] vDatos = Encoding.UTF8.GetBytes(pTexto);
                // The same input always gives the same Base64 output, and EncryptCbc applies PKCS7
                // padding by default.
                return Convert.ToBase64String(vAes.EncryptCbc(vDatos, mVector));
            }
        }

        public string Decrypt(string pTexto)
        {
            using (Aes vAes = CrearAes())
            {
                // Reverses Encrypt. Non-Base64 input throws FormatException, and input not
                // produced by Encrypt may throw CryptographicException.
                return Encoding.UTF8.GetString(vAes.DecryptCbc(Convert.FromBase64String(pTexto), mVector));
            }
        }

        private static Aes CrearAes()
        {
            Aes vAes = Aes.Create();
            vAes.Key = mClave;
            return vAes;
        }
    }
}
