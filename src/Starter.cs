/*
 * Compares the server's checksum list with the copy saved after the last successful run, and
 * downloads each listed file that is new, missing or, with verifyFiles, damaged on disk. Downloads
 * start only after ProcessKiller.KillApps returns without cancelling, and each file is checked
 * against its MD5 before it is written. The saved list is rewritten only when everything succeeds,
 * so a failed or cancelled run repeats the same work next time. Errors are logged, and messages
 * appear only for manual runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TuneUpUpdateDownloader
{
    /// <summary>
    /// Checks the update server's files.md5 and replaces every listed file that is new, changed
    /// or missing, and with verifyFiles also every one that is damaged on disk.
    /// </summary>
    internal class Starter
    {
        private const string ListName = "files.md5";

        public void ExecuteCheckForUpdatesAuto(bool manual, bool verifyFiles, out bool weChangedSomething)
        {
            weChangedSomething = false;

            try
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                string savedListPath = Path.Combine(folder, ListName);
                // Relative names passed to DownloadString and DownloadData resolve against the
                // UpdateUrl setting.
                var client = new WebClient { BaseAddress = ConfigurationManager.AppSettings["UpdateUrl"] };

                //
                // Each line is "<md5>  <path>", as md5sum prints it.
                //
                string list = client.DownloadString(ListName);
                // With no saved list the set is empty, so on a first run every line counts as new.
                var savedLines = new HashSet<string>(File.Exists(savedListPath) ? File.ReadAllLines(savedListPath) : new string[0]);
                var linesToFetch = new List<string>();

                foreach (string line in list.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Skips the 32 hex digits and the two separator characters, so "<32 hex
                    // digits>  data/a.dll" yields "data/a.dll".
                    string path = Path.Combine(folder, line.Substring(34));
                    // Short-circuiting means a file is read and hashed only when verifyFiles is
                    // set, its line is unchanged and the file exists.
                    if (!savedLines.Contains(line) || !File.Exists(path) ||
                        (verifyFiles && Md5Of(File.ReadAllBytes(path)) != line.Substring(0, 32)))
                    {
                        linesToFetch.Add(line);
                    }
                }

                if (linesToFetch.Count > 0)
                {
                    bool cancel;
                    ProcessKiller.KillApps(out cancel);
                    if (cancel)
                    {
                        // Returns before any file is written or the list is saved, so the same
                        // lines are fetched next time.
                        return;
                    }

                    foreach (string line in linesToFetch)
                    {
                        string name = line.Substring(34);
                        byte[] data = client.DownloadData(name);
                        // A mismatch throws before the write, so files already written stay in
                        // place, but the list is not saved.
                        if (Md5Of(data) != line.Substring(0, 32))
                        {
                            throw new InvalidDataException("The downloaded file does not match its checksum: " + name);
                        }

                        string path = Path.Combine(folder, name);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, data);
                        weChangedSomething = true;
                    }
                }

                // Saved only after every fetch has succeeded, so this copy matches what is on
                // disk.
                File.WriteAllText(savedListPath, list);

                if (manual)
                {
                    MessageBox.Show(weChangedSomething ? "The program was updated." : "The program is already up to date.", "Update");
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Instance.LogException(ex);
                if (manual)
                {
                    MessageBox.Show("The update failed: " + ex.Message, "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private static string Md5Of(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Lowercase hex without dashes, matching the md5sum format of the list.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
