namespace PyramidOpenOfficeExtension
{
    partial class FrmInsFld
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmInsFld));
            this.lblSelectTable = new System.Windows.Forms.Label();
            this.ListBoxTables = new System.Windows.Forms.ListBox();
            this.ListBoxFields = new System.Windows.Forms.ListBox();
            this.lblSelectField = new System.Windows.Forms.Label();
            this.ButtonInsert = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.LabelFieldValue = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblSelectTable
            // 
            this.lblSelectTable.AutoSize = true;
            this.lblSelectTable.Location = new System.Drawing.Point(9, 17);
            this.lblSelectTable.Name = "lblSelectTable";
            this.lblSelectTable.Size = new System.Drawing.Size(64, 13);
            this.lblSelectTable.TabIndex = 0;
            this.lblSelectTable.Text = "Välj register:";
            // 
            // ListBoxTables
            // 
            this.ListBoxTables.FormattingEnabled = true;
            this.ListBoxTables.Location = new System.Drawing.Point(12, 34);
            this.ListBoxTables.Name = "ListBoxTables";
            this.ListBoxTables.Size = new System.Drawing.Size(146, 160);
            this.ListBoxTables.TabIndex = 1;
            this.ListBoxTables.SelectedIndexChanged += new System.EventHandler(this.ListBoxTables_SelectedIndexChanged);
            // 
            // ListBoxFields
            // 
            this.ListBoxFields.FormattingEnabled = true;
            this.ListBoxFields.Location = new System.Drawing.Point(170, 34);
            this.ListBoxFields.Name = "ListBoxFields";
            this.ListBoxFields.Size = new System.Drawing.Size(146, 160);
            this.ListBoxFields.TabIndex = 2;
            this.ListBoxFields.SelectedIndexChanged += new System.EventHandler(this.ListBoxFields_SelectedIndexChanged);
            // 
            // lblSelectField
            // 
            this.lblSelectField.AutoSize = true;
            this.lblSelectField.Location = new System.Drawing.Point(167, 17);
            this.lblSelectField.Name = "lblSelectField";
            this.lblSelectField.Size = new System.Drawing.Size(44, 13);
            this.lblSelectField.TabIndex = 3;
            this.lblSelectField.Text = "Välj fält:";
            // 
            // ButtonInsert
            // 
            this.ButtonInsert.Location = new System.Drawing.Point(331, 34);
            this.ButtonInsert.Name = "ButtonInsert";
            this.ButtonInsert.Size = new System.Drawing.Size(75, 23);
            this.ButtonInsert.TabIndex = 4;
            this.ButtonInsert.Text = "&Infoga";
            this.ButtonInsert.UseVisualStyleBackColor = true;
            this.ButtonInsert.Click += new System.EventHandler(this.ButtonInsert_Click);
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.Location = new System.Drawing.Point(331, 63);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 5;
            this.ButtonCancel.Text = "&Avbryt";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            this.ButtonCancel.Click += new System.EventHandler(this.ButtonCancel_Click);
            // 
            // LabelFieldValue
            // 
            this.LabelFieldValue.AutoSize = true;
            this.LabelFieldValue.Location = new System.Drawing.Point(12, 206);
            this.LabelFieldValue.Name = "LabelFieldValue";
            this.LabelFieldValue.Size = new System.Drawing.Size(0, 13);
            this.LabelFieldValue.TabIndex = 6;
            // 
            // FrmInsFld
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(425, 228);
            this.Controls.Add(this.LabelFieldValue);
            this.Controls.Add(this.ButtonCancel);
            this.Controls.Add(this.ButtonInsert);
            this.Controls.Add(this.lblSelectField);
            this.Controls.Add(this.ListBoxFields);
            this.Controls.Add(this.ListBoxTables);
            this.Controls.Add(this.lblSelectTable);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmInsFld";
            this.Text = "Infoga fält";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblSelectTable;
        private System.Windows.Forms.ListBox ListBoxTables;
        private System.Windows.Forms.ListBox ListBoxFields;
        private System.Windows.Forms.Label lblSelectField;
        private System.Windows.Forms.Button ButtonInsert;
        private System.Windows.Forms.Button ButtonCancel;
        private System.Windows.Forms.Label LabelFieldValue;
    }
}
