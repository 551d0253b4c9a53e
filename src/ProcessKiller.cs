/*
 * Closes named desktop processes that must not be running, warning the user with message boxes
 * before the kill and again if it fails. KillApps sets the order: it kills two media apps, waits
 * if either had been running, then kills a third app, and reports cancel if the user gives up on
 * any of them. KillIt handles a single app by calling DoKillIt and polling IsItRunning in a loop
 * with a five-second window, which the user can restart with Retry. When the Windows Media Player
 * process was found running, its Health registry subtree under the current user is also deleted.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace TuneUpUpdateDownloader
{
    internal class ProcessKiller
    {

        public static void KillApps(out bool cancel)
        {
            // Starts false, so every path that ends without a user cancel reports success.
            cancel = false;

            //
            // Always try killing iTunes first, since we don't nicely shut it down
            // otherwise.
            //
            EKillResult iTunesResult = KillIt("iTunes", "iTunes");
            // Both kills run before either result is checked, so a cancel on the first app still
            // leads to the media player prompts.
            EKillResult wmpResult = KillWMPlayer();
            if (iTunesResult == EKillResult.Cancel || wmpResult == EKillResult.Cancel)
            {
                cancel = true;
                return;
            }

            //
            // Kills iTunes had real processes... wait for the other apps to release
            // resources if so.
            //
            if (iTunesResult != EKillResult.NotRunning || wmpResult != EKillResult.NotRunning)
            {
                // A Cancel result has already returned above, so this pause only happens when at
                // least one of the two apps was actually Closed.
                Thread.Sleep(3000);
            }

            // The third app is killed last; a Cancel here sets the flag, but no later step is left
            // to skip.
            EKillResult appresult = KillIt("TuneUpApp", "TuneUp");
            if (appresult == EKillResult.Cancel)
            {
                cancel = true;
            }
        }

        private static EKillResult KillWMPlayer()
        {
            EKillResult result = KillIt("wmplayer", "Windows Media Player");

            // Both Closed and Cancel pass this check, so the registry subtree is deleted whenever
            // the process was found running, even if the user later cancelled.
            if (result != EKillResult.NotRunning)
            {
                MarkWMPAsClosedOk();
            }

            return result;
        }

        // Bills WMP is a piece of shit that falsely reports itself as 
        // broken on the next load because it was closed forcibly.  This
        // bit of nonsense stops it from being fucking stupid.
        //
        private static void MarkWMPAsClosedOk()
        {
            try
            {
                // With false as the second argument, a missing subtree is not an error; other
                // failures are logged and swallowed.
                Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Microsoft\\MediaPlayer\\Health", false);
            }
            catch (Exception ex)
            {
                ErrorLogger.Instance.LogException(ex);
            }
        }

        private static EKillResult KillIt(string name, string friendlierName)
        {
            bool appIsRunning = IsItRunning(name);

            if (!appIsRunning)
            {
                return EKillResult.NotRunning;
            }

            WarnBeforeKill(friendlierName);

            // The deadline starts only after the OK prompt is dismissed, so time the user spends
            // reading it does not count.
            DateTime timeToGiveUntil = DateTime.Now.AddSeconds(5);

            while (appIsRunning)
            {
                DoKillIt(name);

                appIsRunning = IsItRunning(name);

                // The deadline is checked after each kill attempt, with no sleep in between, so
                // the loop spins and retries the kill until the process is gone or five seconds
                // pass.
                if (timeToGiveUntil < DateTime.Now)
                {
                    DialogResult result = WarnKillFailure(friendlierName);
                    if (result == DialogResult.Retry)
                    {
                        //
                        // Allow the user to retry...
                        //
                        timeToGiveUntil = DateTime.Now.AddSeconds(5);
                    }
                    else
                    {
                        return EKillResult.Cancel;
                    }
                }

                // Pumps pending window messages during the busy loop so the UI does not freeze.
                Application.DoEvents();
            }

            return EKillResult.Closed;
        }

        private static DialogResult WarnBeforeKill(string name)
        {
            string message = string.Format("{0} needs to be closed to continue.  Please close it, or click OK to have it closed for you.", name);
            return MessageBox.Show(message, "TuneUp Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static DialogResult WarnKillFailure(string name)
        {
            // The repeated {1} puts a blank line between the two sentences.
            string message = "{0} is still running!{1}{1}Please close it yourself and try again!";
            message = string.Format(message, name, Environment.NewLine);
            return MessageBox.Show(message, "TuneUp Update", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
        }

        private static bool IsItRunning(string name)
        {
            try
            {
                // If the lookup throws, the app counts as not running, which ends KillIt's loop
                // with Closed.
                Process[] processesByName = Process.GetProcessesByName(name);

                foreach (Process p in processesByName)
                {
                    // Returns on the first match, so the result is just whether the array is
                    // non-empty.
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        private static void DoKillIt(string name)
        {
            try
            {
                Process[] processesByName = Process.GetProcessesByName(name);

                foreach (Process p in processesByName)
                {
                    // An exception from any Kill skips the remaining processes in this pass;
                    // KillIt's loop then calls this again.
                    p.Kill();
                }
            }
            catch
            {
            }
        }

        private enum EKillResult
        {
            Cancel,
            NotRunning,
            Closed,
        }

    }
}
