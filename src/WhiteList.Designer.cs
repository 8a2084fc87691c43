using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace jp.or.telredor.ebidfw.relay {
	partial class WhiteList {
		


       
		private System.ComponentModel.IContainer components;
        private Panel backPanel;
        private Button deleteButton;
        private Button addButton;
        private TextBox urlBox;
        private NotifyIcon myIcon;
        
        private ListView whitelistView;
			

		private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.backPanel = new System.Windows.Forms.Panel();
            this.deleteButton = new System.Windows.Forms.Button();
            this.addButton = new System.Windows.Forms.Button();
            this.urlBox = new System.Windows.Forms.TextBox();
            this.myIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.whitelistView = new System.Windows.Forms.ListView();
            this.backPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // backPanel
            // 
            this.backPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.backPanel.Controls.Add(this.deleteButton);
            this.backPanel.Controls.Add(this.addButton);
            this.backPanel.Controls.Add(this.urlBox);
            this.backPanel.Location = new System.Drawing.Point(10, 230);
            this.backPanel.Name = "backPanel";
            this.backPanel.Size = new System.Drawing.Size(344, 121);
            this.backPanel.TabIndex = 0;
            // 
            // deleteButton
            // 
            this.deleteButton.Location = new System.Drawing.Point(20, 78);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(302, 23);
            this.deleteButton.TabIndex = 2;
            this.deleteButton.Text = "削　　除";
            this.deleteButton.UseVisualStyleBackColor = true;
            this.deleteButton.Click += new System.EventHandler(this.DeleteButtonClick);
            // 
            // addButton
            // 
            this.addButton.Location = new System.Drawing.Point(20, 48);
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(302, 23);
            this.addButton.TabIndex = 1;
            this.addButton.Text = "追　　加";
            this.addButton.UseVisualStyleBackColor = true;
            this.addButton.Click += new System.EventHandler(this.AddButtonClick);
            // 
            // urlBox
            // 
            this.urlBox.Location = new System.Drawing.Point(20, 20);
            this.urlBox.Name = "urlBox";
            this.urlBox.Size = new System.Drawing.Size(302, 19);
            this.urlBox.TabIndex = 0;
            // 
            // myIcon
            // 
            this.myIcon.Text = "notifyIcon1";
            this.myIcon.Visible = true;
            // 
            // whitelistView
            // 
            this.whitelistView.Location = new System.Drawing.Point(10, 10);
            this.whitelistView.MultiSelect = false;
            this.whitelistView.Name = "whitelistView";
            this.whitelistView.Size = new System.Drawing.Size(346, 210);
            this.whitelistView.TabIndex = 1;
            this.whitelistView.UseCompatibleStateImageBehavior = false;
            // 
            // WhiteList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(364, 361);
            this.Controls.Add(this.whitelistView);
            this.Controls.Add(this.backPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WhiteList";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "許可URLリスト登録";
            this.TopMost = false;
            this.Load += new System.EventHandler(this.WhiteListFormLoad);
            this.backPanel.ResumeLayout(false);
            this.backPanel.PerformLayout();
            this.ResumeLayout(false);

        }
	}
	
}
