namespace EvreMex.Plugin.Schedular
{
    partial class PrintForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrintForm));
            this.btnPageSetting = new System.Windows.Forms.Button();
            this.btnPreview = new System.Windows.Forms.Button();
            this.btnPrint = new System.Windows.Forms.Button();
            this.page = new System.Windows.Forms.PageSetupDialog();
            this.pdoc = new System.Drawing.Printing.PrintDocument();
            this.preview = new System.Windows.Forms.PrintPreviewDialog();
            this.print = new System.Windows.Forms.PrintDialog();
            this.SuspendLayout();
            // 
            // btnPageSetting
            // 
            this.btnPageSetting.AccessibleDescription = null;
            this.btnPageSetting.AccessibleName = null;
            resources.ApplyResources(this.btnPageSetting, "btnPageSetting");
            this.btnPageSetting.BackgroundImage = null;
            this.btnPageSetting.Font = null;
            this.btnPageSetting.Name = "btnPageSetting";
            this.btnPageSetting.UseVisualStyleBackColor = true;
            this.btnPageSetting.Click += new System.EventHandler(this.btnPageSetting_Click);
            // 
            // btnPreview
            // 
            this.btnPreview.AccessibleDescription = null;
            this.btnPreview.AccessibleName = null;
            resources.ApplyResources(this.btnPreview, "btnPreview");
            this.btnPreview.BackgroundImage = null;
            this.btnPreview.Font = null;
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.UseVisualStyleBackColor = true;
            this.btnPreview.Click += new System.EventHandler(this.btnPreview_Click);
            // 
            // btnPrint
            // 
            this.btnPrint.AccessibleDescription = null;
            this.btnPrint.AccessibleName = null;
            resources.ApplyResources(this.btnPrint, "btnPrint");
            this.btnPrint.BackgroundImage = null;
            this.btnPrint.Font = null;
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.UseVisualStyleBackColor = true;
            this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click);
            // 
            // page
            // 
            this.page.Document = this.pdoc;
            // 
            // pdoc
            // 
            this.pdoc.BeginPrint += new System.Drawing.Printing.PrintEventHandler(this.pdoc_BeginPrint);
            this.pdoc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.pdoc_PrintPage);
            // 
            // preview
            // 
            this.preview.AccessibleDescription = null;
            this.preview.AccessibleName = null;
            resources.ApplyResources(this.preview, "preview");
            this.preview.BackgroundImage = null;
            this.preview.Document = this.pdoc;
            this.preview.Font = null;
            this.preview.Name = "preview";
            // 
            // print
            // 
            this.print.Document = this.pdoc;
            this.print.UseEXDialog = true;
            // 
            // PrintForm
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.btnPrint);
            this.Controls.Add(this.btnPreview);
            this.Controls.Add(this.btnPageSetting);
            this.Font = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = null;
            this.Name = "PrintForm";
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Button btnPageSetting;
        private System.Windows.Forms.Button btnPreview;
        private System.Windows.Forms.Button btnPrint;
        private System.Windows.Forms.PageSetupDialog page;
        private System.Windows.Forms.PrintPreviewDialog preview;
        private System.Windows.Forms.PrintDialog print;
        private System.Drawing.Printing.PrintDocument pdoc;
    }
}
