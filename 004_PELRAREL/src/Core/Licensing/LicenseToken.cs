/*
 * Checks license tokens of the form v1.payload.signature, where the last two sections are
 * Base64url. Verify splits and decodes the token and checks an RSA SHA-256 PKCS#1 v1.5 signature
 * over the first two sections, using a public key embedded in the code. Only after that does it
 * parse the payload JSON into a LicensePayload. Each rejected case sets a user-facing message in
 * error and returns null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelraRel.Core.Licensing
{
    public static class LicenseToken
    {
        public static LicensePayload Verify(string token, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(token)) { error = "Токен бўш."; return null; }

            // Trimming removes outer whitespace. A dot inside a section changes the part count,
            // and any tag other than v1 is rejected.
            var parts = token.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != "v1")
            { error = "Токен шакли нотўғри."; return null; }

            byte[] payloadBytes;
            byte[] signature;
            try
            {
                payloadBytes = FromBase64Url(parts[1]);
                signature = FromBase64Url(parts[2]);
            }
            catch
            {
                error = "Токен шакли нотўғри."; return null;
            }

            // The signature covers the ASCII text of the tag and the still-encoded payload section
            // joined by a dot, not the decoded payload bytes.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!VerifySignature(signed, signature))
            { error = "Лицензия имзоси нотўғри."; return null; }

            try
            {
                var json = Encoding.UTF8.GetString(payloadBytes);
                return Json.Deserialize<LicensePayload>(json);
            }
            catch
            {
                error = "Лицензия маълумоти ўқилмади."; return null;
            }
        }

        public static bool VerifySignature(byte[] data, byte[] signature)
        {
            if (data == null || signature == null) return false;
            try
            {
                // A fresh RSA instance is loaded with the embedded public key on each call. Any
                // exception, such as a malformed signature, yields false.
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString("<RSAKeyValue><Modulus>o5wZ/w8PwbzJaLTOajKuFOTAf0P6VEwP3GIw8Eo8hgN5HP/msxa4wYzLxHk9ZjCkZxC/Psl5PDYEQesPmAerKKJTYrY8/0pYSV2lGJnTcdYKPsZuVuRULXaxIrU2erL1BENffYURYfYqQk0ONqlBhP30o6MqxX/bqgPAsbb/GrVTTfbsyYOoaRyT1pVEp53XZRr/UZvbs9+7RXuMeUU3atDjccZu/ad2KdbpuTBpbxdaqrhZhzsTWwnUBjuxFwELDDtfADHiLcyQfHO2QREDlnGYKQp9JaO/ChBra9xq4UHWTOASEMKazagOfa3UJedN05GWuPXWENyhQqbb8CIijw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    return rsa.VerifyData(data, signature,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        public static byte[] FromBase64Url(string s)
        {
            var b = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding Base64url omits: a 6-character section has remainder 2 and gets
            // "==" to reach 8. Remainder 1 is left unpadded, so FromBase64String throws, and
            // Verify reports that as a format error.
            switch (b.Length % 4)
            {
                case 2: b += "=="; break;
                case 3: b += "="; break;
            }
            return Convert.FromBase64String(b);
        }
    }
}
