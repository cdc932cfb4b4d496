/*
 * Modal Windows Forms dialog that shows a caller's context text above a full report of an
 * exception: its message, its type, type-specific details, its stack frames and, recursively, its
 * inner exceptions. Callers use only the static Show, which builds the form and blocks until it is
 * closed. The copy button puts the same report on the clipboard.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PyramidOpenOfficeExtension
{
    [ComVisible(false)]
    internal class ExceptionBox : Form
    {
        private Button OKButton;
        private Button copyToClipBoardButton;
        private Panel scrollPanel;
        private Label descriptionLabel;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are disposed only on an explicit Dispose, not from the
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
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

        #endregion

        /// <summary>
        /// The constructor of our little form, it has no dependencies except the undlerying exception (and 
        /// any inner exception) and as such you can pop it open anywhere.
        /// </summary>
        /// <param name="ex">The <see cref="Exception"/> to show.</param>
        private ExceptionBox(Exception ex, string xtraInfo)
        {
            // A non-empty note is followed by a line of 125 dashes that separates it from the
            // report; an empty note adds nothing.
            xtraInfo = xtraInfo != "" ? xtraInfo + "\n" + 
                                            "-".PadLeft(125, '-') +"\n" : "";
            InitializeComponent();
            // The title bar shows the exception's Source, the name of the application or object
            // that raised it.
            this.Text = ex.Source;
            this.descriptionLabel.Text = xtraInfo +  GetDescription(ex);
        }

        /// <summary>
        /// Recursive method, given an <see cref="Exception"/> it will extract all the available information
        /// and it will take care of any inner exceptions.
        /// </summary>
        /// <param name="ex">The <see cref="Exception"/> to get.</param>
        /// <returns>Extracted information from the exception.</returns>
        private string GetDescription(Exception ex)
        {
            string desc = ex.Message + "\n\n" + ex.GetType().Name + "\n";

            // Extra lines are added for each matching exception type; e.g. an ExternalException
            // with ErrorCode 255 adds 'ErrorCode: 0xff (255)'.
            ExternalException exEx = ex as ExternalException;
            if (exEx != null)
                desc += "ErrorCode: 0x" + exEx.ErrorCode.ToString("x") + " (" + exEx.ErrorCode.ToString() + ")\n";

            System.IO.FileNotFoundException fnfEx = ex as System.IO.FileNotFoundException;
            if (fnfEx != null)
                desc += "FileName: " + fnfEx.FileName + '\n' +
                        "FusionLog: " + fnfEx.FusionLog + '\n';

            System.IO.FileLoadException flEx = ex as System.IO.FileLoadException;
            if (flEx != null)
                desc += "FileName: " + flEx.FileName + '\n' +
                        "FusionLog: " + flEx.FusionLog + '\n';

            ArgumentException argEx = ex as ArgumentException;
            if (argEx != null)
                desc += "ParamName: " + argEx.ParamName + '\n';

            desc += '\n';

            // Get the stacktrace
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex, true);
            // Each frame becomes 'Method (file:line)'; without debug symbols the file name is
            // blank and the line is 0.
            if (st.FrameCount > 0)
            {
                string tmp;
                foreach (System.Diagnostics.StackFrame frame in st.GetFrames())
                {
                    tmp = System.IO.Path.GetFileName(frame.GetFileName());

                    desc += string.Format("{0} ({1}:{2})\n",
                        frame.GetMethod()?.Name,
                        tmp,
                        frame.GetFileLineNumber());
                }

                // Inner exceptions are appended only inside this branch, so an exception whose
                // stack trace has no frames reports no inner chain.
                if (ex.InnerException != null)
                    desc += "\nInre undantag:\n" + GetDescription(ex.InnerException);
            }

            return desc;
        }

        /// <summary>
        /// Static helper method, a bit nicer to use than the constructor itself.
        /// // <example>This is the recommended way of using this form:
        /// <code>
        /// catch(Exception ex)
        /// { 
        ///   ExceptionBox.Show(ex); 
        /// }
        /// </code></example>
        /// </summary>
        /// <param name="ex">The <see cref="Exception"/> to show.</param>
        public static void Show(Exception ex, string extraInfo)
        {
            ExceptionBox eb = new ExceptionBox(ex, extraInfo);
            // ShowDialog blocks the caller until OK or the close box is used, so the caller's
            // error handling resumes only after the user has seen the report.
            eb.ShowDialog();
            eb.Dispose();
        }

        private void OKButton_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void copyToClipBoardButton_Click(object sender, System.EventArgs e)
        {
            // Copies the whole label text, including the caller's note and the dash line.
            Clipboard.SetDataObject(this.descriptionLabel.Text);
        }

        private void ExceptionBox_Load(object sender, EventArgs e)
        {
            
        }
    }
}
