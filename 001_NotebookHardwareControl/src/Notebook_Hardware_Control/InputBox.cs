using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// A small modal dialog that asks for one value.
    /// </summary>
    public class InputBox : Form
    {
        private Label promptLabel;
        private Label hintLabel;
        private TextBox inputTextBox;
        private Button okButton;
        private Button cancelButton;

        private InputBox(string prompt, string hint, string title, string defaultValue)
        {
            this.promptLabel = new Label();
            this.hintLabel = new Label();
            this.inputTextBox = new TextBox();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            this.promptLabel.Location = new Point(12, 12);
            this.promptLabel.Size = new Size(316, 17);
            this.promptLabel.Font = new Font(this.Font, FontStyle.Bold);
            this.promptLabel.Text = prompt;
            this.hintLabel.Location = new Point(12, 32);
            this.hintLabel.Size = new Size(316, 17);
            this.hintLabel.Text = hint;
            this.inputTextBox.Location = new Point(12, 56);
            this.inputTextBox.Size = new Size(316, 20);
            this.inputTextBox.Text = defaultValue;
            this.okButton.Location = new Point(172, 88);
            this.okButton.Size = new Size(75, 23);
            this.okButton.Text = "OK";
            this.okButton.DialogResult = DialogResult.OK;
            this.cancelButton.Location = new Point(253, 88);
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.Text = "Cancel";
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(340, 123);
            this.Controls.Add(this.promptLabel);
            this.Controls.Add(this.hintLabel);
            this.Controls.Add(this.inputTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = title;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shows the dialog with the default value in its text box; returns the text on OK and "" on Cancel.
        /// </summary>
        public static string ShowInputBox(string prompt, string hint, string title, string defaultValue)
        {
            InputBox box = new InputBox(prompt, hint, title, defaultValue);
            string result = "";
            if (box.ShowDialog() == DialogResult.OK)
            {
                result = box.inputTextBox.Text;
            }
            box.Dispose();
            return result;
        }
    }
}
