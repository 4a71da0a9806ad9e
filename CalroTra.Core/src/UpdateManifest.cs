/*
 * Validates an update description before it is used: ParseVerified checks an Ed25519 signature
 * over the exact manifest bytes, and only then deserializes the JSON and checks the product, the
 * required fields and an https download URL. Verify is the check ParseVerified relies on, and Sign
 * and GenerateKeyPair produce the base64 signatures and keys it accepts. Sha256Hex gives the
 * lowercase hex digest of a stream, and IsNewer compares version numbers.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace CalroTra.Core
{
    /// <summary>
    /// Описание выпуска обновления (latest.json) + проверка подписи Ed25519 и SHA-256 архива.
    /// Подпись идёт отдельным файлом latest.json.sig, открытый ключ зашит в приложение: даже
    /// при взломе хостинга обновлений злоумышленник не сможет подложить свой файл.
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>Открытый ключ релизов (32 байта, base64). Закрытый хранится вне репозитория.</summary>
        public const string ReleasePublicKey = "831BjZg8Ak3EZIXr5kOF5YF8QGSUwkXfG8yxDUiVoas=";

        /// <summary>
        /// JSON key names come from the attributes, so renaming a property does not change the
        /// manifest format.
        /// </summary>
        [JsonProperty("product")] public string Product { get; set; }
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("published")] public string Published { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; }

        /// <summary>Проверяет подпись и разбирает описание; бросает InvalidDataException при любой подделке.</summary>
        public static UpdateManifest ParseVerified(byte[] manifestBytes, string signatureBase64, string publicKeyBase64)
        {
            // The signature covers the raw bytes, so any change, even reformatting the JSON, fails
            // verification, and nothing is deserialized before it passes.
            if (!Verify(manifestBytes, signatureBase64, publicKeyBase64))
                throw new InvalidDataException("Подпись описания выпуска не сходится.");
            var m = JsonConvert.DeserializeObject<UpdateManifest>(System.Text.Encoding.UTF8.GetString(manifestBytes));
            // Product must equal "CalroTra" exactly (case-sensitive); size, published and notes
            // may be absent.
            if (m == null || m.Product != "CalroTra" || string.IsNullOrEmpty(m.Version)
                || string.IsNullOrEmpty(m.Url) || string.IsNullOrEmpty(m.Sha256))
                throw new InvalidDataException("Описание выпуска неполное.");
            Uri u;
            // Relative URLs and any scheme other than https are rejected.
            if (!Uri.TryCreate(m.Url, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("Адрес выпуска должен быть https.");
            return m;
        }

        public static bool Verify(byte[] data, string signatureBase64, string publicKeyBase64)
        {
            try
            {
                // Trim drops surrounding whitespace such as a trailing newline from a .sig file;
                // null becomes an empty signature, which cannot verify.
                byte[] sig = Convert.FromBase64String((signatureBase64 ?? "").Trim());
                var pub = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyBase64), 0);
                var v = new Ed25519Signer();
                // false selects verification mode; Sign passes true with the private key.
                v.Init(false, pub);
                v.BlockUpdate(data, 0, data.Length);
                return v.VerifySignature(sig);
            }
            catch
            {
                return false; // невалидная подпись/данные: считаем подделкой, не падаем
            }
        }

        /// <summary>Для выпускающей утилиты: подпись закрытым ключом Ed25519 (base64).</summary>
        public static string Sign(byte[] data, string privateKeyBase64)
        {
            var priv = new Ed25519PrivateKeyParameters(Convert.FromBase64String(privateKeyBase64), 0);
            var s = new Ed25519Signer();
            s.Init(true, priv);
            s.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(s.GenerateSignature());
        }

        /// <summary>Для выпускающей утилиты: новая пара ключей Ed25519 (base64).</summary>
        public static (string privateKey, string publicKey) GenerateKeyPair()
        {
            // The key comes from SecureRandom; both halves are exported as their raw encoded bytes
            // in base64.
            var gen = new Ed25519PrivateKeyParameters(new SecureRandom());
            return (Convert.ToBase64String(gen.GetEncoded()),
                    Convert.ToBase64String(gen.GeneratePublicKey().GetEncoded()));
        }

        public static string Sha256Hex(Stream s)
        {
            // Hashes from the stream's current position to its end; BitConverter gives "AB-CD-…",
            // so the dashes are removed and letters lowercased, leaving 64 hex chars.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Новее ли кандидат по сравнению с установленным номером версии.</summary>
        public static bool IsNewer(string candidate, string installed)
        {
            Version a, b;
            // Comparison is numeric per component, so "1.10.0" is newer than "1.9.3"; equal
            // versions, or any string System.Version cannot parse, give false.
            return System.Version.TryParse(candidate, out a) && System.Version.TryParse(installed, out b) && a > b;
        }
    }
}
