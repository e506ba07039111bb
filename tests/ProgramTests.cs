/*
 * These tests call private static entry points of two programs through reflection, while a Windows
 * Forms timer closes every open form so the number of message boxes shown can be asserted. Each
 * test gets a fresh temporary work folder, and MONO_EVENTLOG_TYPE sends event log writes into a
 * folder inside it, where a registered source shows up as a directory that Registered checks. The
 * shared data folder is created before each test, and its parent is deleted afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;

// Both programs share the common application data folder and the event log setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    public class ProgramTests : IDisposable {
        static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixdalia AB", "Slide Executive Windows Edition");
        readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string eventLog;

        public ProgramTests() {
            eventLog = Path.Combine(work, "eventlog");
            Directory.CreateDirectory(eventLog);
            // This points this process's event log at the per-test folder, so sources and entries
            // are written as files there rather than into the system log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            // CreateDirectory also creates missing parents, so the tests can write files straight
            // into the data folder.
            Directory.CreateDirectory(DataFolder);
        }

        public void Dispose() {
            Directory.Delete(work, true);
            // The parent may already be gone, because the first clean-up test expects the program
            // to remove it.
            if (Directory.Exists(Path.GetDirectoryName(DataFolder)))
                Directory.Delete(Path.GetDirectoryName(DataFolder), true);
        }

        // Calls a private static method while a timer closes each message box; returns how many it closed.
        static int Run(Type type, string method, params object[] args) {
            int boxes = 0;
            // This Windows Forms timer ticks through the message loop, which keeps running while a
            // modal message box is open on this thread, so boxes shown during the invoked call get
            // closed after about 300 ms.
            using (Timer timer = new Timer { Interval = 300 }) {
                timer.Tick += delegate {
                    // The forms are copied first because closing one changes Application.OpenForms
                    // during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToArray()) {
                        boxes++;
                        box.Close();
                    }
                };
                timer.Start();
                type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            return boxes;
        }

        static int CleanUp() {
            // The counts from both steps are added, so 0 means neither step showed a box.
            return Run(typeof(CleanUpSEWindows.MainClass), "DeleteUserDirs") + Run(typeof(CleanUpSEWindows.MainClass), "DeleteRegistryKeys");
        }

        int LogCreator(string xml) {
            string file = Path.Combine(work, "config.xml");
            File.WriteAllText(file, xml);
            // The type is not public, so it is looked up by name in the assembly that holds
            // ProgramType.
            Type type = typeof(Ixdalia.Installation.ProgramType).Assembly.GetType("Ixdalia.Installation.LogCreator");
            // The string array is wrapped in an object array so it reaches Main as one parameter;
            // otherwise params would spread it into two arguments.
            return Run(type, "Main", new object[] { new[] { "0", file } });
        }

        bool Registered(string log, string source) {
            return Directory.Exists(Path.Combine(eventLog, log, source));
        }

        [Fact]
        public void CleanUpDeletesListedFoldersFilesAndEmptiedFolders() {
            string first = Path.Combine(work, "first"), second = Path.Combine(work, "second");
            Directory.CreateDirectory(Path.Combine(first, "nested", "deeper"));
            File.WriteAllText(Path.Combine(first, "nested", "deeper", "show.ppt"), "x");
            Directory.CreateDirectory(second);
            File.WriteAllLines(Path.Combine(DataFolder, "Instance"), new[] { first, second });
            File.WriteAllText(Path.Combine(DataFolder, "Registry"), "x");
            // The file is marked read-only so the test also checks that deletion still goes
            // through for such a file.
            File.SetAttributes(Path.Combine(DataFolder, "Registry"), FileAttributes.ReadOnly);

            Assert.Equal(0, CleanUp());
            Assert.False(Directory.Exists(first));
            Assert.False(Directory.Exists(second));
            Assert.False(Directory.Exists(Path.GetDirectoryName(DataFolder)));
        }

        [Fact]
        public void CleanUpCountsNoGoneFolderAndKeepsADataFolderInUse() {
            // The listed folder is never created, and the extra file keeps the data folder
            // non-empty, so the folder must survive while the Instance file is removed.
            File.WriteAllLines(Path.Combine(DataFolder, "Instance"), new[] { Path.Combine(work, "gone") });
            File.WriteAllText(Path.Combine(DataFolder, "other"), "x");

            Assert.Equal(0, CleanUp());
            Assert.False(File.Exists(Path.Combine(DataFolder, "Instance")));
            Assert.True(File.Exists(Path.Combine(DataFolder, "other")));
        }

        [Fact]
        public void LogCreatorRegistersEverySourceOfTheFile() {
            // The log element is nested under a setup root to check that sources are found below
            // another element.
            Assert.Equal(0, LogCreator("<setup><log><source>First</source><source>Second</source><source>Third</source></log></setup>"));
            Assert.True(Registered("Application", "First"));
            Assert.True(Registered("Application", "Second"));
            Assert.True(Registered("Application", "Third"));
        }

        [Fact]
        public void LogCreatorSkipsAnExistingSource() {
            // The source is registered under another log, so if it were registered again it would
            // appear as a new folder under Application.
            EventLog.CreateEventSource("Existing", "Other");

            Assert.Equal(0, LogCreator("<log><source>Existing</source><source>New</source></log>"));
            Assert.False(Registered("Application", "Existing"));
            Assert.True(Registered("Application", "New"));
        }

        [Fact]
        public void LogCreatorLogsAnErrorUnderTheAppname() {
            // An empty source name should produce one box and one entry recorded under the appname
            // attribute.
            Assert.Equal(1, LogCreator("<log appname=\"Setup Tool\"><source></source></log>"));
            Assert.Contains(Directory.GetFiles(Path.Combine(eventLog, "Application"), "*.log"), entry => File.ReadAllText(entry).Contains("Source: Setup Tool"));
        }

        [Fact]
        public void LogCreatorRegistersTheEmbeddedConfigurationInItsOwnProcess() {
            Assembly program = typeof(Ixdalia.Installation.ProgramType).Assembly;
            // Argument 2 is run in a separate mono process, which gets the same event log folder,
            // and it is killed if it has not exited within 60 seconds.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program.Location + "\" 2") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            using (Process process = Process.Start(start)) {
                bool exited = process.WaitForExit(60000);
                if (!exited)
                    process.Kill();
                Assert.True(exited, "LogCreator 2 showed a box or hung");
            }

            XmlDocument configuration = new XmlDocument();
            // The expected sources come from the configuration embedded in the program assembly.
            configuration.Load(program.GetManifestResourceStream("Ixdalia.Installation.SED.xml"));
            XmlNodeList sources = configuration.SelectNodes("//log/source");
            Assert.NotEmpty(sources);
            foreach (XmlNode source in sources)
                Assert.True(Registered("Application", source.InnerText));
            // No entry files means nothing was logged during the run.
            Assert.Empty(Directory.GetFiles(Path.Combine(eventLog, "Application"), "*.log"));
        }
    }
}
