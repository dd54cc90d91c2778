/*
 * Checks how Program.Start builds the editor window from command-line paths, and how the licence
 * gate answers each way it can be left. Each test closes the form it gets back in a finally block.
 * The licence test saves the user's stored answer in the registry, clears it so the gate starts
 * unanswered, and puts it back at the end. The gate runs on its own STA thread, where a WinForms
 * timer finds the modal dialog and answers it.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithoutPathsOpensOneWindowWithOneViewOnANewTemporaryFile()
        {
            // Counting editor windows before the start makes the check relative, so windows left
            // open by other tests do not change the expected count.
            int windows = Application.OpenForms.OfType<FormEditor>().Count();
            FormEditor form = Program.Start(new string[0]);
            try
            {
                Assert.Equal(windows + 1, Application.OpenForms.OfType<FormEditor>().Count());
                TextFileView view = Assert.Single(form.Controls.OfType<TextFileView>());
                Assert.Same(view, form.ActiveView);
                Assert.True(view.TextFile.IsTemporaryFile);
                // The temporary file is only a path at this point, and the test expects nothing to
                // exist there yet.
                Assert.False(File.Exists(view.TextFile.FilePath));
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void StartOpensEachPathOfTheCommandLine()
        {
            // GetTempFileName creates both files empty; the texts are written so each opens as an
            // ordinary file.
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            File.WriteAllText(first, "first");
            File.WriteAllText(second, "second");
            FormEditor form = Program.Start(new[] { first, second });
            try
            {
                // Ordering by p == second sorts false before true, so the first path comes first
                // whatever order the views have among the form's controls; each path must appear
                // exactly once.
                Assert.Equal(new[] { first, second }, form.Controls.OfType<TextFileView>().Select(v => v.TextFile.FilePath).OrderBy(p => p == second));
                Assert.False(form.ActiveView.TextFile.IsTemporaryFile);
            }
            finally
            {
                form.Close();
                File.Delete(first);
                File.Delete(second);
            }
        }

        [Fact]
        public void StartWithOnlyAPathThatDoesNotOpenShowsItsErrorBesideTheNewFile()
        {
            // The folder does not exist, so opening fails and Start falls back to a new temporary
            // file.
            FormEditor form = Program.Start(new[] { Path.Combine(Path.GetTempPath(), "no-such-folder", "no-such.txt") });
            try
            {
                Assert.True(form.ActiveView.TextFile.IsTemporaryFile);
                // The failure text is read from the status strip item keyed "_messageBar", and
                // only its start is compared.
                Assert.StartsWith("Open file failed.", form.Controls.OfType<StatusStrip>().Single().Items["_messageBar"].Text);
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// Runs the licence gate; a timer answers the dialog by clicking <paramref name="button"/>,
        /// or closes it when null. Returns the gate's answer and whether the dialog came up.
        /// </summary>
        private static (bool passed, bool shown) PassLicenseGate(string button)
        {
            // On a thread of its own, since closing the last editor window in an earlier test ends the
            // message loops of the test thread.
            (bool, bool) result = (false, false);
            // The thread writes the gate's answer and whether the dialog appeared, and the caller
            // reads them only after Join.
            Thread thread = new Thread(() =>
            {
                bool dialogShown = false;
                using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // The timer ticks every 50 ms on this thread; the first tick that finds the
                    // licence dialog stops the timer, so the dialog is answered once.
                    timer.Tick += (s, e) =>
                    {
                        FormLicenseAgreement dialog = Application.OpenForms.OfType<FormLicenseAgreement>().FirstOrDefault();
                        if (dialog == null)
                            return;
                        timer.Stop();
                        dialogShown = true;
                        // A null button means closing the dialog without a choice; otherwise the
                        // button is looked up by its text, ampersand included, among the children
                        // of the dialog's top-level controls, and Single fails if it is missing or
                        // doubled.
                        if (button == null)
                            dialog.Close();
                        else
                            dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().Single(b => b.Text == button).PerformClick();
                    };
                    timer.Start();
                    // The call blocks in the dialog until the timer answers it; when no dialog
                    // comes up, no tick finds one and dialogShown stays false.
                    result = (Program.AcceptLicenseAgreement(AppConstant.LICENSE_OPEN_NC), dialogShown);
                }
            });
            // WinForms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        [Fact]
        public void OnlyAcceptPassesTheLicenceGateAndIsRemembered()
        {
            string keyPath = AppContext.GetRegistryKey("License");
            object kept;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                // The stored answer is kept for the finally block, then deleted so the gate asks
                // again; the false argument makes a missing value no error.
                kept = key.GetValue(AppConstant.LICENSE_OPEN_NC);
                key.DeleteValue(AppConstant.LICENSE_OPEN_NC, false);
            }
            try
            {
                // The four calls depend on their order: decline and close leave the gate shut and
                // ask each time, accept opens it, and the last call passes without the dialog
                // because the accept was stored.
                Assert.Equal((false, true), PassLicenseGate("&Decline"));
                Assert.Equal((false, true), PassLicenseGate(null));
                Assert.Equal((true, true), PassLicenseGate("&Accept"));
                Assert.Equal((true, false), PassLicenseGate(null));
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    // A value that was absent before the test is removed again rather than left as
                    // an accepted answer.
                    if (kept == null)
                        key.DeleteValue(AppConstant.LICENSE_OPEN_NC, false);
                    else
                        key.SetValue(AppConstant.LICENSE_OPEN_NC, kept);
                }
            }
        }
    }
}
