/*
 * Saves one session string per plugin host as a macOS generic-password keychain item, using the
 * host's folder name as the service and its entropy string as the account. Read, Write and Clear
 * each start with the same lookup. Write then modifies the found item in place or adds a new one,
 * and Clear deletes it. A successful lookup hands back a password buffer and an item reference,
 * which the methods release with SecKeychainItemFreeContent and CFRelease. In Read and Write,
 * statuses other than success and not-found become TokenStoreException messages built by Describe.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MelvoVo.PluginCore.Auth
{
    /// <summary>macOS Keychain storage. Each plugin host gets its own service/account entry via
    /// <see cref="PluginHostIdentity"/>.
    ///
    /// Uses the legacy Security.framework generic-password APIs, whose flat signatures need no
    /// CoreFoundation dictionary marshalling. <c>SecKeychainItemFreeContent</c> + <c>CFRelease</c>
    /// release the returned data and item.</summary>
    internal sealed class KeychainSecretStore : ISecretStore
    {
        private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundationFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        private const int ErrSecSuccess = 0;
        /// <summary>
        /// This status means no saved session; Read and Clear treat it as empty, and Write as a cue
        /// to add the item.
        /// </summary>
        private const int ErrSecItemNotFound = -25300;
        private const int ErrSecAuthFailed = -25293;
        private const int ErrSecInteractionNotAllowed = -25308;
        private const int UserCanceledErr = -128;

        /// <summary>
        /// Kept as UTF-8 bytes and always passed with explicit lengths, as the flat API expects.
        /// </summary>
        private readonly byte[] _service;
        private readonly byte[] _account;

        /// <summary>
        /// On success, passwordData must be freed with SecKeychainItemFreeContent and itemRef with
        /// CFRelease.
        /// </summary>
        [DllImport(SecurityFramework, EntryPoint = "SecKeychainFindGenericPassword")]
        private static extern int SecKeychainFindGenericPassword(
            IntPtr keychainOrArray,
            uint serviceNameLength, byte[]? serviceName,
            uint accountNameLength, byte[]? accountName,
            out uint passwordLength,
            out IntPtr passwordData,
            out IntPtr itemRef);

        [DllImport(SecurityFramework, EntryPoint = "SecKeychainAddGenericPassword")]
        private static extern int SecKeychainAddGenericPassword(
            IntPtr keychain,
            uint serviceNameLength, byte[]? serviceName,
            uint accountNameLength, byte[]? accountName,
            uint passwordLength, byte[] passwordData,
            out IntPtr itemRef);

        /// <summary>
        /// A zero attribute list replaces only the password data and leaves the item's attributes
        /// as they are.
        /// </summary>
        [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemModifyAttributesAndData")]
        private static extern int SecKeychainItemModifyAttributesAndData(
            IntPtr itemRef, IntPtr attrList, uint length, byte[] data);

        [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemDelete")]
        private static extern int SecKeychainItemDelete(IntPtr itemRef);

        [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemFreeContent")]
        private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);

        [DllImport(CoreFoundationFramework, EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr handle);

        public KeychainSecretStore(PluginHostIdentity host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            // Both values come from the host identity, so each host maps to its own single item.
            _service = Encoding.UTF8.GetBytes(host.TokenStoreFolderName);
            _account = Encoding.UTF8.GetBytes(host.TokenStoreEntropy);
        }

        public string? Read()
        {
            var status = SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)_service.Length, _service,
                (uint)_account.Length, _account,
                out var passwordLength,
                out var passwordData,
                out var itemRef);

            // Read needs only the data, so the item reference is released at once, before the
            // status checks.
            if (itemRef != IntPtr.Zero) CFRelease(itemRef);

            if (status == ErrSecItemNotFound) return null;
            if (status != ErrSecSuccess) throw new TokenStoreException(Describe("read the saved session from", status));

            try
            {
                var buffer = new byte[passwordLength];
                // The bytes are copied into managed memory before the finally block frees the
                // keychain buffer.
                Marshal.Copy(passwordData, buffer, 0, (int)passwordLength);
                return Encoding.UTF8.GetString(buffer);
            }
            finally
            {
                SecKeychainItemFreeContent(IntPtr.Zero, passwordData);
            }
        }

        public void Write(string payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            var data = Encoding.UTF8.GetBytes(payload);

            // The lookup comes first so an existing item is updated instead of added a second
            // time.
            var findStatus = SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)_service.Length, _service,
                (uint)_account.Length, _account,
                out _,
                out var existingData,
                out var itemRef);

            if (findStatus == ErrSecSuccess)
            {
                // The entry already exists: modify it in place.
                try
                {
                    // The old password data is not needed, so it is freed before the item is
                    // modified.
                    SecKeychainItemFreeContent(IntPtr.Zero, existingData);
                    var modifyStatus = SecKeychainItemModifyAttributesAndData(
                        itemRef, IntPtr.Zero, (uint)data.Length, data);
                    if (modifyStatus != ErrSecSuccess)
                        throw new TokenStoreException(Describe("save your session to", modifyStatus));
                }
                finally
                {
                    if (itemRef != IntPtr.Zero) CFRelease(itemRef);
                }
                return;
            }

            // Any lookup error other than not-found stops before adding, e.g. -25308 yields the
            // message asking to unlock the login keychain.
            if (findStatus != ErrSecItemNotFound)
                throw new TokenStoreException(Describe("save your session to", findStatus));

            var addStatus = SecKeychainAddGenericPassword(
                IntPtr.Zero,
                (uint)_service.Length, _service,
                (uint)_account.Length, _account,
                (uint)data.Length, data,
                out var addedItemRef);

            // The new item's reference is unused, so it is released before the status check.
            if (addedItemRef != IntPtr.Zero) CFRelease(addedItemRef);
            if (addStatus != ErrSecSuccess)
                throw new TokenStoreException(Describe("save your session to", addStatus));
        }

        public void Clear()
        {
            var findStatus = SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)_service.Length, _service,
                (uint)_account.Length, _account,
                out _,
                out var existingData,
                out var itemRef);

            // Clear returns silently when the item is missing or the lookup fails, and the delete
            // status is not checked.
            if (findStatus != ErrSecSuccess) return;
            try
            {
                SecKeychainItemFreeContent(IntPtr.Zero, existingData);
                SecKeychainItemDelete(itemRef);
            }
            finally
            {
                if (itemRef != IntPtr.Zero) CFRelease(itemRef);
            }
        }

        /// <summary>
        /// The action must read naturally in "could not {action} your Keychain". For example,
        /// ("save your session to", -128) gives "The macOS Keychain prompt was cancelled, so the
        /// plugin could not save your session to your Keychain."
        /// </summary>
        private static string Describe(string action, int status)
        {
            switch (status)
            {
                case ErrSecInteractionNotAllowed:
                    return $"macOS would not show the Keychain prompt, so the plugin could not {action} your Keychain. Unlock the login keychain and try again.";
                case ErrSecAuthFailed:
                    return $"macOS refused Keychain access, so the plugin could not {action} your Keychain.";
                case UserCanceledErr:
                    return $"The macOS Keychain prompt was cancelled, so the plugin could not {action} your Keychain.";
                default:
                    return $"macOS Keychain could not {action} it (error {status}).";
            }
        }
    }
}
