using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Activation codes: a prefix ending in '.', then a Base64 RSA signature (PKCS#1 v1.5, SHA-256) over
// that prefix followed by this machine's code.

internal static class License {
    /// <summary>
    /// A short upper-case SHA-256 digest of Windows' machine GUID; throws InvalidOperationException
    /// when the value is missing.
    /// </summary>
    internal static string MachineCode() {
        object guid;
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
            guid = key == null ? null : key.GetValue("MachineGuid");
        }
        if (guid == null) throw new InvalidOperationException("本机没有机器 GUID。");
        using (SHA256 sha = SHA256.Create()) {
            byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(guid.ToString()));
            return BitConverter.ToString(digest, 0, 10).Replace("-", "");
        }
    }
    internal static string Normalize(string token) {
        return Regex.Replace(token, @"\s+", "");
    }
    internal static string ReadToken(string path) {
        return File.ReadAllText(path, Encoding.UTF8);
    }
    /// <summary>
    /// False, never an exception, for a code without '.', bad Base64 or a signature that does not
    /// fit the key.
    /// </summary>
    internal static bool Verify(string token, string machineCode, string publicKeyXml) {
        int dot = token.LastIndexOf('.');
        if (dot < 0) return false;
        try {
            byte[] signature = Convert.FromBase64String(token.Substring(dot + 1));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(publicKeyXml);
                byte[] signed = Encoding.UTF8.GetBytes(token.Substring(0, dot + 1) + machineCode);
                return rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        } catch (FormatException) {
            return false;
        } catch (CryptographicException) {
            return false;
        }
    }
}

internal static class AnnualActivation {
    /// <summary>
    /// An annual code names the year of <paramref name="now"/> after "LRY"; a code of another year
    /// is expired.
    /// </summary>
    internal static bool Verify(string token, DateTime now) {
        return token.StartsWith("LRY" + now.Year.ToString("D4", CultureInfo.InvariantCulture) + ".", StringComparison.Ordinal)
            && License.Verify(token, License.MachineCode(), IssuerPublicKey.Value);
    }
}
