namespace BrariVan.Application.LanguageLoader
{
    public partial class LanguageLoaderForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.loadButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.languageFileNameLabel = new System.Windows.Forms.Label();
            this.languageFileNameTextBox = new System.Windows.Forms.TextBox();
            this.openLanguageFileButton = new System.Windows.Forms.Button();
            this.openLanguageFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // loadButton
            // 
            this.loadButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.loadButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.loadButton.Enabled = false;
            this.loadButton.Location = new System.Drawing.Point(233, 58);
            this.loadButton.Name = "loadButton";
            this.loadButton.Size = new System.Drawing.Size(75, 23);
            this.loadButton.TabIndex = 5;
            this.loadButton.Text = "&Load";
            this.loadButton.UseVisualStyleBackColor = true;
            this.loadButton.Click += new System.EventHandler(this.loadButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(314, 58);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // languageFileNameLabel
            // 
            this.languageFileNameLabel.AutoSize = true;
            this.languageFileNameLabel.Location = new System.Drawing.Point(12, 9);
            this.languageFileNameLabel.Name = "languageFileNameLabel";
            this.languageFileNameLabel.Size = new System.Drawing.Size(103, 13);
            this.languageFileNameLabel.TabIndex = 2;
            this.languageFileNameLabel.Text = "BrariVan! language file &name:";
            // 
            // languageFileNameTextBox
            // 
            this.languageFileNameTextBox.Location = new System.Drawing.Point(11, 25);
            this.languageFileNameTextBox.Name = "languageFileNameTextBox";
            this.languageFileNameTextBox.Size = new System.Drawing.Size(348, 20);
            this.languageFileNameTextBox.TabIndex = 3;
            this.languageFileNameTextBox.TextChanged += new System.EventHandler(this.fileNameTextBox_TextChanged);
            // 
            // openLanguageFileButton
            // 
            this.openLanguageFileButton.Location = new System.Drawing.Point(365, 25);
            this.openLanguageFileButton.Name = "openLanguageFileButton";
            this.openLanguageFileButton.Size = new System.Drawing.Size(24, 20);
            this.openLanguageFileButton.TabIndex = 4;
            this.openLanguageFileButton.Text = "...";
            this.openLanguageFileButton.UseVisualStyleBackColor = true;
            this.openLanguageFileButton.Click += new System.EventHandler(this.openFileButton_Click);
            // 
            // openLanguageFileDialog
            // 
            this.openLanguageFileDialog.Filter = "BrariVan! Language Files (*.tlf)|*.tlf|All files|*.*";
            this.openLanguageFileDialog.Title = "Open BrariVan! Language File";
            // 
            // LanguageLoaderForm
            // 
            this.AcceptButton = this.loadButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(395, 87);
            this.Controls.Add(this.openLanguageFileButton);
            this.Controls.Add(this.languageFileNameTextBox);
            this.Controls.Add(this.languageFileNameLabel);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.loadButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LanguageLoaderForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BrariVan! Language Loader";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button loadButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label languageFileNameLabel;
        private System.Windows.Forms.TextBox languageFileNameTextBox;
        private System.Windows.Forms.Button openLanguageFileButton;
        private System.Windows.Forms.OpenFileDialog openLanguageFileDialog;
    }
}
