using System;
using System.IO;
using System.Runtime.InteropServices;
using MelvoVo.PluginCore;
using MelvoVo.PluginCore.Auth;
using Xunit;

namespace MelvoVo.Tests.Core
{
    public class TokenStoreTests
    {
        private static PluginHostIdentity Host(string folder) => new PluginHostIdentity(
            pluginKind: "RhinoPlugin", generateAttribution: "rhino", apiBaseUrlEnvVar: "MELVOVO_TEST_API_URL",
            tokenStoreFolderName: folder, tokenStoreEntropy: "melvovo-tests", surfaceTag: "rhino",
            defaultOutputFileName: "rhino-output.png");

        private sealed class FixedStore : ISecretStore
        {
            private readonly Func<string> _read;
            public FixedStore(Func<string> read) => _read = read;
            public string Read() => _read();
            public void Write(string payload) { }
            public void Clear() => throw new IOException("locked");
        }

        [Fact]
        public void Dpapi_store_round_trips_save_load_clear()
        {
            var folder = "MelvoVoTests-" + Guid.NewGuid().ToString("N");
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
            try
            {
                var store = new TokenStore(new DpapiSecretStore(Host(folder)));
                Assert.Null(store.Load());

                store.Save(new PersistedTokens { RefreshToken = "refresh-1", DeviceId = "device-1" });
                var cipher = File.ReadAllBytes(Path.Combine(dir, "auth.bin"));
                Assert.DoesNotContain("refresh-1", System.Text.Encoding.UTF8.GetString(cipher)); // stored protected

                // A second store over the same host reads what the first saved.
                var loaded = new TokenStore(new DpapiSecretStore(Host(folder))).Load();
                Assert.Equal("refresh-1", loaded.RefreshToken);
                Assert.Equal("device-1", loaded.DeviceId);

                store.Clear();
                Assert.Null(store.Load());
                store.Clear(); // idempotent
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"refreshToken\":\"  \",\"deviceId\":\"d\"}")]
        [InlineData("   ")]
        public void Load_treats_unusable_payloads_as_no_session(string payload)
        {
            Assert.Null(new TokenStore(new FixedStore(() => payload)).Load());
        }

        [Fact]
        public void Load_swallows_a_failing_store_and_clear_never_throws()
        {
            var store = new TokenStore(new FixedStore(() => throw new IOException("unreadable")));
            Assert.Null(store.Load());
            store.Clear();
        }

        [Fact]
        public void Unsupported_system_refuses_to_save()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return; // this system has a real secret store

            var host = Host("MelvoVoTests-unsupported");
            Assert.IsType<UnsupportedSecretStore>(TokenStore.ResolveStore(host));

            var store = new TokenStore(host);
            var ex = Assert.Throws<TokenStoreException>(() => store.Save(new PersistedTokens { RefreshToken = "r", DeviceId = "d" }));
            Assert.Contains("no secret store", ex.Message);
            Assert.Null(store.Load());
            store.Clear();
        }
    }
}
