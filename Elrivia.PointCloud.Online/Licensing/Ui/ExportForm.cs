using System;
using System.Diagnostics;
using System.Windows.Forms;
using Elrivia.PointCloud.Online;

namespace Licensing.Ui {
    internal class ExportForm : BusyForm {
        private readonly Manifest manifest;
        private Button saveButton;
        private string savePath;

        internal ExportForm(Client client, Manifest manifest) : base(client, Resources.StringPool.GetString125()) {
            this.manifest = manifest;
            SaveHandlers handlers = new SaveHandlers { owner = this, client = client, manifest = manifest };
            this.AddLabel(Resources.StringPool.GetString126() + client.Version);
            this.AddLabel(Resources.StringPool.GetString127() + manifest.Version);
            this.AddLabel(Resources.StringPool.GetString128() + manifest.Size);
            this.AddLabel(Resources.StringPool.GetString129() + manifest.Notes);
            this.saveButton = this.AddButton(Resources.StringPool.GetString130(), handlers.OnSaveClick);
            this.flowPanel.Controls.Add(this.statusLabel);
            this.AddButton(Resources.StringPool.GetString131(), this.OnCloseClick);
        }

        private void OnCloseClick(object sender, EventArgs e) {
            this.Close();
        }

        private sealed class SaveHandlers {
            public ExportForm owner;
            public Client client;
            public Manifest manifest;

            public void OnSaveClick(object sender, EventArgs e) {
                using (SaveFileDialog fileDialog = new SaveFileDialog()) {
                    fileDialog.Filter = manifest.PackageType == Resources.StringPool.GetString75() ? Resources.StringPool.GetString152() : Resources.StringPool.GetString151();
                    fileDialog.FileName = Resources.StringPool.GetString153() + this.client.Product + Resources.StringPool.GetString82() + manifest.Version + Resources.StringPool.GetString46() + manifest.PackageType;
                    fileDialog.OverwritePrompt = false;
                    if (fileDialog.ShowDialog(this.owner) != DialogResult.OK) {
                        return;
                    }
                    this.owner.savePath = fileDialog.FileName;
                }
                this.owner.saveButton.Enabled = false;
                this.owner.statusLabel.Text = Resources.StringPool.GetString154();
                this.owner.RunInBackground(() => {
                    return this.DownloadPackage();
                }, result => {
                    this.owner.saveButton.Enabled = true;
                    if (result == null) {
                        return;
                    }
                    this.owner.statusLabel.Text = Resources.StringPool.GetString155();
                    this.owner.AddButton(Resources.StringPool.GetString156(), (linkSender, linkArgs) => {
                        Process.Start(Resources.StringPool.GetString157(), Resources.StringPool.GetString158() + this.owner.savePath + Resources.StringPool.GetString159());
                    });
                });
            }

            public string DownloadPackage() {
                this.client.DownloadPackage(this.manifest, this.owner.savePath, this.owner.cancelSource.Token, null);
                return this.owner.savePath;
            }
        }
    }
}
