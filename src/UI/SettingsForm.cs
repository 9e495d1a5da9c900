/*
 * A modal dialog that edits the API key and the start-with-Windows option. Save trims the key,
 * writes it into the ReaderConfig passed in, and saves it. It then applies the startup choice and
 * closes with OK, which the tray context takes as the signal to restart the pipeline.
 */
using EDCompanion.Reader.Config;

namespace EDCompanion.Reader.UI;

public sealed class SettingsForm : Form
{
    private readonly TextBox _apiKeyTextBox;
    private readonly CheckBox _launchAtStartupCheckBox;
    private readonly ReaderConfig _config;

    public SettingsForm(ReaderConfig config)
    {
        _config = config;

        Text = "ED Companion Reader — Paramètres";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(420, 150);

        var apiKeyLabel = new Label { Text = "Clé API (générée depuis ton compte sur le site)", Left = 12, Top = 15, Width = 396 };
        _apiKeyTextBox = new TextBox { Left = 12, Top = 35, Width = 396, Text = config.ApiKey };

        // The checkbox shows the current startup setting from StartupManager each time the dialog
        // opens.
        _launchAtStartupCheckBox = new CheckBox
        {
            Text = "Démarrer automatiquement avec Windows",
            Left = 12,
            Top = 70,
            Width = 396,
            Checked = StartupManager.IsEnabled()
        };

        var saveButton = new Button { Text = "Enregistrer", Left = 236, Top = 110, Width = 80 };
        saveButton.Click += (_, _) => Save();

        var cancelButton = new Button { Text = "Annuler", Left = 328, Top = 110, Width = 80 };
        cancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.AddRange(new Control[] { apiKeyLabel, _apiKeyTextBox, _launchAtStartupCheckBox, saveButton, cancelButton });
        // Enter triggers Save, and Escape triggers the cancel button.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }

    private void Save()
    {
        // Surrounding whitespace is dropped, and an empty box saves an empty key.
        var apiKey = _apiKeyTextBox.Text.Trim();

        _config.ApiKey = apiKey;
        _config.Save();
        StartupManager.SetEnabled(_launchAtStartupCheckBox.Checked);

        DialogResult = DialogResult.OK;
        Close();
    }
}
