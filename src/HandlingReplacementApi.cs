/*
 * Chooses which copy of the helper library to call and forwards the three handling calls to it.
 * CreateAvailable checks the file with the original name in the game folder first and the bundled
 * renamed copy second. It accepts a file only if its SHA-256 matches the stored hash; otherwise it
 * returns null with a message for the user. Each instance is tied to one copy by a flag, and the
 * two import sets differ only in module name, so every call goes to the file that passed the
 * check.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;

namespace AllCars4x4
{
    public sealed class HandlingReplacementApi : IHandlingReplacement
    {
        private const string OriginalModule = "HandlingReplacement.asi";
        private const string BundledModule = "AllCars4x4-HandlingReplacement.asi";
        public const string OriginalLibraryFileName = OriginalModule;
        public const string BundledLibraryFileName = BundledModule;
        /// <summary>
        /// Lowercase hex SHA-256 that a library file must match; the comparison ignores case.
        /// </summary>
        public const string TestedLibrarySha256 = "47eccc331150c7ee5b75546e4adc3c15aec555fbb53be8b9c6ab516f523b3200"; // HandlingReplacement.asi 1.2.0

        /// <summary>
        /// Set once at creation; true sends every call to the bundled file's imports.
        /// </summary>
        private readonly bool _useBundledLibrary;

        /// <summary>
        /// Both import sets use the same entry points and differ only in the module file name.
        /// </summary>
        [DllImport(OriginalModule, EntryPoint = "HR_Enable", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OriginalEnable(int vehicle, out IntPtr ppHandlingData);

        [DllImport(OriginalModule, EntryPoint = "HR_Disable", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OriginalDisable(int vehicle, out IntPtr ppHandlingData);

        [DllImport(OriginalModule, EntryPoint = "HR_GetHandlingData", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OriginalGetHandlingData(
            int vehicle,
            out IntPtr ppHandlingDataOriginal,
            out IntPtr ppHandlingDataReplaced);

        [DllImport(BundledModule, EntryPoint = "HR_Enable", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool BundledEnable(int vehicle, out IntPtr ppHandlingData);

        [DllImport(BundledModule, EntryPoint = "HR_Disable", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool BundledDisable(int vehicle, out IntPtr ppHandlingData);

        [DllImport(BundledModule, EntryPoint = "HR_GetHandlingData", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool BundledGetHandlingData(
            int vehicle,
            out IntPtr ppHandlingDataOriginal,
            out IntPtr ppHandlingDataReplaced);

        /// <summary>
        /// Private, so instances come only from CreateAvailable after a hash check.
        /// </summary>
        private HandlingReplacementApi(bool useBundledLibrary)
        {
            _useBundledLibrary = useBundledLibrary;
        }

        public bool UsesBundledLibrary { get { return _useBundledLibrary; } }

        public static HandlingReplacementApi CreateAvailable(
            string gameRoot,
            out string error)
        {
            error = string.Empty;

            string originalPath = Path.Combine(gameRoot, OriginalLibraryFileName);
            string bundledPath = Path.Combine(gameRoot, BundledLibraryFileName);
            bool originalExists = File.Exists(originalPath);
            bool bundledExists = File.Exists(bundledPath);

            // If the file with the original name exists, it alone decides the result: a
            // mismatching or unreadable file returns null even when a valid bundled copy exists,
            // and the file is never overwritten.
            if (originalExists)
            {
                string originalHash;
                string hashError;
                if (!TryComputeSha256(originalPath, out originalHash, out hashError))
                {
                    error = hashError;
                    return null;
                }

                if (!String.Equals(
                    originalHash,
                    TestedLibrarySha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    error = "An existing HandlingReplacement.asi is present, but it is not the tested 1.2.0 file. It was not replaced. Back it up and install the tested HandlingReplacement 1.2.0, or remove that ASI and this mod's bundled copy.";
                    return null;
                }

                return new HandlingReplacementApi(false);
            }

            // Reached only when no file with the original name exists.
            if (!bundledExists)
            {
                error = "HandlingReplacement.asi was not found. Install this package again or install HandlingReplacement 1.2.0.";
                return null;
            }

            string bundledHash;
            string bundledHashError;
            if (!TryComputeSha256(bundledPath, out bundledHash, out bundledHashError))
            {
                error = bundledHashError;
                return null;
            }

            if (!String.Equals(
                bundledHash,
                TestedLibrarySha256,
                StringComparison.OrdinalIgnoreCase))
            {
                error = "AllCars4x4-HandlingReplacement.asi is not the tested 1.2.0 file. Reinstall this package.";
                return null;
            }

            return new HandlingReplacementApi(true);
        }

        private static bool TryComputeSha256(string path, out string hash, out string error)
        {
            hash = string.Empty;
            error = string.Empty;

            try
            {
                // FileShare.ReadWrite lets the file be opened for hashing even when another
                // process has it open for writing.
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite))
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(stream);
                    // Produces lowercase hex without hyphens, the format of the stored hash; for
                    // example, bytes 0xAB 0x01 become "ab01".
                    hash = BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Turns the failure into a message instead of an exception, so the caller can
                // report why the script is inactive.
                error = "Could not read " + Path.GetFileName(path) + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each forwarding method calls the import for the copy chosen at creation and passes the
        /// library's out pointers through unchanged.
        /// </summary>
        public bool Enable(int vehicleHandle, out IntPtr replacementHandling)
        {
            return _useBundledLibrary
                ? BundledEnable(vehicleHandle, out replacementHandling)
                : OriginalEnable(vehicleHandle, out replacementHandling);
        }

        public bool Disable(int vehicleHandle, out IntPtr currentHandling)
        {
            return _useBundledLibrary
                ? BundledDisable(vehicleHandle, out currentHandling)
                : OriginalDisable(vehicleHandle, out currentHandling);
        }

        public bool GetHandlingData(
            int vehicleHandle,
            out IntPtr originalHandling,
            out IntPtr replacementHandling)
        {
            return _useBundledLibrary
                ? BundledGetHandlingData(vehicleHandle, out originalHandling, out replacementHandling)
                : OriginalGetHandlingData(vehicleHandle, out originalHandling, out replacementHandling);
        }
    }
}
