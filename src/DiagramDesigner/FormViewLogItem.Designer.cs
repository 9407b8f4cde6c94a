namespace DiagramDesigner
{
    partial class FormViewLogItem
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormViewLogItem));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.but_save = new System.Windows.Forms.Button();
            this.but_close = new System.Windows.Forms.Button();
            this.maintab = new AdvancedControl.CTabControl();
            this.tab_text = new System.Windows.Forms.TabPage();
            this.textBox = new System.Windows.Forms.RichTextBox();
            this.tab_datatable = new System.Windows.Forms.TabPage();
            this.data_datatable = new System.Windows.Forms.DataGridView();
            this.menu_cell = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menu_cell_copy = new System.Windows.Forms.ToolStripMenuItem();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.but_jsonvoewer = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.maintab.SuspendLayout();
            this.tab_text.SuspendLayout();
            this.tab_datatable.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.data_datatable)).BeginInit();
            this.menu_cell.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.maintab, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(784, 361);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.but_jsonvoewer);
            this.panel1.Controls.Add(this.but_save);
            this.panel1.Controls.Add(this.but_close);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(3, 329);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(778, 29);
            this.panel1.TabIndex = 1;
            // 
            // but_save
            // 
            this.but_save.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.but_save.Location = new System.Drawing.Point(9, 3);
            this.but_save.Name = "but_save";
            this.but_save.Size = new System.Drawing.Size(75, 23);
            this.but_save.TabIndex = 1;
            this.but_save.Text = "Save";
            this.but_save.UseVisualStyleBackColor = true;
            this.but_save.Click += new System.EventHandler(this.but_save_Click);
            // 
            // but_close
            // 
            this.but_close.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.but_close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.but_close.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.but_close.Location = new System.Drawing.Point(694, 3);
            this.but_close.Name = "but_close";
            this.but_close.Size = new System.Drawing.Size(75, 23);
            this.but_close.TabIndex = 0;
            this.but_close.Text = "Close";
            this.but_close.UseVisualStyleBackColor = true;
            this.but_close.Click += new System.EventHandler(this.but_close_Click);
            // 
            // maintab
            // 
            this.maintab.Controls.Add(this.tab_text);
            this.maintab.Controls.Add(this.tab_datatable);
            this.maintab.Dock = System.Windows.Forms.DockStyle.Fill;
            this.maintab.Location = new System.Drawing.Point(3, 3);
            this.maintab.Name = "maintab";
            this.maintab.SelectedIndex = 0;
            this.maintab.Size = new System.Drawing.Size(778, 320);
            this.maintab.TabIndex = 2;
            // 
            // tab_text
            // 
            this.tab_text.Controls.Add(this.textBox);
            this.tab_text.Location = new System.Drawing.Point(4, 22);
            this.tab_text.Name = "tab_text";
            this.tab_text.Padding = new System.Windows.Forms.Padding(3);
            this.tab_text.Size = new System.Drawing.Size(770, 294);
            this.tab_text.TabIndex = 0;
            this.tab_text.Text = "tab_text";
            // 
            // textBox
            // 
            this.textBox.BackColor = System.Drawing.Color.White;
            this.textBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox.Location = new System.Drawing.Point(3, 3);
            this.textBox.Name = "textBox";
            this.textBox.ReadOnly = true;
            this.textBox.Size = new System.Drawing.Size(764, 288);
            this.textBox.TabIndex = 2;
            this.textBox.Text = "";
            this.textBox.WordWrap = false;
            this.textBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.textBox_LinkClicked);
            // 
            // tab_datatable
            // 
            this.tab_datatable.Controls.Add(this.data_datatable);
            this.tab_datatable.Location = new System.Drawing.Point(4, 22);
            this.tab_datatable.Name = "tab_datatable";
            this.tab_datatable.Padding = new System.Windows.Forms.Padding(3);
            this.tab_datatable.Size = new System.Drawing.Size(770, 294);
            this.tab_datatable.TabIndex = 1;
            this.tab_datatable.Text = "tab_datatable";
            // 
            // data_datatable
            // 
            this.data_datatable.AllowUserToAddRows = false;
            this.data_datatable.AllowUserToDeleteRows = false;
            this.data_datatable.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.data_datatable.ContextMenuStrip = this.menu_cell;
            this.data_datatable.Dock = System.Windows.Forms.DockStyle.Fill;
            this.data_datatable.Location = new System.Drawing.Point(3, 3);
            this.data_datatable.MultiSelect = false;
            this.data_datatable.Name = "data_datatable";
            this.data_datatable.ReadOnly = true;
            this.data_datatable.RowHeadersVisible = false;
            this.data_datatable.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.data_datatable.Size = new System.Drawing.Size(764, 288);
            this.data_datatable.TabIndex = 0;
            this.data_datatable.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.data_datatable_CellDoubleClick);
            this.data_datatable.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.data_datatable_DataError);
            // 
            // menu_cell
            // 
            this.menu_cell.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_cell_copy});
            this.menu_cell.Name = "menu_cell";
            this.menu_cell.Size = new System.Drawing.Size(140, 26);
            // 
            // menu_cell_copy
            // 
            this.menu_cell_copy.Name = "menu_cell_copy";
            this.menu_cell_copy.Size = new System.Drawing.Size(139, 22);
            this.menu_cell_copy.Text = "Копировать";
            this.menu_cell_copy.Click += new System.EventHandler(this.menu_cell_copy_Click);
            // 
            // but_jsonvoewer
            // 
            this.but_jsonvoewer.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.but_jsonvoewer.Location = new System.Drawing.Point(90, 3);
            this.but_jsonvoewer.Name = "but_jsonvoewer";
            this.but_jsonvoewer.Size = new System.Drawing.Size(145, 23);
            this.but_jsonvoewer.TabIndex = 2;
            this.but_jsonvoewer.Text = "Save";
            this.but_jsonvoewer.UseVisualStyleBackColor = true;
            this.but_jsonvoewer.Click += new System.EventHandler(this.but_jsonvoewer_Click);
            // 
            // FormViewLogItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.but_close;
            this.ClientSize = new System.Drawing.Size(784, 361);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormViewLogItem";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Load += new System.EventHandler(this.FormViewLogItem_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.maintab.ResumeLayout(false);
            this.tab_text.ResumeLayout(false);
            this.tab_datatable.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.data_datatable)).EndInit();
            this.menu_cell.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button but_close;
        private System.Windows.Forms.RichTextBox textBox;
        private System.Windows.Forms.Button but_save;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private AdvancedControl.CTabControl maintab;
        private System.Windows.Forms.TabPage tab_text;
        private System.Windows.Forms.TabPage tab_datatable;
        private System.Windows.Forms.DataGridView data_datatable;
        private System.Windows.Forms.ContextMenuStrip menu_cell;
        private System.Windows.Forms.ToolStripMenuItem menu_cell_copy;
        private System.Windows.Forms.Button but_jsonvoewer;
    }
}
