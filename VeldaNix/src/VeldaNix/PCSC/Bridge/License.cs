using System;
using System.Security.Cryptography;
using System.Text;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Config;

namespace VeldaNix.PCSC.Bridge
{
    /// <summary>
    /// Machine-bound licence. A licence string is the Base64 of "&lt;payload&gt;|&lt;signature&gt;",
    /// where the payload reads "machine=&lt;machine id&gt;;type=full|free" and the signature is
    /// an RSA/SHA-256 signature of the payload, checked with the verification key below.
    /// </summary>
    public static class License
    {
        public enum VerifyE
        {
            NoLicense = 0,
            FullLicense,
            FreeLicense,
            /// <summary>The licence is not for this machine or its signature is wrong.</summary>
            Invalid,
            /// <summary>The licence string can't be read.</summary>
            InvalidString,
            /// <summary>The licence library can't handle the licence.</summary>
            Corrupt
        }

        private const string VerificationKeyModulus = "xW9vnT3d0vPbWZd7lWSnNsD582/5bBLnSQrYHG8KNzqJKJsixkoLD6OCyd3zTTaRIr7XaVYUlMRqKaGpelqxDmtC6jK36aUghxbOAyWSOYlVEpDwa5H3kRcvg6C42w54k7NbOncx5eJwDnzXuN51R/4uGUTluFVuTZnAqsJUxbuhwEIXsRP5G3AGYIH1ffNfvxBtopixyXMx2YZlmUuX/BBIjqcYSxLxQ1GTHgIbVFJ2wMfhLeor94xf8S+8GxY422Rjw9hYQ2pRhKhLb9o9tWH2TCPm3oPAMRa1YZ7vTqHBUC4IfwnsS9SZlc0DFmeMt+Rp/E83aTGK9Y1yG6rVKw==";
        private const string VerificationKeyExponent = "AQAB";

        /// <summary>
        /// Checks the licence stored in the configuration. A string that can't be read counts
        /// as an invalid licence here.
        /// </summary>
        public static VerifyE Verify(BridgeConfig config, out string message)
        {
            string licence = config.LicenceString;
            if (string.IsNullOrWhiteSpace(licence))
            {
                message = "No license";
                return VerifyE.NoLicense;
            }
            VerifyE result = Verify(licence, out message);
            return (result == VerifyE.InvalidString) ? VerifyE.Invalid : result;
        }

        public static VerifyE Verify(string licence, out string message)
        {
            string payload;
            byte[] signature;
            try
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(licence.Trim())).Split('|');
                if (parts.Length != 2)
                {
                    message = "wrong format";
                    return VerifyE.InvalidString;
                }
                payload = parts[0];
                signature = Convert.FromBase64String(parts[1]);
            }
            catch (FormatException)
            {
                message = "not a license string";
                return VerifyE.InvalidString;
            }

            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(VerificationKeyModulus), Exponent = Convert.FromBase64String(VerificationKeyExponent) });
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"), signature))
                    {
                        message = "bad signature";
                        return VerifyE.Invalid;
                    }
                }
            }
            catch (CryptographicException e)
            {
                message = e.Message;
                return VerifyE.Corrupt;
            }

            string machine = null, type = null;
            foreach (string field in payload.Split(';'))
            {
                if (field.StartsWith("machine="))
                    machine = field.Substring(8);
                else if (field.StartsWith("type="))
                    type = field.Substring(5);
            }
            if (machine != ReadMachineId())
            {
                message = "the license is for another machine";
                return VerifyE.Invalid;
            }
            message = "";
            switch (type)
            {
                case "full":
                    return VerifyE.FullLicense;
                case "free":
                    return VerifyE.FreeLicense;
                default:
                    message = string.Format("unknown license type {0}", type);
                    return VerifyE.Corrupt;
            }
        }

        /// <summary>
        /// The id of this machine, from its name: "XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX".
        /// </summary>
        public static string ReadMachineId()
        {
            string hash = LibCs.MD5.HashToHex(Environment.MachineName.ToUpperInvariant()).ToUpperInvariant();
            return string.Format("{0}-{1}-{2}-{3}", hash.Substring(0, 8), hash.Substring(8, 8), hash.Substring(16, 8), hash.Substring(24, 8));
        }

        /// <summary>
        /// The text a user sends to VeldaNix to get a licence for this machine.
        /// </summary>
        public static string CreateMachineLicenseRequestAsString()
        {
            string request = string.Format("machine={0};product={1};version={2};date={3:yyyy-MM-dd}", ReadMachineId(), "PcscBridge", Library.ModuleInfo.Version, DateTime.Now);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(request));
        }
    }
}
