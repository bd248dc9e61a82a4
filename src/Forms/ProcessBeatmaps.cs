/*
 * Scans the Songs folder under the current working directory and turns loose files into one folder
 * per beatmap, showing a small progress window while it works. Check creates the window and runs
 * Run synchronously. Run moves loose .mp3, .ogg and .osu files into a folder named after each
 * file. It extracts .osz and .zip archives through ExtractArchive into a shared _tmp folder, reads
 * the headers of each extracted .osu file, then moves or merges _tmp into the chosen folder and
 * deletes the archive. The static hasNewFiles flag carries the result back to the caller.
 */
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using osu.GameplayElements.Beatmaps;

namespace osu.Forms
{
    /// <summary>
    /// Does not require any parameter.
    /// </summary>
    public class ProcessBeatmaps : Form
    {
        /// <summary>
        /// Holds the window from the latest Check call; each call replaces it.
        /// </summary>
        static ProcessBeatmaps instance;
        /// <summary>
        /// Reset at the start of every Run and set once any file has been moved or any archive
        /// fully stored.
        /// </summary>
        static bool hasNewFiles;

        private System.ComponentModel.IContainer components;
        internal Label text;
        internal Label label1;

        public ProcessBeatmaps()
        {
            InitializeComponent();
            Point l = GameBase.Form.Location;
            // Centres the 400x64 window on the game form; a form at (100,100) sized 800x600 gives
            // (100+400-200, 100+300-32) = (300, 368).
            l.Offset(GameBase.Form.Width/2 - 200, GameBase.Form.Height/2 - 32);
            Location = l;
            Size = new Size(400, 64);
        }

        /// <summary>
        /// Blocks until every file in Songs has been handled and returns whether anything new was
        /// stored.
        /// </summary>
        public static bool Check()
        {
            instance = new ProcessBeatmaps();
            instance.Run();
            return hasNewFiles;
        }

        private void Run()
        {
            hasNewFiles = false;
            // Only files directly in Songs are listed below, so the _tmp folder and existing
            // beatmap folders are never picked up as input.
            string directory = Path.Combine(Directory.GetCurrentDirectory(), "Songs") + Path.DirectorySeparatorChar;
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            foreach (string s in Directory.GetFiles(directory))
            {
                // The window appears only once there is at least one file, so an empty Songs
                // folder shows nothing.
                if (!Visible)
                    Show(GameBase.Form);
                text.Text = "Extracting " + Path.GetFileName(s);
                // Refresh repaints at once, since the loop runs on the calling thread and no
                // message loop paints in between.
                Refresh();
                // Trim drops the leading dot, so ".OSZ" becomes "OSZ" and matches
                // case-insensitively below.
                string ext = Path.GetExtension(s).Trim('.');
                //Old beatmap, move to new folder
                if (ext.Equals("mp3", System.StringComparison.OrdinalIgnoreCase) || ext.Equals("ogg", System.StringComparison.OrdinalIgnoreCase) || ext.Equals("osu", System.StringComparison.OrdinalIgnoreCase))
                {
                    // "song.mp3" goes to "Songs/song/song.mp3", so files sharing a base name share
                    // a folder.
                    var newLoc = directory + Path.GetFileNameWithoutExtension(s);
                    if (!Directory.Exists(newLoc))
                        Directory.CreateDirectory(newLoc);
                    hasNewFiles = true;
                    if (File.Exists(Path.Combine(newLoc, Path.GetFileName(s))))
                        File.Delete(Path.Combine(newLoc, Path.GetFileName(s)));
                    File.Move(directory + Path.GetFileName(s), Path.Combine(newLoc, Path.GetFileName(s)));
                }
                else if (ext.Equals("osz", System.StringComparison.OrdinalIgnoreCase) || ext.Equals("zip", System.StringComparison.OrdinalIgnoreCase))
                {
                    string newLoc = directory + "_tmp";
                    try
                    {
                        // The _tmp folder is reused for every archive. Leftover files and folders
                        // are cleared so they don't land in this archive's folder.
                        if (Directory.Exists(newLoc))
                            Directory.Delete(newLoc, true);
                        Directory.CreateDirectory(newLoc);
                        ExtractArchive(s, newLoc);
                        string folder = Path.GetFileNameWithoutExtension(s);
                        foreach (string diffFile in Directory.GetFiles(newLoc, "*.osu"))
                        {
                            Beatmap b = new Beatmap();
                            b.Filename = diffFile;
                            BeatmapManager.ProcessHeaders(b);
                            GameBase.NewFiles.Add(b.BeatmapChecksum);
                            // A difficulty with both artist and title renames the target folder to
                            // its SortTitle, and the last such file wins; otherwise the archive's
                            // own name is kept.
                            if (b.Artist.Length > 0 && b.Title.Length > 0)
                                folder = b.SortTitle;
                        }
                        folder = GameBase.WindowsPathStrip(folder);
                        //If destination folder exists, overwrite old one with new one
                        if (Directory.Exists(directory + folder))
                        {
                            foreach (string tmp in Directory.GetFiles(newLoc, "*", SearchOption.AllDirectories))
                            {
                                // Cutting off the _tmp prefix and its separator keeps the path
                                // relative, so "Songs/_tmp/sub/a.png" lands at
                                // "Songs/<folder>/sub/a.png".
                                string dstFile = Path.Combine(directory + folder, tmp.Substring(newLoc.Length + 1));
                                try
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(dstFile));
                                    if (File.Exists(dstFile))
                                        File.Delete(dstFile);
                                    File.Move(tmp, dstFile);
                                }
                                catch (System.Exception)
                                {
                                    //Could not replace the file, discard the extracted copy
                                    if (File.Exists(tmp))
                                        File.Delete(tmp);
                                }
                            }
                            // Whatever could not be moved is discarded with the temporary folder.
                            Directory.Delete(newLoc, true);
                        }
                        else
                            Directory.Move(newLoc, directory + folder);
                        // The archive is deleted and hasNewFiles set only once the extracted files
                        // have been moved. Any exception skips this archive silently and keeps it.
                        File.Delete(s);
                        hasNewFiles = true;
                    }
                    catch (System.Exception) { }
                }
            }
            Close();
        }

        private static void ExtractArchive(string archive, string targetDirectory)
        {
            string root = Path.GetFullPath(targetDirectory);
            // The trailing separator keeps the prefix test below from accepting a sibling folder
            // such as "_tmp2".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            ZipFile zip = new ZipFile(archive);
            try
            {
                foreach (ZipEntry entry in zip)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.Name));
                    // Entries whose resolved path leaves the target folder are skipped; with root
                    // "Songs/_tmp/", a name of "../x.osu" resolves to "Songs/x.osu" and is not
                    // written.
                    if (!target.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    if (!entry.IsFile)
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = zip.GetInputStream(entry))
                    using (FileStream output = File.Create(target))
                        input.CopyTo(output);
                }
            }
            finally
            {
                // The archive is closed even when an entry fails, so the caller's catch can keep
                // the archive file without it staying open.
                zip.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            text = new Label();
            label1 = new Label();
            SuspendLayout();
            text.AutoSize = true;
            text.FlatStyle = FlatStyle.Flat;
            text.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            text.ForeColor = Color.Blue;
            text.Location = new Point(-1, 18);
            text.Name = "text";
            text.Size = new Size(0, 13);
            text.TabIndex = 0;
            label1.AutoSize = true;
            label1.Location = new Point(0, 3);
            label1.Name = "label1";
            label1.Size = new Size(381, 13);
            label1.TabIndex = 1;
            label1.Text = "Please wait while your new beatmaps are being safely stored in their new home.";
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(391, 32);
            ControlBox = false;
            Controls.Add(text);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Name = "ProcessBeatmaps";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Extracting New Beatmaps!";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
