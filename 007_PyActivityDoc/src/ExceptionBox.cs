/*
 * Modal error dialog that shows an exception's details and lets the user copy them to the
 * clipboard. Callers use only the static Show, which builds the text in the constructor and blocks
 * until OK closes the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PyActivityDoc
{
  [ComVisible(false)]
  internal class ExceptionBox : Form
  {
    private Button OKButton;
    private Button copyToClipBoardButton;
    private Panel scrollPanel;
    private Label descriptionLabel;
    private System.ComponentModel.IContainer components = null;

    private ExceptionBox(Exception ex, string xtraInfo)
    {
      // A non-empty caller message is placed above the details with a line of 125 dashes under it.
      string header = xtraInfo != "" ? xtraInfo + "\n" + "-".PadLeft(125, '-') + "\n" : "";
      InitializeComponent();
      this.Text = ex.Source;
      descriptionLabel.Text = header + GetDescription(ex);
    }

    /// <summary>
    /// Builds the text from message and type name, extra fields for COM, file-load and argument
    /// exceptions, and one "Method (file:line)" line per stack frame. Inner exceptions are added
    /// recursively, but only when the outer one has stack frames.
    /// </summary>
    private string GetDescription(Exception ex)
    {
      string desc = ex.Message + "\n\n" + ex.GetType().Name + "\n";

      ExternalException extEx = ex as ExternalException;
      if (extEx != null)
        desc += "ErrorCode: 0x" + extEx.ErrorCode.ToString("x") + " (" + extEx.ErrorCode.ToString() + ")\n";

      FileNotFoundException notFoundEx = ex as FileNotFoundException;
      if (notFoundEx != null)
        desc += "FileName: " + notFoundEx.FileName + '\n' + "FusionLog: " + notFoundEx.FusionLog + '\n';

      FileLoadException loadEx = ex as FileLoadException;
      if (loadEx != null)
        desc += "FileName: " + loadEx.FileName + '\n' + "FusionLog: " + loadEx.FusionLog + '\n';

      ArgumentException argEx = ex as ArgumentException;
      if (argEx != null)
        desc += "ParamName: " + argEx.ParamName + '\n';

      desc += '\n';

      StackTrace stackTrace = new StackTrace(ex, true);
      if (stackTrace.FrameCount > 0)
      {
        foreach (StackFrame frame in stackTrace.GetFrames())
        {
          string fileName = Path.GetFileName(frame.GetFileName());
          desc += string.Format("{0} ({1}:{2})\n", frame.GetMethod()?.Name, fileName, frame.GetFileLineNumber());
        }
        if (ex.InnerException != null)
          desc = desc + "\nInre undantag:\n" + GetDescription(ex.InnerException);
      }
      return desc;
    }

    public static void Show(Exception ex, string extraInfo)
    {
      // ShowDialog blocks the caller until the user closes the box.
      using (ExceptionBox box = new ExceptionBox(ex, extraInfo)) box.ShowDialog();
    }

    private void OKButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void copyToClipBoardButton_Click(object sender, EventArgs e)
    {
      // Copies the whole description, header included, as plain text.
      Clipboard.SetDataObject(descriptionLabel.Text);
    }

    private void ExceptionBox_Load(object sender, EventArgs e)
    {
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The label sizes itself to the text inside an auto-scrolling panel, so long stack traces
    /// scroll instead of being cut off.
    /// </summary>
    private void InitializeComponent()
    {
      this.OKButton = new Button();
      this.copyToClipBoardButton = new Button();
      this.scrollPanel = new Panel();
      this.descriptionLabel = new Label();
      this.scrollPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // OKButton
      // 
      this.OKButton.Location = new Point(333, 241);
      this.OKButton.Name = "OKButton";
      this.OKButton.Size = new Size(75, 23);
      this.OKButton.TabIndex = 0;
      this.OKButton.Text = "OK";
      this.OKButton.UseVisualStyleBackColor = true;
      this.OKButton.Click += new EventHandler(this.OKButton_Click);
      // 
      // copyToClipBoardButton
      // 
      this.copyToClipBoardButton.Location = new Point(12, 241);
      this.copyToClipBoardButton.Name = "copyToClipBoardButton";
      this.copyToClipBoardButton.Size = new Size(113, 23);
      this.copyToClipBoardButton.TabIndex = 1;
      this.copyToClipBoardButton.Text = "Kopiera till Urklipp";
      this.copyToClipBoardButton.UseVisualStyleBackColor = true;
      this.copyToClipBoardButton.Click += new EventHandler(this.copyToClipBoardButton_Click);
      // 
      // scrollPanel
      // 
      this.scrollPanel.AutoScroll = true;
      this.scrollPanel.BackColor = Color.White;
      this.scrollPanel.Controls.Add(this.descriptionLabel);
      this.scrollPanel.Dock = DockStyle.Top;
      this.scrollPanel.Location = new Point(0, 0);
      this.scrollPanel.Name = "scrollPanel";
      this.scrollPanel.Size = new Size(420, 224);
      this.scrollPanel.TabIndex = 2;
      // 
      // descriptionLabel
      // 
      this.descriptionLabel.AutoSize = true;
      this.descriptionLabel.Location = new Point(12, 9);
      this.descriptionLabel.Name = "descriptionLabel";
      this.descriptionLabel.Size = new Size(90, 13);
      this.descriptionLabel.TabIndex = 0;
      this.descriptionLabel.Text = "(descriptionLabel)";
      // 
      // ExceptionBox
      // 
      this.AcceptButton = this.OKButton;
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(420, 276);
      this.Controls.Add(this.scrollPanel);
      this.Controls.Add(this.copyToClipBoardButton);
      this.Controls.Add(this.OKButton);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ExceptionBox";
      this.StartPosition = FormStartPosition.CenterParent;
      this.Load += new EventHandler(this.ExceptionBox_Load);
      this.scrollPanel.ResumeLayout(false);
      this.scrollPanel.PerformLayout();
      this.ResumeLayout(false);
    }
  }
}
