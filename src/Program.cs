/*
 * Runs the update check and turns its outcome into the process exit code. The first argument,
 * compared case-insensitively, selects the mode: -manual runs the check with (true, false) and
 * always exits 0, while -auto or no argument runs it with (false, true) and exits 1 if something
 * changed, otherwise 3. Any other first argument exits 4 without running the check.
 */
using System;
using System.Windows.Forms;

namespace TuneUpUpdateDownloader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Created before the arguments are parsed, so it also exists on the
            // unrecognised-argument path, which never uses it.
            var starter = new Starter();

            bool weChangedSomething;

            // Only args[0] is examined; any further arguments are ignored.
            if (args.Length > 0)
            {
                string arg0 = args[0];

                if (arg0.ToLowerInvariant() == "-manual")
                {
                    //
                    // Manual...
                    //
                    starter.ExecuteCheckForUpdatesAuto(true, false, out weChangedSomething);
                    // The manual mode ignores weChangedSomething and returns 0 whatever the check
                    // did.
                    return 0;
                }
                else if (arg0.ToLowerInvariant() == "-auto")
                {
                    //
                    // Updates, verifications of errors and file.
                    //
                    starter.ExecuteCheckForUpdatesAuto(false, true, out weChangedSomething);
                    if (!weChangedSomething)
                    {
                        return 3;
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    //
                    // Nothing done -- error.
                    //
                    return 4;
                }
            }
            else
            {
                //
                // Updates, verifications of errors and file.
                //
                starter.ExecuteCheckForUpdatesAuto(false, true, out weChangedSomething);

                if (!weChangedSomething)
                {
                    return 3;
                }
                else
                {
                    return 1;
                }
            }
        }
    }
}
