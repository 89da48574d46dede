/*
 * Drives the Language Loader end to end: one test starts the built executable under mono and
 * watches its log, the others create LanguageLoaderForm in process, reach its controls by name,
 * hand it keys through reflection and answer its modal dialogs from a timer. Load ties a run
 * together: it starts a SqlServerStandIn on the port of the Search connection string, whose
 * printed statements and bulk rows collect in the server writer for the assertions, clicks Load
 * and returns the message shown. xUnit builds a fresh instance for each test, which reads the
 * localization XML at construction and writes it back in Dispose.
 */
namespace BrariVan.Application.LanguageLoader.Tests
{
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Xml.Linq;

    using BrariVan.Core.DataAccess;
    using BrariVan.Stubs.SqlServerStandIn;
    using BrariVan.Utility.Common.Logging;
    using Xunit;

    /// <summary>
    /// Each job of the Language Loader, through its form as the program's Main starts it. The
    /// shipped localization configuration is put back after each test.
    /// </summary>
    public class LanguageLoaderFormTests : IDisposable
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static readonly string LocalizationFile = Path.Combine(Folder, "Configuration", "BrariVan.Core.Localization.xml");

        private static readonly string LogFile = Path.Combine(Folder, "LanguageLoader.log");

        private static readonly string ExampleFile = Path.Combine(Folder, "examples", "fr-FR.tlf");

        /// <summary>
        /// Read when the instance is built, before the test can change the file, so Dispose can put
        /// this copy back.
        /// </summary>
        private readonly string shippedLocalization = File.ReadAllText(LocalizationFile);

        private readonly StringWriter server = new StringWriter();

        public LanguageLoaderFormTests()
        {
            // A fresh connection pool: no connection to an earlier test's server, no wait after its
            // failure.
            SqlConnection.ClearAllPools();

            // As Main does before it opens the form.
            Log.Initialize(new LoggingConfiguration { LogFileRootName = "LanguageLoader", EnableFileLogging = true, EnableInfoLogging = true, EnableDebugLogging = true, EnableWarnLogging = true });
        }

        public void Dispose()
        {
            File.WriteAllText(LocalizationFile, this.shippedLocalization);
        }

        [Fact]
        public void StartLogsTheStartLineAndKeepsTheWindowOpen()
        {
            Process process = Process.Start(new ProcessStartInfo("mono", Path.Combine(Folder, "LanguageLoader.exe")) { UseShellExecute = false });
            try
            {
                // Matches the Log layout: the level padded to five characters, so INFO is followed
                // by two spaces.
                string line = "INFO  Starting LanguageLoader (PID: " + process.Id + "), Command line: ";
                // Polls every 100 ms for at most 300 rounds, about 30 seconds, because the process
                // writes the line only once it is running.
                for (int wait = 0; wait < 300 && !(File.Exists(LogFile) && File.ReadAllText(LogFile).Contains(line)); wait++)
                {
                    System.Threading.Thread.Sleep(100);
                }

                Assert.Contains(line, File.ReadAllText(LogFile));
                // WaitForExit returning false after 2 seconds means the process is still running,
                // which is how the open window is detected.
                Assert.False(process.WaitForExit(2000), "the window closed by itself");
            }
            finally
            {
                // Kill only a process still running; the finally block makes sure no window is
                // left open after a failed assertion.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        [Fact]
        public void LoadIsEnabledOnlyWhileTheFileNameIsNotEmpty()
        {
            using (var form = new LanguageLoaderForm())
            {
                Assert.False(Get<Button>(form, "loadButton").Enabled);
                Get<TextBox>(form, "languageFileNameTextBox").Text = "a";
                Assert.True(Get<Button>(form, "loadButton").Enabled);
                Get<TextBox>(form, "languageFileNameTextBox").Text = string.Empty;
                Assert.False(Get<Button>(form, "loadButton").Enabled);
            }
        }

        [Fact]
        public void BrowseButtonAndCtrlOOpenTheLanguageFileDialog()
        {
            using (var form = new LanguageLoaderForm())
            {
                form.Show();
                string title = AnswerDialog(() => Get<Button>(form, "openLanguageFileButton").PerformClick(), dialog =>
                {
                    // The name is typed into the dialog's single control that is exactly a
                    // ComboBox, not a subclass, with DropDown style; Single throws if there are
                    // none or several.
                    dialog.Controls.OfType<ComboBox>().Single(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = ExampleFile;
                    dialog.Controls.OfType<Button>().Single(button => button.Text == "Open").PerformClick();
                });
                Assert.Equal("Open BrariVan! Language File", title);
                Assert.Equal(ExampleFile, Get<TextBox>(form, "languageFileNameTextBox").Text);

                // Ctrl+O; a cancelled dialog keeps the name.
                title = AnswerDialog(() => Press(form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.O)), dialog => dialog.Controls.OfType<Button>().Single(button => button.Text == "Cancel").PerformClick());
                Assert.Equal("Open BrariVan! Language File", title);
                Assert.Equal(ExampleFile, Get<TextBox>(form, "languageFileNameTextBox").Text);
            }
        }

        [Fact]
        public void LoadWritesTheStringsToTheDatabaseAndAddsTheLanguage()
        {
            // Load returns the message box text, so this asserts the success message with the
            // localized name from the file.
            Assert.Equal("Français language has been successfully loaded.", this.Load(ExampleFile));

            string[] lines = this.server.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Each statement line is reduced to its kind, so the order of the whole job is
            // checked: temporary table, bulk copy (its @@trancount query included), the writes to
            // the real tables, the drop, then the library update.
            Assert.Equal(
                new[] { "drop table", "create table", "select @@trancount", "insert bulk", "insert into SystemCulture", "insert into SystemResourceValue", "update SystemResourceValue", "drop table", "update SystemResourceLibrary" },
                lines.Where(line => line.StartsWith("statement: ")).Select(line => Regex.Match(line, @"drop table|create table|select @@trancount|insert bulk|insert into \w+|update \w+").Value));
            Assert.Equal(
                new[]
                {
                    "bulk row into dbo.ForeignLanguage$Tmp: SystemResourceId=1, ForeignStringValue=D'accord, SystemCulture=fr-FR",
                    "bulk row into dbo.ForeignLanguage$Tmp: SystemResourceId=2, ForeignStringValue=Annuler, SystemCulture=fr-FR",
                    "bulk row into dbo.ForeignLanguage$Tmp: SystemResourceId=3, ForeignStringValue=Fermer, SystemCulture=fr-FR"
                },
                lines.Where(line => line.StartsWith("bulk row")));
            // The example file's culture is expected to end up as a second language section with
            // translatId 2.
            AssertLanguage("French (France)", 2, "2", "fr-FR", "Français");
        }

        [Theory]
        [InlineData("en", "<LanguageName>Anglais</LanguageName>", "English", 1, "1", "Anglais")]
        [InlineData("de-DE", "", "German (Germany)", 2, "2", "German (Germany)")]
        public void LoadUpdatesAKnownLanguageOrAddsANewOneNamedByItsCulture(string culture, string languageName, string section, int sections, string translatId, string localizedName)
        {
            string file = Path.Combine(Folder, culture + ".tlf");
            // A variant of the example file with the culture swapped and the LanguageName element
            // replaced; for de-DE it is removed, and the expected localized name then falls back
            // to the culture's English name "German (Germany)".
            File.WriteAllText(file, File.ReadAllText(ExampleFile).Replace("<SystemCulture>fr-FR</SystemCulture>", "<SystemCulture>" + culture + "</SystemCulture>").Replace("<LanguageName>Français</LanguageName>", languageName));

            // For "en" the rows expect one section and translatId 1, meaning the known language's
            // section is updated rather than a second added.
            Assert.Equal(localizedName + " language has been successfully loaded.", this.Load(file));
            AssertLanguage(section, sections, translatId, culture, localizedName);
        }

        [Theory]
        [InlineData("missing.tlf", null, "Could not find file")]
        [InlineData("noDetails.tlf", "<LanguageFile><Resources><SystemResourceId>1</SystemResourceId></Resources></LanguageFile>", "Object reference not set")]
        [InlineData("unknownCulture.tlf", "<LanguageFile><Details><SystemCulture>xx-unknown</SystemCulture></Details></LanguageFile>", "xx-unknown")]
        public void LoadOfABadFileFailsBeforeAnythingIsWritten(string fileName, string content, string reason)
        {
            string file = Path.Combine(Folder, fileName);
            // Deleting first makes missing.tlf truly missing and keeps a file from an earlier run
            // from standing in for the content written here.
            File.Delete(file);
            if (content != null)
            {
                File.WriteAllText(file, content);
            }

            // The log's length before loading, so only text this test appends is searched for the
            // error line.
            int logged = File.Exists(LogFile) ? File.ReadAllText(LogFile).Length : 0;
            string message = this.Load(file);

            Assert.StartsWith("Cannot load language!" + Environment.NewLine + Environment.NewLine, message);
            Assert.Contains(reason, message);
            Assert.Contains("ERROR Cannot load language!" + Environment.NewLine, File.ReadAllText(LogFile).Substring(logged));
            Assert.DoesNotContain("statement:", this.server.ToString());
            Assert.Equal(this.shippedLocalization, File.ReadAllText(LocalizationFile));
        }

        [Fact]
        public void LoadFailsWhenNoServerAnswersAndLeavesTheConfigurationAlone()
        {
            Assert.StartsWith("Cannot load language!", this.Load(ExampleFile, false));
            Assert.Equal(this.shippedLocalization, File.ReadAllText(LocalizationFile));
        }

        [Fact]
        public void CancelAndEscapeCloseTheWindow()
        {
            var form = new LanguageLoaderForm();
            form.Show();
            Get<Button>(form, "cancelButton").PerformClick();
            // Closing a form that was opened with Show disposes it, so IsDisposed shows the window
            // was closed.
            Assert.True(form.IsDisposed);

            form = new LanguageLoaderForm();
            form.Show();
            Press(form, "ProcessDialogKey", Keys.Escape);
            Assert.True(form.IsDisposed);
        }

        private static T Get<T>(Form form, string name)
            where T : Control
        {
            // Controls[name] looks the control up by its Name among the form's direct children; an
            // unknown name gives null, which the cast lets through.
            return (T)form.Controls[name];
        }

        /// <summary>
        /// Hands a key to the form as Windows Forms does (no key can be sent without a window manager).
        /// </summary>
        private static void Press(Form form, string method, object key)
        {
            // The overload is chosen by the key's runtime type: a boxed Keys finds
            // ProcessDialogKey(Keys), a KeyEventArgs finds OnKeyDown(KeyEventArgs).
            form.GetType().GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { key.GetType() }, null).Invoke(form, new[] { key });
        }

        /// <summary>
        /// Runs the action while a timer waits for the dialog it opens, answers it, and returns what
        /// the dialog shows: a message box's message (Mono keeps it in a field), else its title.
        /// </summary>
        private static string AnswerDialog(Action action, Action<Form> answer)
        {
            string shown = null;
            // A Windows Forms timer ticks on the UI thread, and the dialog's modal loop keeps
            // pumping messages, so the tick runs while action is still blocked inside the dialog.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                    if (dialog != null)
                    {
                        // Stopped before answering so that the tick cannot fire again while the
                        // dialog closes.
                        timer.Stop();
                        // When the private field is missing, the null-conditional gives null and
                        // the dialog's title is returned instead.
                        shown = dialog.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(dialog) as string ?? dialog.Text;
                        answer(dialog);
                    }
                };
                timer.Start();
                action();
            }

            return shown;
        }

        private static void AssertLanguage(string name, int sections, string translatId, string culture, string localizedName)
        {
            // The root's first section is taken as the language list: its first parameter's value
            // is checked against the expected name and its subsections are counted.
            XElement languages = XElement.Load(LocalizationFile).Element("section");
            Assert.Equal(name, languages.Element("parameter").Attribute("value").Value);
            Assert.Equal(sections, languages.Elements("section").Count());
            // Single throws when no subsection or more than one carries the name; the attributes
            // are compared in their written order.
            var attributes = languages.Elements("section").Single(section => section.Attribute("name").Value == name).Element("parameter").Elements("attribute");
            Assert.Equal(
                new[] { "translatId=" + translatId, "culture=" + culture, "localizedName=" + localizedName },
                attributes.Select(attribute => attribute.Attribute("name").Value + "=" + attribute.Attribute("value").Value));
        }

        /// <summary>
        /// Loads the file with the form, the SQL Server stand-in listening where the program's
        /// connection string points unless told otherwise, and returns the message the form shows.
        /// </summary>
        private string Load(string file, bool serverRuns = true)
        {
            var standIn = new SqlServerStandIn(int.Parse(new SqlConnectionStringBuilder(DataAccess.ConfigurationManager.ConnectionInformationConfiguration.Search.ConnectionString).DataSource.Split(',')[1]), this.server);
            if (serverRuns)
            {
                standIn.Start();
            }

            try
            {
                using (var form = new LanguageLoaderForm())
                {
                    form.Show();
                    Get<TextBox>(form, "languageFileNameTextBox").Text = file;
                    // The dialog is closed once its text is read, which lets PerformClick return.
                    return AnswerDialog(() => Get<Button>(form, "loadButton").PerformClick(), dialog => dialog.Close());
                }
            }
            finally
            {
                // Stopped in the finally block even when the load throws, so the listener's port
                // is free again for the next test.
                standIn.Stop();
            }
        }
    }
}
