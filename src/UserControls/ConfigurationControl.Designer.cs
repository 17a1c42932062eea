namespace CrmToOnline.UserControls
{
    partial class ConfigurationControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox groupBoxUserMapping;
        private System.Windows.Forms.CheckBox InactiveUserMappingCheckBox;
        private System.Windows.Forms.GroupBox groupBoxLogging;
        private System.Windows.Forms.Label TracingCategoriesLabel;
        private System.Windows.Forms.ListBox TracingCategoriesListBox;
        private System.Windows.Forms.GroupBox groupBoxProcessOptions;
        private System.Windows.Forms.CheckBox DeleteRecordsCheckBox;
        private System.Windows.Forms.CheckBox IgnoreCreateErrorsCheckBox;
        private System.Windows.Forms.Label MetadataStopLabel;
        private System.Windows.Forms.ComboBox MetadataStopBox;
        private System.Windows.Forms.GroupBox groupBoxPerformance;
        private System.Windows.Forms.NumericUpDown ExceptionBreakNumericUpDown;
        private System.Windows.Forms.NumericUpDown BreakTimeNumericUpDown;
        private System.Windows.Forms.NumericUpDown ParallelExecuteMultiplesNumericUpDown;
        private System.Windows.Forms.NumericUpDown BatchSizeNumericUpDown;
        private System.Windows.Forms.Label ExceptionBreakLabel;
        private System.Windows.Forms.Label BreakTimeLabel;
        private System.Windows.Forms.Label ParallelExecuteMultiplesLabel;
        private System.Windows.Forms.Label BatchSizeLabel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.NumericUpDown TracingLevelNumericUpDown;
        private System.Windows.Forms.Label TracingLevelLabel;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBoxUserMapping = new System.Windows.Forms.GroupBox();
            this.InactiveUserMappingCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBoxLogging = new System.Windows.Forms.GroupBox();
            this.TracingLevelNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.TracingLevelLabel = new System.Windows.Forms.Label();
            this.TracingCategoriesLabel = new System.Windows.Forms.Label();
            this.TracingCategoriesListBox = new System.Windows.Forms.ListBox();
            this.groupBoxProcessOptions = new System.Windows.Forms.GroupBox();
            this.DeleteRecordsCheckBox = new System.Windows.Forms.CheckBox();
            this.IgnoreCreateErrorsCheckBox = new System.Windows.Forms.CheckBox();
            this.MetadataStopLabel = new System.Windows.Forms.Label();
            this.MetadataStopBox = new System.Windows.Forms.ComboBox();
            this.groupBoxPerformance = new System.Windows.Forms.GroupBox();
            this.ExceptionBreakNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.BreakTimeNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.ParallelExecuteMultiplesNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.BatchSizeNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.ExceptionBreakLabel = new System.Windows.Forms.Label();
            this.BreakTimeLabel = new System.Windows.Forms.Label();
            this.ParallelExecuteMultiplesLabel = new System.Windows.Forms.Label();
            this.BatchSizeLabel = new System.Windows.Forms.Label();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.groupBoxUserMapping.SuspendLayout();
            this.groupBoxLogging.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TracingLevelNumericUpDown)).BeginInit();
            this.groupBoxProcessOptions.SuspendLayout();
            this.groupBoxPerformance.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExceptionBreakNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.BreakTimeNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ParallelExecuteMultiplesNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.BatchSizeNumericUpDown)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxUserMapping
            // 
            this.groupBoxUserMapping.Controls.Add(this.InactiveUserMappingCheckBox);
            this.groupBoxUserMapping.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxUserMapping.Location = new System.Drawing.Point(3, 3);
            this.groupBoxUserMapping.Name = "groupBoxUserMapping";
            this.groupBoxUserMapping.Size = new System.Drawing.Size(256, 44);
            this.groupBoxUserMapping.TabIndex = 2;
            this.groupBoxUserMapping.TabStop = false;
            this.groupBoxUserMapping.Text = "User Mapping";
            // 
            // InactiveUserMappingCheckBox
            // 
            this.InactiveUserMappingCheckBox.AutoSize = true;
            this.InactiveUserMappingCheckBox.Location = new System.Drawing.Point(6, 19);
            this.InactiveUserMappingCheckBox.Name = "InactiveUserMappingCheckBox";
            this.InactiveUserMappingCheckBox.Size = new System.Drawing.Size(172, 17);
            this.InactiveUserMappingCheckBox.TabIndex = 28;
            this.InactiveUserMappingCheckBox.Text = "Allow Inactive User in Mapping";
            this.InactiveUserMappingCheckBox.UseVisualStyleBackColor = true;
            this.InactiveUserMappingCheckBox.CheckedChanged += new System.EventHandler(this.InactiveUserMappingCheckBoxCheckedChanged);
            // 
            // groupBoxLogging
            // 
            this.groupBoxLogging.Controls.Add(this.TracingLevelNumericUpDown);
            this.groupBoxLogging.Controls.Add(this.TracingLevelLabel);
            this.groupBoxLogging.Controls.Add(this.TracingCategoriesLabel);
            this.groupBoxLogging.Controls.Add(this.TracingCategoriesListBox);
            this.groupBoxLogging.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxLogging.Location = new System.Drawing.Point(3, 53);
            this.groupBoxLogging.Name = "groupBoxLogging";
            this.groupBoxLogging.Size = new System.Drawing.Size(256, 164);
            this.groupBoxLogging.TabIndex = 3;
            this.groupBoxLogging.TabStop = false;
            this.groupBoxLogging.Text = "Logging";
            // 
            // TracingLevelNumericUpDown
            // 
            this.TracingLevelNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.TracingLevelNumericUpDown.Location = new System.Drawing.Point(111, 8);
            this.TracingLevelNumericUpDown.Maximum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.TracingLevelNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.TracingLevelNumericUpDown.Name = "TracingLevelNumericUpDown";
            this.TracingLevelNumericUpDown.Size = new System.Drawing.Size(139, 20);
            this.TracingLevelNumericUpDown.TabIndex = 32;
            this.TracingLevelNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.TracingLevelNumericUpDown.ValueChanged += new System.EventHandler(this.TracingLevelNumericUpDownValue);
            // 
            // TracingLevelLabel
            // 
            this.TracingLevelLabel.AutoSize = true;
            this.TracingLevelLabel.Location = new System.Drawing.Point(3, 16);
            this.TracingLevelLabel.Name = "TracingLevelLabel";
            this.TracingLevelLabel.Size = new System.Drawing.Size(72, 13);
            this.TracingLevelLabel.TabIndex = 30;
            this.TracingLevelLabel.Text = "Tracing Level";
            // 
            // TracingCategoriesLabel
            // 
            this.TracingCategoriesLabel.AutoSize = true;
            this.TracingCategoriesLabel.Location = new System.Drawing.Point(3, 38);
            this.TracingCategoriesLabel.Name = "TracingCategoriesLabel";
            this.TracingCategoriesLabel.Size = new System.Drawing.Size(96, 13);
            this.TracingCategoriesLabel.TabIndex = 1;
            this.TracingCategoriesLabel.Text = "Tracing Categories";
            // 
            // TracingCategoriesListBox
            // 
            this.TracingCategoriesListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TracingCategoriesListBox.FormattingEnabled = true;
            this.TracingCategoriesListBox.Items.AddRange(new object[] {
            "FunctionCalls",
            "Data",
            "ServerCalls",
            "Configuration",
            "FileAccess",
            "Metadata",
            "Parameters",
            "Timing",
            "Results",
            "Values",
            "Controllflow",
            "Licence",
            "Other",
            "Error"});
            this.TracingCategoriesListBox.Location = new System.Drawing.Point(111, 38);
            this.TracingCategoriesListBox.Name = "TracingCategoriesListBox";
            this.TracingCategoriesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            this.TracingCategoriesListBox.Size = new System.Drawing.Size(139, 121);
            this.TracingCategoriesListBox.TabIndex = 29;
            this.TracingCategoriesListBox.SelectedIndexChanged += new System.EventHandler(this.TracingCategoriesListBoxSelectedIndexChanged);
            // 
            // groupBoxProcessOptions
            // 
            this.groupBoxProcessOptions.Controls.Add(this.DeleteRecordsCheckBox);
            this.groupBoxProcessOptions.Controls.Add(this.IgnoreCreateErrorsCheckBox);
            this.groupBoxProcessOptions.Controls.Add(this.MetadataStopLabel);
            this.groupBoxProcessOptions.Controls.Add(this.MetadataStopBox);
            this.groupBoxProcessOptions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxProcessOptions.Location = new System.Drawing.Point(3, 113);
            this.groupBoxProcessOptions.Name = "groupBoxProcessOptions";
            this.groupBoxProcessOptions.Size = new System.Drawing.Size(257, 104);
            this.groupBoxProcessOptions.TabIndex = 5;
            this.groupBoxProcessOptions.TabStop = false;
            this.groupBoxProcessOptions.Text = "Process Options";
            // 
            // DeleteRecordsCheckBox
            // 
            this.DeleteRecordsCheckBox.AutoSize = true;
            this.DeleteRecordsCheckBox.Location = new System.Drawing.Point(10, 61);
            this.DeleteRecordsCheckBox.Name = "DeleteRecordsCheckBox";
            this.DeleteRecordsCheckBox.Size = new System.Drawing.Size(100, 17);
            this.DeleteRecordsCheckBox.TabIndex = 44;
            this.DeleteRecordsCheckBox.Text = "Delete Records";
            this.DeleteRecordsCheckBox.UseVisualStyleBackColor = true;
            this.DeleteRecordsCheckBox.CheckedChanged += new System.EventHandler(this.DeleteRecordsCheckBoxCheckedChanged);
            // 
            // IgnoreCreateErrorsCheckBox
            // 
            this.IgnoreCreateErrorsCheckBox.AutoSize = true;
            this.IgnoreCreateErrorsCheckBox.Location = new System.Drawing.Point(10, 39);
            this.IgnoreCreateErrorsCheckBox.Name = "IgnoreCreateErrorsCheckBox";
            this.IgnoreCreateErrorsCheckBox.Size = new System.Drawing.Size(120, 17);
            this.IgnoreCreateErrorsCheckBox.TabIndex = 42;
            this.IgnoreCreateErrorsCheckBox.Text = "Ignore Create Errors";
            this.IgnoreCreateErrorsCheckBox.UseVisualStyleBackColor = true;
            this.IgnoreCreateErrorsCheckBox.CheckedChanged += new System.EventHandler(this.IgnoreCreateErrorsCheckBoxCheckedChanged);
            // 
            // MetadataStopLabel
            // 
            this.MetadataStopLabel.AutoSize = true;
            this.MetadataStopLabel.Location = new System.Drawing.Point(6, 19);
            this.MetadataStopLabel.Name = "MetadataStopLabel";
            this.MetadataStopLabel.Size = new System.Drawing.Size(119, 13);
            this.MetadataStopLabel.TabIndex = 40;
            this.MetadataStopLabel.Text = "Stop on PreCheck Error";
            // 
            // MetadataStopBox
            // 
            this.MetadataStopBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.MetadataStopBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.MetadataStopBox.FormattingEnabled = true;
            this.MetadataStopBox.Items.AddRange(new object[] {
            "Never",
            "On Errors",
            "On Warnings",
            "Always"});
            this.MetadataStopBox.Location = new System.Drawing.Point(115, 15);
            this.MetadataStopBox.Name = "MetadataStopBox";
            this.MetadataStopBox.Size = new System.Drawing.Size(90, 21);
            this.MetadataStopBox.TabIndex = 41;
            this.MetadataStopBox.SelectedIndexChanged += new System.EventHandler(this.MetadataStopBoxSelectedIndexChanged);
            // 
            // groupBoxPerformance
            // 
            this.groupBoxPerformance.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxPerformance.Controls.Add(this.ExceptionBreakNumericUpDown);
            this.groupBoxPerformance.Controls.Add(this.BreakTimeNumericUpDown);
            this.groupBoxPerformance.Controls.Add(this.ParallelExecuteMultiplesNumericUpDown);
            this.groupBoxPerformance.Controls.Add(this.BatchSizeNumericUpDown);
            this.groupBoxPerformance.Controls.Add(this.ExceptionBreakLabel);
            this.groupBoxPerformance.Controls.Add(this.BreakTimeLabel);
            this.groupBoxPerformance.Controls.Add(this.ParallelExecuteMultiplesLabel);
            this.groupBoxPerformance.Controls.Add(this.BatchSizeLabel);
            this.groupBoxPerformance.Location = new System.Drawing.Point(3, 3);
            this.groupBoxPerformance.Name = "groupBoxPerformance";
            this.groupBoxPerformance.Size = new System.Drawing.Size(257, 104);
            this.groupBoxPerformance.TabIndex = 4;
            this.groupBoxPerformance.TabStop = false;
            this.groupBoxPerformance.Text = "Performance";
            // 
            // ExceptionBreakNumericUpDown
            // 
            this.ExceptionBreakNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.ExceptionBreakNumericUpDown.Location = new System.Drawing.Point(140, 36);
            this.ExceptionBreakNumericUpDown.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.ExceptionBreakNumericUpDown.Name = "ExceptionBreakNumericUpDown";
            this.ExceptionBreakNumericUpDown.Size = new System.Drawing.Size(65, 20);
            this.ExceptionBreakNumericUpDown.TabIndex = 33;
            this.ExceptionBreakNumericUpDown.ValueChanged += new System.EventHandler(this.ExceptionBreakNumericUpDownValueChanged);
            // 
            // BreakTimeNumericUpDown
            // 
            this.BreakTimeNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.BreakTimeNumericUpDown.Location = new System.Drawing.Point(140, 58);
            this.BreakTimeNumericUpDown.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.BreakTimeNumericUpDown.Name = "BreakTimeNumericUpDown";
            this.BreakTimeNumericUpDown.Size = new System.Drawing.Size(65, 20);
            this.BreakTimeNumericUpDown.TabIndex = 35;
            this.BreakTimeNumericUpDown.ValueChanged += new System.EventHandler(this.BreakTimeNumericUpDownValueChanged);
            // 
            // ParallelExecuteMultiplesNumericUpDown
            // 
            this.ParallelExecuteMultiplesNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.ParallelExecuteMultiplesNumericUpDown.Location = new System.Drawing.Point(140, 81);
            this.ParallelExecuteMultiplesNumericUpDown.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.ParallelExecuteMultiplesNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ParallelExecuteMultiplesNumericUpDown.Name = "ParallelExecuteMultiplesNumericUpDown";
            this.ParallelExecuteMultiplesNumericUpDown.Size = new System.Drawing.Size(65, 20);
            this.ParallelExecuteMultiplesNumericUpDown.TabIndex = 37;
            this.ParallelExecuteMultiplesNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ParallelExecuteMultiplesNumericUpDown.ValueChanged += new System.EventHandler(this.ParallelExecuteMultiplesNumericUpDownValueChanged);
            // 
            // BatchSizeNumericUpDown
            // 
            this.BatchSizeNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.BatchSizeNumericUpDown.Location = new System.Drawing.Point(140, 14);
            this.BatchSizeNumericUpDown.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.BatchSizeNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.BatchSizeNumericUpDown.Name = "BatchSizeNumericUpDown";
            this.BatchSizeNumericUpDown.Size = new System.Drawing.Size(65, 20);
            this.BatchSizeNumericUpDown.TabIndex = 31;
            this.BatchSizeNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.BatchSizeNumericUpDown.ValueChanged += new System.EventHandler(this.BatchSizeNumericUpDownValueChanged);
            // 
            // ExceptionBreakLabel
            // 
            this.ExceptionBreakLabel.AutoSize = true;
            this.ExceptionBreakLabel.Location = new System.Drawing.Point(6, 38);
            this.ExceptionBreakLabel.Name = "ExceptionBreakLabel";
            this.ExceptionBreakLabel.Size = new System.Drawing.Size(90, 13);
            this.ExceptionBreakLabel.TabIndex = 32;
            this.ExceptionBreakLabel.Text = "Exceptions Break";
            // 
            // BreakTimeLabel
            // 
            this.BreakTimeLabel.AutoSize = true;
            this.BreakTimeLabel.Location = new System.Drawing.Point(6, 60);
            this.BreakTimeLabel.Name = "BreakTimeLabel";
            this.BreakTimeLabel.Size = new System.Drawing.Size(61, 13);
            this.BreakTimeLabel.TabIndex = 34;
            this.BreakTimeLabel.Text = "Break Time";
            // 
            // ParallelExecuteMultiplesLabel
            // 
            this.ParallelExecuteMultiplesLabel.AutoSize = true;
            this.ParallelExecuteMultiplesLabel.Location = new System.Drawing.Point(6, 83);
            this.ParallelExecuteMultiplesLabel.Name = "ParallelExecuteMultiplesLabel";
            this.ParallelExecuteMultiplesLabel.Size = new System.Drawing.Size(124, 13);
            this.ParallelExecuteMultiplesLabel.TabIndex = 36;
            this.ParallelExecuteMultiplesLabel.Text = "Parallel ExecuteMultiples";
            // 
            // BatchSizeLabel
            // 
            this.BatchSizeLabel.AutoSize = true;
            this.BatchSizeLabel.Location = new System.Drawing.Point(6, 16);
            this.BatchSizeLabel.Name = "BatchSizeLabel";
            this.BatchSizeLabel.Size = new System.Drawing.Size(58, 13);
            this.BatchSizeLabel.TabIndex = 30;
            this.BatchSizeLabel.Text = "Batch Size";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 1, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(537, 226);
            this.tableLayoutPanel1.TabIndex = 31;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.groupBoxUserMapping, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.groupBoxLogging, 0, 1);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 170F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(262, 220);
            this.tableLayoutPanel2.TabIndex = 2;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 1;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Controls.Add(this.groupBoxProcessOptions, 0, 1);
            this.tableLayoutPanel3.Controls.Add(this.groupBoxPerformance, 0, 0);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(271, 3);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 2;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 110F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 110F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel3.Size = new System.Drawing.Size(263, 220);
            this.tableLayoutPanel3.TabIndex = 3;
            // 
            // ConfigurationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "ConfigurationControl";
            this.Size = new System.Drawing.Size(537, 226);
            this.groupBoxUserMapping.ResumeLayout(false);
            this.groupBoxUserMapping.PerformLayout();
            this.groupBoxLogging.ResumeLayout(false);
            this.groupBoxLogging.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TracingLevelNumericUpDown)).EndInit();
            this.groupBoxProcessOptions.ResumeLayout(false);
            this.groupBoxProcessOptions.PerformLayout();
            this.groupBoxPerformance.ResumeLayout(false);
            this.groupBoxPerformance.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExceptionBreakNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.BreakTimeNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ParallelExecuteMultiplesNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.BatchSizeNumericUpDown)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
