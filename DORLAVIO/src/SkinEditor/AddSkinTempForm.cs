/*
 * Dialog for choosing a control skin template and naming the new item. On load it parses the
 * Controls resource XML into a SkinFile and adds each item's name to the combo box in the same
 * order, so the combo's selected index also indexes skinFile.Items. Picking a template fills the
 * name box only while it is empty, and the caller reads SelectedSkinItem and ItemName once the
 * dialog returns.
 */
namespace DORLAVIO.SkinEditor
{
  using System;
  using System.Drawing;
  using System.ComponentModel;
  using System.Windows.Forms;
  using DORLAVIO.Engine;

  public class AddSkinTempForm : System.Windows.Forms.Form
  {
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    private System.Windows.Forms.Label lbTemplate;
    private System.Windows.Forms.Label lbItemName;
    private System.Windows.Forms.ComboBox cbTemplate;
    private System.Windows.Forms.TextBox edItemName;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Button btnOk;
    /// <summary>
    /// Stays null when the Controls resource is null, which leaves the combo box empty.
    /// </summary>
    private DORLAVIO.Engine.SkinFile skinFile;

    public AddSkinTempForm()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    public string ItemName
    {
      // Trimmed, so a name of only spaces counts as empty in btnOk_Click.
      get { return edItemName.Text.Trim(); }
    }

    public DORLAVIO.Engine.SkinItem SelectedSkinItem
    {
      get
      {
        // This index is valid for skinFile.Items only because PopulateSkinList adds the names in
        // the same order; -1 with nothing selected gives null.
        int index = this.cbTemplate.SelectedIndex;
        if (index >= 0)
          return this.skinFile.Items[index];
        return null;
      }

    }
    public void PopulateSkinList()
    {
      string xml = Resources.Controls;
      if (xml == null)
        return;

      this.cbTemplate.BeginUpdate();
      // EndUpdate sits in finally so the combo box resumes drawing even if LoadFromXml throws.
      try
      {
        this.skinFile = new SkinFile();
        this.skinFile.LoadFromXml(xml);

        foreach (SkinItem item in this.skinFile.Items)
        {
          this.cbTemplate.Items.Add(item.Name);
        }
      }
      finally
      {
        this.cbTemplate.EndUpdate();
      }
    }
    private void btnOk_Click(object sender, System.EventArgs e)
    {
      // Without a template and a non-blank name, DialogResult is left unset, so Close ends the
      // modal dialog without an OK result.
      if (SelectedSkinItem != null && !string.IsNullOrEmpty(ItemName))
      {
        this.DialogResult = DialogResult.OK;
      }
      this.Close();
    }

    /// <summary>
    /// Left empty; the button's own DialogResult of Cancel already closes the dialog.
    /// </summary>
    private void btnCancel_Click(object sender, System.EventArgs e)
    {

    }

    private void AddSkinTempForm_Load(object sender, System.EventArgs e)
    {
      PopulateSkinList();
    }

    private void cbTemplate_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      // Keeps any name the user has already typed.
      if (string.IsNullOrEmpty(edItemName.Text))
        edItemName.Text = (string)this.cbTemplate.SelectedItem;
    }

    private void edItemName_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
      // Enter accepts at once without the checks in btnOk_Click, so SelectedSkinItem can be null
      // and ItemName empty after an OK result.
      if (e.KeyCode == Keys.Enter)
      {
        this.DialogResult = DialogResult.OK;
        this.Close();
      }
    }
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.lbTemplate = new System.Windows.Forms.Label();
      this.lbItemName = new System.Windows.Forms.Label();
      this.cbTemplate = new System.Windows.Forms.ComboBox();
      this.edItemName = new System.Windows.Forms.TextBox();
      this.btnCancel = new System.Windows.Forms.Button();
      this.btnOk = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // lbTemplate
      // 
      this.lbTemplate.AutoSize = true;
      this.lbTemplate.Location = new System.Drawing.Point(20, 21);
      this.lbTemplate.Name = "lbTemplate";
      this.lbTemplate.Size = new System.Drawing.Size(53, 12);
      this.lbTemplate.TabIndex = 0;
      this.lbTemplate.Text = "Template";
      // 
      // lbItemName
      // 
      this.lbItemName.AutoSize = true;
      this.lbItemName.Location = new System.Drawing.Point(20, 55);
      this.lbItemName.Name = "lbItemName";
      this.lbItemName.Size = new System.Drawing.Size(59, 12);
      this.lbItemName.TabIndex = 1;
      this.lbItemName.Text = "Item Name";
      // 
      // cbTemplate
      // 
      this.cbTemplate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbTemplate.FormattingEnabled = true;
      this.cbTemplate.Location = new System.Drawing.Point(94, 18);
      this.cbTemplate.Name = "cbTemplate";
      this.cbTemplate.Size = new System.Drawing.Size(174, 20);
      this.cbTemplate.TabIndex = 2;
      this.cbTemplate.SelectedIndexChanged += new System.EventHandler(this.cbTemplate_SelectedIndexChanged);
      // 
      // edItemName
      // 
      this.edItemName.Location = new System.Drawing.Point(94, 53);
      this.edItemName.Name = "edItemName";
      this.edItemName.Size = new System.Drawing.Size(174, 21);
      this.edItemName.TabIndex = 3;
      this.edItemName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.edItemName_KeyDown);
      // 
      // btnCancel
      // 
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnCancel.Location = new System.Drawing.Point(193, 92);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new System.Drawing.Size(75, 23);
      this.btnCancel.TabIndex = 1;
      this.btnCancel.Text = "&Cancel";
      this.btnCancel.UseVisualStyleBackColor = true;
      this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
      // 
      // btnOk
      // 
      this.btnOk.Location = new System.Drawing.Point(112, 92);
      this.btnOk.Name = "btnOk";
      this.btnOk.Size = new System.Drawing.Size(75, 23);
      this.btnOk.TabIndex = 0;
      this.btnOk.Text = "&OK";
      this.btnOk.UseVisualStyleBackColor = true;
      this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
      // 
      // AddSkinTempForm
      // 
      this.AcceptButton = this.btnOk;
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.CancelButton = this.btnCancel;
      this.ClientSize = new System.Drawing.Size(292, 127);
      this.Controls.Add(this.btnOk);
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.edItemName);
      this.Controls.Add(this.cbTemplate);
      this.Controls.Add(this.lbItemName);
      this.Controls.Add(this.lbTemplate);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.KeyPreview = true;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "AddSkinTempForm";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Add control skin by template";
      this.Load += new System.EventHandler(this.AddSkinTempForm_Load);
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion

  }
}
