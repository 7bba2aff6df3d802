namespace JvMlKeiba.App;

// 処理中ダイアログ。件数が決められない処理は帯を流して動いていることを示し、
// 件数が決まるときは数で進む。呼び出し元のウィンドウの中央に開く。
public partial class FormProgress
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TableLayoutPanel layout;
    private System.Windows.Forms.Label lblCaption;
    private System.Windows.Forms.Label lblDetail;
    private System.Windows.Forms.ProgressBar bar;
    private System.Windows.Forms.Button btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        layout = new System.Windows.Forms.TableLayoutPanel();
        lblCaption = new System.Windows.Forms.Label();
        lblDetail = new System.Windows.Forms.Label();
        bar = new System.Windows.Forms.ProgressBar();
        btnCancel = new System.Windows.Forms.Button();
        layout.SuspendLayout();
        SuspendLayout();
        // layout
        layout.AutoSize = true;
        layout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        layout.ColumnCount = 1;
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        layout.Controls.Add(lblCaption, 0, 0);
        layout.Controls.Add(lblDetail, 0, 1);
        layout.Controls.Add(bar, 0, 2);
        layout.Controls.Add(btnCancel, 0, 3);
        layout.Dock = System.Windows.Forms.DockStyle.Fill;
        layout.Location = new System.Drawing.Point(0, 0);
        layout.Name = "layout";
        layout.Padding = new System.Windows.Forms.Padding(18, 16, 18, 16);
        layout.RowCount = 4;
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.Size = new System.Drawing.Size(440, 150);
        layout.TabIndex = 0;
        // lblCaption
        lblCaption.AutoSize = true;
        lblCaption.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        lblCaption.Name = "lblCaption";
        lblCaption.TabIndex = 0;
        lblCaption.Text = "";
        // lblDetail
        lblDetail.AutoEllipsis = true;
        lblDetail.Dock = System.Windows.Forms.DockStyle.Fill;
        lblDetail.ForeColor = System.Drawing.SystemColors.GrayText;
        lblDetail.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        lblDetail.Name = "lblDetail";
        lblDetail.Size = new System.Drawing.Size(404, 18);
        lblDetail.TabIndex = 1;
        // bar
        bar.Dock = System.Windows.Forms.DockStyle.Fill;
        bar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);
        bar.Name = "bar";
        bar.Size = new System.Drawing.Size(404, 22);
        bar.TabIndex = 2;
        // btnCancel
        btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Right;
        btnCancel.TabStop = false;
        btnCancel.Margin = new System.Windows.Forms.Padding(0);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new System.Drawing.Size(92, 30);
        btnCancel.TabIndex = 3;
        btnCancel.Text = "中止";
        btnCancel.UseVisualStyleBackColor = true;
        btnCancel.Click += new System.EventHandler(btnCancel_Click);
        // FormProgress
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        ClientSize = new System.Drawing.Size(440, 150);
        ControlBox = false;
        Controls.Add(layout);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FormProgress";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "処理中";
        layout.ResumeLayout(false);
        layout.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
