namespace MiteVex
{
    internal partial class ControlClusters
    {
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ControlClusters));
            this.textBoxStatus = new System.Windows.Forms.TextBox();
            this.labelDotsShown = new System.Windows.Forms.Label();
            this.buttonZoomOut = new System.Windows.Forms.Button();
            this.buttonZoomIn = new System.Windows.Forms.Button();
            this.buttonResetZoom = new System.Windows.Forms.Button();
            this.labelZoom = new System.Windows.Forms.Label();
            this.textBoxDotsShowing = new System.Windows.Forms.TextBox();
            this.buttonClearAllDots = new System.Windows.Forms.Button();
            this.buttonClearThisChannel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxStatus
            // 
            this.textBoxStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxStatus.Location = new System.Drawing.Point(3, 139);
            this.textBoxStatus.Multiline = true;
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ReadOnly = true;
            this.textBoxStatus.Size = new System.Drawing.Size(157, 499);
            this.textBoxStatus.TabIndex = 16;
            // 
            // labelDotsShown
            // 
            this.labelDotsShown.AutoSize = true;
            this.labelDotsShown.Location = new System.Drawing.Point(64, 53);
            this.labelDotsShown.Name = "labelDotsShown";
            this.labelDotsShown.Size = new System.Drawing.Size(61, 13);
            this.labelDotsShown.TabIndex = 18;
            this.labelDotsShown.Text = "dots shown";
            // 
            // buttonZoomOut
            // 
            this.buttonZoomOut.AutoSize = true;
            this.buttonZoomOut.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonZoomOut.BackgroundImage")));
            this.buttonZoomOut.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.buttonZoomOut.FlatAppearance.BorderSize = 0;
            this.buttonZoomOut.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonZoomOut.ForeColor = System.Drawing.Color.Transparent;
            this.buttonZoomOut.Location = new System.Drawing.Point(48, 100);
            this.buttonZoomOut.Name = "buttonZoomOut";
            this.buttonZoomOut.Size = new System.Drawing.Size(32, 32);
            this.buttonZoomOut.TabIndex = 26;
            this.buttonZoomOut.UseVisualStyleBackColor = true;
            this.buttonZoomOut.Click += new System.EventHandler(this.buttonZoomOut_Click);
            // 
            // buttonZoomIn
            // 
            this.buttonZoomIn.AutoSize = true;
            this.buttonZoomIn.BackColor = System.Drawing.Color.Transparent;
            this.buttonZoomIn.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonZoomIn.BackgroundImage")));
            this.buttonZoomIn.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.buttonZoomIn.FlatAppearance.BorderSize = 0;
            this.buttonZoomIn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonZoomIn.ForeColor = System.Drawing.Color.Transparent;
            this.buttonZoomIn.Location = new System.Drawing.Point(12, 100);
            this.buttonZoomIn.Name = "buttonZoomIn";
            this.buttonZoomIn.Size = new System.Drawing.Size(32, 32);
            this.buttonZoomIn.TabIndex = 25;
            this.buttonZoomIn.UseVisualStyleBackColor = false;
            this.buttonZoomIn.Click += new System.EventHandler(this.buttonZoomIn_Click);
            // 
            // buttonResetZoom
            // 
            this.buttonResetZoom.AutoSize = true;
            this.buttonResetZoom.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonResetZoom.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonResetZoom.Location = new System.Drawing.Point(91, 98);
            this.buttonResetZoom.Name = "buttonResetZoom";
            this.buttonResetZoom.Size = new System.Drawing.Size(68, 34);
            this.buttonResetZoom.TabIndex = 24;
            this.buttonResetZoom.Text = "Reset Zoom";
            this.buttonResetZoom.UseVisualStyleBackColor = true;
            this.buttonResetZoom.Click += new System.EventHandler(this.buttonResetZoom_Click);
            // 
            // labelZoom
            // 
            this.labelZoom.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelZoom.Location = new System.Drawing.Point(7, 79);
            this.labelZoom.Name = "labelZoom";
            this.labelZoom.Size = new System.Drawing.Size(122, 16);
            this.labelZoom.TabIndex = 27;
            this.labelZoom.Text = "Zoom: 1x";
            this.labelZoom.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // textBoxDotsShowing
            // 
            this.textBoxDotsShowing.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxDotsShowing.Location = new System.Drawing.Point(0, 53);
            this.textBoxDotsShowing.Name = "textBoxDotsShowing";
            this.textBoxDotsShowing.ReadOnly = true;
            this.textBoxDotsShowing.Size = new System.Drawing.Size(62, 13);
            this.textBoxDotsShowing.TabIndex = 22;
            this.textBoxDotsShowing.Text = "0";
            this.textBoxDotsShowing.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // buttonClearAllDots
            // 
            this.buttonClearAllDots.AutoSize = true;
            this.buttonClearAllDots.Location = new System.Drawing.Point(3, 3);
            this.buttonClearAllDots.Name = "buttonClearAllDots";
            this.buttonClearAllDots.Size = new System.Drawing.Size(156, 23);
            this.buttonClearAllDots.TabIndex = 21;
            this.buttonClearAllDots.Text = "Clear all channels";
            this.buttonClearAllDots.UseVisualStyleBackColor = true;
            this.buttonClearAllDots.Click += new System.EventHandler(this.buttonClearAllDots_Click);
            // 
            // buttonClearThisChannel
            // 
            this.buttonClearThisChannel.AutoSize = true;
            this.buttonClearThisChannel.Location = new System.Drawing.Point(3, 27);
            this.buttonClearThisChannel.Name = "buttonClearThisChannel";
            this.buttonClearThisChannel.Size = new System.Drawing.Size(156, 23);
            this.buttonClearThisChannel.TabIndex = 28;
            this.buttonClearThisChannel.Text = "Clear selected chan";
            this.buttonClearThisChannel.UseVisualStyleBackColor = true;
            this.buttonClearThisChannel.Click += new System.EventHandler(this.buttonClearThisChannel_Click);
            // 
            // ControlClusters
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.buttonClearThisChannel);
            this.Controls.Add(this.labelZoom);
            this.Controls.Add(this.buttonZoomOut);
            this.Controls.Add(this.buttonZoomIn);
            this.Controls.Add(this.buttonResetZoom);
            this.Controls.Add(this.textBoxDotsShowing);
            this.Controls.Add(this.buttonClearAllDots);
            this.Controls.Add(this.labelDotsShown);
            this.Controls.Add(this.textBoxStatus);
            this.MinimumSize = new System.Drawing.Size(53, 0);
            this.Name = "ControlClusters";
            this.Size = new System.Drawing.Size(162, 650);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        public System.Windows.Forms.TextBox textBoxStatus;
        private System.Windows.Forms.Label labelDotsShown;
        private System.Windows.Forms.Button buttonZoomOut;
        private System.Windows.Forms.Button buttonZoomIn;
        public System.Windows.Forms.Button buttonResetZoom;
        public System.Windows.Forms.Label labelZoom;
        public System.Windows.Forms.TextBox textBoxDotsShowing;
        private System.Windows.Forms.Button buttonClearAllDots;
        private System.Windows.Forms.Button buttonClearThisChannel;
    }
}
