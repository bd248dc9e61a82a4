/*
 * Shows a modal editor over the shared AudioEngine.TimingPoints list. The list box mirrors that
 * list index for index, and the fields below it write straight into whichever point is selected.
 * Every change goes through RefreshList, which sorts the list, rebuilds the rows and reselects the
 * same point object, so the selection follows a point whose new offset moves it. The loading flag
 * stops field events from writing back while code is filling the controls from a point.
 */
using System;
using System.Windows.Forms;
using osu.Audio;

namespace osu.Forms.Editor
{
    /// <summary>
    /// Lists the song's timing points and edits the selected one in place: offset, BPM, time
    /// signature, sample set, custom samples and volume. Points can be added at the playhead and
    /// removed.
    /// </summary>
    internal class TimingEntry : Form
    {
        private readonly ListBox points;
        private readonly NumericUpDown offset;
        private readonly NumericUpDown bpm;
        private readonly ComboBox timeSignature;
        private readonly ComboBox sampleSet;
        private readonly CheckBox customSamples;
        private readonly NumericUpDown volume;
        /// <summary>
        /// True while the list or the fields are being filled by code. Both handlers return early
        /// then, so these changes neither write to a point nor start a nested refresh.
        /// </summary>
        private bool loading;

        internal TimingEntry()
        {
            Text = "Timing";
            points = new ListBox { Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(318, 130) };
            points.SelectedIndexChanged += points_SelectedIndexChanged;
            Controls.Add(points);

            Button add = new Button { Text = "Add", Location = new System.Drawing.Point(174, 146) };
            Button remove = new Button { Text = "Remove", Location = new System.Drawing.Point(255, 146) };
            add.Click += add_Click;
            remove.Click += remove_Click;
            Controls.Add(add);
            Controls.Add(remove);

            int rowY = 176;
            // rowY is passed by reference to each AddRow call and is then used to place the Close
            // button and to size the client area.
            offset = (NumericUpDown)MetadataEntry.AddRow(this, "Offset (ms)", new NumericUpDown(), ref rowY);
            bpm = (NumericUpDown)MetadataEntry.AddRow(this, "BPM", new NumericUpDown(), ref rowY);
            timeSignature = (ComboBox)MetadataEntry.AddRow(this, "Time signature", new ComboBox(), ref rowY);
            sampleSet = (ComboBox)MetadataEntry.AddRow(this, "Sample set", new ComboBox(), ref rowY);
            customSamples = (CheckBox)MetadataEntry.AddRow(this, "Custom samples", new CheckBox(), ref rowY);
            volume = (NumericUpDown)MetadataEntry.AddRow(this, "Volume", new NumericUpDown(), ref rowY);

            // These bounds are applied again as clamps when the fields are filled, because
            // NumericUpDown.Value throws outside Minimum to Maximum. The BPM minimum of 1 also
            // keeps 60000 / bpm from dividing by zero.
            offset.Minimum = -10000;
            offset.Maximum = 3600000;
            bpm.DecimalPlaces = 3;
            bpm.Minimum = 1;
            bpm.Maximum = 1000;
            timeSignature.DropDownStyle = sampleSet.DropDownStyle = ComboBoxStyle.DropDownList;
            timeSignature.Items.AddRange(new object[] { TimeSignatures.SimpleQuadruple, TimeSignatures.SimpleTriple });
            sampleSet.Items.AddRange(new object[] { SampleSet.None, SampleSet.Normal, SampleSet.Soft });
            volume.Minimum = 5;
            volume.Maximum = 100;

            offset.ValueChanged += value_Changed;
            bpm.ValueChanged += value_Changed;
            timeSignature.SelectedIndexChanged += value_Changed;
            sampleSet.SelectedIndexChanged += value_Changed;
            customSamples.CheckedChanged += value_Changed;
            volume.ValueChanged += value_Changed;

            Button close = new Button { Text = "Close", Location = new System.Drawing.Point(255, rowY + 8), DialogResult = DialogResult.OK };
            Controls.Add(close);
            // Close is both the accept and the cancel button, so Enter and Escape just dismiss the
            // dialog. Edits have already been written to the points as they were made.
            AcceptButton = CancelButton = close;
            ClientSize = new System.Drawing.Size(342, rowY + 42);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // Opens with the active timing point selected. A negative activeTimingPoint is clamped
            // to 0, which picks the first point, and with no points nothing is selected.
            RefreshList(AudioEngine.TimingPoints.Count > 0 ? AudioEngine.TimingPoints[Math.Max(0, AudioEngine.activeTimingPoint)] : null);
        }

        private TimingPoint Selected
        {
            // Relies on the list box rows matching TimingPoints index for index, which RefreshList
            // keeps by sorting the list before rebuilding the rows.
            get { return points.SelectedIndex < 0 ? null : AudioEngine.TimingPoints[points.SelectedIndex]; }
        }

        private void RefreshList(TimingPoint select)
        {
            loading = true;
            AudioEngine.TimingPoints.Sort();
            points.Items.Clear();
            // Each row shows BPM as 60000 / beatLength, so a beatLength of 500 reads 120bpm. The
            // time signature is shown as its integer value over 4.
            foreach (TimingPoint tp in AudioEngine.TimingPoints)
                points.Items.Add(string.Format("{0:0}ms  {1:0.###}bpm  {2}/4  {3}{4}  {5}%", tp.offset, 60000 / tp.beatLength, (int)tp.timeSignature,
                                               tp.sampleSet, tp.customSamples ? " (custom)" : "", tp.sampleVolume));
            // IndexOf returns -1 for null or for a removed point, which leaves nothing selected.
            points.SelectedIndex = AudioEngine.TimingPoints.IndexOf(select);
            loading = false;
            // Setting SelectedIndex while loading makes the handler return early, so it is called
            // here once loading is cleared to fill the fields from the new selection.
            points_SelectedIndexChanged(null, null);
        }

        private void points_SelectedIndexChanged(object sender, EventArgs e)
        {
            TimingPoint tp = Selected;
            if (loading || tp == null)
                return;
            loading = true;
            // Clamped to the control ranges so that out-of-range points still load; a point beyond
            // the limits shows the limit value instead.
            offset.Value = (decimal)Math.Max(-10000, Math.Min(3600000, tp.offset));
            bpm.Value = (decimal)Math.Max(1, Math.Min(1000, 60000 / tp.beatLength));
            timeSignature.SelectedItem = tp.timeSignature;
            sampleSet.SelectedItem = tp.sampleSet;
            customSamples.Checked = tp.customSamples;
            volume.Value = Math.Max(5, Math.Min(100, tp.sampleVolume));
            loading = false;
        }

        private void value_Changed(object sender, EventArgs e)
        {
            TimingPoint tp = Selected;
            if (loading || tp == null)
                return;
            tp.offset = (double)offset.Value;
            // All six fields are written back, even when only one changed. The BPM conversion is
            // the inverse of the display one: 120 BPM gives a beatLength of 500 ms.
            tp.beatLength = 60000 / (double)bpm.Value;
            tp.timeSignature = (TimeSignatures)timeSignature.SelectedItem;
            tp.sampleSet = (SampleSet)sampleSet.SelectedItem;
            tp.customSamples = customSamples.Checked;
            tp.sampleVolume = (int)volume.Value;
            // Refreshing re-sorts the list, so a point whose offset changed moves to its new row
            // and stays selected.
            RefreshList(tp);
        }

        private void add_Click(object sender, EventArgs e)
        {
            TimingPoint copy = Selected;
            // The new point goes at the playhead. It copies the selected point's settings, or uses
            // a beatLength of 500 (120 BPM) when nothing is selected.
            TimingPoint tp = copy == null
                                 ? new TimingPoint(AudioEngine.Time, 500)
                                 : new TimingPoint(AudioEngine.Time, copy.beatLength, copy.timeSignature, copy.sampleSet, copy.customSamples, copy.sampleVolume);
            AudioEngine.TimingPoints.Add(tp);
            RefreshList(tp);
        }

        private void remove_Click(object sender, EventArgs e)
        {
            int index = points.SelectedIndex;
            if (index < 0)
                return;
            AudioEngine.TimingPoints.RemoveAt(index);
            // Selects the point that moved into the removed index, or the new last point when the
            // last one was removed. For example, removing index 3 of 4 selects the new index 2.
            RefreshList(AudioEngine.TimingPoints.Count > 0 ? AudioEngine.TimingPoints[Math.Min(index, AudioEngine.TimingPoints.Count - 1)] : null);
        }
    }
}
