/*
 * Shows a borderless modal dialog that lists the entries of Program.filesinuse, which the load
 * handler copies into the list box. The "Повторить" button returns Retry, while the close button,
 * the "Завершить установку" button and Escape return Cancel. The form has no title bar, so the
 * full-size panel behind the controls serves as the drag handle: mouse down records the cursor and
 * form positions, and mouse move shifts the form by the cursor's offset until mouse up.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Welletec.GARVANEX.DiagnosticService.Setup
{
    /// <summary>
    /// Класс, описывающий форму "Файлы, используемые программой установки DTF" 
    /// </summary>
    public class DTFFilesInUse : Form
    {
        /// <summary>
        /// Set only between mouse down and mouse up on the panel, so moving the mouse without
        /// pressing a button does not move the form.
        /// </summary>
        private bool dragging;
        private Point dragCursorPoint;
        private Point dragFormPoint;

        private IContainer components;
        private Button button_ok;
        private ListBox listBox_filesinuse;
        private Label label_filesinuse;
        private Button button_Cancel;
        private Panel panel;
        private Button btn_Close;
        private ImageList imageList;

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        public DTFFilesInUse()
        {
            InitializeComponent();
        }

        private void DTFFilesInUse_Load(object sender, EventArgs e)
        {
            label_filesinuse.Text = "Для продолжения установки следует закрыть следующие приложения:";
            foreach (string file in Program.filesinuse)
            {
                listBox_filesinuse.Items.Add(file);
            }
        }

        private void button_ok_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Retry;
        }

        private void btn_Close_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private void panel_MouseDown(object sender, MouseEventArgs e)
        {
            dragging = true;
            dragCursorPoint = Cursor.Position;
            dragFormPoint = this.Location;
        }

        private void panel_MouseUp(object sender, MouseEventArgs e)
        {
            dragging = false;
        }

        private void panel_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragging)
            {
                // For example, pressing at cursor (100, 100) with the form at (50, 50) and then
                // moving to (130, 110) gives an offset of (30, 10), which moves the form to (80,
                // 60).
                Point dif = Point.Subtract(Cursor.Position, new Size(dragCursorPoint));
                this.Location = Point.Add(dragFormPoint, new Size(dif));
            }
        }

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
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DTFFilesInUse));
            this.button_ok = new Button();
            this.listBox_filesinuse = new ListBox();
            this.label_filesinuse = new Label();
            this.button_Cancel = new Button();
            this.panel = new Panel();
            this.btn_Close = new Button();
            this.imageList = new ImageList(this.components);
            this.panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // button_ok
            // 
            this.button_ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button_ok.BackColor = Color.White;
            this.button_ok.DialogResult = DialogResult.Cancel;
            this.button_ok.FlatAppearance.MouseOverBackColor = Color.DarkGray;
            this.button_ok.FlatStyle = FlatStyle.Flat;
            this.button_ok.Font = new Font("Segoe UI", 7.8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.button_ok.ForeColor = Color.Black;
            this.button_ok.Location = new Point(532, 456);
            this.button_ok.Margin = new Padding(4);
            this.button_ok.Name = "button_ok";
            this.button_ok.Size = new Size(119, 28);
            this.button_ok.TabIndex = 4;
            this.button_ok.Text = "Повторить";
            this.button_ok.UseVisualStyleBackColor = false;
            this.button_ok.Click += new EventHandler(this.button_ok_Click);
            // 
            // listBox_filesinuse
            // 
            this.listBox_filesinuse.BackColor = Color.White;
            this.listBox_filesinuse.BorderStyle = BorderStyle.FixedSingle;
            this.listBox_filesinuse.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.listBox_filesinuse.ForeColor = Color.Black;
            this.listBox_filesinuse.FormattingEnabled = true;
            this.listBox_filesinuse.ItemHeight = 20;
            this.listBox_filesinuse.Location = new Point(16, 100);
            this.listBox_filesinuse.Margin = new Padding(4);
            this.listBox_filesinuse.Name = "listBox_filesinuse";
            this.listBox_filesinuse.Size = new Size(634, 342);
            this.listBox_filesinuse.TabIndex = 6;
            // 
            // label_filesinuse
            // 
            this.label_filesinuse.BackColor = Color.White;
            this.label_filesinuse.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.label_filesinuse.ForeColor = Color.Black;
            this.label_filesinuse.Location = new Point(16, 47);
            this.label_filesinuse.Margin = new Padding(4, 0, 4, 0);
            this.label_filesinuse.Name = "label_filesinuse";
            this.label_filesinuse.Size = new Size(635, 41);
            this.label_filesinuse.TabIndex = 7;
            this.label_filesinuse.Text = "label_filesinuse";
            // 
            // button_Cancel
            // 
            this.button_Cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button_Cancel.BackColor = Color.White;
            this.button_Cancel.DialogResult = DialogResult.Cancel;
            this.button_Cancel.FlatAppearance.MouseOverBackColor = Color.DarkGray;
            this.button_Cancel.FlatStyle = FlatStyle.Flat;
            this.button_Cancel.Font = new Font("Segoe UI", 7.8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.button_Cancel.ForeColor = Color.Black;
            this.button_Cancel.Location = new Point(330, 456);
            this.button_Cancel.Margin = new Padding(4);
            this.button_Cancel.Name = "button_Cancel";
            this.button_Cancel.Size = new Size(184, 28);
            this.button_Cancel.TabIndex = 8;
            this.button_Cancel.Text = "Завершить установку";
            this.button_Cancel.UseVisualStyleBackColor = false;
            // 
            // panel
            // 
            this.panel.BackColor = Color.White;
            this.panel.BorderStyle = BorderStyle.FixedSingle;
            this.panel.Controls.Add(this.btn_Close);
            this.panel.Dock = DockStyle.Fill;
            this.panel.Location = new Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new Size(667, 497);
            this.panel.TabIndex = 9;
            this.panel.MouseDown += new MouseEventHandler(this.panel_MouseDown);
            this.panel.MouseMove += new MouseEventHandler(this.panel_MouseMove);
            this.panel.MouseUp += new MouseEventHandler(this.panel_MouseUp);
            // 
            // btn_Close
            // 
            this.btn_Close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btn_Close.AutoSize = true;
            this.btn_Close.BackColor = Color.Transparent;
            this.btn_Close.DialogResult = DialogResult.Cancel;
            this.btn_Close.FlatAppearance.BorderSize = 0;
            this.btn_Close.FlatAppearance.MouseOverBackColor = Color.Gray;
            this.btn_Close.FlatStyle = FlatStyle.Flat;
            this.btn_Close.ImageKey = "Close_Black.bmp";
            this.btn_Close.ImageList = this.imageList;
            this.btn_Close.Location = new Point(617, 9);
            this.btn_Close.Margin = new Padding(0);
            this.btn_Close.Name = "btn_Close";
            this.btn_Close.Size = new Size(32, 30);
            this.btn_Close.TabIndex = 28;
            this.btn_Close.UseVisualStyleBackColor = false;
            this.btn_Close.Click += new EventHandler(this.btn_Close_Click);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = Color.White;
            this.imageList.Images.SetKeyName(0, "Close_Black.bmp");
            // 
            // DTFFilesInUse
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.CancelButton = this.button_Cancel;
            this.ClientSize = new Size(667, 497);
            this.Controls.Add(this.button_Cancel);
            this.Controls.Add(this.label_filesinuse);
            this.Controls.Add(this.listBox_filesinuse);
            this.Controls.Add(this.button_ok);
            this.Controls.Add(this.panel);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DTFFilesInUse";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Программа установки";
            this.Load += new EventHandler(this.DTFFilesInUse_Load);
            this.panel.ResumeLayout(false);
            this.panel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
