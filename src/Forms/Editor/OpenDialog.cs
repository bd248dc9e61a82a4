/*
 * Lists the .osu files in the current beatmap's folder by bare file name and preselects the
 * current one. FileName gives the chosen file back as a full path. OK and double-click close the
 * dialog only when an item is selected, so FileName has a selection to combine after an OK result.
 */
using System;
using System.IO;
using System.Windows.Forms;
using osu.GameplayElements.Beatmaps;

namespace osu.Forms.Editor
{
    /// <summary>
    /// Picks one of the difficulties (.osu files) in the current beatmap's folder.
    /// </summary>
    internal class OpenDialog : Form
    {
        private readonly ListBox files;

        internal OpenDialog()
        {
            Text = "Open difficulty";
            files = new ListBox { Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(318, 160) };
            foreach (string file in Directory.GetFiles(BeatmapManager.Current.ContainingFolder, "*.osu"))
                files.Items.Add(Path.GetFileName(file));
            files.SelectedItem = Path.GetFileName(BeatmapManager.Current.Filename);
            files.DoubleClick += ok_Click;
            Controls.Add(files);
            MetadataEntry.AddButtons(this, 172, ok_Click);
        }

        internal string FileName
        {
            // Needs a selection: with none, the null item makes Path.Combine throw.
            get { return Path.Combine(BeatmapManager.Current.ContainingFolder, (string)files.SelectedItem); }
        }

        private void ok_Click(object sender, EventArgs e)
        {
            if (files.SelectedItem != null)
                DialogResult = DialogResult.OK;
        }
    }
}
