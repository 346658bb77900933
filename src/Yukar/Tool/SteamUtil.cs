/*
 * Checks three Steam library files in the current directory by their SHA-256 hashes, then requires
 * Steam itself to start, and reports true when anything fails. Each file's hash is shifted byte by
 * byte with restoreHash before it is compared with a stored constant. A mismatch writes the
 * shifted hash to standard error and skips the remaining checks.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using Steamworks;

namespace Yukar.Tool
{
    public class SteamUtil
    {
        /// <summary>
        /// Relative names resolve against the current directory. A missing file yields an empty
        /// array, which never equals any of the non-empty stored constants, so it counts as a
        /// mismatch.
        /// </summary>
        private static byte[] GetChecksum(string file)
        {
            byte[] temp;
            if (!File.Exists(file))
            {
                return new byte[0]; // 見つからない
            }

            using (FileStream stream = File.OpenRead(file))
            {
                var sha = new SHA256Managed();
                temp = sha.ComputeHash(stream);
            }
            return temp;
        }
        /// <summary>
        /// Adds 221 to every byte, wrapping mod 256: 0x30 (48) becomes 269 - 256 = 13 (0x0D). The
        /// constants below are compared against hashes in this shifted form.
        /// </summary>
        private static byte[] restoreHash(byte[] hash)
        {
            return hash.Select(x => (byte)(x + 221)).ToArray();
        }
        // 正解のハッシュ
        // 64bit環境
        public static byte[] CORRECT_API64_HASH = { 0x24, (byte)0x1C, 0x37, 0x0E, 0x08, 0x33, 0x2E, 0x7C, 0x11, 0x54, 0x1E, (byte)0x93, 0x1C, 0x1A, (byte)0xC7, 0x36, (byte)0xE6, 0x23, (byte)0x96, 0x4B, (byte)0x81, (byte)0xEB, (byte)0xD0, 0x5D, 0x1A, 0x3C, 0x22, 0x09, 0x16, (byte)0x8C, 0x0C, (byte)0xFB };
        // 32bit環境
        public static byte[] CORRECT_API_HASH = { 0x67, (byte)0x92, (byte)0xBB, (byte)0xEA, 0x3E, (byte)0xF6, 0x57, 0x38, (byte)0x97, 0x47, 0x5B, 0x13, (byte)0xA2, 0x1E, 0x13, (byte)0xB6, 0x59, 0x4F, 0x63, 0x1F, (byte)0xB9, (byte)0xAB, 0x2B, 0x60, (byte)0x9C, 0x7A, 0x3A, 0x29, (byte)0x88, (byte)0x87, 0x52, 0x16 };
        // 同梱しているDLLのハッシュ
        public static byte[] CORRECT_CSTEAM_HASH = { 0x11, (byte)0xAF, (byte)0xEA, 0x5E, 0x76, 0x27, (byte)0x80, 0x4A, 0x06, (byte)0xF6, (byte)0xE0, (byte)0xE0, 0x47, 0x70, 0x01, (byte)0xCC, 0x3C, (byte)0xB8, (byte)0x80, 0x64, (byte)0x83, 0x1F, 0x15, 0x54, (byte)0xF9, (byte)0xAE, 0x7E, 0x5C, (byte)0xDF, 0x09, (byte)0x84, 0x7A };
        public static byte[] CORRECT_STEAMNET_HASH = { 0x03, (byte)0xB9, (byte)0x86, 0x57, (byte)0xA6, (byte)0xB0, 0x66, (byte)0xC5, (byte)0x8A, (byte)0xC9, (byte)0x89, 0x47, (byte)0xDF, 0x0D, 0x48, (byte)0x86, 0x5E, 0x1E, 0x2E, 0x2B, (byte)0xEA, 0x68, 0x7B, (byte)0xE9, 0x6E, 0x49, (byte)0xB1, 0x49, (byte)0xCB, (byte)0x8A, (byte)0xC1, 0x7F };
        public static byte[] CORRECT_STEAMNET32_HASH = { 0x06, 0x7B, 0x23, 0x36, 0x51, 0x08, (byte)0xFD, (byte)0xF2, 0x4B, (byte)0x81, 0x5C, 0x6B, (byte)0xF3, (byte)0xCA, (byte)0xA8, (byte)0xDF, (byte)0xC5, 0x2C, 0x73, 0x72, 0x6A, (byte)0xDD, 0x5F, 0x4C, 0x42, (byte)0xC5, 0x00, 0x7B, 0x61, 0x28, (byte)0xC1, 0x7D };

        /// <summary>
        /// Returns true on failure and false only when all three hashes match and Steam accepts the
        /// app id. The checks run in order, and the first failure returns at once.
        /// </summary>
        public static bool CheckSteamDRM( int intAppId )
        {
            // api.dllのハッシュチェック
            byte[] apiHash = GetChecksum("steam_api.dll");
            if (!restoreHash(apiHash).SequenceEqual(CORRECT_API_HASH))
            {
                failedLog("CORRECT_API_HASH", restoreHash(apiHash));
                return true; // api.dll 改変された
            }

            // CSteamのチェック
            byte[] cSteamHash = GetChecksum("CSteamworks.dll");
            if (!restoreHash(cSteamHash).SequenceEqual(CORRECT_CSTEAM_HASH))
            {
                failedLog("CORRECT_CSTEAM_HASH", restoreHash(cSteamHash));
                return true; // CSteamworks.dll 改変された
            }

            // Steamnetのチェック
            byte[] steamNetHash = GetChecksum("Steamworks.NET.dll");
            if (!restoreHash(steamNetHash).SequenceEqual(CORRECT_STEAMNET32_HASH))
            {
                failedLog("CORRECT_STEAMNET32_HASH", restoreHash(steamNetHash));
                return true; // Steamworks.NET.dll 改変された
            }

            // Init runs only when RestartAppIfNecessary returns false. A true result means Steam
            // will relaunch the app, so this run reports failure.
            if (SteamAPI.RestartAppIfNecessary(new AppId_t((uint)intAppId)) || !SteamAPI.Init())
            {
                // Steamの起動チェック失敗
                return true;
            }
            return false;
        }

        public static void failedLog(String targetName, byte[] correct)
        {
            // One line to standard error: the failed check and the hash it got, as hex.
            Console.Error.WriteLine("Steam check failed: " + targetName + " " + BitConverter.ToString(correct).Replace("-", ""));
        }
    }
}
