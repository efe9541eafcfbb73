// Stand-in for Lextm.SharpSnmpLib (not served): SNMPv3 user-based security (RFC 3414 keys and
// HMAC-96 authentication, RFC 3414 DES-CBC and RFC 3826 AES-128-CFB privacy).
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider
    {
        /// <summary>Length of the authentication parameters in a message (0 without authentication).</summary>
        int DigestLength { get; }
        /// <summary>The user's key localized to the engine (RFC 3414 A.2).</summary>
        byte[] LocalizedKey(byte[] engineId);
        byte[] ComputeHash(byte[] message, byte[] engineId);
    }

    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();
        private DefaultAuthenticationProvider() { }
        public int DigestLength => 0;
        public byte[] LocalizedKey(byte[] engineId) => new byte[0];
        public byte[] ComputeHash(byte[] message, byte[] engineId) => new byte[0];
    }

    public abstract class HashAuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] _password;

        /// <summary>
        /// No minimum length is enforced, unlike the library, which rejects a phrase shorter than 8
        /// bytes; an empty phrase fails in LocalizedKey with DivideByZeroException.
        /// </summary>
        protected HashAuthenticationProvider(OctetString phrase)
        {
            _password = phrase.GetRaw();
        }

        protected abstract HashAlgorithm CreateHash();
        protected abstract HMAC CreateHmac(byte[] key);

        public int DigestLength => 12;

        public byte[] LocalizedKey(byte[] engineId)
        {
            using (var hash = CreateHash())
            {
                // 1 MB of the password repeated, hashed: the user's key.
                var block = new byte[1048576];
                for (int i = 0; i < block.Length; i++)
                    block[i] = _password[i % _password.Length];
                var key = hash.ComputeHash(block);
                return hash.ComputeHash(key.Concat(engineId).Concat(key).ToArray());
            }
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            using (var hmac = CreateHmac(LocalizedKey(engineId)))
                return hmac.ComputeHash(message).Take(DigestLength).ToArray();
        }
    }

    public sealed class MD5AuthenticationProvider : HashAuthenticationProvider
    {
        public MD5AuthenticationProvider(OctetString phrase) : base(phrase) { }
        protected override HashAlgorithm CreateHash() => MD5.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACMD5(key);
    }

    public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA1AuthenticationProvider(OctetString phrase) : base(phrase) { }
        protected override HashAlgorithm CreateHash() => SHA1.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA1(key);
    }

    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }
        OctetString EngineId { get; set; }
        /// <summary>False for no privacy: the scoped PDU travels in clear.</summary>
        bool Encrypts { get; }
        byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);
        byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
    }

    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth) { AuthenticationProvider = auth; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public OctetString EngineId { get; set; }
        public bool Encrypts => false;

        public byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
        {
            privacyParameters = new byte[0];
            return scopedPdu;
        }

        public byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters) => encrypted;
    }

    public abstract class SaltedPrivacyProvider : IPrivacyProvider
    {
        private readonly byte[] _password;
        private static long _salt = DateTime.UtcNow.Ticks;

        protected SaltedPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
            _password = phrase.GetRaw();
            AuthenticationProvider = auth;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }
        public OctetString EngineId { get; set; }
        public bool Encrypts => true;

        /// <summary>The privacy key: the privacy password localized like the authentication key.</summary>
        protected byte[] Key(byte[] engineId)
        {
            var keyed = AuthenticationProvider is MD5AuthenticationProvider ? (IAuthenticationProvider)new MD5AuthenticationProvider(new OctetString(_password)) : new SHA1AuthenticationProvider(new OctetString(_password));
            return keyed.LocalizedKey(engineId);
        }

        protected static byte[] NextSalt() => BitConverter.GetBytes(System.Threading.Interlocked.Increment(ref _salt)).Reverse().ToArray();

        protected static byte[] BigEndian(int value) => BitConverter.GetBytes(value).Reverse().ToArray();

        public abstract byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);
        public abstract byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
    }

    public sealed class DESPrivacyProvider : SaltedPrivacyProvider
    {
        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }

        public static bool IsSupported => true;

        private static SymmetricAlgorithm Des(byte[] key, byte[] salt)
        {
            var des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
            des.Key = key.Take(8).ToArray();
            des.IV = key.Skip(8).Take(8).Select((b, i) => (byte)(b ^ salt[i])).ToArray();
            return des;
        }

        public override byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
        {
            privacyParameters = BigEndian(engineBoots).Concat(NextSalt().Skip(4)).ToArray();
            var padded = new byte[(scopedPdu.Length + 7) / 8 * 8];
            Array.Copy(scopedPdu, padded, scopedPdu.Length);
            using (var des = Des(Key(engineId), privacyParameters))
                return des.CreateEncryptor().TransformFinalBlock(padded, 0, padded.Length);
        }

        public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
        {
            using (var des = Des(Key(engineId), privacyParameters))
                return des.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
        }
    }

    public sealed class AESPrivacyProvider : SaltedPrivacyProvider
    {
        public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }

        public static bool IsSupported => true;

        /// <summary>AES-128 in CFB-128 mode, built on the block cipher (encrypting and decrypting alike).</summary>
        private static byte[] Cfb(byte[] key, byte[] iv, byte[] input, bool encrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key.Take(16).ToArray();
                var block = iv;
                var output = new byte[input.Length];
                using (var e = aes.CreateEncryptor())
                {
                    for (int i = 0; i < input.Length; i += 16)
                    {
                        var stream = e.TransformFinalBlock(block, 0, 16);
                        int n = Math.Min(16, input.Length - i);
                        for (int j = 0; j < n; j++)
                            output[i + j] = (byte)(input[i + j] ^ stream[j]);
                        block = (encrypt ? output : input).Skip(i).Take(16).ToArray();
                    }
                }
                return output;
            }
        }

        private static byte[] Iv(int engineBoots, int engineTime, byte[] salt) => BigEndian(engineBoots).Concat(BigEndian(engineTime)).Concat(salt).ToArray();

        public override byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
        {
            privacyParameters = NextSalt();
            return Cfb(Key(engineId), Iv(engineBoots, engineTime, privacyParameters), scopedPdu, true);
        }

        public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
        {
            return Cfb(Key(engineId), Iv(engineBoots, engineTime, privacyParameters), encrypted, false);
        }
    }
}
