/*
 * Support shared by both test suites. StubWorkerFixture starts a local Python licence worker once
 * for the "app" collection and waits for its health endpoint. Harness clears the three vault
 * copies, re-runs core initialisation and waits for the clock calibration. It also forces the
 * preview poll past its throttle and reaches private fields, methods and controls by reflection.
 * The assembly attribute turns off parallel runs because all tests share static licence, language
 * and theme state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanveVan.Tests
{
    /// <summary>Starts stubs/licence_worker.py on the port of WorkerBaseUrl, which App.config names.</summary>
    public sealed class StubWorkerFixture : IDisposable
    {
        private readonly Process worker;

        public StubWorkerFixture()
        {
            // Four levels up from the test output folder; the script path breaks if that layout
            // changes.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "licence_worker.py"));
            // The port comes from WorkerBaseUrl, so the script listens where the core will call.
            int port = new Uri(LicenseSecurityManager.WorkerBaseUrl).Port;
            worker = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port) { UseShellExecute = false });
            // Polls /health up to 50 times, 100 ms apart, about 5 s. If the worker never answers,
            // the constructor still returns without error.
            for (int i = 0; i < 50; i++)
            {
                try { new WebClient().DownloadString(LicenseSecurityManager.WorkerBaseUrl + "/health"); break; }
                catch (WebException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Failures such as the process having already exited are ignored.
            try { worker.Kill(); } catch { }
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<StubWorkerFixture>
    {
    }

    internal static class Harness
    {
        public static readonly string VaultFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crz_desktop_vault.dat");
        public static readonly string HiddenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "CRZ_Cache", "crz_core.dat");

        /// <summary>
        /// Each flag picks one copy to delete, so a caller can keep exactly one. The hidden file's
        /// attributes are reset first because File.Delete refuses a read-only file. The registry
        /// delete does not throw when the subtree is missing.
        /// </summary>
        public static void DeleteVault(bool file = true, bool hidden = true, bool registry = true)
        {
            if (file) File.Delete(VaultFile);
            if (hidden && File.Exists(HiddenFile))
            {
                File.SetAttributes(HiddenFile, FileAttributes.Normal);
                File.Delete(HiddenFile);
            }
            if (registry) Registry.CurrentUser.DeleteSubKeyTree(@"Software\MivoTro", false);
        }

        /// <summary>
        /// Initialize as the start runs it, then waits for the background clock calibration
        /// against the stand-in, which raises OnEntitlementChanged; returns whether it came.
        /// </summary>
        public static bool Initialize()
        {
            using (var calibrated = new ManualResetEvent(false))
            {
                // Subscribed before Initialize so an early event is not missed. It is removed in
                // finally so handlers do not pile up across tests.
                Action done = () => calibrated.Set();
                LicenseSecurityManager.OnEntitlementChanged += done;
                try
                {
                    LicenseSecurityManager.Initialize();
                    // Waits up to 8 s; false means no entitlement change arrived.
                    return calibrated.WaitOne(8000);
                }
                finally
                {
                    LicenseSecurityManager.OnEntitlementChanged -= done;
                }
            }
        }

        public static void FreshInstall()
        {
            // The vault is cleared and language and skin are reset before Initialize, so the core
            // starts a new trial at the defaults. Two throttle-free polls follow.
            DeleteVault();
            I18n.SetLanguage("auto");
            ThemeManager.CurrentSkin = LensSkin.ObsidianGray;
            Assert.True(Initialize());
            PollNow();
            PollNow();
        }

        /// <summary>Runs PollProPreviewExpiry past its 400 ms throttle.</summary>
        public static void PollNow()
        {
            // Backdates the last poll by 1000 ms, which is past the 400 ms throttle. The cast to
            // long keeps the subtraction from overflowing when TickCount is near int.MinValue.
            SetCore("lastPreviewPollTick", (long)Environment.TickCount - 1000L);
            LicenseSecurityManager.PollProPreviewExpiry();
        }

        public static void SetCore(string field, object value)
        {
            // A renamed core field makes GetField return null, and this line then throws
            // NullReferenceException.
            typeof(LicenseSecurityManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        public static T GetCore<T>(string field)
        {
            return (T)typeof(LicenseSecurityManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        public static T Get<T>(object owner, string field)
        {
            // Finds private fields declared on the object's runtime type only; private fields of a
            // base class are not returned.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static object Call(object owner, string method, params object[] args)
        {
            // Also finds protected inherited methods such as OnKeyDown. A method with several
            // overloads of that name would throw AmbiguousMatchException.
            return owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        /// <summary>Runs queued BeginInvoke work and paint messages.</summary>
        public static void Pump()
        {
            // Ten rounds of DoEvents with 15 ms sleeps, about 150 ms in all.
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        /// <summary>Counts the pixels in the top rows of a painted control that lie near a colour.</summary>
        public static int PixelsNear(Control control, Color target, int rows)
        {
            int count = 0;
            using (var bmp = new Bitmap(control.Width, control.Height))
            {
                // Renders the control as painted, then scans only the first min(rows, height)
                // rows; int.MaxValue scans the whole control.
                control.DrawToBitmap(bmp, new Rectangle(0, 0, control.Width, control.Height));
                for (int x = 0; x < bmp.Width; x++)
                    for (int y = 0; y < Math.Min(rows, bmp.Height); y++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        if (Math.Abs(c.R - target.R) < 24 && Math.Abs(c.G - target.G) < 24 && Math.Abs(c.B - target.B) < 24) count++;
                    }
            }
            return count;
        }

        public static T Show<T>(T form) where T : Form
        {
            // Pumped so handles exist and the first paint has run before a test reads controls or
            // pixels.
            form.Show();
            Pump();
            return form;
        }
    }
}
