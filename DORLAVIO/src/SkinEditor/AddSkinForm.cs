/*
 * Builds a fixed-size modal dialog in code, with Enter bound to OK and Escape to Cancel; once
 * ShowDialog returns OK, the caller reads the trimmed entry from ItemName.
 */
namespace DORLAVIO.SkinEditor
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Asks for the name of a new item, part or slice; OK needs a name that is not blank.
	/// </summary>
	public class AddSkinForm : Form
	{
		private TextBox edItemName = new TextBox();
		private Button btnOk = new Button();
		private Button btnCancel = new Button();

		public AddSkinForm()
		{
			Text = "Input new item name";
			ClientSize = new System.Drawing.Size(292, 80);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			edItemName.SetBounds(12, 12, 268, 21);
			btnOk.SetBounds(124, 45, 75, 23);
			btnOk.Text = "&OK";
			// OK has no DialogResult of its own, so it closes the dialog only through btnOk_Click,
			// while Cancel closes it directly.
			btnOk.Click += new EventHandler(btnOk_Click);
			btnCancel.SetBounds(205, 45, 75, 23);
			btnCancel.Text = "&Cancel";
			btnCancel.DialogResult = DialogResult.Cancel;
			Controls.AddRange(new Control[] { edItemName, btnOk, btnCancel });
			AcceptButton = btnOk;
			CancelButton = btnCancel;
		}

		public string ItemName
		{
			get { return edItemName.Text.Trim(); }
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			// A blank or all-space entry leaves the dialog open with no result set.
			if( ItemName.Length > 0 )
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}
	}
}
