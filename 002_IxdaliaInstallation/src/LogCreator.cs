/*
 * Registers event log sources from an XML configuration at install time. The first argument picks
 * where the configuration comes from: an embedded resource for one program type, or a file path
 * given as the second argument for the others. Each source element found under a log element is
 * registered with the system event log, and sources that already exist are skipped. Errors are
 * written to the application event log under the configured appname, or a default name, and are
 * also shown in a message box.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Diagnostics;

namespace Ixdalia.Installation {
    /// <summary>
    /// LogCreator registers event log sources during installation.
    /// The config-file is expected to contain a log tag, optionally carrying an appname attribute
    /// used when reporting errors, and a list of source tags beneath it.
    /// It will be read through XPath.
    /// </summary>
    internal class LogCreator : System.Windows.Forms.Form {
        /// <summary>
        /// Creates the log
        /// </summary>
        /// <param name="args">First argument is the program type; the second may point to a config-file to use</param>
        [STAThread]
        static void Main(string[] args) {
            CreateLog(args);
        }

        /// <summary>
        /// The method that does all the work.
        /// </summary>
        /// <param name="args">Command line</param>
        private static void CreateLog(string[] args) {
            if (args.Length == 0) {
                MessageBox.Show("LogCreator: no config file specified!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return;
            }

            // This default name is used for error reporting until an appname attribute is read, so
            // errors raised earlier are logged under it.
            string applicationName = "Ixdalia LogCreator";
            XmlDocument doc = null;

            try {
                // A non-numeric argument makes Parse throw, which lands in the outer catch. Any
                // integer casts without error: "2" selects the embedded configuration, and every
                // other value, such as "0" or "7", takes the file branch.
                ProgramType type = (ProgramType)Int32.Parse(args[0]);

                if (type == ProgramType.SlideExecutiveDesktop) {
                    doc = new XmlDocument();
                    Assembly thisExe = System.Reflection.Assembly.GetEntryAssembly();
                    // The configuration is read from a resource compiled into the running
                    // executable, and any second argument is ignored.
                    using (Stream configStream = thisExe.GetManifestResourceStream("Ixdalia.Installation.SED.xml")) {
                        doc.Load(configStream);
                    }
                } else {
                    if (args.Length < 2) {
                        MessageBox.Show("LogCreator: no config file specified!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        return;
                    }
                    FileInfo fileInfo = new FileInfo(args[1]);
                    if (!fileInfo.Exists) {
                        MessageBox.Show("Specified config-file, " + args[1] + ", was not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        return;
                    }

                    doc = new XmlDocument();
                    doc.Load(args[1]);
                   
                }
                // The path matches source elements that are direct children of a log element at
                // any depth in the document.
                XmlNodeList sourceNodes = doc.SelectNodes("//log/source");
                // If the document has no log element, SelectSingleNode returns null and the
                // attribute access throws into the outer catch.
                if (doc.SelectSingleNode("//log").Attributes["appname"] != null) {
                    applicationName = doc.SelectSingleNode("//log").Attributes["appname"].Value;
                }

                foreach (XmlNode source in sourceNodes) {    //loop through all sources
                    // Each source has its own try, so one failed registration does not stop the
                    // others, and each failure gets its own message box.
                    try {
                        if (!EventLog.SourceExists(source.InnerText))
                            EventLog.CreateEventSource(source.InnerText, /* logName */ null);
                    } catch (Exception ex) {
                        LogError(ex.ToString(), applicationName);
                        MessageBox.Show("LogCreator: failed to create log! See the application log.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                }

            } catch (Exception ex) {
                LogError(ex.ToString(), applicationName);
                MessageBox.Show("LogCreator: failed to read XML configuration file! See the application log.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="applicationName">Application that caused the error</param>
        public static void LogError(String message, String applicationName) {
            Log(message, applicationName, EventLogEntryType.Error);
        }

        /// <summary>
        /// Logs an event.
        /// </summary>
        /// <param name="message">Message describing the event</param>
        /// <param name="applicationName">Application triggering the event</param>
        /// <param name="entryType">Type of event</param>
        public static void Log(String message, String applicationName, EventLogEntryType entryType) {
            try {
                // The reporting name itself becomes a source in the Application log on first use.
                if (!EventLog.SourceExists(applicationName))
                    EventLog.CreateEventSource(applicationName, "Application");

                EventLog.WriteEntry(applicationName, message, entryType);
            } catch (System.Security.SecurityException) {
                // Without the rights to check or create the source, the entry goes under the
                // "Application Error" source instead, with the application name put in front of
                // the message.
                EventLog.WriteEntry("Application Error", "\n\n" + applicationName + " has encountered an error:\n\n" + message, EventLogEntryType.Error);
            }
        }
    }

    /// <summary>
    /// The numeric values match the first command-line argument.
    /// </summary>
    public enum ProgramType { SlideExecutiveWeb = 0, CapicsIA = 1, SlideExecutiveDesktop = 2 };
}
