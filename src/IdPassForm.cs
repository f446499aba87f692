using System;
using System.Drawing;
using System.Windows.Forms;

namespace UGCal
{
	/// <summary>
	/// Sign-in dialog for the Google account. OK stores the two boxes in Id and Pass of the
	/// UGCalMsg and sets its IdPassInputResult to 1; Cancel or closing the window leaves it 0.
	/// </summary>
	public class IdPassForm : Form
	{
		private UGCalMsg ugcalmsg;
		private TextBox idBox = new TextBox();
		private TextBox passBox = new TextBox();

		public IdPassForm(UGCalMsg m, string inputID)
		{
			ugcalmsg = m;
			Text = "Googleアカウントの入力";
			ClientSize = new Size(300, 110);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;

			Label idLabel = new Label{Text = "ID", Location = new Point(10, 13), AutoSize = true};
			Label passLabel = new Label{Text = "パスワード", Location = new Point(10, 43), AutoSize = true};
			idBox.Name = "idBox";
			idBox.Text = inputID;
			idBox.SetBounds(90, 10, 200, 20);
			passBox.Name = "passBox";
			passBox.PasswordChar = '*';
			passBox.SetBounds(90, 40, 200, 20);

			Button okButton = new Button{Text = "OK", Location = new Point(130, 75)};
			Button cancelButton = new Button{Text = "キャンセル", Location = new Point(215, 75)};
			okButton.Click += new EventHandler(OkClick);
			cancelButton.Click += delegate { Close(); };
			AcceptButton = okButton;
			CancelButton = cancelButton;

			Controls.AddRange(new Control[]{idLabel, idBox, passLabel, passBox, okButton, cancelButton});
		}

		private void OkClick(object sender, EventArgs e)
		{
			ugcalmsg.Id = idBox.Text;
			ugcalmsg.Pass = passBox.Text;
			ugcalmsg.IdPassInputResult = 1;
			Close();
		}
	}
}
