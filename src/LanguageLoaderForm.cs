/*
 * Dialog that reads an XML language file into a DataSet and loads its translated strings into a
 * SQL Server database and into the localization configuration. A Load click runs LoadLanguage. It
 * takes the culture from the first Details row, reshapes the Resources table, rebuilds a dbo
 * staging table, bulk-copies into it, merges the rows into SystemResourceValue and drops the table
 * again. It then adds or updates the language's configuration section. Any exception along this
 * path is caught in loadButton_Click and shown by ReportError, and steps that finished before the
 * failure stay applied.
 */
namespace BrariVan.Application.LanguageLoader
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Globalization;
    using System.Xml;

    using BrariVan.Core.DataAccess;
    using BrariVan.Core.Configuration;
    using BrariVan.Utility.Common.Logging;
    using System.Data.Common;
    
    public partial class LanguageLoaderForm : Form
    {
        /// <summary>
        /// The text box is the only store for the path, so typing and the file dialog both change
        /// it, and setting it raises TextChanged, which refreshes the Load button.
        /// </summary>
        private string LanguageFileName
        {
            get { return this.languageFileNameTextBox.Text; }
            set { this.languageFileNameTextBox.Text = value; }
        }

        private string ConnectionString
        {
            // Read on every access; both ExecuteCommands and SqlBulkCopy use it, so the staging
            // table and the bulk copy reach the same database.
            get { return DataAccess.ConfigurationManager.ConnectionInformationConfiguration.Search.ConnectionString; }
        }

        public LanguageLoaderForm()
        {
            this.InitializeComponent();
            this.Icon = Properties.Resources.BrariVanLogo;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The form sees Ctrl+O even when a child control has focus because KeyPreview is set
            // on the form.
            if (e.Control && e.KeyCode == Keys.O)
            {
                this.SelectFile();
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        private void fileNameTextBox_TextChanged(object sender, EventArgs e)
        {
            // Only emptiness is checked, so a path that does not exist still enables Load and
            // fails later inside LoadLanguage.
            this.loadButton.Enabled = !string.IsNullOrEmpty(this.LanguageFileName);
        }

        private void openFileButton_Click(object sender, EventArgs e)
        {
            this.SelectFile();
        }

        private void loadButton_Click(object sender, EventArgs e)
        {
            // Errors from reading the file, the database commands or the configuration save all
            // end up in this catch.
            try
            {
                this.LoadLanguage();
            }
            catch (Exception ex)
            {
                this.ReportError(ex, "Cannot load language!");
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void SelectFile()
        {
            // The dialog opens on the current text; if the user cancels, the text stays as it was.
            this.openLanguageFileDialog.FileName = this.LanguageFileName;

            if (this.openLanguageFileDialog.ShowDialog() == DialogResult.OK)
            {
                this.LanguageFileName = this.openLanguageFileDialog.FileName;
            }
        }

        private void LoadLanguage()
        {
            Cursor.Current = Cursors.WaitCursor;
            Log.Debug("Begin language load.");

            DataSet languageDataSet = new DataSet();
            Log.Debug("Reading data from '{0}'.", this.LanguageFileName);
            // The reader refuses documents that contain a DTD and resolves no external resources.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader languageReader = XmlReader.Create(this.LanguageFileName, readerSettings))
            {
                languageDataSet.ReadXml(languageReader);
            }

            // The file must have a Details table with at least one row and a SystemCulture column,
            // and only row 0 is read. GetCultureInfo throws for an unknown culture name.
            var systemCulture = (string)languageDataSet.Tables["Details"].Rows[0]["SystemCulture"];
            var languageName = CultureInfo.GetCultureInfo(systemCulture).DisplayName;
            // An explicit LanguageName column replaces the culture's display name, which is used
            // in messages and stored as localizedName.
            if (languageDataSet.Tables["Details"].Columns.Contains("LanguageName"))
            {
                languageName = (string)languageDataSet.Tables["Details"].Rows[0]["LanguageName"];
            }

            // The database is updated before the configuration, so a configuration failure leaves
            // the new strings already loaded.
            UpdateLanguageInTheDatabase(languageDataSet, systemCulture);
            UpdateLocalizationConfigurationFile(systemCulture, languageName);

            Log.Debug("'{0}' language has been successfully loaded.", systemCulture);
            MessageBox.Show(this, String.Format("{0} language has been successfully loaded.", languageName), "BrariVan! Language Loader", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void UpdateLanguageInTheDatabase(DataSet languageDataSet, string systemCulture)
        {
            // This changes the Resources table in place, which is the exact table handed to the
            // bulk copy.
            this.PrepareDataSetForSaving(languageDataSet, systemCulture);

            Log.Debug("Begin language update (SQL server)...");
            this.UpdateLanguageInSqlDatabase(languageDataSet);
            Log.Debug("Completed language update (SQL server).");
        }

        private void PrepareDataSetForSaving(DataSet languageDataSet, string systemCulture)
        {
            Log.Debug("Preparing the DataSet for bulk-load.");

            // DataColumnCollection.Remove throws if a column is absent, so the file must contain
            // all three. SqlBulkCopy without mappings matches columns by position, so the
            // remaining columns must be SystemResourceId followed by ForeignStringValue.
            DataTable resourcesTable = languageDataSet.Tables["Resources"];
            resourcesTable.Columns.Remove("SystemResourceKey");
            resourcesTable.Columns.Remove("Status");
            resourcesTable.Columns.Remove("EnglishStringValue");

            // The new column is appended last, so it matches the staging table's third column, and
            // every row gets the same culture.
            DataColumn systemCultureColumn = resourcesTable.Columns.Add("SystemCulture", typeof(string));
            foreach (DataRow resourcesRow in resourcesTable.Rows)
            {
                resourcesRow[systemCultureColumn] = systemCulture;
            }
        }

        private void UpdateLocalizationConfigurationFile(string systemCulture, string languageName)
        {
            Log.Debug("Begin localization configuration file update (systemCulture: '{0}')", systemCulture);

            // The English name keys the subsection and the default language; for example, "fr-FR"
            // gives "French (France)".
            CultureInfo languageCulture = CultureInfo.GetCultureInfo(systemCulture);
            string englishLanguageName = languageCulture.EnglishName;

            // The section is loaded, changed in memory and written back in one save at the end.
            var localizationConfigurationSection = RampComponentConfiguration.GetComponentConfiguration("BrariVan.Core.Localization");
            var supportedLanguagesConfigurationSection = localizationConfigurationSection.GetSubsection("SupportedLanguages");
            var defaultLanguageParameter = (StringConfigurationParameter)supportedLanguagesConfigurationSection.GetParameter("defaultLanguage");

            ConfigurationSection englishLanguageConfigurationSection = supportedLanguagesConfigurationSection.GetSubsection("English");
            ConfigurationSection languageConfigurationSection = supportedLanguagesConfigurationSection.GetSubsection(englishLanguageName);
            if (languageConfigurationSection == null)
            {
                Log.Debug("Adding new language section.");
                // The new section copies the path and parent of the existing "English" subsection,
                // which therefore has to be present.
                languageConfigurationSection = new ConfigurationSection(englishLanguageName, englishLanguageConfigurationSection.Path, englishLanguageConfigurationSection.ParentSection);
                var languageDetailsParameter = new StringConfigurationParameter("languageDetails", string.Empty, supportedLanguagesConfigurationSection);
                // Numbered one past the current subsection count; with 3 subsections the value is
                // "4".
                languageDetailsParameter.SetAttribute(new ParameterAttribute("translatId", (supportedLanguagesConfigurationSection.GetSubsections().Count + 1).ToString(), null));
                languageDetailsParameter.SetAttribute(new ParameterAttribute("culture", languageCulture.Name, null));
                languageDetailsParameter.SetAttribute(new ParameterAttribute("localizedName", languageName, null));
                languageConfigurationSection.SetParameter(languageDetailsParameter);

                supportedLanguagesConfigurationSection.SetSubsection(languageConfigurationSection);
            }
            else
            {
                Log.Debug("Updating existing language section.");
                ConfigurationParameter languageDetailsParameter = languageConfigurationSection.GetParameter("languageDetails");
                if (languageDetailsParameter != null)
                {
                    var localizedNameAttribute = languageDetailsParameter.GetAttribute("localizedName");
                    // localizedName is rewritten only when it differs. A section without
                    // languageDetails is left as it is.
                    if (localizedNameAttribute != null && !object.Equals(localizedNameAttribute.Value, languageName))
                    {
                        localizedNameAttribute.Value = languageName;
                        languageDetailsParameter.SetAttribute(localizedNameAttribute);
                    }
                }
            }

            // Every load makes the loaded language the default.
            if (defaultLanguageParameter.Value != englishLanguageName)
            {
                defaultLanguageParameter.Value = englishLanguageName;
            }

            RampComponentConfiguration.SaveComponentConfiguration("BrariVan.Core.Localization", localizationConfigurationSection);

            Log.Debug("Completed localization configuration file update.");
        }

        /// <summary>
        /// Executes multiple commands one after another on a single connection.
        /// </summary>
        /// <param name="commands">Commands to execute.</param>
        private void ExecuteCommands<TConnection, TCommand>(List<string> commands)
            where TConnection : IDbConnection, new()
            where TCommand : IDbCommand, new()
        {
            // Commands run in list order on one connection with no transaction, so a failing
            // command stops the rest while earlier ones stay applied. The finally block still
            // closes the connection.
            var connection = new TConnection();
            connection.ConnectionString = this.ConnectionString;

            Log.Debug("Opening db connection.");
            connection.Open();
            try
            {
                foreach (string commandText in commands)
                {
                    Log.Debug("Executing db command: {0}", commandText);

                    var command = new TCommand();
                    command.CommandText = commandText;
                    command.Connection = connection;
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                Log.Debug("Closing db connection.");
                connection.Close();
            }
        }

        private void ReportError(Exception ex, string message)
        {
            // A logging failure is swallowed so the message box below still appears.
            try
            {
                Log.Error(ex, message);
            }
            catch
            {
                // we are already in last-chance handler, there is nothing we can do at this point
            }

            // Shows the message, a blank line and then the exception text.
            MessageBox.Show(this, String.Format("{0}{1}{1}{2}", message, Environment.NewLine, ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void UpdateLanguageInSqlDatabase(DataSet languageDataSet)
        {
            // The order is fixed: the staging table must exist before the bulk copy, and the merge
            // needs the copied rows.
            this.PrepareSqlDatabase();
            this.CopyLanguageDataToSqlDatabase(languageDataSet);
            this.UpdateSystemResourceValueTableInSqlDatabase();
        }

        private void PrepareSqlDatabase()
        {
            var commands = new List<string>();
            // Drops a staging table left behind by an earlier failed run, so the create below does
            // not fail.
            commands.Add("if exists (select name from sysobjects where xtype = 'U' and name = 'ForeignLanguage$Tmp' and uid = user_id('dbo') ) begin drop table dbo.ForeignLanguage$Tmp end");
            // The column order matches the Resources table after PrepareDataSetForSaving.
            commands.Add("create table dbo.ForeignLanguage$Tmp (SystemResourceId int, ForeignStringValue nvarchar(1000), SystemCulture varchar(20))");

            this.ExecuteSqlCommands(commands);
        }

        private void CopyLanguageDataToSqlDatabase(DataSet languageDataSet)
        {
            Log.Debug("Begin language data bulk load.");
            // SqlBulkCopy opens its own connection, so a #temp table created through
            // ExecuteCommands would be gone once that connection closed; a dbo table persists
            // across both.
            using (var sqlBulkCopy = new SqlBulkCopy(this.ConnectionString))
            {
                sqlBulkCopy.DestinationTableName = "dbo.ForeignLanguage$Tmp";
                sqlBulkCopy.WriteToServer(languageDataSet.Tables["Resources"]);
            }
            Log.Debug("Completed language data bulk load.");
        }

        private void UpdateSystemResourceValueTableInSqlDatabase()
        {
            var commands = new List<string>();
            // Adds any missing culture first, so the SystemCulture table holds every culture
            // before values are inserted for it.
            commands.Add("insert into SystemCulture (SystemCulture) select distinct SystemCulture from ForeignLanguage$Tmp where SystemCulture not in (select SystemCulture from SystemCulture)");
            // Inserts only pairs with no existing value (the left join finds null), and the inner
            // join on SystemResource drops ids unknown there.
            commands.Add("insert into SystemResourceValue(SystemResourceId, SystemCulture, DefaultStringValue) select tmp.SystemResourceId, tmp.SystemCulture, ForeignStringValue from ForeignLanguage$Tmp tmp left join SystemResourceValue srv on tmp.SystemResourceId=srv.SystemResourceId and tmp.SystemCulture=srv.SystemCulture join SystemResource sr on tmp.SystemResourceId=sr.SystemResourceId where srv.SystemResourceId is null");
            // Overwrites every matching value, including the rows just inserted, with the file's
            // string.
            commands.Add("update SystemResourceValue set DefaultStringValue=ForeignStringValue from ForeignLanguage$Tmp tmp inner join SystemResourceValue srv on tmp.SystemResourceId=srv.SystemResourceId and tmp.SystemCulture=srv.SystemCulture");
            commands.Add("if exists (select name from sysobjects where xtype = 'U' and name = 'ForeignLanguage$Tmp' and uid = user_id('dbo')) begin drop table dbo.ForeignLanguage$Tmp end");
            // Has no where clause, so every SystemResourceLibrary row's VersionCount goes up by
            // one.
            commands.Add("update SystemResourceLibrary set VersionCount=VersionCount+1");

            this.ExecuteSqlCommands(commands);
        }

        /// <summary>
        /// Executes multiple commands against the SQL server database.
        /// </summary>
        /// <param name="commands">Commands to execute.</param>
        private void ExecuteSqlCommands(List<string> commands)
        {
            // This fixes the generic helper to the SQL Server client types.
            this.ExecuteCommands<SqlConnection, SqlCommand>(commands);
        }
    }
}
