using System.Security.Cryptography;

namespace eltalor
{
    public sealed partial class eltalor
    {
        /// <summary>
        /// Opens the sealed package configuration (eltalor.config) that setup and the engine read.
        /// The unsealing is not part of this code: it reports that the sealed file cannot be
        /// opened, so each caller's own error path runs (setup 301, the engine 22570).
        /// </summary>
        internal static string Decrypt256Packager(string sealedFilePath)
        {
            throw new CryptographicException("The sealed configuration file \"" + sealedFilePath + "\" cannot be opened.");
        }
    }
}
