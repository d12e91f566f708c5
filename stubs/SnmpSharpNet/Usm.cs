// Stand-in for the SnmpSharpNet library, written from this project's callers (src/) and the
// SNMP RFCs: RFC 3414 (password-to-key, key localization, HMAC-MD5-96/HMAC-SHA-96, DES-CBC)
// and RFC 3826 (AES-CFB128); AES-192/256 keys are extended as Debian's net-snmp does.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace SnmpSharpNet
{
    internal static class Usm
    {
        static readonly ConcurrentDictionary<string, byte[]> Keys = new ConcurrentDictionary<string, byte[]>();
        static long salt = new Random().Next();

        static HashAlgorithm Hash(AuthenticationDigests a) => a == AuthenticationDigests.MD5 ? (HashAlgorithm)MD5.Create() : SHA1.Create();

        // RFC 3414 A.2: Ku = H(password repeated to 1 MB); Kul = H(Ku | engineID | Ku).
        internal static byte[] LocalKey(AuthenticationDigests a, byte[] pass, byte[] engineId)
        {
            if (a == AuthenticationDigests.None) throw new InvalidOperationException("No authentication protocol");
            if (pass == null || pass.Length == 0) throw new ArgumentException("Empty SNMPv3 pass phrase");
            string id = a + ":" + Convert.ToBase64String(pass) + ":" + Convert.ToBase64String(engineId);
            return Keys.GetOrAdd(id, _ =>
            {
                using (var h = Hash(a))
                {
                    var buf = new byte[1048576];
                    for (int i = 0; i < buf.Length; i++) buf[i] = pass[i % pass.Length];
                    byte[] ku = h.ComputeHash(buf);
                    return h.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
                }
            });
        }

        // Privacy key: localized with the auth hash; extended for AES-192/256 by appending the hash
        // of the key so far until it is long enough (the extension net-snmp's AES-192/AES-256 use).
        internal static byte[] PrivKey(AuthenticationDigests a, PrivacyProtocols p, byte[] pass, byte[] engineId)
        {
            // TripleDES always throws here, while the SnmpSharpNet library itself supports
            // TripleDES privacy; only DES and the AES variants work in this stub.
            if (p == PrivacyProtocols.TripleDES) throw new NotSupportedException("TripleDES privacy is not supported by this SnmpSharpNet stand-in");
            if (a == AuthenticationDigests.None) throw new InvalidOperationException("Privacy needs authentication");
            int need = p == PrivacyProtocols.AES192 ? 24 : p == PrivacyProtocols.AES256 ? 32 : 16;
            byte[] k = LocalKey(a, pass, engineId);
            using (var h = Hash(a))
                while (k.Length < need) k = k.Concat(h.ComputeHash(k)).ToArray();
            return k.Take(need).ToArray();
        }

        internal static byte[] Mac(AuthenticationDigests a, byte[] key, byte[] msg)
        {
            using (HMAC h = a == AuthenticationDigests.MD5 ? (HMAC)new HMACMD5(key) : new HMACSHA1(key))
                return h.ComputeHash(msg).Take(12).ToArray();
        }

        internal static bool Same(byte[] x, byte[] y)
        {
            int d = x.Length ^ y.Length;
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++) d |= x[i] ^ y[i];
            return d == 0;
        }

        static byte[] Be(long v, int n) { var b = new byte[n]; for (int i = n - 1; i >= 0; i--, v >>= 8) b[i] = (byte)v; return b; }

        internal static byte[] Encrypt(PrivacyProtocols p, byte[] key, int boots, int time, byte[] plain, out byte[] privParams)
        {
            long s = Interlocked.Increment(ref salt);
            if (p == PrivacyProtocols.DES)
            {
                // RFC 3414 8.1.1.1: salt = boots | counter; IV = pre-IV XOR salt; plaintext padded to 8.
                privParams = Be(boots, 4).Concat(Be(s, 4)).ToArray();
                var padded = new byte[(plain.Length + 7) / 8 * 8];
                Buffer.BlockCopy(plain, 0, padded, 0, plain.Length);
                return Des(key, privParams, padded, true);
            }
            privParams = Be(s, 8);
            return Cfb(key, Be(boots, 4).Concat(Be(time, 4)).Concat(privParams).ToArray(), plain, true);
        }

        internal static byte[] Decrypt(PrivacyProtocols p, byte[] key, int boots, int time, byte[] privParams, byte[] cipher)
        {
            if (privParams.Length != 8) throw new System.IO.InvalidDataException("Bad msgPrivacyParameters");
            if (p == PrivacyProtocols.DES)
            {
                if (cipher.Length % 8 != 0) throw new System.IO.InvalidDataException("Bad DES ciphertext length");
                return Des(key, privParams, cipher, false);
            }
            return Cfb(key, Be(boots, 4).Concat(Be(time, 4)).Concat(privParams).ToArray(), cipher, false);
        }

        static byte[] Des(byte[] key, byte[] saltBytes, byte[] data, bool encrypt)
        {
            using (var des = DES.Create())
            {
                des.Mode = CipherMode.CBC; des.Padding = PaddingMode.None;
                des.Key = key.Take(8).ToArray();
                des.IV = key.Skip(8).Take(8).Select((b, i) => (byte)(b ^ saltBytes[i])).ToArray();
                using (var t = encrypt ? des.CreateEncryptor() : des.CreateDecryptor())
                    return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        // RFC 3826 3.1.3: AES in 128-bit cipher feedback mode, no padding.
        static byte[] Cfb(byte[] key, byte[] iv, byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = key;
                using (var e = aes.CreateEncryptor())
                {
                    var o = new byte[data.Length]; var fb = (byte[])iv.Clone(); var ks = new byte[16];
                    for (int i = 0; i < data.Length; i += 16)
                    {
                        e.TransformBlock(fb, 0, 16, ks, 0);
                        int n = Math.Min(16, data.Length - i);
                        for (int j = 0; j < n; j++) o[i + j] = (byte)(data[i + j] ^ ks[j]);
                        Buffer.BlockCopy(encrypt ? o : data, i, fb, 0, n);
                    }
                    return o;
                }
            }
        }
    }
}
