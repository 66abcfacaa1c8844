/*
 * Entry point for a Windows Forms launcher. A lone "--self-test" argument only checks that an
 * embedded public key imports into ECDsa, returning 0 or 1. Otherwise a global named mutex keeps
 * one instance running, and the main form learns whether "--play" was passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Aldeto
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Needs exactly one argument, so "--self-test" alongside others falls through to a
            // normal launch.
            if (args.Length == 1 && args[0].Equals("--self-test", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    byte[] spki = Convert.FromBase64String(
                        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECD+B3esa4W62lZWbRneT8nI6hBxgoE0L5FtRaU4aE9iYZGn6rgmfS88AB/6cH9CiYhoeDaK5ulG2VxTfGfbBSA==");
                    using (ECDsa ecdsa = ECDsa.Create())
                    {
                        ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
                    }
                    return 0;
                }
                catch
                {
                    return 1;
                }
            }

            using var mutex = new Mutex(false, @"Global\DraneVex_Singleton");
            bool owned;
            try
            {
                // Waits up to ten seconds for an earlier instance to exit.
                owned = mutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing, but this thread now owns the mutex.
                owned = true;
            }
            if (!owned)
            {
                MessageBox.Show("The launcher is already running.", "Aldeto Online",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            try
            {
                ApplicationConfiguration.Initialize();
                bool autoPlay = args.Any(a => a.Equals("--play", StringComparison.OrdinalIgnoreCase));
                Application.Run(new AldetoMainForm(autoPlay));
            }
            finally
            {
                // Reached only when owned, since the other path returned earlier.
                mutex.ReleaseMutex();
            }
            return 0;
        }
    }
}
