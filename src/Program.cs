/*
 * Starts a single-instance WPF app that first makes sure its simulator connection libraries can be
 * found, then shows the main window. Main attaches an assembly resolver and crash handlers, copies
 * missing dependency DLLs beside the exe, and adds the References folder to the native DLL search
 * path. Only after that does it run the window. The resolver and the copy step both use
 * FindRuntimeDependencyPath to locate files. Every failure path ends in ReportStartupException,
 * which appends to a log file under the user's AppData and may show a message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;

namespace EvneRio
{
    internal static class Program
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [STAThread]
        private static void Main()
        {
            // Any exception left over from setup or the window's run ends up here, is logged, and
            // is shown to the user.
            try
            {
                // Both handlers are attached before RunApplication builds the window, so a
                // dependency assembly first requested while the window loads goes through the
                // resolver.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // The copy runs before the search path is set and before the window exists, so
                // assemblies and native DLLs are in place by their first use.
                EnsureRuntimeDependencyFiles();
                EnsureRuntimeDllSearchPath();
                RunApplication();
            }
            catch (Exception ex)
            {
                ReportStartupException(ex, true);
            }
        }

        private static void RunApplication()
        {
            bool isNewInstance;
            // The mutex is created already owned. isNewInstance comes back false when another
            // process already holds a mutex with this name, and that second launch only shows a
            // notice and returns.
            using (Mutex singleInstanceMutex = new Mutex(true, AppConstants.AppMutexName, out isNewInstance))
            {
                if (!isNewInstance)
                {
                    MessageBox.Show("mivoTor Free is already running.", "mivoTor Free", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The default profile is installed before the window is constructed, so the window
                // can read it from the start.
                VaProfileManager.UseProfile(VaProfile.CreateDefault());

                Application application = new Application();
                application.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // This catches exceptions thrown on the UI thread while the window runs,
                // separately from the AppDomain handler.
                application.DispatcherUnhandledException += Application_DispatcherUnhandledException;
                application.Run(new FreeMainWindow());
                // Keeps the mutex reachable until Run returns, which is when the main window
                // closes, so the single-instance claim lasts for the app's whole life.
                GC.KeepAlive(singleInstanceMutex);
            }
        }

        /// <summary>
        /// The runtime calls this only after normal probing fails. Returning null lets that failure
        /// go ahead unchanged, and this happens for names other than the two dependencies, for
        /// files that can't be found, and for any load error.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // args.Name is a full display name, such as a name followed by version and
                // culture. AssemblyName pulls out just the simple name that is used below.
                AssemblyName requestedAssembly = new AssemblyName(args.Name);
                if (!IsRuntimeDependency(requestedAssembly.Name))
                    return null;

                string assemblyPath = FindRuntimeDependencyPath(requestedAssembly.Name + ".dll");
                if (string.IsNullOrWhiteSpace(assemblyPath))
                    return null;

                return Assembly.LoadFrom(assemblyPath);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsRuntimeDependency(string assemblyName)
        {
            return string.Equals(assemblyName, "Microsoft.FlightSimulator.SimConnect", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "fsuipcClient", StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureRuntimeDependencyFiles()
        {
            CopyRuntimeDependencyBesideExe("Microsoft.FlightSimulator.SimConnect.dll");
            CopyRuntimeDependencyBesideExe("SimConnect.dll");
            CopyRuntimeDependencyBesideExe("fsuipcClient.dll");
        }

        /// <summary>
        /// Skips the copy when the file already exists beside the exe. In that case the source is
        /// usually the References subfolder, because the first search candidate is the destination
        /// itself. All errors are swallowed, so a failed copy never stops startup.
        /// </summary>
        private static void CopyRuntimeDependencyBesideExe(string fileName)
        {
            try
            {
                string destinationPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(destinationPath))
                    return;

                string sourcePath = FindRuntimeDependencyPath(fileName);
                if (string.IsNullOrWhiteSpace(sourcePath))
                    return;

                string normalizedSource = Path.GetFullPath(sourcePath);
                string normalizedDestination = Path.GetFullPath(destinationPath);
                // Guards against copying a file onto itself when the search returns the
                // destination path.
                if (string.Equals(normalizedSource, normalizedDestination, StringComparison.OrdinalIgnoreCase))
                    return;

                File.Copy(normalizedSource, normalizedDestination, true);
            }
            catch
            {
            }
        }

        private static string FindRuntimeDependencyPath(string fileName)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Fixed candidates are checked in order and the first existing file inside the exe's
            // folder wins: beside the exe, then References; files two and three levels up are
            // outside it and never taken.
            string[] candidates =
            {
                Path.Combine(baseDirectory, fileName),
                Path.Combine(baseDirectory, "References", fileName),
                Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "References", fileName)),
                Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "References", fileName)),
                Path.GetFullPath(Path.Combine(baseDirectory, "mivoTor.Free.App", "References", fileName))
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]) && candidates[i].StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                    return candidates[i];
            }

            try
            {
                DirectoryInfo directory = new DirectoryInfo(baseDirectory);
                // Walks at most 8 directories upward, the base directory included, stopping early
                // at the drive root where Parent is null; only a file inside the base directory is
                // taken, never one from a parent directory.
                for (int i = 0; i < 8 && directory != null; i++, directory = directory.Parent)
                {
                    string candidate = Path.Combine(directory.FullName, "References", fileName);
                    if (File.Exists(candidate) && candidate.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                        return candidate;

                    candidate = Path.Combine(directory.FullName, "mivoTor.Free.App", "References", fileName);
                    if (File.Exists(candidate) && candidate.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// SetDllDirectory adds References to the Win32 search path for native DLLs the process
        /// loads later. If the folder is missing, the default search order stays as it is.
        /// </summary>
        private static void EnsureRuntimeDllSearchPath()
        {
            try
            {
                string referencesDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "References");
                if (Directory.Exists(referencesDirectory))
                    SetDllDirectory(referencesDirectory);
            }
            catch
            {
            }
        }

        private static void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ReportStartupException(e.Exception, true);
            // Marking the exception handled keeps the dispatcher running, so the app stays open
            // after the error is logged and shown.
            e.Handled = true;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception. In that case the cast gives null and the
            // log says "Unknown exception". No message box is shown because the process may be
            // terminating.
            ReportStartupException(e.ExceptionObject as Exception, false);
        }

        private static void ReportStartupException(Exception ex, bool showMessage)
        {
            try
            {
                // The log goes to a "mivoTor Free" folder under roaming AppData. CreateDirectory
                // does nothing if the folder already exists, and each report is appended as a
                // timestamped block with a blank line after it.
                string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "mivoTor Free");
                Directory.CreateDirectory(appDataDirectory);
                string logPath = Path.Combine(appDataDirectory, "startup-error.log");
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] mivoTor Free startup error");
                builder.AppendLine("BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
                builder.AppendLine("Is64BitProcess: " + Environment.Is64BitProcess.ToString());
                builder.AppendLine(ex != null ? ex.ToString() : "Unknown exception");
                builder.AppendLine();
                File.AppendAllText(logPath, builder.ToString(), Encoding.UTF8);

                if (showMessage)
                {
                    MessageBox.Show(
                        "mivoTor Free could not start.\r\n\r\nDetails were saved to:\r\n" + logPath,
                        "mivoTor Free",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch
            {
                // If logging itself fails, the user still gets a shorter message that has no log
                // path, because none was saved.
                if (showMessage)
                {
                    MessageBox.Show(
                        "mivoTor Free could not start.",
                        "mivoTor Free",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
    }
}
