/*
 * Unpacks a game's data pack and starts the engine player on it, while a small borderless form
 * shows progress. Loading the form checks that the pack exists, picks a fresh temporary folder and
 * starts extraction on a pool thread. Extraction checks the pack header, unscrambles the embedded
 * archive into a stream, then writes .dll entries into the data folder and other entries into the
 * temporary folder, unscrambling some files again after writing. The worker only stores progress
 * numbers in fields; the timer copies them into the bar on the UI thread and closes the form after
 * extraction ends.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO.Compression;

namespace Yukar_Engine_Launcher
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The archive payload begins with this many fixed bytes that are never scrambled; the key
        /// table is twice that size, 16 entries.
        /// </summary>
        private const int HEADER_SIZE = 8;
        private const int LENGTH_CODES = HEADER_SIZE * 2;

        /// <summary>
        /// Per-run folder under the system temp path, set in Form1_Load before extraction starts
        /// and passed on to the player.
        /// </summary>
        private string tmpPath;
        /// <summary>
        /// Read big-endian from the pack header and passed to the player as the last command-line
        /// field.
        /// </summary>
        private ushort dataVersionNo;
        /// <summary>
        /// Unscramble key table, filled lazily by getCodes and all zeros until then.
        /// </summary>
        private byte[] aCodes = new byte[LENGTH_CODES];
        ushort maxDataVersionNo = 1;//サポートしてる最大のデータフォーマットバージョン
        private const string dataPackFileName = "data/data.rbpack";
        private const string tmpFileName = "unpack";
        private const string tmpZipFileName = "unpack.zip";

        /// <summary>
        /// Written by the extraction worker and read by timer1_Tick on the UI thread; isCompleted
        /// makes the next tick close the form.
        /// </summary>
        private int maximumValue;
        private int currentValue;
        private bool isCompleted;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the UI thread, because doExtractRuntime resumes there after its await, which
        /// Clipboard and MessageBox need.
        /// </summary>
        private void doExecuteEngine()
        {
            // Player argument: /TMP= followed by the quoted data folder, the launcher path, the
            // quoted temp folder and the data version, joined by |.
            string sCmdInfo = "/TMP=\"" + Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "data" + "\"|\"" + Application.ExecutablePath + "\"|\"" + tmpPath + "\"|" + dataVersionNo;
            string[] argv = System.Environment.GetCommandLineArgs();
            // With /debug as the first argument the player is not started; the arguments are
            // copied to the clipboard and shown instead.
            if (argv.Length >= 2 && argv[1] == "/debug")
            {
                try
                {
                    // A busy clipboard throws ExternalException, which is ignored, so the message
                    // box still shows the arguments.
                    Clipboard.SetText(sCmdInfo);
                }
                catch (System.Runtime.InteropServices.ExternalException) { }
                MessageBox.Show("プレイヤー起動用のコマンドライン引数をクリップボードにコピーしました\n\n" + sCmdInfo);
            }
            else
            {
                System.Diagnostics.Process.Start(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "data" + Path.DirectorySeparatorChar + "bakinplayer.exe", sCmdInfo);
            }
        }

        /// <summary>
        /// The file and zip work runs on a pool thread; everything after the await runs back on the
        /// UI thread.
        /// </summary>
        private async void doExtractRuntime()
        {
            await Task.Run(() =>
            {
                // Provisional scale of six steps until the archive's entry count is known.
                maximumValue = 6;
                currentValue = 1;

                // Any earlier contents of the chosen folder are removed so extraction starts
                // empty, which also keeps the CreateNew open of unpack.zip from failing.
                if (Directory.Exists(tmpPath))
                {
                    Directory.Delete(tmpPath, true);
                }
                Directory.CreateDirectory(tmpPath);

                // The callback writes the game name to label1; ExtractRuntimeZipFile runs it
                // through Invoke because this code is on a pool thread.
                using (var stream = ExtractRuntimeZipFile(dataPackFileName, (value) => label1.Text = value))
                {
                    if (stream == null) return; // 展開に失敗

                    currentValue = 3;

                    using (var zip = new ZipArchive(stream))
                    {
                        // The bar starts half full and gains one step per entry: 10 entries give a
                        // maximum of 20, starting at 10 and ending at 20.
                        maximumValue = zip.Entries.Count * 2;
                        currentValue = maximumValue / 2;

                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            currentValue++;

                            var fullName = entry.FullName;
                            // Library entries go under the data folder rather than the temp
                            // folder, overwriting existing files, and are unscrambled in place.
                            if (fullName.ToLower().EndsWith(".dll"))
                            {
                                // Access and I/O errors leave that library as it was, and
                                // extraction moves on to the next entry.
                                try
                                {
                                    string filePath = Path.Combine("data", fullName);
                                    // Entries whose resolved path leaves the target folder, for
                                    // example through ../ segments, are skipped.
                                    if (!IsInsideFolder("data", filePath)) continue;
                                    entry.ExtractToFile(filePath, true);
                                    using (var ms = UnScramble(filePath))
                                    {
                                        SaveToFile(filePath, ms);
                                    }
                                }
                                catch (UnauthorizedAccessException) { }
                                catch (IOException) { }
                                continue;
                            }
                            var entryPath = Path.Combine(tmpPath, fullName);
                            if (!IsInsideFolder(tmpPath, entryPath)) continue;
                            // Zip directory entries have an empty Name; for files the parent
                            // folder is created first so the extract has a folder to write into.
                            var isDirectory = (entry.Name == "");
                            Directory.CreateDirectory(isDirectory ? entryPath : Path.GetDirectoryName(entryPath));
                            if (!isDirectory)
                            {
                                // No overwrite flag here: tmpPath was emptied at the start, so a
                                // duplicate name in the archive throws.
                                entry.ExtractToFile(entryPath);
                                // Files with the listed extensions are unscrambled again in place
                                // after extraction, with the key counter starting at 0.
                                if (IsDefaultCheckFile(entryPath))
                                {
                                    using (var ms = UnScramble(entryPath))
                                    {
                                        SaveToFile(entryPath, ms);
                                    }
                                }
                            }
                        }
                    }
                }
            });

            doExecuteEngine();

            // Setting the maximum to the current value shows the bar as full; the slower timer
            // lets the form stay until the next tick, one interval later, closes it.
            progressBar1.Maximum = progressBar1.Value;
            timer1.Interval = 1000;
            isCompleted = true;
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // One trailing separator is forced onto the base so a sibling such as data2 does not
            // pass as inside data; the comparison ignores case.
            string baseFull = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the whole stream from its start over the file. File.OpenWrite does not truncate,
        /// so this relies on unscrambling keeping the length unchanged.
        /// </summary>
        private void SaveToFile(string path, Stream stream)
        {
            using (var fs = File.OpenWrite(path))
            {
                stream.Seek(0, SeekOrigin.Begin);
                var buf = new byte[stream.Length];
                stream.Read(buf, 0, (int)stream.Length);
                fs.Write(buf, 0, (int)stream.Length);
            }
        }


        //ここから 要globals2の抜粋

        public static bool IsDefaultCheckFile(string path)
        {
            // Case-insensitive extension test; a path without an extension gives an empty string
            // and returns false.
            string ext = Path.GetExtension(path).ToLower();
            if (ext == ".dlp" || ext == ".dlp_d" || ext == ".dll" || ext == ".exe" || ext == ".cg" || ext == ".cgh") return true;
            return false;
        }

        /// <summary>
        /// ランタイムファイルヘッダ内のスクランブル用情報を取得する。
        /// </summary>
        private byte[] getCodes()
        {
            /////////////////////////////////////////////////
            //スクランブルに使う16バイトの配列を作ります
            //0〜15まで作った後、移し替えつつ7倍シャッフルすることで
            //飛び飛びの番号を使ったランダムな配置を再現してます
            //アルゴリズムを変えたら互換性が無くなるので注意！
            /////////////////////////////////////////////////
            const int magic = 7; //7倍シャッフル！
            // The table lives in the field, so it is built once per form and shared by every
            // unscramble call.
            // Once filled, the table is a permutation of 0 to 15. Its first two entries can
            // therefore both be zero only before the first build.
            if ((aCodes[0] + aCodes[1]) == 0)
            {
                //1回目だけ呼ばれるとき
                for (int i = 0; i < LENGTH_CODES; ++i)
                {
                    aCodes[i] = (byte)i;
                }
                //配列の順番をaCodes[(n * 7 + 1) % 16]と入れ替えるようにいじる
                for (int n = 0; n < LENGTH_CODES; ++n)
                {
                    // Step 0 swaps entries 0 and 1, step 1 swaps 1 and 8, step 2 swaps 2 and 15;
                    // swaps keep the table a permutation of 0 to 15.
                    int n2 = (n * magic + 1) % LENGTH_CODES;
                    byte bTmp = aCodes[n];
                    aCodes[n] = aCodes[n2];
                    aCodes[n2] = bTmp;
                }
            }
            return aCodes;
        }

        /// <summary>
        /// 暗号化解除
        /// </summary>
        private Stream UnScramble(Stream inReadStream, long inStartCount = 0)
        {
            byte[] aCodes = getCodes();
            Stream stream;

            // Inputs over 1 GiB are decoded into the file unpack in tmpPath instead of memory; a
            // later large call recreates that same file.
            bool isFile = inReadStream.Length > 1024 * 1024 * 1024; // 1GB超えてたらファイルに出力

            if (isFile) { stream = File.Create(Path.Combine(tmpPath, tmpFileName)); }
            else { stream = new MemoryStream(); }

            // cnt is the byte's position in the scrambled source, so decoding must start from the
            // offset the data had when scrambled; the key index is that position mod 16.
            for (long cnt = inStartCount; ;)
            {
                //読む
                int iRead = inReadStream.ReadByte();
                if (iRead < 0) break;    //ファイル終端

                byte cRead = (byte)iRead;

                //アンスクランブル
                byte bCode = (byte)(cnt % aCodes.Length);
                // Each byte loses key times index, wrapping mod 256: at position 37 the index is
                // 5, so aCodes[5]*5 is subtracted.
                cRead -= (byte)(aCodes[bCode] * bCode);

                //書き込む
                stream.WriteByte(cRead);
                ++cnt;
            }

            // Either way the result is returned positioned at its start; the caller owns and
            // disposes it.
            if (isFile) { stream.Dispose(); stream = File.OpenRead(Path.Combine(tmpPath, tmpFileName)); }
            else { stream.Seek(0, SeekOrigin.Begin); }

            return stream;
        }

        /// <summary>
        /// 暗号化解除
        /// </summary>
        private Stream UnScramble(string inFilePath)
        {
            // Whole files start at counter 0, unlike the archive payload, which starts at its
            // offset in the pack.
            using (FileStream FS = File.OpenRead(inFilePath))
            {
                return UnScramble(FS, 0);
            }
        }

        /// <summary>
        /// Returns true on any difference in length or content.
        /// </summary>
        private static bool IsWrongBinary(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return true;
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return true;
            }
            return false;
        }
        /// <summary>
        /// 生成したランタイムファイル"data.rbpack"を展開する
        /// </summary>
        private Stream ExtractRuntimeZipFile(string inFilePath, Action<string> inLabelSetter)
        {
            /////////////////////////////////////////////////
            //ファイルヘッダからzipファイルを取り出す
            /////////////////////////////////////////////////

            //取るもの：
            //データバージョン
            //ゲームの名前
            //ゲームファイルのチェックサム
            //zipファイルのデータ

            var magic = new byte[] { (byte)'B', (byte)'K', (byte)'N', (byte)'P', (byte)'A', (byte)'K' };
            byte[] data;

            // Read in order: 6 magic bytes, a 2-byte version, 8 reserved bytes, a length-prefixed
            // game name, a 4-byte app id, a length-prefixed check hash, an 8-byte pack size, then
            // the payload. Any failed check returns null with the rest unread.
            using (BinaryReader br = new BinaryReader(File.OpenRead(inFilePath)))
            {
                //マジックコードを調べる
                //ファイル全体が暗号化されてるのでこれで調べちゃう
                foreach (byte b in magic)
                {
                    byte bFile = br.ReadByte();
                    if (b != bFile)
                    {
                        return null;    //不正なバージョン情報
                    }
                }

                //バージョン情報チェック
                dataVersionNo = br.ReadByte();
                // The version is big-endian: bytes 0x00 then 0x01 give version 1.
                dataVersionNo <<= 8;
                dataVersionNo += br.ReadByte();
                if (maxDataVersionNo < dataVersionNo)
                {
                    return null;    //大き過ぎるバージョン未定義
                }


                //追加可能領域
                br.ReadInt64();

                //ゲーム名
                byte length = br.ReadByte();
                // Length prefixes are one byte, so the name is at most 255 bytes, decoded as
                // UTF-8.
                data = new byte[length];
                br.Read(data, 0, length);
                // Runs through Invoke on the UI thread because this method is called from the
                // extraction worker.
                this.Invoke(new Action(() => { inLabelSetter.Invoke(System.Text.Encoding.UTF8.GetString(data)); }));

                //チェックサムと暗号化確認
                int intAppID = br.ReadInt32();
                length = br.ReadByte();
                data = new byte[length];
                br.Read(data, 0, length);
                using (var md5 = new MD5CryptoServiceProvider())
                {
                    //openに渡して起動したかどうか判別するデータがあるかチェック
                    byte[] viewData = md5.ComputeHash(BitConverter.GetBytes(intAppID + 2525));
                    // The stored hash must be the MD5 of the 4 BitConverter bytes of the app id
                    // plus 2525 or plus 5252. The first passes straight on, while the second also
                    // needs SteamUtil.CheckSteamDRM to report no failure. App id 480 hashes 3005
                    // or 5732.
                    if (IsWrongBinary(data, viewData))
                    {
                        viewData = md5.ComputeHash(BitConverter.GetBytes(intAppID + 5252));
                        if (IsWrongBinary(data, viewData))
                        {
                            return null;    //引数が違うっぽい
                        }
                        //Steam課金してるかチェック
                        if (Yukar.Tool.SteamUtil.CheckSteamDRM(intAppID))
                        {
                            return null;    //DRMチェック失敗
                        }
                    }
                }

                //圧縮ファイルモジュールを展開
                long lPackSize = br.ReadInt64();
                // The payload's file offset seeds the unscramble counter, so key positions match
                // where each byte sits in the pack.
                long lUnScrambleStartCount = br.BaseStream.Position;

                bool isFile = lPackSize > 1024 * 1024 * 1024; // 1GB超えてたらファイルに出力

                Stream ms;
                // Payloads over 1 GiB are rebuilt in unpack.zip in tmpPath; CreateNew relies on
                // the folder having just been emptied.
                if (isFile) { ms = File.Open(Path.Combine(tmpPath, tmpZipFileName), FileMode.CreateNew, FileAccess.ReadWrite); }
                else { ms = new MemoryStream(); }
                ms.Write(new byte[] { 0x50, 0x4b, 0x03, 0x04, 0x14, 0x0, 0x0, 0x0 }, 0, HEADER_SIZE); // 圧縮ファイルのマジックナンバー、破損しないように残しておく
                // The pack size counts the fixed header, which the file does not hold, so only
                // lPackSize - 8 bytes are copied from the pack.
                for (long i = 0; i < lPackSize - HEADER_SIZE; i++)
                {
                    ms.WriteByte(br.ReadByte());
                }

                // Decodes everything after the fixed header, then seeks back and writes the
                // decoded bytes over the scrambled ones, as the length is unchanged.
                ms.Seek(HEADER_SIZE, SeekOrigin.Begin);
                Stream RTPackData = UnScramble(ms, lUnScrambleStartCount);
                ms.Seek(HEADER_SIZE, SeekOrigin.Begin);
                for (long i = 0; i < RTPackData.Length; i++)
                {
                    ms.WriteByte((byte)RTPackData.ReadByte());
                }
                RTPackData.Dispose();

                // The stream is handed back at offset 0 for ZipArchive, and the caller disposes
                // it.
                if (isFile) { ms.Dispose(); ms = File.OpenRead(Path.Combine(tmpPath, tmpZipFileName)); }
                else { ms.Seek(0, SeekOrigin.Begin); }
                //圧縮ファイルモジュールの展開完了
                return ms;
            }
        }

        private void button_cancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// A missing pack cancels and closes the form before any work. Otherwise tmpPath takes the
        /// name of a file made by Path.GetTempFileName and uses it as a folder name under
        /// bakin_engine_tmp, so each run extracts into a different folder.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            if (!File.Exists(dataPackFileName))
            {
                this.DialogResult = DialogResult.Cancel;
                Close();
                return;
            }


            //展開先のランダムな一時フォルダ名
            tmpPath = Path.Combine(Path.Combine(Path.GetTempPath(), "bakin_engine_tmp"), Path.GetFileName(Path.GetTempFileName()));

            doExtractRuntime();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Maximum is set before Value so the new value is checked against the new range.
            progressBar1.Maximum = maximumValue;
            progressBar1.Value = currentValue;

            // isCompleted is set only at the end of doExtractRuntime, after doExecuteEngine has
            // returned.
            if (isCompleted) this.Close();
        }
    }
}
