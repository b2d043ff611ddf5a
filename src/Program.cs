/*
 * Entry point. It prepares the data folder and logging, loads the installation and application
 * settings from XML, installs the UI synchronization context and opens the local database. It then
 * loops between the login window and the main window. The loop ends when a login yields no
 * session, or when the main window closes without a log off.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

using GenLib.Utils;

using WeighbridgeModule.Config;
using WeighbridgeModule.Forms;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;

namespace WeighbridgeModule
{
    static class Program
    {
        private static readonly string LogSource = "Program";

        /// <summary>
        /// The program's data folder: settings, local cache, attachments and logs.
        /// </summary>
        public static string AppDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeighbridgeModule");

        public static InstallationSettings InstallationSettings { get; set; }

        public static AppSettings Settings { get; set; }

        [STAThread]
        static void Main()
        {
            Directory.CreateDirectory(AppDataPath);
            Logger.LogFolder = Path.Combine(AppDataPath, "Logs");
            Logger.Info(LogSource, string.Format("Starting. Data folder: \"{0}\"", AppDataPath));

            // The settings load before any window opens, because the login form reads
            // InstallationSettings in its constructor.
            InstallationSettings = LoadSettings<InstallationSettings>("InstallationSettings.xml");
            Settings = LoadSettings<AppSettings>("Settings.xml");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The context is installed before any form exists and is handed to ThreadMarshaller as
            // the main thread's context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ThreadMarshaller.MainThreadContext = SynchronizationContext.Current;

            SQLiteDb.Open();

            while (true)
            {
                MainViewModel mainViewModel;
                using (var loginForm = new LoginForm(new LoginViewModel()))
                {
                    Application.Run(loginForm);
                    mainViewModel = loginForm.MainViewModel;
                }
                // No main view model means the login window closed without a successful login, so
                // the program ends.
                if (mainViewModel == null) return;

                using (var mainForm = new MainForm(mainViewModel))
                {
                    Application.Run(mainForm);
                    if (!mainForm.LoggedOff) return;
                }
            }
        }

        /// <summary>
        /// Loads a settings file from the data folder; the default shipped beside the exe is copied there first.
        /// </summary>
        private static T LoadSettings<T>(string fileName)
        {
            string path = Path.Combine(AppDataPath, fileName);
            if (!File.Exists(path))
            {
                // On first run the default file from the program folder is copied over; if that
                // file is missing too, File.Copy throws.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), path);
            }

            Logger.Info(LogSource, string.Format("Loading settings \"{0}\"", path));
            using (var reader = new StreamReader(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
