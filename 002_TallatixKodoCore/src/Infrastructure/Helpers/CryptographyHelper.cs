/*
 * Provides the client's cryptographic operations on top of BouncyCastle: AES-GCM decryption of a
 * key blob under a password-derived key, AES-GCM stream wrappers, PBKDF2-SHA256 key derivation,
 * raw RSA encryption of a string, SHA-256 hashing, hex conversion and an ECDH-based password
 * encryption. The password path runs EncryptPasword → GenerateECKeyPair → ECEncryptPassword →
 * GetECSecret → GetECServerPublicKey, all on the secp521r1 curve. DecryptAESKey gets its key from
 * PKCS5S2KeyTempKey. No state is kept; every method is static and depends on the others only
 * through these calls.
 */
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class CryptographyHelper
    {
        /// <summary>
        /// Produces upper-case hex with no separators: BitConverter yields "0A-FF", which becomes
        /// "0AFF", and StringToByteArray reverses it.
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", string.Empty);
        }

        /// <summary>
        /// Derives a 32-byte AES key from the password and salt, then decrypts EncryptedKey as
        /// AES-GCM with the given IV; the GCM tag must be the trailing bytes of EncryptedKey.
        /// </summary>
        public static byte[] DecryptAESKey(byte[] EncryptedKey, string password, byte[] IV, byte[] salt)
        {
            byte[] key = PKCS5S2KeyTempKey(EncryptedKey, password, salt);

            KeyParameter keyParameter = ParameterUtilities.CreateKeyParameter("AES", key);

            ICipherParameters cipherParameter = new ParametersWithIV(keyParameter, IV);
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");

            cipher.Init(false, cipherParameter);

            // For GCM decryption GetOutputSize leaves out the tag, so with the default 16-byte tag
            // a 48-byte input gives a 32-byte buffer.
            byte[] decodeBuffer = new byte[cipher.GetOutputSize(EncryptedKey.Length)];
            int length = cipher.ProcessBytes(EncryptedKey, 0, EncryptedKey.Length, decodeBuffer, 0);

            try
            {
                // DoFinal writes the remaining plaintext after what ProcessBytes produced and
                // throws if the tag does not match.
                cipher.DoFinal(decodeBuffer, length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Wipes whatever was decrypted before rethrowing, so a failed authentication
                // leaves no plaintext in the buffer.
                Array.Clear(decodeBuffer, 0, decodeBuffer.Length);
                throw;
            }

            return decodeBuffer;
        }
        /// <summary>
        /// Fills the IV from SecureRandom; the default of 12 bytes is the usual GCM nonce size, and
        /// a GCM IV must not be reused with the same key.
        /// </summary>
        public static byte[] GenerateIV(int size = 12)
        {
            var iv = new byte[size];
            new SecureRandom().NextBytes(iv);

            return iv;
        }
        /// <summary>
        /// Wraps the source so reads return plaintext, and the GCM tag is checked once reading
        /// reaches the end of the input. Errors from Init propagate; null is returned, after
        /// logging, only when the CipherStream constructor throws.
        /// </summary>
        public static CipherStream GetDecryptStream(Stream ToDecrypt, byte[] Key, byte[] IV)
        {
            ICipherParameters cipherParameter = new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", Key), IV);

            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
            cipher.Init(false, cipherParameter);

            try
            {
                return new CipherStream(ToDecrypt, null, cipher);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Wraps the destination so writes are encrypted; the GCM tag is only written when the
        /// CipherStream is closed or disposed, so callers must dispose it to get complete output.
        /// Null is returned only when the constructor throws.
        /// </summary>
        public static CipherStream GetEncryptStream(Stream ToEncrypted, byte[] Key, byte[] IV)
        {
            ICipherParameters cipherParameter = new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", Key), IV);

            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
            cipher.Init(true, cipherParameter);

            try
            {
                return new CipherStream(ToEncrypted, cipher, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// PBKDF2 with HMAC-SHA256 over the UTF-8 password with 16384 iterations; derivedKeyLength
        /// is in bits, so the result is 32 bytes for AES-256. The same password and salt always
        /// give the same key.
        /// </summary>
        public static byte[] PKCS5S2KeyTempKey(byte[] EncryptedKey, string password, byte[] salt)
        {
            int iterations = 16384;
            int derivedKeyLength = 256;
            Pkcs5S2ParametersGenerator generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());

            generator.Init(Encoding.UTF8.GetBytes(password), salt, iterations);

            KeyParameter key = (KeyParameter)generator.GenerateDerivedParameters(derivedKeyLength);

            return key.GetKey();
        }

        /// <summary>
        /// Encrypts the UTF-8 text with the bare RSA engine, which adds no padding, so the text
        /// must fit in one input block; the key string is Base64 of a DER-encoded public key. Any
        /// exception, such as an oversized input or a malformed key, is caught and the empty string
        /// is returned.
        /// </summary>
        public static string RSAEncryptString(string publicKeyString, string textToEncrypt)
        {
            string EncryptedValue = "";
            byte[] PlainTextBytes;
            byte[] EncryptedBytes;
            try
            {
                PlainTextBytes = Encoding.UTF8.GetBytes(textToEncrypt);

                var publicKey = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyString));
                RsaEngine RSAServices = new RsaEngine();
                RSAServices.Init(true, publicKey);
                int batchSize = RSAServices.GetInputBlockSize();

                EncryptedBytes = RSAServices.ProcessBlock(PlainTextBytes, 0, PlainTextBytes.Length);

                EncryptedValue = Convert.ToBase64String(EncryptedBytes);
            }
            catch (Exception)
            {
            }

            return EncryptedValue;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string; the result is always 32 bytes.
        /// </summary>
        public static byte[] sha256_hash(String value)
        {
            using (SHA256 hash = SHA256.Create())
            {
                return hash.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
        }

        /// <summary>
        /// Parses two characters at a time as base 16, so "0aFF" gives {0x0A, 0xFF}. An odd length
        /// returns null, an empty string an empty array, and a pair that is not hex throws
        /// FormatException.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            if (hex.Length % 2 == 0)
            {
                return Enumerable.Range(0, hex.Length)
                                 .Where(x => x % 2 == 0)
                                 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                                 .ToArray();
            }

            return null;
        }
        /// <summary>
        /// Encrypts the UTF-8 text with AES-256 in ECB mode with PKCS padding, keyed by the first
        /// 32 bytes of the ECDH shared secret. Output is rounded up to a multiple of 16: a 10-byte
        /// password gives 16 bytes and a 16-byte one gives 32.
        /// </summary>
        public static byte[] ECEncryptPassword(byte[] publicKey, string textToEncrypt, AsymmetricCipherKeyPair KeyPair)
        {
            byte[] PlainTextBytes = Encoding.UTF8.GetBytes(textToEncrypt);

            byte[] share = GetECSecret(publicKey, KeyPair);
            byte[] aesKey = new byte[32];

            // Takes the leading bytes of the signed big-endian secret; fewer than 32 bytes would
            // make Array.Copy throw.
            Array.Copy(share, aesKey, 32);

            KeyParameter key = ParameterUtilities.CreateKeyParameter("AES", aesKey);

            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/ECB/PKCS5Padding");
            cipher.Init(true, key);

            byte[] cipherText = new byte[cipher.GetOutputSize(PlainTextBytes.Length)];
            int length = cipher.ProcessBytes(PlainTextBytes, cipherText, 0);
            cipher.DoFinal(cipherText, length);

            return cipherText;
        }
        /// <summary>
        /// A new key pair per call makes the same password encrypt differently each time. The
        /// result is Base64 of the compressed client point followed by the ciphertext; on secp521r1
        /// that point is 67 bytes (one prefix byte plus 66 coordinate bytes), so the ciphertext
        /// starts at byte 67.
        /// </summary>
        public static string EncryptPasword(string serverPublicKey, string password)
        {
            AsymmetricCipherKeyPair KeyPair = GenerateECKeyPair();

            byte[] cipherText = ECEncryptPassword(Convert.FromBase64String(serverPublicKey), password, KeyPair);
            byte[] clientPublicKey = ((ECPublicKeyParameters)KeyPair.Public).Q.GetEncoded(true);

            byte[] encryptedText = new byte[clientPublicKey.Length + cipherText.Length];

            clientPublicKey.CopyTo(encryptedText, 0);
            cipherText.CopyTo(encryptedText, clientPublicKey.Length);

            return Convert.ToBase64String(encryptedText);
        }
        public static AsymmetricCipherKeyPair GenerateECKeyPair()
        {
            X9ECParameters ecParameters = ECNamedCurveTable.GetByName("secp521r1");

            ECKeyGenerationParameters ecParams = new ECKeyGenerationParameters(new ECDomainParameters(ecParameters.Curve, ecParameters.G, ecParameters.N, ecParameters.H), new SecureRandom());
            ECKeyPairGenerator keyPairGenerator = new ECKeyPairGenerator("ECDH");
            keyPairGenerator.Init(ecParams);

            return keyPairGenerator.GenerateKeyPair();
        }
        /// <summary>
        /// Agrees on a shared value from the local private key and the decoded peer point;
        /// BigInteger.ToByteArray is signed big-endian, so its length can vary with the value.
        /// </summary>
        public static byte[] GetECSecret(byte[] publicKey, AsymmetricCipherKeyPair KeyPair)
        {

            ECDHBasicAgreement agreement = new ECDHBasicAgreement();
            agreement.Init(KeyPair.Private); ////local private key from client
            ECPublicKeyParameters serverPublicKey = GetECServerPublicKey(publicKey);
            BigInteger share = agreement.CalculateAgreement(serverPublicKey);

            return share.ToByteArray();
        }
        /// <summary>
        /// Decodes the peer point on secp521r1 from compressed or uncompressed bytes; bytes that
        /// are not a valid point make DecodePoint throw.
        /// </summary>
        public static ECPublicKeyParameters GetECServerPublicKey(byte[] publicKey)
        {
            X9ECParameters ecParameters = ECNamedCurveTable.GetByName("secp521r1");
            var ecCurve = ECNamedCurveTable.GetOid("secp521r1");

            return new ECPublicKeyParameters("ECDH", ecParameters.Curve.DecodePoint(publicKey), ecCurve);
        }
    }
}
