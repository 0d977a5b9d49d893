/*
 * A tool window whose TreeView other code grows through UpdateList, one node per call; _main opens
 * it when the debug setting is true.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace gclient
{
    public delegate void UpdateList(TreeNode node);

    public class debug_form : Form
    {
        public TreeView treeView1;

        public debug_form()
        {
            InitializeComponent();
        }
        public void UpdateList(TreeNode node)
        {
            treeView1.Nodes.Add(node);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(popup_form));
            this.treeView1 = new TreeView();
            this.SuspendLayout();
            // 
            // treeView1
            // 
            this.treeView1.Dock = DockStyle.Fill;
            this.treeView1.Location = new Point(0, 0);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new Size(475, 313);
            this.treeView1.TabIndex = 0;
            // 
            // debug_form
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(475, 313);
            this.Controls.Add(this.treeView1);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "debug_form";
            this.Text = "Debug";
            this.ResumeLayout(false);
        }
    }
}
