// Stand-in for a SharePoint site, written from the add-on's calls: the on-premises sign-in.
// SharePointHelper.GetCredentialCache gives the add-on's requests NTLM credentials. Mono's HttpListener
// does no NTLM itself (with AuthenticationSchemes.Ntlm it lets every request through without a
// handshake), so the site answers the three-message NTLM handshake here and checks the client's
// response against the configured password: the NTLM2 session response, which Mono's client sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SharePointStandIn
{
    internal sealed class NtlmAuthenticator
    {
        private const uint NegotiateUnicode = 0x00000001;
        private const uint NegotiateOem = 0x00000002;
        private const uint RequestTarget = 0x00000004;
        private const uint NegotiateNtlm = 0x00000200;
        private const uint AlwaysSign = 0x00008000;
        private const uint TargetTypeDomain = 0x00010000;
        private const uint ExtendedSessionSecurity = 0x00080000;
        private const uint NegotiateTargetInfo = 0x00800000;
        private const uint NegotiateVersion = 0x02000000;
        private const uint Negotiate128 = 0x20000000;
        private const uint Negotiate56 = 0x80000000;

        /// <summary>
        /// Fixed names: every challenge announces this domain and computer, whatever host the site
        /// runs on, where a Windows server gives its own.
        /// </summary>
        private const string DomainName = "SHAREPOINT";
        private const string ComputerName = "SPSERVER";

        private static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");

        // Challenges handed out, by the client's connection (remote end point); a type 3 message that
        // comes in on another connection is checked against every challenge still pending.
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        private readonly object _lock = new object();
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        private sealed class Pending
        {
            public byte[] Challenge;
            public DateTime Issued;
        }

        public sealed class Outcome
        {
            /// <summary>Value for a WWW-Authenticate header when the handshake continues, else null.</summary>
            public string Challenge;
            public bool Authenticated;
            public string User;
            public string Reason;
        }

        /// <summary>
        /// Handles the base64 token of an "Authorization: NTLM ..." header sent on connection
        /// <paramref name="connection"/>; <paramref name="user"/> and <paramref name="password"/> are
        /// the configured account ("DOMAIN\user", "user" or "user@domain").
        /// </summary>
        public Outcome Handle(string connection, string token, string user, string password)
        {
            byte[] message;
            try
            {
                message = Convert.FromBase64String(token);
            }
            catch (FormatException)
            {
                return new Outcome { Reason = "NTLM token is not base64" };
            }

            if (message.Length < 12 || !message.Take(8).SequenceEqual(Signature))
                return new Outcome { Reason = "not an NTLM message" };

            var type = BitConverter.ToUInt32(message, 8);
            if (type == 1)
                return new Outcome { Challenge = "NTLM " + Convert.ToBase64String(CreateChallenge(connection, message)) };
            if (type == 3)
                return Verify(connection, message, user, password);

            return new Outcome { Reason = "unexpected NTLM message type " + type };
        }

        private byte[] CreateChallenge(string connection, byte[] negotiate)
        {
            uint clientFlags = negotiate.Length >= 16 ? BitConverter.ToUInt32(negotiate, 12) : NegotiateUnicode | NegotiateNtlm;
            bool unicode = (clientFlags & NegotiateUnicode) != 0 || (clientFlags & NegotiateOem) == 0;

            uint flags = (unicode ? NegotiateUnicode : NegotiateOem) | RequestTarget | NegotiateNtlm | AlwaysSign |
                         TargetTypeDomain | NegotiateTargetInfo | NegotiateVersion |
                         (clientFlags & (ExtendedSessionSecurity | Negotiate128 | Negotiate56));

            var challenge = new byte[8];
            _random.GetBytes(challenge);

            lock (_lock)
            {
                foreach (var stale in _pending.Where(p => p.Value.Issued < DateTime.UtcNow.AddMinutes(-5)).Select(p => p.Key).ToList())
                    _pending.Remove(stale);
                _pending[connection] = new Pending { Challenge = challenge, Issued = DateTime.UtcNow };
            }

            var targetName = unicode ? Encoding.Unicode.GetBytes(DomainName) : Encoding.ASCII.GetBytes(DomainName);
            var info = new List<byte>();
            AddAvPair(info, 2, DomainName);
            AddAvPair(info, 1, ComputerName);
            AddAvPair(info, 4, DomainName.ToLowerInvariant() + ".local");
            AddAvPair(info, 3, ComputerName.ToLowerInvariant() + "." + DomainName.ToLowerInvariant() + ".local");
            info.AddRange(new byte[4]); // MsvAvEOL

            const int headerLength = 56;
            var result = new byte[headerLength + targetName.Length + info.Count];
            Array.Copy(Signature, result, 8);
            WriteUInt32(result, 8, 2);
            WriteSecurityBuffer(result, 12, targetName.Length, headerLength);
            WriteUInt32(result, 20, flags);
            Array.Copy(challenge, 0, result, 24, 8);
            WriteSecurityBuffer(result, 40, info.Count, headerLength + targetName.Length);
            // Version: 6.1 build 7601, NTLM revision 15.
            result[48] = 6; result[49] = 1; result[50] = 0xB1; result[51] = 0x1D; result[55] = 15;
            Array.Copy(targetName, 0, result, headerLength, targetName.Length);
            info.CopyTo(result, headerLength + targetName.Length);
            return result;
        }

        private Outcome Verify(string connection, byte[] message, string configuredUser, string password)
        {
            if (message.Length < 52)
                return new Outcome { Reason = "NTLM type 3 message too short" };

            var lm = ReadSecurityBuffer(message, 12);
            var nt = ReadSecurityBuffer(message, 20);
            var domainBytes = ReadSecurityBuffer(message, 28);
            var userBytes = ReadSecurityBuffer(message, 36);
            int payloadStart = Math.Min(BitConverter.ToInt32(message, 16), BitConverter.ToInt32(message, 32));
            uint flags = payloadStart >= 64 && message.Length >= 64 ? BitConverter.ToUInt32(message, 60) : NegotiateUnicode;
            var encoding = (flags & NegotiateUnicode) != 0 ? Encoding.Unicode : Encoding.ASCII;
            var domain = encoding.GetString(domainBytes);
            var user = encoding.GetString(userBytes);

            if (!UserMatches(configuredUser, domain, user))
                return new Outcome { Reason = "NTLM user '" + (domain.Length > 0 ? domain + "\\" : "") + user + "' is not the site's user" };

            List<KeyValuePair<string, Pending>> candidates;
            lock (_lock)
            {
                // Unlike a Windows server, which ties the handshake to one connection, this lets a
                // type 3 message finish a challenge issued on any connection. A client that
                // reconnects between messages therefore still signs in.
                candidates = _pending.OrderBy(p => p.Key == connection ? 0 : 1).ToList();
            }

            foreach (var candidate in candidates)
            {
                if (ResponseMatches(candidate.Value.Challenge, lm, nt, password ?? string.Empty))
                {
                    lock (_lock)
                    {
                        _pending.Remove(candidate.Key);
                    }
                    return new Outcome { Authenticated = true, User = (domain.Length > 0 ? domain + "\\" : "") + user };
                }
            }

            return new Outcome { Reason = candidates.Count == 0 ? "no NTLM challenge pending" : "NTLM response does not match the password" };
        }

        private static bool UserMatches(string configured, string domain, string user)
        {
            if (string.IsNullOrEmpty(configured))
                return false;
            string configuredDomain = null, configuredName = configured;
            int slash = configured.IndexOfAny(new[] { '\\', '/' });
            if (slash >= 0)
            {
                configuredDomain = configured.Substring(0, slash);
                configuredName = configured.Substring(slash + 1);
            }

            if (!string.Equals(configuredName, user, StringComparison.OrdinalIgnoreCase))
                return false;
            // A configured domain must match the one the client names, when it names one.
            return configuredDomain == null || domain.Length == 0 || string.Equals(configuredDomain, domain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>NTLM2 session response: the LM field carries the client challenge.</summary>
        private static bool ResponseMatches(byte[] challenge, byte[] lm, byte[] nt, string password)
        {
            // NTLMv2 and LMv2 responses fail this length check, so only the NTLM2 session form is
            // checked.
            if (nt.Length != 24 || lm.Length != 24)
                return false;
            var ntHash = Md4.Hash(Encoding.Unicode.GetBytes(password));
            using (var md5 = MD5.Create())
            {
                var sessionHash = md5.ComputeHash(challenge.Concat(lm.Take(8)).ToArray()).Take(8).ToArray();
                return DesLong(ntHash, sessionHash).SequenceEqual(nt);
            }
        }

        /// <summary>DESL: the 16-byte key split into three 7-byte DES keys, each encrypting the data.</summary>
        private static byte[] DesLong(byte[] key16, byte[] data)
        {
            var key = new byte[21];
            Array.Copy(key16, key, 16);
            var result = new byte[24];
            for (int i = 0; i < 3; i++)
            {
                var block = DesEncrypt(key.Skip(i * 7).Take(7).ToArray(), data);
                if (block == null)
                    return new byte[0];
                Array.Copy(block, 0, result, i * 8, 8);
            }
            return result;
        }

        private static byte[] DesEncrypt(byte[] key7, byte[] data)
        {
            var key = new byte[8];
            key[0] = key7[0];
            key[1] = (byte)((key7[0] << 7) | (key7[1] >> 1));
            key[2] = (byte)((key7[1] << 6) | (key7[2] >> 2));
            key[3] = (byte)((key7[2] << 5) | (key7[3] >> 3));
            key[4] = (byte)((key7[3] << 4) | (key7[4] >> 4));
            key[5] = (byte)((key7[4] << 3) | (key7[5] >> 5));
            key[6] = (byte)((key7[5] << 2) | (key7[6] >> 6));
            key[7] = (byte)(key7[6] << 1);
            try
            {
                using (var des = DES.Create())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    using (var encryptor = des.CreateEncryptor(key, new byte[8]))
                        return encryptor.TransformFinalBlock(data, 0, 8);
                }
            }
            catch (CryptographicException)
            {
                // A (vanishingly rare) weak DES key: the response cannot be checked.
                return null;
            }
        }

        private static void AddAvPair(List<byte> target, ushort id, string value)
        {
            var bytes = Encoding.Unicode.GetBytes(value);
            target.AddRange(BitConverter.GetBytes(id));
            target.AddRange(BitConverter.GetBytes((ushort)bytes.Length));
            target.AddRange(bytes);
        }

        private static byte[] ReadSecurityBuffer(byte[] message, int offset)
        {
            int length = BitConverter.ToUInt16(message, offset);
            int start = BitConverter.ToInt32(message, offset + 4);
            if (length == 0 || start < 0 || start + length > message.Length)
                return new byte[0];
            var result = new byte[length];
            Array.Copy(message, start, result, 0, length);
            return result;
        }

        private static void WriteSecurityBuffer(byte[] target, int offset, int length, int start)
        {
            target[offset] = (byte)length;
            target[offset + 1] = (byte)(length >> 8);
            target[offset + 2] = (byte)length;
            target[offset + 3] = (byte)(length >> 8);
            WriteUInt32(target, offset + 4, (uint)start);
        }

        private static void WriteUInt32(byte[] target, int offset, uint value)
        {
            target[offset] = (byte)value;
            target[offset + 1] = (byte)(value >> 8);
            target[offset + 2] = (byte)(value >> 16);
            target[offset + 3] = (byte)(value >> 24);
        }
    }

    /// <summary>MD4 (RFC 1320), which NTLM uses for the password hash and .NET does not offer.</summary>
    internal static class Md4
    {
        public static byte[] Hash(byte[] input)
        {
            uint a = 0x67452301, b = 0xefcdab89, c = 0x98badcfe, d = 0x10325476;
            int paddedLength = ((input.Length + 8) / 64 + 1) * 64;
            var message = new byte[paddedLength];
            Array.Copy(input, message, input.Length);
            message[input.Length] = 0x80;
            ulong bits = (ulong)input.Length * 8;
            for (int i = 0; i < 8; i++)
                message[paddedLength - 8 + i] = (byte)(bits >> (8 * i));

            var x = new uint[16];
            for (int block = 0; block < paddedLength; block += 64)
            {
                for (int i = 0; i < 16; i++)
                    x[i] = (uint)(message[block + i * 4] | message[block + i * 4 + 1] << 8 | message[block + i * 4 + 2] << 16 | message[block + i * 4 + 3] << 24);

                uint aa = a, bb = b, cc = c, dd = d;
                int[] s1 = { 3, 7, 11, 19 }, s2 = { 3, 5, 9, 13 }, s3 = { 3, 9, 11, 15 };
                int[] k2 = { 0, 4, 8, 12, 1, 5, 9, 13, 2, 6, 10, 14, 3, 7, 11, 15 };
                int[] k3 = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
                for (int i = 0; i < 16; i++)
                    Step(ref a, ref b, ref c, ref d, i, (p, q, r) => (p & q) | (~p & r), x[i], 0, s1[i % 4]);
                for (int i = 0; i < 16; i++)
                    Step(ref a, ref b, ref c, ref d, i, (p, q, r) => (p & q) | (p & r) | (q & r), x[k2[i]], 0x5a827999, s2[i % 4]);
                for (int i = 0; i < 16; i++)
                    Step(ref a, ref b, ref c, ref d, i, (p, q, r) => p ^ q ^ r, x[k3[i]], 0x6ed9eba1, s3[i % 4]);
                a += aa; b += bb; c += cc; d += dd;
            }

            var result = new byte[16];
            int n = 0;
            foreach (var word in new[] { a, b, c, d })
                for (int i = 0; i < 4; i++)
                    result[n++] = (byte)(word >> (8 * i));
            return result;
        }

        private static void Step(ref uint a, ref uint b, ref uint c, ref uint d, int i, Func<uint, uint, uint, uint> f, uint x, uint k, int s)
        {
            switch (i % 4)
            {
                case 0: a = Rotate(a + f(b, c, d) + x + k, s); break;
                case 1: d = Rotate(d + f(a, b, c) + x + k, s); break;
                case 2: c = Rotate(c + f(d, a, b) + x + k, s); break;
                default: b = Rotate(b + f(c, d, a) + x + k, s); break;
            }
        }

        private static uint Rotate(uint value, int shift)
        {
            return (value << shift) | (value >> (32 - shift));
        }
    }
}
