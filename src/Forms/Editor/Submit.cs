/*
 * Runs beatmap submission as two network requests, starting once the dialog is shown. The first
 * asks for a beatmap set id, sending the stored user name and password and the folder's name; the
 * first line of its reply must parse as an integer. request_onFinish then zips the folder into
 * memory and uploads it as a multipart form file named after the set id, reporting progress
 * through SetStatus. Any failure stops the chain and shows the error or the server's reply.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using osu.Configuration;
using osu.Constants;
using osu.GameplayElements.Beatmaps;
using osu.Online;

namespace osu.Forms.Editor
{
    /// <summary>
    /// Submits the current beatmap's folder: asks the server for a set id, packs the folder as an
    /// .osz the way the editor's package command does, and uploads it with progress.
    /// </summary>
    internal class Submit : Form
    {
        private readonly Label status;
        private readonly ProgressBar progress;

        internal Submit()
        {
            Text = "Submit beatmap";
            status = new Label { Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(318, 36), Text = "Requesting a beatmap set id..." };
            progress = new ProgressBar { Location = new System.Drawing.Point(12, 52), Size = new System.Drawing.Size(318, 20), Maximum = 100 };
            Button close = new Button { Text = "Close", Location = new System.Drawing.Point(255, 82), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { status, progress, close });
            AcceptButton = CancelButton = close;
            ClientSize = new System.Drawing.Size(342, 116);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // BeginInvoke needs a window handle, and starting the request in Shown means the
            // handle exists by the time SetStatus is called.
            Shown += delegate
            {
                StringNetRequest request = new StringNetRequest(string.Format(Urls.SUBMIT_GET_ID, ConfigManager.sUsername, ConfigManager.sPassword,
                                                                              Path.GetFileName(BeatmapManager.Current.ContainingFolder)));
                request.onFinish += request_onFinish;
                NetManager.AddRequest(request);
            };
        }

        private void SetStatus(string text, int percent)
        {
            // BeginInvoke runs the update on the form's thread, so network callbacks can call
            // this. Once the form is disposed, updates are dropped.
            if (!IsDisposed)
                BeginInvoke((MethodInvoker)delegate
                {
                    status.Text = text;
                    progress.Value = percent;
                });
        }

        private void request_onFinish(string result, Exception e)
        {
            int setId;
            // A reply of "123\nmore" gives set id 123. An error, or a first line that is not a
            // number, stops the submission here.
            if (e != null || !int.TryParse(result.Split('\n')[0].Trim(), out setId))
            {
                SetStatus("Submission failed: " + (e != null ? e.Message : result), 0);
                return;
            }

            SetStatus("Uploading...", 0);
            MemoryStream osz = new MemoryStream();
            // Packs only the folder's top level, not its subfolders. The filter is a regular
            // expression, so a file name ending in "z", such as an earlier .osz, is left out.
            new FastZip().CreateZip(osz, BeatmapManager.Current.ContainingFolder, false, @"[^z]+$", null);

            FileUploadNetRequest upload = new FileUploadNetRequest(osz.ToArray(), string.Format(Urls.SUBMIT_UPLOAD, ConfigManager.sUsername, ConfigManager.sPassword, setId),
                                                                   delegate(string boundary)
                                                                   {
                                                                       // The part header names the form field osz and the
                                                                       // file setId.osz, and the zip bytes follow it.
                                                                       return "--" + boundary + "\r\nContent-Disposition: form-data; name=\"osz\"; filename=\"" + setId +
                                                                              ".osz\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                                                                   });
            // fraction runs from 0 to 1, so 0.42 shows as 42 percent.
            upload.onUpdate += delegate(double fraction) { SetStatus("Uploading...", (int)(fraction * 100)); };
            upload.onFinish += delegate(string answer, Exception ex)
            {
                // Only a reply of exactly "ok", after trimming, counts as success.
                if (ex == null && answer.Trim() == "ok")
                    SetStatus("Beatmap submitted!", 100);
                else
                    SetStatus("Upload failed: " + (ex != null ? ex.Message : answer), 0);
            };
            NetManager.AddRequest(upload);
        }
    }
}
