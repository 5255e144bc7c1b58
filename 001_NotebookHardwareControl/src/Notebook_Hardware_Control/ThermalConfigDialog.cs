using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The thermal configuration dialog: which of the ACPI thermal zones found gives the CPU
    /// temperature. The choice is ThermalController.CurrentCoreIndex, saved as
    /// "CPUTemperatureStates"/"CPUTempIndex".
    /// </summary>
    public class ThermalConfigDialog : Form
    {
        private Label zoneLabel;
        private ComboBox zoneCombo;
        private Button closeButton;

        public ThermalConfigDialog()
        {
            this.zoneLabel = new Label();
            this.zoneCombo = new ComboBox();
            this.closeButton = new Button();
            this.SuspendLayout();
            this.zoneLabel.Text = "CPU temperature from:";
            this.zoneLabel.Location = new Point(12, 15);
            this.zoneLabel.Size = new Size(130, 17);
            this.zoneCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.zoneCombo.Location = new Point(148, 12);
            this.zoneCombo.Size = new Size(200, 21);
            this.closeButton.Text = "Close";
            this.closeButton.Location = new Point(273, 48);
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.DialogResult = DialogResult.OK;
            this.Controls.Add(this.zoneLabel);
            this.Controls.Add(this.zoneCombo);
            this.Controls.Add(this.closeButton);
            this.AcceptButton = this.closeButton;
            this.CancelButton = this.closeButton;
            this.ClientSize = new Size(360, 83);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Thermal configuration";
            this.ResumeLayout(false);
            for (int i = 0; i < ThermalController.CoreTemperatures.Length; i++)
            {
                this.zoneCombo.Items.Add(ThermalController.Zones[ThermalController.CoreZoneIndices[i]].Label + ": " + TrayIconOptions.FormatTemperature(ThermalController.CoreTemperatures[i]));
            }
            if (ThermalController.CurrentCoreIndex < this.zoneCombo.Items.Count)
            {
                this.zoneCombo.SelectedIndex = ThermalController.CurrentCoreIndex;
            }
            this.zoneCombo.SelectedIndexChanged += OnZoneChanged;
        }

        private void OnZoneChanged(object sender, EventArgs e)
        {
            ThermalController.CurrentCoreIndex = this.zoneCombo.SelectedIndex;
            SettingsStore.SetInt("CPUTemperatureStates", "CPUTempIndex", ThermalController.CurrentCoreIndex);
        }
    }
}
