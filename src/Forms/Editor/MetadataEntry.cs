/*
 * Shows a dialog of the current beatmap's metadata and difficulty settings, filled from
 * BeatmapManager.Current. When OK is accepted it writes the edited values back to that same
 * object. Rows are laid out by AddRow and the buttons by AddButtons, which OpenDialog also uses.
 * In save-as mode OK is refused until the difficulty name is non-empty and differs from the
 * current one. Cancel closes without writing anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using osu.Audio;
using osu.GameplayElements.Beatmaps;

namespace osu.Forms.Editor
{
    /// <summary>
    /// Song setup for the current beatmap. As the save-as form it returns OK only once a new
    /// difficulty name is entered.
    /// </summary>
    internal class MetadataEntry : Form
    {
        private readonly bool saveAs;
        private readonly TextBox artist;
        private readonly TextBox title;
        private readonly TextBox creator;
        private readonly TextBox version;
        private readonly NumericUpDown hpDrainRate;
        private readonly NumericUpDown circleSize;
        private readonly NumericUpDown overallDifficulty;
        private readonly CheckBox countdown;
        private readonly ComboBox sampleSet;

        internal MetadataEntry()
            : this(false)
        {
        }

        internal MetadataEntry(bool saveAs)
        {
            this.saveAs = saveAs;
            Beatmap b = BeatmapManager.Current;
            Text = saveAs ? "Save as new difficulty" : "Song Setup";
            // Rows start 12 px down and AddRow adds 28 per row, so after the nine rows rowY is
            // 264.
            int rowY = 12;

            artist = (TextBox)AddRow(this, "Artist", new TextBox(), ref rowY);
            title = (TextBox)AddRow(this, "Title", new TextBox(), ref rowY);
            creator = (TextBox)AddRow(this, "Creator", new TextBox(), ref rowY);
            version = (TextBox)AddRow(this, "Difficulty name", new TextBox(), ref rowY);
            hpDrainRate = (NumericUpDown)AddRow(this, "HP drain rate", new NumericUpDown(), ref rowY);
            circleSize = (NumericUpDown)AddRow(this, "Circle size", new NumericUpDown(), ref rowY);
            overallDifficulty = (NumericUpDown)AddRow(this, "Overall difficulty", new NumericUpDown(), ref rowY);
            countdown = (CheckBox)AddRow(this, "Countdown", new CheckBox(), ref rowY);
            sampleSet = (ComboBox)AddRow(this, "Sample set", new ComboBox(), ref rowY);

            // The boxes allow 0 to 10, and NumericUpDown.Value rejects values outside that range,
            // so a beatmap value outside it makes the assignments below throw.
            hpDrainRate.Maximum = circleSize.Maximum = overallDifficulty.Maximum = 10;
            sampleSet.DropDownStyle = ComboBoxStyle.DropDownList;
            sampleSet.Items.AddRange(new object[] { SampleSet.Normal, SampleSet.Soft });

            artist.Text = b.Artist;
            title.Text = b.Title;
            creator.Text = b.Creator;
            version.Text = b.Version;
            hpDrainRate.Value = b.DifficultyHpDrainRate;
            circleSize.Value = b.DifficultyCircleSize;
            overallDifficulty.Value = b.DifficultyOverall;
            countdown.Checked = b.Countdown;
            // Only Normal and Soft are offered, so any other default shows as Normal and is saved
            // as Normal on OK.
            sampleSet.SelectedItem = b.DefaultSampleSet == SampleSet.Soft ? SampleSet.Soft : SampleSet.Normal;

            AddButtons(this, rowY, ok_Click);
        }

        /// <summary>
        /// Places a labelled control at the next row of a dialog.
        /// </summary>
        internal static Control AddRow(Form form, string label, Control control, ref int y)
        {
            // Labels go at x 12 and controls at x 130, 200 px wide, so each row ends at x 330.
            form.Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
            control.Location = new Point(130, y);
            control.Width = 200;
            form.Controls.Add(control);
            y += 28;
            return control;
        }

        /// <summary>
        /// Adds OK and Cancel below the last row and sizes the dialog around them.
        /// </summary>
        internal static void AddButtons(Form form, int y, EventHandler ok)
        {
            Button okButton = new Button { Text = "OK", Location = new Point(174, y + 8) };
            Button cancelButton = new Button { Text = "Cancel", Location = new Point(255, y + 8), DialogResult = DialogResult.Cancel };
            okButton.Click += ok;
            form.Controls.Add(okButton);
            form.Controls.Add(cancelButton);
            // Enter runs the ok handler, and Escape closes the dialog with Cancel.
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;
            // With y = 264 the buttons sit at 272 and the client area is 306 px high; a width of
            // 342 leaves 12 px to the right of the 330 px rows.
            form.ClientSize = new Size(342, y + 42);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
        }

        private void ok_Click(object sender, EventArgs e)
        {
            Beatmap b = BeatmapManager.Current;
            // Names are compared after trimming, so typing " Hard " when the version is "Hard"
            // counts as unchanged and is refused.
            if (saveAs && (version.Text.Trim().Length == 0 || version.Text.Trim() == b.Version))
            {
                MessageBox.Show(this, "Please enter a new difficulty name.", "osu!");
                return;
            }

            b.Artist = artist.Text.Trim();
            b.Title = title.Text.Trim();
            b.Creator = creator.Text.Trim();
            b.Version = version.Text.Trim();
            // The (int) cast drops any fraction of the decimal Value.
            b.DifficultyHpDrainRate = (int)hpDrainRate.Value;
            b.DifficultyCircleSize = (int)circleSize.Value;
            b.DifficultyOverall = (int)overallDifficulty.Value;
            b.Countdown = countdown.Checked;
            b.DefaultSampleSet = (SampleSet)sampleSet.SelectedItem;
            // AudioEngine's current set follows the new default, so later LoadSampleSet calls that
            // pass None load it.
            AudioEngine.CurrentSampleSet = b.DefaultSampleSet;

            // Setting DialogResult closes the modal form. The beatmap is written only after the
            // checks above pass.
            DialogResult = DialogResult.OK;
        }
    }
}
