/*
 * Builds a fixed-size modal form and exposes its controls as public fields, so the chosen origin
 * and the three options can be read from outside after it closes. All layout happens in the
 * constructor, with absolute pixel positions.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BranoRo
{
    // Where the imported model goes (the shared coordinates, or the project origin offset by the project
    // position shown), and how the elements are made.
    class InsertionPointDlg : Form
    {
        public RadioButton radio_shared = new RadioButton();
        public RadioButton radio_origin = new RadioButton();
        public CheckBox chk_strict = new CheckBox();
        public CheckBox chk_sprink_symbols = new CheckBox();
        public CheckBox chk_suppress_errors = new CheckBox();

        public InsertionPointDlg(string sEastWest, string sNorthSouth, string sElevation)
        {
            Text = "Insertion Point";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(380, 270);

            radio_shared.Text = "Shared coordinates";
            // Both radio buttons sit directly on the form, so WinForms lets only one be checked at
            // a time; shared coordinates is the default.
            radio_shared.Checked = true;
            radio_shared.Location = new Point(12, 12);
            radio_shared.AutoSize = true;
            radio_origin.Text = "Project origin";
            radio_origin.Location = new Point(12, 38);
            radio_origin.AutoSize = true;
            Label position = new Label();
            // The three position strings appear exactly as passed in; this dialog does no
            // formatting or unit conversion of them.
            position.Text = "Project position  E/W: " + sEastWest + "   N/S: " + sNorthSouth + "   Elevation: " + sElevation;
            position.Location = new Point(30, 62);
            position.AutoSize = true;

            chk_strict.Text = "Connect only elements that meet exactly";
            chk_sprink_symbols.Text = "Sprinkler plan symbols";
            chk_suppress_errors.Text = "Suppress warnings";
            // The checkboxes stack 28 pixels apart from y = 100, giving rows at 100, 128 and 156,
            // and all of them start checked.
            int iTop = 100;
            foreach (CheckBox box in new[] { chk_strict, chk_sprink_symbols, chk_suppress_errors })
            {
                box.Checked = true;
                box.Location = new Point(12, iTop);
                box.AutoSize = true;
                iTop += 28;
            }

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(200, 230), Size = new Size(80, 26) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(288, 230), Size = new Size(80, 26) };
            Controls.AddRange(new Control[] { radio_shared, radio_origin, position, chk_strict, chk_sprink_symbols, chk_suppress_errors, ok, cancel });
            // Enter and Escape act as OK and Cancel; each button's DialogResult closes the dialog
            // and becomes the value ShowDialog returns.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
