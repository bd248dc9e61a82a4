// Stands in for the game's updater (osume.exe): fetches the files the update list names and restarts the game.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace Updater
{
    static class Updater
    {
        const string ReleaseUrl = "http://updates.example/release/";

        static void Main()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            WaitForGame();

            bool updated = false;
            using (WebClient wc = new WebClient())
            {
                foreach (string line in wc.DownloadString(ReleaseUrl + "update2.php").Split('\n'))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length < 2 || parts[0] != Path.GetFileName(parts[0]) || parts[0] == "osume.exe")
                        continue;
                    if (File.Exists(parts[0]) && Md5(File.ReadAllBytes(parts[0])) == parts[1])
                        continue;
                    Console.WriteLine("updating " + parts[0]);
                    wc.DownloadFile(ReleaseUrl + parts[0], parts[0] + ".new");
                    File.Delete(parts[0]);
                    File.Move(parts[0] + ".new", parts[0]);
                    updated = true;
                }
            }

            // The game keeps the hash of its exe in its settings; drop it so it is read anew.
            if (updated && File.Exists("osu!.cfg"))
                File.WriteAllLines("osu!.cfg", File.ReadAllLines("osu!.cfg").Where(l => l.Split('=')[0].Trim() != "h_osu!.exe").ToArray());

            Process.Start("osu!.exe");
        }

        /// <summary>
        /// The game starts this program and then exits; its settings are saved on the way out. Once the game has
        /// exited this program has another parent, whose command line does not name the game.
        /// </summary>
        static void WaitForGame()
        {
            if (!File.Exists("/proc/self/stat"))
                return;
            string stat = File.ReadAllText("/proc/self/stat");
            string parent = "/proc/" + stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1];
            while (Directory.Exists(parent) && File.ReadAllText(parent + "/cmdline").Contains("osu!.exe"))
                Thread.Sleep(100);
        }

        static string Md5(byte[] b)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(b).Select(x => x.ToString("x2")));
        }
    }
}
