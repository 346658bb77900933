/*
 * Entry point: with a /CLEAN= argument it deletes the named folder and exits without any window;
 * otherwise it refuses to run on 32-bit Windows and shows the loading form.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace Yukar_Engine_Launcher
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイント。
        /// </summary>
        [STAThread]
        static void Main()
        {
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                //"/CLEAN="があったらクリーンナップ処理
                if (arg.StartsWith("/CLEAN="))
                {
                    // Switches to the launcher's own folder and waits one second before the
                    // recursive delete; the path is the text after the first '=' and before any
                    // second one.
                    Directory.SetCurrentDirectory(Application.StartupPath);
                    Thread.Sleep(1000);
                    Directory.Delete(arg.Split('=')[1], true);
                    return;

                }
            }

            //ランチャーを起動する
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (Environment.Is64BitOperatingSystem == false)
            {
                MessageBox.Show("A 64-bit Windows environment is required to start this program.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.Run(new Form1());
        }
    }
}
