/*
 * Shows the error log file Program.ErrorLogFile in a read-only, scrolling text box. A WinForms
 * timer rereads the file every second, so entries written while the window is open appear without
 * reopening it. Each read takes the named mutex Program.FileMutexName, so it does not overlap with
 * writers that use the same mutex. The timer is disposed together with the form.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GarbeNia.Services;

namespace GarbeNia.Models
{
    /// <summary>
    /// Zeigt die persistente Fehlerdatei an, neueste Zeile zuletzt, und liest neue Einträge laufend nach
    /// </summary>
    public class ErrorForm : Form
    {
        internal readonly TextBox LogBox = new TextBox();
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();

        public ErrorForm()
        {
            Text = "BrasaDex Fehler";
            Width = 700;
            Height = 400;

            LogBox.Multiline = true;
            LogBox.ReadOnly = true;
            LogBox.ScrollBars = ScrollBars.Both;
            LogBox.Dock = DockStyle.Fill;
            Controls.Add(LogBox);

            RefreshLog();
            refreshTimer.Interval = 1000;
            // Tick is raised on the UI thread, so RefreshLog can set the text box directly.
            refreshTimer.Tick += (s, e) => RefreshLog();
            refreshTimer.Start();
        }

        /// <summary>
        /// Fehlerdatei unter dem Datei-Mutex lesen und anzeigen, wenn sich etwas geändert hat
        /// </summary>
        internal void RefreshLog()
        {
            string content = string.Empty;
            // Creating a Mutex with this name opens the same system-wide mutex as any other
            // process using that name. The using block closes only this handle.
            using (Mutex fileMutex = new Mutex(false, Program.FileMutexName))
            {
                bool lockTaken = false;
                // If the mutex is not obtained within two seconds, or waiting throws, the file is
                // read anyway without the lock. In that case lockTaken stays false, so the finally
                // block releases nothing.
                try { lockTaken = fileMutex.WaitOne(TimeSpan.FromSeconds(2)); } catch { lockTaken = false; }
                try
                {
                    if (File.Exists(Program.ErrorLogFile))
                    {
                        // FileShare.ReadWrite lets the file be opened even while another handle
                        // still has it open for writing.
                        using (var fs = new FileStream(Program.ErrorLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            content = sr.ReadToEnd();
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logwrite.Error("ErrorForm: Fehlerdatei konnte nicht gelesen werden: " + ex.Message);
                }
                finally
                {
                    if (lockTaken) fileMutex.ReleaseMutex();
                }
            }

            // A missing file or a failed read leaves content empty, which clears the box. When the
            // text is unchanged, the selection and scroll position are left alone. Otherwise the
            // caret moves to the end so the newest line is visible.
            if (content != LogBox.Text)
            {
                LogBox.Text = content;
                LogBox.SelectionStart = LogBox.TextLength;
                LogBox.ScrollToCaret();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
