using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Elrivia.PointCloud.Online;

namespace Licensing.Ui {
    class BusyForm : Form {

        private Icon icon;
        protected readonly Elrivia.PointCloud.Online.Client pointCloudClient;
        protected readonly CancellationTokenSource cancelSource;

        protected readonly Label statusLabel;
        protected readonly FlowLayoutPanel flowPanel;

        protected BusyForm(Client client, string title) {
            this.cancelSource = new CancellationTokenSource();
            this.statusLabel = new Label();
            this.flowPanel = new FlowLayoutPanel();
            using (Stream iconStream = typeof(BusyForm).Assembly.GetManifestResourceStream(Resources.StringPool.GetString85())) {
                using (Icon resourceIcon = new Icon(iconStream)) {
                    this.icon = (Icon)resourceIcon.Clone();
                }
            }
            this.Icon = icon;
            this.ShowIcon = true;
            this.pointCloudClient = client;
            this.Text = title;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Font = new Font(Resources.StringPool.GetString86(), 10F);
            this.ClientSize = new Size(480, 390);
            this.MinimumSize = new Size(420, 400);
            this.flowPanel.Dock = DockStyle.Fill;
            this.flowPanel.FlowDirection = FlowDirection.TopDown;
            this.flowPanel.WrapContents = false;
            this.flowPanel.AutoScroll = true;
            this.flowPanel.Padding = new Padding(24);
            this.Controls.Add(flowPanel);
            this.statusLabel.AutoSize = false;
            this.statusLabel.Size = new Size(410, 68);
            this.statusLabel.ForeColor = Color.DimGray;
            this.FormClosed += OnFormClosed;
        }

        protected override void Dispose(bool disposing) {
            try {
                base.Dispose(disposing);
            } finally {
                if (disposing && this.icon != null) {
                    this.icon.Dispose();
                    this.icon = null;
                }
            }
        }

        protected Label AddLabel(string text) {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.MaximumSize = new Size(410, 0);
            label.Margin = new Padding(0, 8, 0, 8);
            this.flowPanel.Controls.Add(label);
            return label;
        }

        protected Button AddButton(string text, EventHandler onClick) {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.MinimumSize = new Size(130, 36);
            button.BackColor = Color.FromArgb(239, 137, 48);
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.Click += onClick;
            this.flowPanel.Controls.Add(button);
            return button;
        }

        protected void RunInBackground(Func<string> work, Action<string> onComplete) {
            ThreadPool.QueueUserWorkItem((object state) => {
                string result = null;
                string error = null;
                try {
                    result = work();
                } catch (Exception ex) {
                    error = Client.SafeError(ex);
                }
                if (this.IsDisposed || !this.IsHandleCreated) {
                    return;
                }
                try {
                    this.BeginInvoke((MethodInvoker)delegate {
                        if (this.IsDisposed) {
                            return;
                        }
                        if (error != null) {
                            this.statusLabel.Text = error;
                        }
                        onComplete(error == null ? result : null);
                    });
                } catch (InvalidOperationException) {
                }
            });
        }

        void OnFormClosed(object sender, FormClosedEventArgs e) {
            this.cancelSource.Cancel();
        }
    }
}
