/*
 * Saves one session string per plugin host as a DPAPI-encrypted file, bound to the current Windows
 * user and to the host's entropy bytes. Unprotect needs both of these to recover the text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelvoVo.PluginCore.Auth
{
    /// <summary>Windows-only DPAPI storage under %APPDATA%. Each plugin host gets its own folder
    /// and entropy via <see cref="PluginHostIdentity"/>, so sign-out/sign-in in one host does not
    /// clear another in the same Windows profile.</summary>
    internal sealed class DpapiSecretStore : ISecretStore
    {
        private readonly PluginHostIdentity _host;
        private readonly byte[] _entropy;

        public DpapiSecretStore(PluginHostIdentity host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            // The entropy must match on every read; a different TokenStoreEntropy makes an
            // existing file undecryptable.
            _entropy = Encoding.UTF8.GetBytes(host.TokenStoreEntropy);
        }

        private string ResolveFilePath()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                _host.TokenStoreFolderName);
            // The folder is created on every call, including Read and Clear, so it exists even
            // when nothing has been saved.
            Directory.CreateDirectory(root);
            return Path.Combine(root, "auth.bin");
        }

        public string? Read()
        {
            var path = ResolveFilePath();
            if (!File.Exists(path)) return null;
            var cipher = File.ReadAllBytes(path);
            // Unlike Write, Read does not wrap failures: a file it cannot decrypt raises
            // CryptographicException to the caller.
            var plain = ProtectedData.Unprotect(cipher, _entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        public void Write(string payload)
        {
            try
            {
                var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), _entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(ResolveFilePath(), cipher);
            }
            catch (Exception ex)
            {
                // Any failure, including file I/O, is wrapped with the original exception kept as
                // the inner exception.
                throw new TokenStoreException("Windows would not store the session: " + ex.Message, ex);
            }
        }

        public void Clear()
        {
            var path = ResolveFilePath();
            // Clearing with nothing saved is a no-op.
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
