namespace ExcelAddIn_Visio
{
    partial class PropertyDialog
    {
        private System.Windows.Forms.TextBox tB_Output;

        private void InitializeComponent()
        {
            this.tB_Output = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            this.tB_Output.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tB_Output.Multiline = true;
            this.tB_Output.Name = "tB_Output";
            this.tB_Output.ReadOnly = true;
            this.tB_Output.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.ClientSize = new System.Drawing.Size(400, 300);
            this.Controls.Add(this.tB_Output);
            this.Name = "PropertyDialog";
            this.Text = "Properties";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
