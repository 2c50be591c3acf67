/*
 * Tests TokenStore over real Windows DPAPI-backed storage and over a secret store that cannot
 * save. Each test uses a fresh, randomly named folder under the user's ApplicationData and deletes
 * it in finally, so runs never share a saved session. Load returns null, rather than throwing,
 * when the payload is unparsable or carries a blank token and when the store fails outright. Clear
 * never throws, even when nothing is saved, and only Save surfaces a TokenStoreException.
 */
using System;
using System.IO;
using MelvoVo.PluginCore;
using MelvoVo.PluginCore.Auth;
using Xunit;

namespace MelvoVo.Tests.Core
{
    public class TokenStoreTests
    {
        /// <summary>
        /// Only the folder name varies between tests; every other host value is fixed, so a second
        /// DpapiSecretStore built for the same folder reads what the first one wrote.
        /// </summary>
        private static PluginHostIdentity Host(string folder) => new PluginHostIdentity(
            pluginKind: "RhinoPlugin", generateAttribution: "rhino", apiBaseUrlEnvVar: "MELVOVO_TEST_API_URL",
            tokenStoreFolderName: folder, tokenStoreEntropy: "melvovo-tests", surfaceTag: "rhino",
            defaultOutputFileName: "rhino-output.png");

        /// <summary>
        /// The folder the store is expected to use, so the test can inspect the saved file and
        /// remove the folder afterwards.
        /// </summary>
        private static string FolderPath(string folder) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);

        [Fact]
        public void Dpapi_store_round_trips_save_load_clear()
        {
            var folder = "MelvoVoTests-" + Guid.NewGuid().ToString("N");
            var dir = FolderPath(folder);
            try
            {
                var store = new TokenStore(new DpapiSecretStore(Host(folder)));
                Assert.Null(store.Load());

                store.Save(new PersistedTokens { RefreshToken = "refresh-1", DeviceId = "device-1" });
                // The saved session lands in "auth.bin" inside the host's folder.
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
                // Guarded because the folder may not exist if the test failed before anything was
                // saved.
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
        }

        /// <summary>
        /// A non-JSON payload, a refresh token of only whitespace, and a whitespace-only payload
        /// must each load as no session.
        /// </summary>
        [Theory]
        [InlineData("not json")]
        [InlineData("{\"refreshToken\":\"  \",\"deviceId\":\"d\"}")]
        [InlineData("   ")]
        public void Load_treats_unusable_payloads_as_no_session(string payload)
        {
            var folder = "MelvoVoTests-" + Guid.NewGuid().ToString("N");
            try
            {
                // Writing through the secret store directly puts exactly this payload on disk,
                // without going through TokenStore.Save.
                new DpapiSecretStore(Host(folder)).Write(payload);
                Assert.Null(new TokenStore(new DpapiSecretStore(Host(folder))).Load());
            }
            finally { Directory.Delete(FolderPath(folder), recursive: true); }
        }

        [Fact]
        public void Load_swallows_a_failing_store_and_clear_never_throws()
        {
            // A file stands where the store's folder goes, so DPAPI can neither read nor clear the session.
            var folder = "MelvoVoTests-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(FolderPath(folder), "");
            try
            {
                var store = new TokenStore(new DpapiSecretStore(Host(folder)));
                // Both calls pass only if TokenStore catches the store's failures instead of
                // letting them escape.
                Assert.Null(store.Load());
                store.Clear();
            }
            finally { File.Delete(FolderPath(folder)); }
        }

        [Fact]
        public void A_system_without_a_secret_store_refuses_to_save()
        {
            // This store makes Save throw with a message naming the missing secret store, while
            // Load still returns null and Clear returns quietly, so callers can go on treating the
            // user as signed out.
            var store = new TokenStore(new UnsupportedSecretStore());

            var ex = Assert.Throws<TokenStoreException>(() => store.Save(new PersistedTokens { RefreshToken = "r", DeviceId = "d" }));
            Assert.Contains("no secret store", ex.Message);
            Assert.Null(store.Load());
            store.Clear();
        }
    }
}
