using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.App;

partial class FormOptions
{
    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tableRoot = new TableLayoutPanel();
        groupData = new GroupBox();
        tableData = new TableLayoutPanel();
        labelDataRoot = new Label();
        textDataRoot = new TextBox();
        buttonBrowse = new Button();
        buttonDefault = new Button();
        labelDataNote = new Label();
        labelOutputRoot = new Label();
        textOutputRoot = new TextBox();
        buttonOutputBrowse = new Button();
        buttonOutputDefault = new Button();
        labelOutputNote = new Label();
        panelButtons = new FlowLayoutPanel();
        buttonCancel = new Button();
        buttonOk = new Button();
        tableRoot.SuspendLayout();
        groupData.SuspendLayout();
        tableData.SuspendLayout();
        panelButtons.SuspendLayout();
        SuspendLayout();
        //
        // tableRoot
        //
        tableRoot.AutoSize = true;
        tableRoot.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tableRoot.ColumnCount = 1;
        tableRoot.ColumnStyles.Add(new ColumnStyle());
        tableRoot.Controls.Add(groupData, 0, 0);
        tableRoot.Controls.Add(panelButtons, 0, 1);
        tableRoot.Location = new Point(12, 12);
        tableRoot.Name = "tableRoot";
        tableRoot.RowCount = 2;
        tableRoot.RowStyles.Add(new RowStyle());
        tableRoot.RowStyles.Add(new RowStyle());
        tableRoot.TabIndex = 0;
        //
        // groupData
        //
        groupData.AutoSize = true;
        groupData.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        groupData.Controls.Add(tableData);
        groupData.Dock = DockStyle.Fill;
        groupData.Name = "groupData";
        groupData.Padding = new Padding(8);
        groupData.TabIndex = 0;
        groupData.TabStop = false;
        groupData.Text = PageData;
        //
        // tableData
        //
        tableData.AutoSize = true;
        tableData.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tableData.ColumnCount = 4;
        tableData.ColumnStyles.Add(new ColumnStyle());
        tableData.ColumnStyles.Add(new ColumnStyle());
        tableData.ColumnStyles.Add(new ColumnStyle());
        tableData.ColumnStyles.Add(new ColumnStyle());
        tableData.Controls.Add(labelDataRoot, 0, 0);
        tableData.Controls.Add(textDataRoot, 1, 0);
        tableData.Controls.Add(buttonBrowse, 2, 0);
        tableData.Controls.Add(buttonDefault, 3, 0);
        tableData.Controls.Add(labelDataNote, 1, 1);
        tableData.Controls.Add(labelOutputRoot, 0, 2);
        tableData.Controls.Add(textOutputRoot, 1, 2);
        tableData.Controls.Add(buttonOutputBrowse, 2, 2);
        tableData.Controls.Add(buttonOutputDefault, 3, 2);
        tableData.Controls.Add(labelOutputNote, 1, 3);
        tableData.Dock = DockStyle.Fill;
        tableData.Name = "tableData";
        tableData.RowCount = 4;
        tableData.RowStyles.Add(new RowStyle());
        tableData.RowStyles.Add(new RowStyle());
        tableData.RowStyles.Add(new RowStyle());
        tableData.RowStyles.Add(new RowStyle());
        tableData.TabIndex = 0;
        //
        // labelDataRoot
        //
        labelDataRoot.Anchor = AnchorStyles.Left;
        labelDataRoot.AutoSize = true;
        labelDataRoot.Name = "labelDataRoot";
        labelDataRoot.TabIndex = 0;
        labelDataRoot.Text = "データフォルダ";
        //
        // textDataRoot
        //
        textDataRoot.Anchor = AnchorStyles.Left;
        textDataRoot.MinimumSize = new Size(420, 0);
        textDataRoot.Name = "textDataRoot";
        textDataRoot.Size = new Size(420, 23);
        textDataRoot.TabIndex = 1;
        //
        // buttonBrowse
        //
        buttonBrowse.AutoSize = true;
        buttonBrowse.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        buttonBrowse.Name = "buttonBrowse";
        buttonBrowse.Padding = new Padding(8, 2, 8, 2);
        buttonBrowse.TabIndex = 2;
        buttonBrowse.Text = "参照...";
        buttonBrowse.UseVisualStyleBackColor = true;
        buttonBrowse.Click += ButtonBrowse_Click;
        //
        // buttonDefault
        //
        buttonDefault.AutoSize = true;
        buttonDefault.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        buttonDefault.Name = "buttonDefault";
        buttonDefault.Padding = new Padding(8, 2, 8, 2);
        buttonDefault.TabIndex = 3;
        buttonDefault.Text = "デフォルトに戻す";
        buttonDefault.UseVisualStyleBackColor = true;
        buttonDefault.Click += ButtonDefault_Click;
        //
        // labelDataNote
        //
        labelDataNote.AutoSize = true;
        tableData.SetColumnSpan(labelDataNote, 3);
        labelDataNote.ForeColor = SystemColors.GrayText;
        labelDataNote.MaximumSize = new Size(560, 0);
        labelDataNote.Name = "labelDataNote";
        labelDataNote.TabIndex = 4;
        //
        // labelOutputRoot
        //
        labelOutputRoot.Anchor = AnchorStyles.Left;
        labelOutputRoot.AutoSize = true;
        labelOutputRoot.Name = "labelOutputRoot";
        labelOutputRoot.TabIndex = 5;
        labelOutputRoot.Text = "出力先";
        //
        // textOutputRoot
        //
        textOutputRoot.Anchor = AnchorStyles.Left;
        textOutputRoot.MinimumSize = new Size(420, 0);
        textOutputRoot.Name = "textOutputRoot";
        textOutputRoot.Size = new Size(420, 23);
        textOutputRoot.TabIndex = 6;
        //
        // buttonOutputBrowse
        //
        buttonOutputBrowse.AutoSize = true;
        buttonOutputBrowse.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        buttonOutputBrowse.Name = "buttonOutputBrowse";
        buttonOutputBrowse.Padding = new Padding(8, 2, 8, 2);
        buttonOutputBrowse.TabIndex = 7;
        buttonOutputBrowse.Text = "参照...";
        buttonOutputBrowse.UseVisualStyleBackColor = true;
        buttonOutputBrowse.Click += ButtonOutputBrowse_Click;
        //
        // buttonOutputDefault
        //
        buttonOutputDefault.AutoSize = true;
        buttonOutputDefault.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        buttonOutputDefault.Name = "buttonOutputDefault";
        buttonOutputDefault.Padding = new Padding(8, 2, 8, 2);
        buttonOutputDefault.TabIndex = 8;
        buttonOutputDefault.Text = "デフォルトに戻す";
        buttonOutputDefault.UseVisualStyleBackColor = true;
        buttonOutputDefault.Click += ButtonOutputDefault_Click;
        //
        // labelOutputNote
        //
        labelOutputNote.AutoSize = true;
        tableData.SetColumnSpan(labelOutputNote, 3);
        labelOutputNote.ForeColor = SystemColors.GrayText;
        labelOutputNote.MaximumSize = new Size(560, 0);
        labelOutputNote.Name = "labelOutputNote";
        labelOutputNote.TabIndex = 9;
        //
        // panelButtons
        //
        panelButtons.Anchor = AnchorStyles.Right;
        panelButtons.AutoSize = true;
        panelButtons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panelButtons.Controls.Add(buttonOk);
        panelButtons.Controls.Add(buttonCancel);
        panelButtons.Name = "panelButtons";
        panelButtons.Padding = new Padding(0, 8, 0, 0);
        panelButtons.TabIndex = 1;
        panelButtons.WrapContents = false;
        //
        // buttonOk
        //
        buttonOk.AutoSize = true;
        buttonOk.MinimumSize = new Size(90, 28);
        buttonOk.Name = "buttonOk";
        buttonOk.TabIndex = 0;
        buttonOk.Text = "OK";
        buttonOk.UseVisualStyleBackColor = true;
        buttonOk.Click += ButtonOk_Click;
        //
        // buttonCancel
        //
        buttonCancel.AutoSize = true;
        buttonCancel.DialogResult = DialogResult.Cancel;
        buttonCancel.MinimumSize = new Size(90, 28);
        buttonCancel.Name = "buttonCancel";
        buttonCancel.TabIndex = 1;
        buttonCancel.Text = "キャンセル";
        buttonCancel.UseVisualStyleBackColor = true;
        //
        // FormOptions
        //
        AcceptButton = buttonOk;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = buttonCancel;
        Controls.Add(tableRoot);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FormOptions";
        Padding = new Padding(12);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "オプション";
        tableRoot.ResumeLayout(false);
        tableRoot.PerformLayout();
        groupData.ResumeLayout(false);
        groupData.PerformLayout();
        tableData.ResumeLayout(false);
        tableData.PerformLayout();
        panelButtons.ResumeLayout(false);
        panelButtons.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    private TableLayoutPanel tableRoot = null!;
    private GroupBox groupData = null!;
    private TableLayoutPanel tableData = null!;
    private Label labelDataRoot = null!;
    private TextBox textDataRoot = null!;
    private Button buttonBrowse = null!;
    private Button buttonDefault = null!;
    private Label labelDataNote = null!;
    private Label labelOutputRoot = null!;
    private TextBox textOutputRoot = null!;
    private Button buttonOutputBrowse = null!;
    private Button buttonOutputDefault = null!;
    private Label labelOutputNote = null!;
    private FlowLayoutPanel panelButtons = null!;
    private Button buttonOk = null!;
    private Button buttonCancel = null!;
}
