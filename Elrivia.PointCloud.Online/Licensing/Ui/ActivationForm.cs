using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Elrivia.PointCloud.Online;

namespace Licensing.Ui {
    internal class ActivationForm : BusyForm {
        private readonly TextBox productKeyTextBox;
        private readonly TextBox displayNameTextBox;
        private string activationToken;
        private Button activateButton;
        private Button registerButton;
        private CheckBox agreementCheckBox;

        internal ActivationForm(Client client, LicenseCache cache) : base(client, Resources.StringPool.GetString102()) {
            this.productKeyTextBox = new TextBox { Width = 410 };
            this.displayNameTextBox = new TextBox { Width = 410 };
            Dictionary<string, object> session = client.LoadSession();
            if (String.IsNullOrEmpty(Client.GetStringValue(session, Resources.StringPool.GetString107()))) {
                this.AddLabel(Resources.StringPool.GetString103());
                this.AddLabel(Resources.StringPool.GetString104());
                this.flowPanel.Controls.Add(this.productKeyTextBox);
                this.AddLabel(Resources.StringPool.GetString105());
                this.flowPanel.Controls.Add(this.displayNameTextBox);
                this.agreementCheckBox = new CheckBox { Text = Resources.StringPool.GetString106(), AutoSize = true };
                this.flowPanel.Controls.Add(this.agreementCheckBox);
                this.activateButton = this.AddButton(Resources.StringPool.GetString114(), this.OnActivateClick);
                this.registerButton = this.AddButton(Resources.StringPool.GetString115(), this.OnRegisterClick);
                this.statusLabel.Text = Resources.StringPool.GetString116();
            } else {
                ToggleHandlers toggle = new ToggleHandlers {
                    context = new ActivationContext { form = this, cache = cache },
                    checkBox = new CheckBox { Text = Resources.StringPool.GetString110(), AutoSize = true, Checked = cache.Enabled },
                    session = session
                };
                this.AddLabel(Resources.StringPool.GetString108() + Client.GetStringValue(session, Resources.StringPool.GetString109()));
                toggle.checkBox.CheckedChanged += toggle.OnToggleChanged;
                this.flowPanel.Controls.Add(toggle.checkBox);
                this.AddLabel(Resources.StringPool.GetString111());
                this.AddButton(Resources.StringPool.GetString112(), toggle.OnStatusClick);
                this.AddButton(Resources.StringPool.GetString113(), toggle.OnDeactivateClick);
            }
            this.flowPanel.Controls.Add(this.statusLabel);
            this.AddButton(Resources.StringPool.GetString117(), this.OnCloseClick);
        }

        private void OnActivateClick(object sender, EventArgs e) {
            string productKey;
            this.activateButton.Enabled = false;
            this.statusLabel.Text = Resources.StringPool.GetString118();
            productKey = this.productKeyTextBox.Text.Trim();
            this.RunInBackground(() => {
                return Client.GetStringValue(this.pointCloudClient.PostJson(Resources.StringPool.GetString145(), new Dictionary<string, object> {
                    { Resources.StringPool.GetString146(), productKey },
                    { Resources.StringPool.GetString60(), this.pointCloudClient.Product }
                }, null, this.cancelSource.Token), Resources.StringPool.GetString147());
            }, result => {
                this.activateButton.Enabled = true;
                if (result != null) {
                    this.activationToken = result;
                    this.statusLabel.Text = Resources.StringPool.GetString122();
                }
            });
        }

        private void OnRegisterClick(object sender, EventArgs e) {
            string productKey, displayName;

            if (!this.agreementCheckBox.Checked) {
                this.statusLabel.Text = Resources.StringPool.GetString119();
                return;
            }
            if (String.IsNullOrEmpty(this.activationToken)) {
                this.statusLabel.Text = Resources.StringPool.GetString120();
                return;
            }
            this.registerButton.Enabled = false;
            this.activateButton.Enabled = false;
            this.statusLabel.Text = Resources.StringPool.GetString121();
            productKey = this.productKeyTextBox.Text.Trim();
            displayName = this.displayNameTextBox.Text.Trim();
            this.RunInBackground(() => {
                Dictionary<string, object> response = this.pointCloudClient.PostJson(Resources.StringPool.GetString148(), new Dictionary<string, object> {
                    { Resources.StringPool.GetString146(), productKey },
                    { Resources.StringPool.GetString147(), this.activationToken },
                    { Resources.StringPool.GetString149(), displayName },
                    { Resources.StringPool.GetString60(), this.pointCloudClient.Product }
                }, null, this.cancelSource.Token);
                if (String.IsNullOrEmpty(Client.GetStringValue(response, Resources.StringPool.GetString107()))) {
                    throw new InvalidDataException(Resources.StringPool.GetString150());
                }
                this.pointCloudClient.SaveSession(response);
                return Client.GetStringValue(response, Resources.StringPool.GetString109());
            }, result => {
                this.registerButton.Enabled = true;
                this.activateButton.Enabled = true;
                this.displayNameTextBox.Clear();
                if (result == null) {
                    return;
                }
                MessageBox.Show(this, Resources.StringPool.GetString123() + result, Resources.StringPool.GetString124());
                this.DialogResult = DialogResult.OK;
                this.Close();
            });
        }

        private void OnCloseClick(object sender, EventArgs e) {
            this.Close();
        }

        private sealed class ActivationContext {
            public ActivationForm form;
            public LicenseCache cache;
        }

        private sealed class ToggleHandlers {
            public ActivationContext context;
            public CheckBox checkBox;
            public bool isUpdating;
            public Dictionary<string, object> session;

            public void OnToggleChanged(object sender, EventArgs e) {
                if (isUpdating) {
                    return;
                }
                try {
                    this.context.cache.SetEnabled(this.checkBox.Checked);
                } catch (Exception) {
                    isUpdating = true;
                    this.checkBox.Checked = context.cache.Enabled;
                    isUpdating = false;
                    MessageBox.Show(this.context.form, Resources.StringPool.GetString139(), Resources.StringPool.GetString140());
                }
            }

            public void OnStatusClick(object sender, EventArgs e) {
                this.context.form.statusLabel.Text = Resources.StringPool.GetString121();
                this.context.form.RunInBackground(() => {
                    return this.BuildStatusText();
                }, result => {
                    if (result == null) {
                        return;
                    }
                    this.context.form.statusLabel.Text = result;
                });
            }

            public void OnDeactivateClick(object sender, EventArgs e) {
                this.context.form.pointCloudClient.ClearSession();
                this.context.form.statusLabel.Text = Resources.StringPool.GetString141();
                this.context.form.RunInBackground(() => {
                    return this.Deactivate();
                }, result => {
                    this.context.form.DialogResult = DialogResult.OK;
                    this.context.form.Close();
                });
            }

            public string BuildStatusText() {
                Dictionary<string, object> response = this.context.form.pointCloudClient.PostJson(Resources.StringPool.GetString142(), null, Client.GetStringValue(this.session, Resources.StringPool.GetString107()), this.context.form.cancelSource.Token);
                return Resources.StringPool.GetString143() + Client.GetStringValue(response, Resources.StringPool.GetString109());
            }

            public string Deactivate() {
                this.context.form.pointCloudClient.PostJson(Resources.StringPool.GetString144(), new Dictionary<string, object>(), Client.GetStringValue(this.session, Resources.StringPool.GetString107()), this.context.form.cancelSource.Token);
                return Resources.StringPool.GetString28();
            }
        }
    }
}
