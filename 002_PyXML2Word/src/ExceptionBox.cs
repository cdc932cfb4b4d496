/*
 * Shows a modal error dialog that combines the caller's extra text, the tool's current mode and
 * file names from the path object, and a full description of the exception. The description is
 * built by walking the exception and, recursively, its inner exceptions. It adds type-specific
 * details and one line per stack frame. The whole text sits in a scrolling label that can be
 * copied to the clipboard. Callers use only the static Show method, since the constructor is
 * private.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;

namespace PyXML2Word
{
    public class ExceptionBox : Form
    {
        private System.Windows.Forms.Button OKButton;
        private System.Windows.Forms.Button copyToClipBoardButton;
        private System.Windows.Forms.Panel scrollPanel;
        private System.Windows.Forms.Label descriptionLabel;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Assembles the label text in a fixed order: the optional extra text with a separator,
        /// then the mode and file details, then the exception description.
        /// </summary>
        private ExceptionBox(Exception ex, string xtraInfo, Form1.pathClass PC1)
        {
            // "-".PadLeft(125, '-') yields a line of 125 dashes, which separates the caller's text
            // from the rest; an empty xtraInfo adds neither text nor separator.
            string xtra = xtraInfo != "" ? xtraInfo + "\n" + "-".PadLeft(125, '-') + "\n" : "";

            this.InitializeComponent();

            // The window caption is the exception's Source, which names the assembly or object
            // that raised it.
            this.Text = ex.Source;

            // Lägg till filnamnmen etc i felinformationen.
            string addStr = "Open Office: " + (PC1.gbOpenOffice ? "Ja" : "Nej") +
                            "\nEditera mall: " + (PC1.gbEditTemplate ? "Ja" : "Nej") +
                            "\nMallnamn: " + PC1.gsWordTemplateName +
                            "\nXML-fil: " + PC1.gsXMLFileName +
                            "\nDokument: " + (!PC1.gbEditTemplate ? PC1.gsWordDocFileName : "") +
                            "\n\n";
            // The document name is left blank in template-editing mode, since no output document
            // is produced then.
            descriptionLabel.Text = xtra + addStr + this.GetDescription(ex);

        }

        /// <summary>
        /// Builds the text for one exception and calls itself for the inner exception, so nested
        /// causes follow the outer stack trace under the "Inre undantag" heading.
        /// </summary>
        private string GetDescription(Exception ex)
        {
            string description = ex.Message + "\n\n" + ex.GetType().Name + "\n";

            // Add ErrorCode for COMExceptions
            ExternalException extEx = ex as ExternalException;
            if (extEx != null)
                description += "ErrorCode: 0x" + extEx.ErrorCode.ToString("x") + " (" + extEx.ErrorCode + ")\n";

            // Add FileName and FusionLog for assembly exceptions
            System.IO.FileNotFoundException FNFEx = ex as System.IO.FileNotFoundException;
            if (FNFEx != null)
                description += "FileName: " + FNFEx.FileName + '\n' +
                               "FusionLog: " + FNFEx.FusionLog + '\n';

            System.IO.FileLoadException FLEx = ex as System.IO.FileLoadException;
            if (FLEx != null)
                description += "FileName: " + FLEx.FileName + '\n' +
                               "FusionLog: " + FLEx.FusionLog + '\n';

            // Add ParamName for ArgumentExceptions
            ArgumentException argEx = ex as ArgumentException;
            if (argEx != null)
                description += "ParamName: " + argEx.ParamName + '\n';

            description += '\n';

            // Passing true asks for file and line information; without debug symbols the file name
            // is empty and the line number is 0.
            StackTrace trace = new StackTrace(ex, true);

            if (trace.FrameCount > 0)
            {
                StackFrame[] frames = trace.GetFrames();
                foreach (StackFrame frame in frames)
                {
                    // Path.GetFileName keeps only the file name from a frame's full source path,
                    // so each line reads like Method (File.cs:42).
                    string file = System.IO.Path.GetFileName(frame.GetFileName());
                    description += string.Format("{0} ({1}:{2})\n",
                        frame.GetMethod()?.Name,
                        file,
                        frame.GetFileLineNumber());
                }

                // The inner exception is added only inside this block, so it is listed only when
                // the outer exception has at least one stack frame.
                if (ex.InnerException != null)
                    description += "\nInre undantag:\n" + this.GetDescription(ex.InnerException);
            }

            return description;
        }

        public static void Show(Exception ex, string extraInfo, Form1.pathClass PC1)
        {
            // ShowDialog blocks the caller until the user closes the dialog with OK.
            using (ExceptionBox box = new ExceptionBox(ex, extraInfo, PC1)) box.ShowDialog();
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void copyToClipBoardButton_Click(object sender, EventArgs e)
        {
            // Copies the full text, including the mode, file names and inner exceptions, so it can
            // be pasted into a report.
            Clipboard.SetDataObject(this.descriptionLabel.Text);
        }

        private void ExceptionBox_Load(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.OKButton = new System.Windows.Forms.Button();
            this.copyToClipBoardButton = new System.Windows.Forms.Button();
            this.scrollPanel = new System.Windows.Forms.Panel();
            this.descriptionLabel = new System.Windows.Forms.Label();
            this.scrollPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // OKButton
            // 
            this.OKButton.Location = new System.Drawing.Point(333, 241);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(75, 23);
            this.OKButton.TabIndex = 0;
            this.OKButton.Text = "OK";
            this.OKButton.UseVisualStyleBackColor = true;
            this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
            // 
            // copyToClipBoardButton
            // 
            this.copyToClipBoardButton.Location = new System.Drawing.Point(12, 241);
            this.copyToClipBoardButton.Name = "copyToClipBoardButton";
            this.copyToClipBoardButton.Size = new System.Drawing.Size(113, 23);
            this.copyToClipBoardButton.TabIndex = 1;
            this.copyToClipBoardButton.Text = "Kopiera till Urklipp";
            this.copyToClipBoardButton.UseVisualStyleBackColor = true;
            this.copyToClipBoardButton.Click += new System.EventHandler(this.copyToClipBoardButton_Click);
            // 
            // scrollPanel
            // 
            this.scrollPanel.AutoScroll = true;
            this.scrollPanel.BackColor = System.Drawing.Color.White;
            this.scrollPanel.Controls.Add(this.descriptionLabel);
            this.scrollPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.scrollPanel.Location = new System.Drawing.Point(0, 0);
            this.scrollPanel.Name = "scrollPanel";
            this.scrollPanel.Size = new System.Drawing.Size(420, 224);
            this.scrollPanel.TabIndex = 2;
            // 
            // descriptionLabel
            // 
            this.descriptionLabel.AutoSize = true;
            this.descriptionLabel.Location = new System.Drawing.Point(12, 9);
            this.descriptionLabel.Name = "descriptionLabel";
            this.descriptionLabel.Size = new System.Drawing.Size(90, 13);
            this.descriptionLabel.TabIndex = 0;
            this.descriptionLabel.Text = "(descriptionLabel)";
            // 
            // ExceptionBox
            // 
            this.AcceptButton = this.OKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(420, 276);
            this.Controls.Add(this.scrollPanel);
            this.Controls.Add(this.copyToClipBoardButton);
            this.Controls.Add(this.OKButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExceptionBox";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.ExceptionBox_Load);
            this.scrollPanel.ResumeLayout(false);
            this.scrollPanel.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
