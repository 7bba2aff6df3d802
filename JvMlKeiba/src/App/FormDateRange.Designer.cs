namespace JvMlKeiba.App;

partial class FormDateRange
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TableLayoutPanel tableRoot;
    private System.Windows.Forms.Label labelNote;
    private System.Windows.Forms.TableLayoutPanel tableDates;
    private System.Windows.Forms.Label labelPeriod;
    private Controls.DatePicker dateFrom;
    private System.Windows.Forms.Label labelTilde;
    private Controls.DatePicker dateTo;
    private System.Windows.Forms.FlowLayoutPanel panelButtons;
    private System.Windows.Forms.Button buttonOk;
    private System.Windows.Forms.Button buttonCancel;

    /// <summary>
    /// 使用中のリソースをすべてクリーンアップします。
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
    /// コード エディターで変更しないでください。
    /// </summary>
    private void InitializeComponent()
    {
        this.tableRoot = new System.Windows.Forms.TableLayoutPanel();
        this.labelNote = new System.Windows.Forms.Label();
        this.tableDates = new System.Windows.Forms.TableLayoutPanel();
        this.labelPeriod = new System.Windows.Forms.Label();
        this.dateFrom = new JvMlKeiba.Controls.DatePicker();
        this.labelTilde = new System.Windows.Forms.Label();
        this.dateTo = new JvMlKeiba.Controls.DatePicker();
        this.panelButtons = new System.Windows.Forms.FlowLayoutPanel();
        this.buttonOk = new System.Windows.Forms.Button();
        this.buttonCancel = new System.Windows.Forms.Button();
        this.tableRoot.SuspendLayout();
        this.tableDates.SuspendLayout();
        this.panelButtons.SuspendLayout();
        this.SuspendLayout();
        //
        // tableRoot
        //
        this.tableRoot.ColumnCount = 1;
        this.tableRoot.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tableRoot.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tableRoot.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tableRoot.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tableRoot.AutoSize = true;
        this.tableRoot.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tableRoot.Controls.Add(this.labelNote, 0, 0);
        this.tableRoot.Controls.Add(this.tableDates, 0, 1);
        this.tableRoot.Controls.Add(this.panelButtons, 0, 2);
        this.tableRoot.Location = new System.Drawing.Point(12, 12);
        this.tableRoot.Name = "tableRoot";
        this.tableRoot.RowCount = 3;
        this.tableRoot.TabIndex = 0;
        //
        // labelNote
        //
        this.labelNote.AutoSize = true;
        this.labelNote.MaximumSize = new System.Drawing.Size(420, 0);
        this.labelNote.Name = "labelNote";
        this.labelNote.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
        this.labelNote.TabIndex = 0;
        //
        // tableDates
        //
        this.tableDates.ColumnCount = 4;
        this.tableDates.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tableDates.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tableDates.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tableDates.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tableDates.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tableDates.AutoSize = true;
        this.tableDates.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tableDates.Controls.Add(this.labelPeriod, 0, 0);
        this.tableDates.Controls.Add(this.dateFrom, 1, 0);
        this.tableDates.Controls.Add(this.labelTilde, 2, 0);
        this.tableDates.Controls.Add(this.dateTo, 3, 0);
        this.tableDates.Name = "tableDates";
        this.tableDates.RowCount = 1;
        this.tableDates.TabIndex = 1;
        //
        // labelPeriod
        //
        this.labelPeriod.AutoSize = true;
        this.labelPeriod.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.labelPeriod.Name = "labelPeriod";
        this.labelPeriod.TabIndex = 0;
        this.labelPeriod.Text = "期間";
        //
        // dateFrom
        //
        this.dateFrom.Format = System.Windows.Forms.DateTimePickerFormat.Short;
        this.dateFrom.MinDate = new System.DateTime(1986, 1, 1, 0, 0, 0, 0);
        this.dateFrom.Name = "dateFrom";
        this.dateFrom.Size = new System.Drawing.Size(130, 23);
        this.dateFrom.TabIndex = 1;
        //
        // labelTilde
        //
        this.labelTilde.AutoSize = true;
        this.labelTilde.Anchor = System.Windows.Forms.AnchorStyles.None;
        this.labelTilde.Name = "labelTilde";
        this.labelTilde.TabIndex = 2;
        this.labelTilde.Text = "〜";
        //
        // dateTo
        //
        this.dateTo.Format = System.Windows.Forms.DateTimePickerFormat.Short;
        this.dateTo.MinDate = new System.DateTime(1986, 1, 1, 0, 0, 0, 0);
        this.dateTo.Name = "dateTo";
        this.dateTo.Size = new System.Drawing.Size(130, 23);
        this.dateTo.TabIndex = 3;
        //
        // panelButtons
        //
        this.panelButtons.Anchor = System.Windows.Forms.AnchorStyles.Right;
        this.panelButtons.AutoSize = true;
        this.panelButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.panelButtons.WrapContents = false;
        this.panelButtons.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
        this.panelButtons.Controls.Add(this.buttonOk);
        this.panelButtons.Controls.Add(this.buttonCancel);
        this.panelButtons.Name = "panelButtons";
        this.panelButtons.TabIndex = 2;
        //
        // buttonOk
        //
        this.buttonOk.AutoSize = true;
        this.buttonOk.MinimumSize = new System.Drawing.Size(90, 28);
        this.buttonOk.Name = "buttonOk";
        this.buttonOk.TabIndex = 0;
        this.buttonOk.Text = "実行";
        this.buttonOk.UseVisualStyleBackColor = true;
        this.buttonOk.Click += new System.EventHandler(this.ButtonOk_Click);
        //
        // buttonCancel
        //
        this.buttonCancel.AutoSize = true;
        this.buttonCancel.MinimumSize = new System.Drawing.Size(90, 28);
        this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.buttonCancel.Name = "buttonCancel";
        this.buttonCancel.TabIndex = 1;
        this.buttonCancel.Text = "キャンセル";
        this.buttonCancel.UseVisualStyleBackColor = true;
        //
        // FormDateRange
        //
        this.AcceptButton = this.buttonOk;
        this.CancelButton = this.buttonCancel;
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.tableRoot);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Padding = new System.Windows.Forms.Padding(12);
        this.Name = "FormDateRange";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.tableRoot.ResumeLayout(false);
        this.tableRoot.PerformLayout();
        this.tableDates.ResumeLayout(false);
        this.tableDates.PerformLayout();
        this.panelButtons.ResumeLayout(false);
        this.panelButtons.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
