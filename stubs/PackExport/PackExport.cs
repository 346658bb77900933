// Stand-in for the editor's export, not the real one: it packs a folder into data.rbpack in the
// layout that Form1.ExtractRuntimeZipFile reads.
// Arguments: folder, output pack, game name, app id, and "steam" for a Steam-protected pack.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Yukar_Engine_Launcher;

public static class PackExport
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]).TrimEnd('/', '\\');
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(path =>
            new KeyValuePair<string, byte[]>(path.Substring(folder.Length + 1).Replace('\\', '/'), File.ReadAllBytes(path)));
        Pack(files, args[1], args[2], int.Parse(args[3]), args.Length > 4 && args[4] == "steam");
    }

    /// <summary>
    /// The 16-byte scramble table, built as Form1.getCodes builds it.
    /// </summary>
    private static byte[] GetCodes()
    {
        var codes = new byte[16];
        for (int i = 0; i < codes.Length; ++i) codes[i] = (byte)i;
        for (int n = 0; n < codes.Length; ++n)
        {
            int n2 = (n * 7 + 1) % codes.Length;
            byte tmp = codes[n];
            codes[n] = codes[n2];
            codes[n2] = tmp;
        }
        return codes;
    }

    /// <summary>
    /// Adds table[k]*k to each byte, with k the counter modulo 16; the counter starts at inStartCount.
    /// </summary>
    private static byte[] Scramble(byte[] data, long inStartCount)
    {
        byte[] codes = GetCodes();
        var result = new byte[data.Length];
        for (long i = 0; i < data.Length; i++)
        {
            int k = (int)((inStartCount + i) % codes.Length);
            result[i] = (byte)(data[i] + codes[k] * k);
        }
        return result;
    }

    /// <summary>
    /// Writes the pack. The zip's first 8 bytes are not stored, as the launcher rebuilds them, so
    /// the first entry needs an ASCII name and some content.
    /// </summary>
    public static void Pack(IEnumerable<KeyValuePair<string, byte[]>> files, string outFilePath, string gameName, int appId, bool isSteam)
    {
        var zipStream = new MemoryStream();
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
        {
            foreach (var file in files)
            {
                byte[] data = Form1.IsDefaultCheckFile(file.Key) ? Scramble(file.Value, 0) : file.Value;
                using (var entry = zip.CreateEntry(file.Key).Open())
                {
                    entry.Write(data, 0, data.Length);
                }
            }
        }
        byte[] zipData = zipStream.ToArray();

        using (var bw = new BinaryWriter(File.Create(outFilePath)))
        {
            bw.Write(Encoding.ASCII.GetBytes("BKNPAK"));
            bw.Write(new byte[] { 0, 1 }); // version 1, high byte first
            bw.Write(0L);
            byte[] name = Encoding.UTF8.GetBytes(gameName);
            bw.Write((byte)name.Length);
            bw.Write(name);
            bw.Write(appId);
            using (var md5 = new MD5CryptoServiceProvider())
            {
                byte[] digest = md5.ComputeHash(BitConverter.GetBytes(appId + (isSteam ? 5252 : 2525)));
                bw.Write((byte)digest.Length);
                bw.Write(digest);
            }
            bw.Write((long)zipData.Length);
            bw.Write(Scramble(zipData.Skip(8).ToArray(), bw.BaseStream.Position));
        }
    }
}
