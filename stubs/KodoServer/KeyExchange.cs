// Stands in for the management server's key exchange: its secp521r1 key pair (session/public-key), reading the device
// password that the client sends as EC public key + AES-ECB(password) keyed by the ECDH secret (CryptographyHelper.
// EncryptPasword), and wrapping a file key for that password the way BackupRESTService.DecryptAesKey unwraps it:
// salt(32) + nonce(12) + AES-GCM(PBKDF2-SHA256(password, salt, 16384), fileKey(32) + device guid bytes(16)).
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace KodoServer;

public class KeyExchange
{
    private readonly ECDomainParameters _domain;
    private readonly ECPrivateKeyParameters _private;
    private readonly ECPublicKeyParameters _public;

    public KeyExchange(string keyFile)
    {
        var x9 = ECNamedCurveTable.GetByName("secp521r1");
        _domain = new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H);
        if (!File.Exists(keyFile))
        {
            var gen = new ECKeyPairGenerator("ECDH");
            gen.Init(new ECKeyGenerationParameters(_domain, new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            File.WriteAllText(keyFile, ((ECPrivateKeyParameters)pair.Private).D.ToString(16));
        }
        var d = new BigInteger(File.ReadAllText(keyFile).Trim(), 16);
        _private = new ECPrivateKeyParameters(d, _domain);
        _public = new ECPublicKeyParameters(_domain.G.Multiply(d).Normalize(), _domain);
    }

    public string PublicKey => Convert.ToBase64String(_public.Q.GetEncoded(true));

    /// <summary>The password sent by EncryptPasword, or null when it cannot be read.</summary>
    public string ReadPassword(string sent)
    {
        try
        {
            var data = Convert.FromBase64String(sent);
            var pointLength = (_domain.Curve.FieldSize + 7) / 8 + 1;
            var point = _domain.Curve.DecodePoint(data.Take(pointLength).ToArray());
            var agreement = new ECDHBasicAgreement();
            agreement.Init(_private);
            var share = agreement.CalculateAgreement(new ECPublicKeyParameters(point, _domain)).ToByteArray();
            var cipher = CipherUtilities.GetCipher("AES/ECB/PKCS5Padding");
            cipher.Init(false, ParameterUtilities.CreateKeyParameter("AES", share.Take(32).ToArray()));
            return Encoding.UTF8.GetString(cipher.DoFinal(data, pointLength, data.Length - pointLength));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static byte[] NewFileKey()
    {
        var key = new byte[32];
        new SecureRandom().NextBytes(key);
        return key;
    }

    /// <summary>The blob DecryptAesKey reads: the file key and the device guid as hex pairs, for the password.</summary>
    public static string Wrap(byte[] fileKey, string deviceGuid, string password)
    {
        var random = new SecureRandom();
        var salt = new byte[32];
        var nonce = new byte[12];
        random.NextBytes(salt);
        random.NextBytes(nonce);
        var hex = deviceGuid.Replace("-", "");
        var guidBytes = Enumerable.Range(0, 16).Select(i => i * 2 + 2 <= hex.Length ? Convert.ToByte(hex.Substring(i * 2, 2), 16) : (byte)0);
        var cipher = Gcm(true, password, salt, nonce);
        var body = cipher.DoFinal(fileKey.Concat(guidBytes).ToArray());
        return Convert.ToBase64String(salt.Concat(nonce).Concat(body).ToArray());
    }

    /// <summary>The file key inside a blob, or null when the password does not open it.</summary>
    public static byte[] Unwrap(string blob, string password)
    {
        try
        {
            var data = Convert.FromBase64String(blob);
            var cipher = Gcm(false, password, data.Take(32).ToArray(), data.Skip(32).Take(12).ToArray());
            return cipher.DoFinal(data, 44, data.Length - 44).Take(32).ToArray();
        }
        catch (InvalidCipherTextException)
        {
            return null;
        }
    }

    private static IBufferedCipher Gcm(bool encrypt, string password, byte[] salt, byte[] nonce)
    {
        var generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());
        generator.Init(Encoding.UTF8.GetBytes(password ?? ""), salt, 16384);
        var key = (KeyParameter)generator.GenerateDerivedParameters(256);
        var cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
        cipher.Init(encrypt, new ParametersWithIV(key, nonce));
        return cipher;
    }
}
