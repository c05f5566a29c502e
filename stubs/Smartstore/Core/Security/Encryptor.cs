// Stand-in for the host platform (Smartstore): text encryption (AES-GCM; key from "StandIn:EncryptionKey" or App_Data).
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Smartstore.Core.Security
{
    public interface IEncryptor
    {
        string EncryptText(string plainText);
        string DecryptText(string cipherText);
    }

    /// <summary>
    /// AES-256-GCM. Output: base64(nonce[12] | tag[16] | cipher). The key is SHA-256 of configuration
    /// "StandIn:EncryptionKey" when set, else 32 random bytes kept in "&lt;AppData&gt;/encryption.key" (made on first use).
    /// </summary>
    public class Encryptor : IEncryptor
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private readonly byte[] _key;

        public Encryptor(IConfiguration configuration, IHostEnvironment environment)
        {
            var configured = configuration["StandIn:EncryptionKey"];
            if (!string.IsNullOrEmpty(configured))
            {
                _key = SHA256.HashData(Encoding.UTF8.GetBytes(configured));
                return;
            }

            var appData = configuration["StandIn:AppData"];
            if (string.IsNullOrEmpty(appData))
                appData = Path.Combine(environment.ContentRootPath, "App_Data");
            _key = LoadOrCreateKey(Path.Combine(appData, "encryption.key"));
        }

        private static byte[] LoadOrCreateKey(string path)
        {
            if (File.Exists(path))
            {
                var key = Convert.FromBase64String(File.ReadAllText(path).Trim());
                if (key.Length == 32)
                    return key;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var created = RandomNumberGenerator.GetBytes(32);
            File.WriteAllText(path, Convert.ToBase64String(created));
            return created;
        }

        public string EncryptText(string plainText)
        {
            var plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
            var output = new byte[NonceSize + TagSize + plain.Length];
            var nonce = output.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using var aes = new AesGcm(_key, TagSize);
            aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
            return Convert.ToBase64String(output);
        }

        public string DecryptText(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            var input = Convert.FromBase64String(cipherText);
            if (input.Length < NonceSize + TagSize)
                throw new CryptographicException("The cipher text is too short.");

            var plain = new byte[input.Length - NonceSize - TagSize];
            using var aes = new AesGcm(_key, TagSize);
            aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
