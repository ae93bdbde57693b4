/*
 * Shows a dialog where the user marks a rectangular region and its margins on a skin image, then
 * writes them back to either a SkinItemState or a SkinItemSlice. A caller first runs LoadFromState
 * or LoadFromSlice, which records the source object, takes the image by name from
 * SkinEngine.ImageList, fills the image list and places the BitmapSliceEditor clip box at the
 * stored bounds; OK then runs SaveToState or SaveToSlice for whichever source is set. The image is
 * painted on DesignPanel at the trackbar's zoom factor. Overlay controls built from CSS in an HTML
 * file can be clicked to snap the clip box to a predefined region. Prior/Next save the current
 * item and move to its neighbour, and static fields carry zoom and window placement over to the
 * next instance.
 */
namespace DORLAVIO.SkinEditor
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Drawing;
    using DORLAVIO.Engine;
    using DORLAVIO.ComUtils;
    using DORLAVIO.Ctrls;
    using DORLAVIO.Forms;
    using DORLAVIO.Html;
    using DORLAVIO.CSS;
    using System.Xml;
    using System.Xml.XPath;
    using System.Globalization;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.ComponentModel;
    using HtmlDocument = DORLAVIO.Html.HtmlDocument;
    using HtmlElement = DORLAVIO.Html.HtmlElement;

    /// <summary>
    /// 图形修剪窗口
    /// </summary>
    public class SliceEditorForm : GHostForm
    {
        /// <summary>
        /// Container for components that need disposal, such as the context menu; Dispose releases
        /// it along with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private GLabel lbZoomPer;
        private GButton btnPreState;
        private GButton btnAddImage;
        private GButton btnNextState;
        private GButton btnResetClipbox;
        private GButton btnDelImage;
        private GButton btnGotoClipBox;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem backgroundColorMenuItem;
        private ToolStripStatusLabel PositionToolStrip;
        private ToolStripStatusLabel BoundsToolStrip;
        private ToolStripStatusLabel MarginsToolStrip;
        private ToolStripStatusLabel ColorToolStrip;
        private ToolStripStatusLabel ImageSizeToolStrip;
        private StatusStrip statusStrip;
        private GPanel panel1;
        private GListBox lbImageList;
        private GSplitter splitter1;
        private GButton btnCancel;
        private GButton btnOk;
        private GCheckBox cbFullBmp;
        private GTrackBar tbZoom;
        private ToolStripMenuItem miSaveClipToFile;
        private ScrollBox DesignPanel;
        private GPanel bottomPanel;
        private ToolStripStatusLabel SliceNameToolStip;
        private GCheckBox cbxImageAsTransparent;
        private GButton btnImportHtml;

        /// <summary>
        /// The clip box control, created in the constructor and parented to DesignPanel; its
        /// ClipRect and ClipMargins are what the Save methods store.
        /// </summary>
        private BitmapSliceEditor sliceEditor;
        /// <summary>
        /// Each Load method sets one of sourceState and sourceSlice and clears the other;
        /// btnOk_Click and the Prior/Next handlers branch on whichever is non-null.
        /// </summary>
        private SkinItemState sourceState;
        private SkinItemSlice sourceSlice;
        /// <summary>
        /// imageName keeps the name the source had when loaded, and newImageName follows the list
        /// selection; the Save methods rename the owner's image only when the two differ.
        /// </summary>
        private String imageName;
        private String newImageName;
        /// <summary>
        /// Directory used as the start folder of the file dialogs and as the base path for the HTML
        /// file that shares the image's name.
        /// </summary>
        private String skinPath;
        /// <summary>
        /// Holds the caption set by InitializeComponent; later titles are built as this text plus
        /// the image name and the state or slice caption.
        /// </summary>
        private String saveCaption;
        /// <summary>
        /// True only while RecalcScrollRange runs, so a paint raised during the scroll range change
        /// skips drawing.
        /// </summary>
        private Boolean lockUpdating;

        /// <summary>
        /// Win32 GetPixel reads one pixel of a device context and returns a COLORREF;
        /// DesignPanel_MouseMove uses it to show the colour under the cursor.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetPixel")]
        public static extern int GetPixel(HandleRef hDC, int x, int y);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: the zoom trackbar allows values 1 to 16, the context menu is attached
        /// to DesignPanel, KeyPreview lets the form's KeyDown see arrow keys first, and the top
        /// padding of 48 leaves room for the button row.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lbZoomPer = new GLabel();
            this.btnPreState = new GButton();
            this.btnAddImage = new GButton();
            this.btnNextState = new GButton();
            this.btnResetClipbox = new GButton();
            this.btnDelImage = new GButton();
            this.btnGotoClipBox = new GButton();
            this.contextMenuStrip = new ContextMenuStrip(this.components);
            this.backgroundColorMenuItem = new ToolStripMenuItem();
            this.miSaveClipToFile = new ToolStripMenuItem();
            this.PositionToolStrip = new ToolStripStatusLabel();
            this.BoundsToolStrip = new ToolStripStatusLabel();
            this.MarginsToolStrip = new ToolStripStatusLabel();
            this.ColorToolStrip = new ToolStripStatusLabel();
            this.ImageSizeToolStrip = new ToolStripStatusLabel();
            this.statusStrip = new StatusStrip();
            this.SliceNameToolStip = new ToolStripStatusLabel();
            this.panel1 = new GPanel();
            this.btnCancel = new GButton();
            this.btnOk = new GButton();
            this.btnImportHtml = new GButton();
            this.tbZoom = new GTrackBar();
            this.cbFullBmp = new GCheckBox();
            this.splitter1 = new GSplitter();
            this.lbImageList = new GListBox();
            this.bottomPanel = new GPanel();
            this.cbxImageAsTransparent = new GCheckBox();
            this.DesignPanel = new ScrollBox();
            this.contextMenuStrip.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbZoomPer
            // 
            this.lbZoomPer.AutoSize = true;
            this.lbZoomPer.Location = new Point(692, 18);
            this.lbZoomPer.Name = "lbZoomPer";
            this.lbZoomPer.Size = new Size(69, 13);
            this.lbZoomPer.Text = "Zoom: 100%";
            // 
            // btnPreState
            // 
            this.btnPreState.BackColor = Color.Transparent;
            this.btnPreState.BackgroundSkin = "";
            this.btnPreState.Location = new Point(10, 12);
            this.btnPreState.Name = "btnPreState";
            this.btnPreState.Size = new Size(100, 25);
            this.btnPreState.Text = "&Prior State";
            this.btnPreState.Click += new EventHandler(this.btnPreState_Click);
            // 
            // btnAddImage
            // 
            this.btnAddImage.BackColor = Color.Transparent;
            this.btnAddImage.BackgroundSkin = "";
            this.btnAddImage.Location = new Point(13, 18);
            this.btnAddImage.Name = "btnAddImage";
            this.btnAddImage.Size = new Size(85, 24);
            this.btnAddImage.Text = "&Add Image";
            this.btnAddImage.Click += new EventHandler(this.btnAddImage_Click);
            // 
            // btnNextState
            // 
            this.btnNextState.BackColor = Color.Transparent;
            this.btnNextState.BackgroundSkin = "";
            this.btnNextState.Location = new Point(116, 12);
            this.btnNextState.Name = "btnNextState";
            this.btnNextState.Size = new Size(100, 25);
            this.btnNextState.TabIndex = 1;
            this.btnNextState.Text = "&Next State";
            this.btnNextState.Click += new EventHandler(this.btnNextState_Click);
            // 
            // btnResetClipbox
            // 
            this.btnResetClipbox.BackColor = Color.Transparent;
            this.btnResetClipbox.BackgroundSkin = "";
            this.btnResetClipbox.Location = new Point(257, 12);
            this.btnResetClipbox.Name = "btnResetClipbox";
            this.btnResetClipbox.Size = new Size(100, 25);
            this.btnResetClipbox.TabIndex = 2;
            this.btnResetClipbox.Text = "&Reset ClipBox";
            this.btnResetClipbox.Click += new EventHandler(this.btnResetClipbox_Click);
            // 
            // btnDelImage
            // 
            this.btnDelImage.BackColor = Color.Transparent;
            this.btnDelImage.BackgroundSkin = "";
            this.btnDelImage.Location = new Point(195, 18);
            this.btnDelImage.Name = "btnDelImage";
            this.btnDelImage.Size = new Size(85, 24);
            this.btnDelImage.TabIndex = 2;
            this.btnDelImage.Text = "&Delete Image";
            this.btnDelImage.Click += new EventHandler(this.btnDelImage_Click);
            // 
            // btnGotoClipBox
            // 
            this.btnGotoClipBox.BackColor = Color.Transparent;
            this.btnGotoClipBox.BackgroundSkin = "";
            this.btnGotoClipBox.Location = new Point(363, 12);
            this.btnGotoClipBox.Name = "btnGotoClipBox";
            this.btnGotoClipBox.Size = new Size(100, 25);
            this.btnGotoClipBox.TabIndex = 3;
            this.btnGotoClipBox.Text = "&Goto ClipBox";
            this.btnGotoClipBox.Click += new EventHandler(this.btnGotoClipBox_Click);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new ToolStripItem[] {
                this.backgroundColorMenuItem,
                this.miSaveClipToFile});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new Size(184, 48);
            this.contextMenuStrip.Opening += new CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // backgroundColorMenuItem
            // 
            this.backgroundColorMenuItem.Name = "backgroundColorMenuItem";
            this.backgroundColorMenuItem.Size = new Size(183, 22);
            this.backgroundColorMenuItem.Text = "&Background Color";
            this.backgroundColorMenuItem.Click += new EventHandler(this.backgroundColorMenuItem_Click);
            // 
            // miSaveClipToFile
            // 
            this.miSaveClipToFile.Name = "miSaveClipToFile";
            this.miSaveClipToFile.Size = new Size(183, 22);
            this.miSaveClipToFile.Text = "Save clip To file";
            this.miSaveClipToFile.Click += new EventHandler(this.miSaveClipToFile_Click);
            // 
            // PositionToolStrip
            // 
            this.PositionToolStrip.AutoSize = false;
            this.PositionToolStrip.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.PositionToolStrip.BorderStyle = Border3DStyle.SunkenOuter;
            this.PositionToolStrip.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.PositionToolStrip.Name = "PositionToolStrip";
            this.PositionToolStrip.Size = new Size(150, 19);
            this.PositionToolStrip.Text = "Position:";
            this.PositionToolStrip.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // BoundsToolStrip
            // 
            this.BoundsToolStrip.AutoSize = false;
            this.BoundsToolStrip.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.BoundsToolStrip.BorderStyle = Border3DStyle.SunkenOuter;
            this.BoundsToolStrip.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.BoundsToolStrip.Name = "BoundsToolStrip";
            this.BoundsToolStrip.Size = new Size(200, 19);
            this.BoundsToolStrip.Text = "Bounds:";
            this.BoundsToolStrip.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // MarginsToolStrip
            // 
            this.MarginsToolStrip.AutoSize = false;
            this.MarginsToolStrip.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.MarginsToolStrip.BorderStyle = Border3DStyle.SunkenOuter;
            this.MarginsToolStrip.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.MarginsToolStrip.Name = "MarginsToolStrip";
            this.MarginsToolStrip.Size = new Size(200, 19);
            this.MarginsToolStrip.Text = "Margins:";
            this.MarginsToolStrip.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ColorToolStrip
            // 
            this.ColorToolStrip.AutoSize = false;
            this.ColorToolStrip.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.ColorToolStrip.BorderStyle = Border3DStyle.SunkenOuter;
            this.ColorToolStrip.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.ColorToolStrip.Name = "ColorToolStrip";
            this.ColorToolStrip.Size = new Size(100, 19);
            this.ColorToolStrip.Text = "Color:";
            this.ColorToolStrip.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ImageSizeToolStrip
            // 
            this.ImageSizeToolStrip.AutoSize = false;
            this.ImageSizeToolStrip.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.ImageSizeToolStrip.BorderStyle = Border3DStyle.SunkenOuter;
            this.ImageSizeToolStrip.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.ImageSizeToolStrip.Name = "ImageSizeToolStrip";
            this.ImageSizeToolStrip.Size = new Size(162, 19);
            this.ImageSizeToolStrip.Spring = true;
            this.ImageSizeToolStrip.Text = "Image Size:";
            this.ImageSizeToolStrip.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new ToolStripItem[] {
                this.PositionToolStrip,
                this.BoundsToolStrip,
                this.MarginsToolStrip,
                this.ColorToolStrip,
                this.ImageSizeToolStrip,
                this.SliceNameToolStip});
            this.statusStrip.Location = new Point(0, 596);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new Size(977, 24);
            this.statusStrip.TabIndex = 0;
            this.statusStrip.Text = "statusStrip";
            // 
            // SliceNameToolStip
            // 
            this.SliceNameToolStip.AutoSize = false;
            this.SliceNameToolStip.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.SliceNameToolStip.BorderStyle = Border3DStyle.SunkenOuter;
            this.SliceNameToolStip.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.SliceNameToolStip.Name = "SliceNameToolStip";
            this.SliceNameToolStip.Size = new Size(200, 19);
            this.SliceNameToolStip.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // panel1
            // 
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.GControls.Add(this.btnCancel);
            this.panel1.GControls.Add(this.btnOk);
            this.panel1.GControls.Add(this.btnDelImage);
            this.panel1.GControls.Add(this.btnAddImage);
            this.panel1.GControls.Add(this.btnImportHtml);
            this.panel1.Location = new Point(173, 541);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(804, 55);
            this.panel1.TabIndex = 9;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.BackColor = Color.Transparent;
            this.btnCancel.BackgroundSkin = "";
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(700, 17);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(85, 25);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "&Cancel";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOk.BackColor = Color.Transparent;
            this.btnOk.BackgroundSkin = "";
            this.btnOk.Location = new Point(609, 17);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(85, 25);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "&OK";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnImportHtml
            // 
            this.btnImportHtml.BackColor = Color.Transparent;
            this.btnImportHtml.BackgroundSkin = "";
            this.btnImportHtml.Location = new Point(104, 18);
            this.btnImportHtml.Name = "btnImportHtml";
            this.btnImportHtml.Size = new Size(85, 24);
            this.btnImportHtml.TabIndex = 1;
            this.btnImportHtml.Text = "Import Html";
            this.btnImportHtml.Click += new EventHandler(this.btnImportHtml_Click);
            // 
            // tbZoom
            // 
            this.tbZoom.AutoSize = false;
            this.tbZoom.EndCutValue = 1;
            this.tbZoom.LargeChange = 2;
            this.tbZoom.Location = new Point(767, 10);
            this.tbZoom.Maximum = 16;
            this.tbZoom.Minimum = 1;
            this.tbZoom.Name = "tbZoom";
            this.tbZoom.Size = new Size(174, 32);
            this.tbZoom.SkinName = "";
            this.tbZoom.StartCutValue = 1;
            this.tbZoom.TabIndex = 6;
            this.tbZoom.TabStop = true;
            this.tbZoom.Value = 1;
            this.tbZoom.ValueChanged += new EventHandler(this.tbZoom_ValueChanged);
            // 
            // cbFullBmp
            // 
            this.cbFullBmp.AutoSize = true;
            this.cbFullBmp.BackColor = Color.Transparent;
            this.cbFullBmp.Location = new Point(481, 17);
            this.cbFullBmp.Name = "cbFullBmp";
            this.cbFullBmp.Size = new Size(77, 17);
            this.cbFullBmp.SkinName = "";
            this.cbFullBmp.TabIndex = 4;
            this.cbFullBmp.TabStop = true;
            this.cbFullBmp.Text = "Full Bitmap";
            // 
            // splitter1
            // 
            this.splitter1.Cursor = Cursors.VSplit;
            this.splitter1.Dock = DockStyle.Left;
            this.splitter1.Location = new Point(169, 48);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new Size(4, 548);
            // 
            // lbImageList
            // 
            this.lbImageList.BackgroundSkin = "";
            this.lbImageList.CheckBoxSkin = "";
            this.lbImageList.CheckSize = new Size(13, 13);
            this.lbImageList.Dock = DockStyle.Left;
            this.lbImageList.Location = new Point(0, 48);
            this.lbImageList.Margin = new Padding(0);
            this.lbImageList.Name = "lbImageList";
            this.lbImageList.Size = new Size(169, 548);
            this.lbImageList.TabIndex = 7;
            this.lbImageList.TabStop = true;
            this.lbImageList.SelectedIndexChanged += new EventHandler(this.lbImageList_SelectedIndexChanged);
            // 
            // bottomPanel
            // 
            this.bottomPanel.Dock = DockStyle.Bottom;
            this.bottomPanel.Location = new Point(0, 596);
            this.bottomPanel.Name = "bottomPanel";
            this.bottomPanel.Size = new Size(977, 24);
            // 
            // cbxImageAsTransparent
            // 
            this.cbxImageAsTransparent.AutoSize = true;
            this.cbxImageAsTransparent.BackColor = Color.Transparent;
            this.cbxImageAsTransparent.Checked = true;
            this.cbxImageAsTransparent.CheckState = CheckState.Checked;
            this.cbxImageAsTransparent.Location = new Point(564, 17);
            this.cbxImageAsTransparent.Name = "cbxImageAsTransparent";
            this.cbxImageAsTransparent.Size = new Size(92, 17);
            this.cbxImageAsTransparent.SkinName = "";
            this.cbxImageAsTransparent.TabIndex = 5;
            this.cbxImageAsTransparent.TabStop = true;
            this.cbxImageAsTransparent.Text = "Transparency";
            this.cbxImageAsTransparent.Click += new EventHandler(this.cbxImageAsTransparent_Click);
            // 
            // DesignPanel
            // 
            this.DesignPanel.BackColor = Color.Gray;
            this.DesignPanel.BorderStyle = BorderStyle.Fixed3D;
            this.DesignPanel.ContextMenuStrip = this.contextMenuStrip;
            this.DesignPanel.Dock = DockStyle.Fill;
            this.DesignPanel.Location = new Point(173, 48);
            this.DesignPanel.Name = "DesignPanel";
            this.DesignPanel.Size = new Size(804, 493);
            this.DesignPanel.TabIndex = 8;
            this.DesignPanel.TabStop = true;
            this.DesignPanel.MouseClick += new MouseEventHandler(this.DesignPanel_MouseClick);
            this.DesignPanel.MouseMove += new MouseEventHandler(this.DesignPanel_MouseMove);
            this.DesignPanel.Resize += new EventHandler(this.DesignPanel_Resize);
            this.DesignPanel.Paint += new SkinPaintEventHandler(this.DesignPanel_Paint);
            // 
            // SliceEditorForm
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(977, 620);
            this.Controls.Add(this.statusStrip);
            this.GControls.Add(this.DesignPanel);
            this.GControls.Add(this.bottomPanel);
            this.GControls.Add(this.tbZoom);
            this.GControls.Add(this.lbImageList);
            this.GControls.Add(this.cbxImageAsTransparent);
            this.GControls.Add(this.lbZoomPer);
            this.GControls.Add(this.cbFullBmp);
            this.GControls.Add(this.btnGotoClipBox);
            this.GControls.Add(this.btnResetClipbox);
            this.GControls.Add(this.btnNextState);
            this.GControls.Add(this.btnPreState);
            this.GControls.Add(this.splitter1);
            this.GControls.Add(this.panel1);
            this.KeyPreview = true;
            this.Name = "SliceEditorForm";
            this.Padding = new Padding(0, 48, 0, 0);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SkinEnabled = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Bitmap Slice Edit";
            this.FormClosed += new FormClosedEventHandler(this.SliceEditorForm_FormClosed);
            this.Load += new EventHandler(this.SliceEditorForm_Load);
            this.Shown += new EventHandler(this.SliceEditorForm_Shown);
            this.KeyDown += new KeyEventHandler(this.SliceEditorForm_KeyDown);
            this.contextMenuStrip.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Creates the clip box and parents it to DesignPanel, wiring double-click to commit,
        /// Change to refresh the status bar and MouseMove to keep the position readout running over
        /// the box.
        /// </summary>
        public SliceEditorForm()
        {
            InitializeComponent();
            // This initial minimum scroll size is replaced by RecalcScrollRange as soon as an
            // image is assigned or the zoom changes.
            this.DesignPanel.AutoScrollMinSize = new Size(this.DesignPanel.Width + 10, this.DesignPanel.Height + 10);
            sliceEditor = new BitmapSliceEditor();
            sliceEditor.DoubleClick += new EventHandler(OnSliceDoubleClick);
            this.DesignPanel.AutoScroll = false;
            this.DesignPanel.ScrollBars = GScrollBars.None;
            this.DesignPanel.MouseLeave += new EventHandler(DesignPanel_MouseLeave);
            sliceEditor.Parent = this.DesignPanel;
            sliceEditor.Change += new EventHandler(OnClipChange);
            sliceEditor.MouseMove += new MouseEventHandler(sliceEditor_MouseMove);
            sliceEditor.Focus();
            // Captured after InitializeComponent but before any Load method changes Text, so every
            // later title starts from the plain caption.
            saveCaption = this.Text;
            // Starting background colour of the design area; the Background Color menu item can
            // change it through DesignBackColor.
            this.DesignPanel.BackColor = Color.Fuchsia;
        }

        /// <summary>
        /// Clears the overlay name that OnSliceMouseEnter put in the status bar once the mouse
        /// leaves the design area.
        /// </summary>
        private void DesignPanel_MouseLeave(object sender, EventArgs e)
        {
            SliceNameToolStip.Text = String.Empty;
        }

        /// <summary>
        /// Runs the base skin loading first and then turns skinning and transparency off for this
        /// window.
        /// </summary>
        protected override void OnLoadSkin()
        {
            base.OnLoadSkin();
            SkinEnabled = false;
            AllowTransparency = false;
        }

        private double zoom = 1;
        /// <summary>
        /// Setting a new zoom updates the trackbar, scroll range, clip box and overlays together,
        /// then restores a matching scroll position.
        /// </summary>
        public double Zoom
        {
            get { return zoom; }
            set
            {
                if (value != zoom)
                {
                    // Both the scroll position and the in-view test are taken before any change,
                    // because later steps move controls and alter the scroll position.
                    Point lastAutoScrollPos = DesignPanel.AutoScrollPosition;
                    /// 因为SetBounds会破坏滚动位置，所以先保存是否是缩放状态
                    Boolean clipBoxInView = DesignPanel.CheckControlInView(sliceEditor, true);
                    double old = zoom;
                    zoom = value;
                    // The cast truncates, so the trackbar shows 2 for a zoom of 2.5; if setting it
                    // raises ValueChanged, the nested setter call ends at the equality check when
                    // the value is already whole.
                    tbZoom.Value = (int)value;
                    RecalcScrollRange();
                    sliceEditor.Zoom = zoom;
                    /// ScaleSliceControls涉及SetBounds，引起重新计算滚动位置
                    ScaleSliceControls(old, value);

                    // When the clip box was not fully in view, the old position is scaled by the
                    // zoom ratio so the same image area stays on screen; a position of 100 at zoom
                    // 2 becomes 200 at zoom 4.
                    if (!clipBoxInView)
                    {
                        lastAutoScrollPos.X = (int)Math.Round(lastAutoScrollPos.X * value / old);
                        lastAutoScrollPos.Y = (int)Math.Round(lastAutoScrollPos.Y * value / old);
                        DesignPanel.AutoScrollPosition = lastAutoScrollPos;
                    }
                    else
                    {
                        // When the clip box was fully in view before zooming, the view follows the
                        // box instead of the old scroll position.
                        DesignPanel.ScrollControlIntoView(sliceEditor);
                    }

                    // The cast applies to zoom before the multiply, so zoom 4 shows "Zoom: 400%".
                    lbZoomPer.Text = String.Format("Zoom: {0:d}%", (int)zoom * 100);
                }
            }
        }

        public BitmapSliceEditor SliceEditor
        {
            get { return sliceEditor; }
        }

        private Image designImage = null;
        /// <summary>
        /// A changed image passes its size to the clip box and resizes the scroll range; assigning
        /// null leaves the editor's ImageSize as it was but shrinks the range to zero.
        /// </summary>
        public Image DesignImage
        {
            get { return designImage; }
            private set
            {
                if (value != designImage)
                {
                    designImage = value;
                    if (designImage != null)
                    {
                        sliceEditor.ImageSize = designImage.Size;
                    }
                    RecalcScrollRange();
                }
            }
        }

        /// <summary>
        /// Gives the image's rectangle on the panel: the origin is the negated scroll position and
        /// the size is the image size times the zoom, so a 64x32 image at zoom 4 gives 256x128;
        /// without an image it returns Rectangle.Empty.
        /// </summary>
        public Rectangle DesignImageRect
        {
            get
            {
                if (designImage != null)
                {
                    Point p = DesignPanel.AutoScrollPosition;
                    return new Rectangle(-p.X, -p.Y,
                        (int)Math.Round(designImage.Width * Zoom),
                        (int)Math.Round(designImage.Height * Zoom));
                }
                return Rectangle.Empty;
            }
        }

        /// <summary>
        /// Background colour of the design area; it shows around the image and, while Transparency
        /// is checked, through transparent pixels.
        /// </summary>
        public Color DesignBackColor
        {
            get { return DesignPanel.BackColor; }
            set
            {
                if (value != DesignPanel.BackColor)
                {
                    DesignPanel.BackColor = value;
                }
            }
        }

        /// <summary>
        /// ClipBox是否（至少部分）可视
        /// </summary>
        private Boolean ClipBoxVisible
        {
            // Passes false to CheckControlInView, whereas the Zoom setter and
            // btnResetClipbox_Click pass true.
            get
            {
                return DesignPanel.CheckControlInView(sliceEditor, false);
            }
        }

        /// <summary>
        /// 删除所有前端强化效果层
        /// </summary>
        private void ClearAllCssControls()
        {
            // Walks backwards because RemoveAt shifts later indices; only overlay controls are
            // removed and disposed, so the clip box stays on the panel.
            for (Int32 i = DesignPanel.GControls.Count - 1; i >= 0; i--)
            {
                GControl c = DesignPanel.GControls[i];
                if (c is CssSliceControl)
                {
                    DesignPanel.GControls.RemoveAt(i);
                    c.Dispose();
                }
            }
        }

        /// <summary>
        /// 按照当前界面的比例缩放所有前端强化效果层
        /// </summary>
        private void ScaleSliceControls(Double oldZoom, Double newZoom)
        {
            this.SuspendLayout();
            try
            {
                // Each overlay's bounds are multiplied by the zoom ratio and rounded; going from
                // zoom 2 to 4 gives a rate of 2, so (10, 6, 20, 8) becomes (20, 12, 40, 16).
                float rate = (float)(newZoom / oldZoom);
                Rectangle R;
                foreach (GControl c in DesignPanel.GControls)
                {
                    if (c is CssSliceControl)
                    {
                        R = c.Bounds;
                        R.X = (int)Math.Round(R.X * rate);
                        R.Y = (int)Math.Round(R.Y * rate);
                        R.Width = (int)Math.Round(R.Width * rate);
                        R.Height = (int)Math.Round(R.Height * rate);
                        c.Bounds = R;
                    }
                }
            }
            finally
            {
                this.ResumeLayout(false);
            }
        }

        /// <summary>
        /// 重新载入newImageName的前端强化效果层
        /// </summary>
        private void LoadImageCSS()
        {
            // Clears the overlays first, so switching to an image without a matching HTML file
            // leaves the design area free of overlays.
            ClearAllCssControls();
            // 如果当前有图片，尝试加载同名html
            if (String.IsNullOrEmpty(newImageName) == false)
            {
                // The image name with its extension changed to .html is joined to skinPath, so
                // "button.png" looks for "button.html"; keys added by btnAddImage are full paths,
                // and Path.Combine returns a rooted second part unchanged, so that file is looked
                // for next to the image.
                String file = Path.Combine(skinPath, Path.ChangeExtension(newImageName, ".html"));
                if (File.Exists(file))
                {
                    LoadImageCSS(file);
                }
            }
        }

        /// <summary>
        /// Reads an HTML file and turns each CSS rule with left, top, width and height into a
        /// clickable overlay at the current zoom; any exception is shown in an error box, and
        /// overlays added before it stay on the panel.
        /// </summary>
        private void LoadImageCSS(String fileName)
        {
            // btnImportHtml_Click calls this overload directly, so the overlays are cleared here
            // as well as in the parameterless overload.
            ClearAllCssControls();
            try
            {
                String html;
                using (StreamReader SR = new StreamReader(File.OpenRead(fileName)))
                {
                    html = SR.ReadToEnd();
                }
                HtmlParser hp = new HtmlParser();
                HtmlDocument doc = hp.Parse(html);
                // Only the first style element whose type attribute is text/css is used.
                HtmlNodeCollection hnc = doc.FindByName("style");
                hnc = hnc.FindByAttributeNameValue("type", "text/css");
                if (hnc.Count > 0)
                {
                    HtmlElement he = (HtmlElement)hnc[0];
                    if (he != null && he.HasChildNodes)
                    {
                        String css = String.Empty;
                        // The style element's first child node is taken as its text.
                        HtmlText ht = (HtmlText)he.Nodes[0];
                        // The style text is read as an XML fragment so that CSS wrapped in an XML
                        // comment can be taken out; the null resolver keeps external references
                        // from being fetched.
                        XmlTextReader reader = new XmlTextReader(ht.Text,
                            XmlNodeType.Element, null);
                        reader.XmlResolver = null;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Comment:
                                    // Each comment overwrites css, so when the style text holds
                                    // several comments only the last one is parsed.
                                    css = reader.Value;
                                    break;
                            }
                        }
                        if (!String.IsNullOrEmpty(css))
                        {
                            // CSS values are image pixels, so they are multiplied by the zoom in
                            // effect when the file is loaded to match the panel's scaled view.
                            Double saveRate = zoom;
                            CSSParser cp = new CSSParser();
                            cp.ParseText(css);
                            foreach (RuleSet rs in cp.CSSDocument.RuleSets)
                            {
                                String selector = String.Empty;
                                foreach (Selector sel in rs.Selectors)
                                {
                                    // Selectors are joined with no separator to form the overlay's
                                    // name.
                                    selector += sel.ToString();
                                }
                                Int32 x = 0;
                                Int32 y = 0;
                                Int32 width = 0;
                                Int32 height = 0;
                                foreach (Declaration dec in rs.Declarations)
                                {
                                    // num restarts at 0 for each declaration and ends with the
                                    // last Number or Hex term; other term types leave it
                                    // unchanged, and a value such as 1.5 makes Int32.Parse throw,
                                    // which the outer catch reports.
                                    Int32 num = 0;
                                    foreach (Term t in dec.Expression.Terms)
                                    {
                                        switch (t.Type)
                                        {
                                            case TermType.Number:
                                                num = Int32.Parse(t.Value, CultureInfo.InvariantCulture);
                                                break;
                                            case TermType.Hex:
                                                num = Int32.Parse(t.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                                                break;
                                        }
                                    }

                                    // Property names are compared in lower case, and declarations
                                    // other than left, top, width and height are ignored.
                                    switch (dec.Name.ToLower())
                                    {
                                        case "left":
                                            x = num;
                                            break;
                                        case "top":
                                            y = num;
                                            break;
                                        case "width":
                                            width = num;
                                            break;
                                        case "height":
                                            height = num;
                                            break;
                                    }
                                }
                                // A rule needs a non-negative origin and a positive size; one at
                                // (0, 0) with exactly the image's width and height is skipped,
                                // since it covers the whole image.
                                if (x >= 0 && y >= 0 && width > 0 && height > 0)
                                {
                                    if (designImage == null || x != 0 || y != 0 ||
                                        width != designImage.Width || height != designImage.Height)
                                    {
                                        // With zoom 4, left 8, top 4, width 16 and height 16 give
                                        // an overlay at (32, 16, 64, 64).
                                        x = (int)Math.Round(x * saveRate);
                                        y = (int)Math.Round(y * saveRate);
                                        width = (int)Math.Round(width * saveRate);
                                        height = (int)Math.Round(height * saveRate);

                                        CssSliceControl c = new CssSliceControl(selector, x, y, width, height);
                                        // Clicking an overlay snaps the clip box to it,
                                        // double-clicking also commits, and hovering shows its
                                        // name in the status bar.
                                        c.Click += new EventHandler(OnSliceClick);
                                        c.DoubleClick += new EventHandler(OnSliceDoubleClick);
                                        c.MouseEnter += new EventHandler(OnSliceMouseEnter);
                                        DesignPanel.GControls.Add(c);
                                    }
                                }
                            }
                            // Raises the clip box above the newly added overlays in z-order.
                            sliceEditor.BringToFront();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows the hovered overlay's Text in the status bar.
        /// </summary>
        private void OnSliceMouseEnter(object sender, EventArgs e)
        {
            CssSliceControl c = sender as CssSliceControl;
            if (c != null)
            {
                SliceNameToolStip.Text = c.Text;
            }
        }

        private void OnSliceClick(object sender, EventArgs e)
        {
            Point p = Cursor.Position;
            // Counts as a click only when the cursor moved under 5 pixels on both axes since
            // GControl.DragStartMousePos; a move from (100, 100) to (103, 98) qualifies, so a drag
            // does not snap the clip box.
            if (Math.Abs(p.X - GControl.DragStartMousePos.X) < 5 &&
                Math.Abs(p.Y - GControl.DragStartMousePos.Y) < 5)
            {
                CssSliceControl c = sender as CssSliceControl;
                if (c != null)
                {
                    sliceEditor.ClipBounds = c.Bounds;
                }
            }
        }

        /// <summary>
        /// Double-clicking an overlay snaps the clip box to its bounds and commits through
        /// btnOk_Click; double-clicking the clip box itself commits as it is.
        /// </summary>
        private void OnSliceDoubleClick(object sender, EventArgs e)
        {
            CssSliceControl c = sender as CssSliceControl;
            if (c != null)
                /// 修剪修剂器的ClipBounds属性偏移原来设计好的左上角坐标位置
                /// 直接OnOk
            {
                sliceEditor.ClipBounds = c.Bounds;
                btnOk_Click(sender, e);
            }
            else
            {
                if (sender == sliceEditor)
                {
                    btnOk_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// 从状态中加载图片
        /// </summary>
        /// <param name="Source"></param>
        public void LoadFromState(SkinItemState Source)
        {
            // sourceSlice is cleared so that btnOk_Click and navigation treat this as a state
            // edit, and DesignImage is set to null so that the image assigned later is always a
            // change and resets ImageSize and the scroll range.
            sourceSlice = null;
            DesignImage = null;
            skinPath = Source.Owner.Owner.Owner.FilePath;
            if (skinPath == "")
            {
                skinPath = Path.GetDirectoryName(skinPath);
            }

            sourceState = Source;
            imageName = Source.ImageName;
            newImageName = imageName;
            SkinItemPart part = sourceState.Owner;
            // Without an owning part the method returns after recording the state and names,
            // leaving the image list, image and clip box as they were.
            if (part == null)
                return;
            // The state's position in its part picks the word shown in the title through
            // curStateText.
            Int32 curStateNo = part.States.IndexOf(sourceState);
            this.Text = saveCaption + "-" + Source.ImageName + "(" + curStateText(curStateNo) + ")";
            RefreshImageList();
            LoadDesignImage();
            // The stored rectangle and margins are applied after LoadDesignImage has given the
            // editor the image size.
            sliceEditor.ClipRect = Source.Bounds;
            sliceEditor.ClipMargins = Source.Margins;
            DesignPanel.ScrollControlIntoView(sliceEditor);
        }

        /// <summary>
        /// Writes the edited region into a state; margins are copied into the existing Margins
        /// object with Assign or Reset rather than replaced.
        /// </summary>
        public void SaveToState(SkinItemState Dest)
        {
            // With Full Bitmap checked the whole image is stored as the bounds, with no margins;
            // the check also needs an image, so without one the editor's rectangle is used.
            if (cbFullBmp.Checked && designImage != null)
            {
                Dest.Bounds = new Rectangle(0, 0, designImage.Width, designImage.Height);
                Dest.Margins.Reset();
            }
            else
            {
                Dest.Bounds = sliceEditor.ClipRect;
                Dest.Margins.Assign(sliceEditor.ClipMargins);
            }

            // 如果图片名字有改变，则应用之
            if (String.IsNullOrEmpty(newImageName) == false && newImageName != imageName)
            {
                Dest.Owner.Image.Name = newImageName;
            }

            // Marks the skin as modified on every save, even when nothing changed.
            SkinEngine.MarkModified();
        }

        /// <summary>
        /// Works like LoadFromState for a slice; skinPath is reached through two owners here, and
        /// the title uses the slice's Caption.
        /// </summary>
        public void LoadFromSlice(SkinItemSlice Source)
        {
            sourceState = null;
            DesignImage = null;
            skinPath = Source.Owner.Owner.FilePath;
            if (skinPath == "")
            {
                skinPath = Path.GetDirectoryName(skinPath);
            }

            sourceSlice = Source;
            imageName = Source.ImageName;
            newImageName = imageName;
            this.Text = saveCaption + "-" + Source.ImageName + "(" + Source.Caption + ")";
            RefreshImageList();
            LoadDesignImage();
            sliceEditor.ClipRect = Source.Bounds;
            sliceEditor.ClipMargins = Source.Margins;
            DesignPanel.ScrollControlIntoView(sliceEditor);
        }

        /// <summary>
        /// Writes the edited region into a slice in the same way SaveToState does for a state.
        /// </summary>
        public void SaveToSlice(SkinItemSlice Dest)
        {
            if (cbFullBmp.Checked && designImage != null)
            {
                Dest.Bounds = new Rectangle(0, 0, DesignImage.Width, DesignImage.Height);
                Dest.Margins.Reset();
            }
            else
            {
                Dest.Bounds = sliceEditor.ClipRect;
                Dest.Margins.Assign(sliceEditor.ClipMargins);
            }

            // 如果图片名字有改变，则应用之
            if (String.IsNullOrEmpty(newImageName) == false && newImageName != imageName)
            {
                Dest.Owner.Image.Name = newImageName;
            }
            SkinEngine.MarkModified();
        }

        public void RefreshImageList()
        {
            // Loads all skin images into SkinEngine.ImageList before the list box is rebuilt from
            // its keys.
            SkinEngine.LoadAllImage();
            lbImageList.BeginUpdate();
            try
            {
                lbImageList.Items.Clear();
                Int32 i = 0;
                foreach (KeyValuePair<String, SkinImage> kvp in SkinEngine.ImageList)
                {
                    String k = kvp.Key;
                    lbImageList.Items.Add(k);
                    // Selects the entry matching newImageName; when no key matches, the cleared
                    // list is left with nothing selected.
                    if (k == newImageName)
                    {
                        lbImageList.SelectedIndex = i;
                    }
                    i++;
                }
            }
            finally
            {
                lbImageList.EndUpdate();
            }
        }

        /// <summary>
        /// Returns true and loads the image and its overlays only when newImageName is a key of
        /// SkinEngine.ImageList; otherwise DesignImage keeps its current value.
        /// </summary>
        public Boolean LoadDesignImage()
        {
            if (!String.IsNullOrEmpty(newImageName))
            {
                Int32 idx = SkinEngine.ImageList.IndexOfKey(newImageName);
                if (idx >= 0)
                {
                    SkinImage img = SkinEngine.ImageList[newImageName];
                    DesignImage = img.Image;
                    LoadImageCSS();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the image picked in the list, updates the size readout and overlays, and repaints;
        /// nothing happens with no selection or an unknown key.
        /// </summary>
        private void ReselectImage()
        {
            if (lbImageList.SelectedIndex != -1)
            {
                String imgName = lbImageList.SelectedItem.ToString();
                Int32 idx = SkinEngine.ImageList.IndexOfKey(imgName);
                if (idx != -1)
                {
                    // Only newImageName changes, so the Save methods later see a name different
                    // from imageName and rename the owner's image.
                    newImageName = imgName;
                    DesignImage = SkinEngine.ImageList.Values[idx].Image;
                    ImageSizeToolStrip.Text = String.Format("Image Size: ({0}, {1})", designImage.Width, designImage.Height);
                    LoadImageCSS();
                    DesignPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Sets the scrollable size to the zoomed image size, 256x128 for a 64x32 image at zoom 4
        /// or 0x0 with no image, with 20-pixel small steps and one client page as the large step.
        /// </summary>
        public void RecalcScrollRange()
        {
            lockUpdating = true;
            try
            {
                Int32 w, h;
                if (designImage != null)
                {
                    w = (int)Math.Round(designImage.Width * zoom);
                    h = (int)Math.Round(designImage.Height * zoom);
                }
                else
                {
                    w = 0;
                    h = 0;
                }

                DesignPanel.HorizontalScroll.SmallChange = 20;
                DesignPanel.VerticalScroll.SmallChange = 20;
                DesignPanel.HorizontalScroll.LargeChange = DesignPanel.ClientSize.Width;
                DesignPanel.VerticalScroll.LargeChange = DesignPanel.ClientSize.Height;
                DesignPanel.AutoScrollMinSize = new System.Drawing.Size(w, h);
            }
            finally
            {
                lockUpdating = false;
            }
        }

        /// <summary>
        /// Draws only the part of the zoomed image that falls inside the client area, mapping that
        /// part back to source pixels by dividing by the zoom.
        /// </summary>
        private void DesignPanel_Paint(object sender, SkinPaintEventArgs e)
        {
            if (designImage != null)
            {
                if (!lockUpdating)
                {
                    Rectangle R1 = DesignImageRect;
                    Rectangle R2 = Rectangle.Empty;
                    R2.X = Math.Max(R1.X, 0);
                    R2.Y = Math.Max(R1.Y, 0);
                    // With DesignImageRect at (-40, 0, 256, 128) at zoom 4 and a 200x100 client
                    // area, the drawn area is (0, 0, 200, 100) and the source area is (10, 0, 50,
                    // 25).
                    R2.Width = Math.Min(R1.Right, DesignPanel.ClientRectangle.Right) - R2.X;
                    R2.Height = Math.Min(R1.Bottom, DesignPanel.ClientRectangle.Bottom) - R2.Y;

                    RectangleF srcRect = RectangleF.Empty;
                    srcRect.X = (float)((R2.X - R1.X) / zoom);
                    srcRect.Y = (float)((R2.Y - R1.Y) / zoom);
                    srcRect.Width = (float)(R2.Width / zoom);
                    srcRect.Height = (float)(R2.Height / zoom);

                    Graphics G = e.Graphics;
                    // Nearest-neighbour sampling with half-pixel offset draws each image pixel as
                    // a sharp block of zoom x zoom screen pixels.
                    G.PixelOffsetMode = PixelOffsetMode.Half;
                    G.InterpolationMode = InterpolationMode.NearestNeighbor;
                    if (cbxImageAsTransparent.Checked == false)
                    {
                        // SourceCopy writes image pixels over the background without blending;
                        // while Transparency is checked, the default blending lets the background
                        // colour show through.
                        G.CompositingMode = CompositingMode.SourceCopy;
                    }
                    G.DrawImage(designImage, R2, srcRect, GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>
        /// Each time the dialog appears, Full Bitmap is unchecked, the status bar is refreshed and
        /// the clip box is scrolled into view; a warning appears when the source names no image.
        /// </summary>
        private void SliceEditorForm_Shown(object sender, EventArgs e)
        {
            cbFullBmp.Checked = false;
            OnClipChange(sender, e);
            this.DesignPanel.ScrollControlIntoView(this.SliceEditor);
            if (String.IsNullOrEmpty(newImageName))
            {
                MessageBox.Show(Resources.errStrLostGraphic);
            }
        }

        /// <summary>
        /// The trackbar's range of 1 to 16 limits zoom set from the UI to whole factors.
        /// </summary>
        private void tbZoom_ValueChanged(object sender, EventArgs e)
        {
            Zoom = tbZoom.Value;
        }

        /// <summary>
        /// Lets the user pick the design area's background colour, starting from the current one.
        /// </summary>
        private void backgroundColorMenuItem_Click(object sender, EventArgs e)
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.Color = this.DesignBackColor;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    this.DesignBackColor = dlg.Color;
                }
            }
        }

        /// <summary>
        /// Clamps the wanted index into the list, so 5 with three items selects 2; an empty list
        /// keeps no selection.
        /// </summary>
        private void UpdateLbImageListSelectIndex(Int32 lastIndex)
        {
            if (lbImageList.Items.Count > 0)
            {
                Int32 SelIndex = lastIndex;
                SelIndex = Math.Min(SelIndex, lbImageList.Items.Count - 1);
                SelIndex = Math.Max(SelIndex, 0);
                lbImageList.SelectedIndex = SelIndex;
            }
        }

        private void btnAddImage_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.InitialDirectory = skinPath;
                // Several files can be added at once; each is stored under its full path, and
                // paths already present are skipped.
                dlg.Multiselect = true;
                dlg.Filter = SkinUtils.ImageFileFilters;
                if (DialogResult.OK == dlg.ShowDialog(this))
                {
                    foreach (String strFileName in dlg.FileNames)
                    {
                        if (!SkinEngine.ImageList.ContainsKey(strFileName))
                        {
                            Image bmp = Image.FromFile(strFileName);
                            SkinEngine.AddImage(strFileName, (Bitmap)bmp);
                        }
                    }

                    // Takes the index one above the current selection, floored at 0, so a
                    // selection of 3 becomes 2 and no selection becomes 0; it then overrides the
                    // selection made by RefreshImageList.
                    Int32 lastIndex = Math.Max(lbImageList.SelectedIndex - 1, 0);
                    RefreshImageList();
                    UpdateLbImageListSelectIndex(lastIndex);
                    ReselectImage();
                }
            }
        }

        /// <summary>
        /// Removes the selected image from the engine and, when removal succeeds, selects the entry
        /// now at the same position.
        /// </summary>
        private void btnDelImage_Click(object sender, EventArgs e)
        {
            if (lbImageList.SelectedIndex != -1)
            {
                String sKey = (String)lbImageList.Items[lbImageList.SelectedIndex];
                if (SkinEngine.RemoveImage(sKey))
                {
                    // After a removal the list is one shorter, so the same index names the
                    // following image; deleting index 3 of four items selects the new last entry,
                    // index 2.
                    Int32 lastIndex = Math.Max(lbImageList.SelectedIndex, 0);
                    RefreshImageList();
                    UpdateLbImageListSelectIndex(lastIndex);
                    ReselectImage();
                }
            }
        }

        /// <summary>
        /// Refreshes the status bar from the clip box; with Full Bitmap checked the bounds show the
        /// whole image, while the margins always come from the clip box.
        /// </summary>
        private void OnClipChange(object sender, EventArgs e)
        {
            Rectangle r;
            SkinMargins m;
            if (cbFullBmp.Checked)
            {
                r = new Rectangle(0, 0, sliceEditor.ImageSize.Width, sliceEditor.ImageSize.Height);
            }
            else
            {
                r = sliceEditor.ClipRect;
            }
            BoundsToolStrip.Text = String.Format("Bounds: ({0}, {1}, {2}, {3})", r.Left, r.Top, r.Width, r.Height);
            m = sliceEditor.ClipMargins;
            MarginsToolStrip.Text = String.Format("Margins: ({0}, {1}, {2}, {3})", m.Left, m.Top, m.Right, m.Bottom);
        }

        /// <summary>
        /// Converts the clip box's local mouse position to DesignPanel coordinates and forwards it,
        /// so the readouts keep working over the box.
        /// </summary>
        private void sliceEditor_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = sliceEditor.PointToParent(e.Location);
            DesignPanel_MouseMove(sender, new MouseEventArgs(e.Button, e.Clicks, pos.X, pos.Y, e.Delta));
        }

        /// <summary>
        /// Shows the screen colour and the image-pixel position under the mouse.
        /// </summary>
        private void DesignPanel_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.Location;

            /// 计算显示鼠标所在位置的颜色
            /// destBmp.GetPixel(p.X, p.Y)的速度奇慢，原因不明
            using (Graphics g = DesignPanel.CreateGraphics())
            {
                /// 鼠标可能不在图片上，此值是Bit.MakeTransparent的值
                IntPtr dc = g.GetHdc();
                // The colour is read from what is drawn on the panel, overlays and background
                // included, not from the image data; a COLORREF keeps blue in its high byte, so
                // the hex text reads as blue-green-red.
                Int32 color = GetPixel(new HandleRef(null, dc), p.X, p.Y);
                g.ReleaseHdc(dc);
                ColorToolStrip.Text = String.Format("Color: 0x{0:X}", color);
            }

            /// 计算位置
            Point p2 = DesignPanel.AutoScrollPosition;
            // The scroll offset is added and the sum divided by the zoom; at zoom 4 with no offset
            // the point (50, 30) becomes (12, 8), since Math.Round takes 12.5 to the even 12.
            p.Offset(p2.X, p2.Y);
            // Guards against dividing by zero.
            if (zoom != 0)
            {
                p.X = (Int32)Math.Round(p.X / zoom);
                p.Y = (Int32)Math.Round(p.Y / zoom);
            }
            PositionToolStrip.Text = String.Format("Position: ({0}-{1})", p.X, p.Y);
        }

        /// <summary>
        /// 应用选项
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Saving requires a chosen image; it writes to whichever source is set, then closes
            // with DialogResult.OK, even when neither source is set.
            if (String.IsNullOrEmpty(newImageName))
            {
                MessageBox.Show("Please choose an image");
            }
            else
            {
                if (sourceState != null)
                {
                    SaveToState(sourceState);
                }
                else if (sourceSlice != null)
                {
                    SaveToSlice(sourceSlice);
                }

                this.DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// 导航到前一状态图
        /// </summary>
        private void btnPreState_Click(object sender, EventArgs e)
        {
            // Saves the current state or slice and moves to the previous one; with Ctrl held, or
            // when the previous one has empty bounds, the current box is shifted one box width
            // left, or one height up with Ctrl+Alt, and the margins are kept.
            Boolean ctrl = (Control.ModifierKeys & Keys.Control) != 0;
            Boolean alt = (Control.ModifierKeys & Keys.Alt) != 0;
            /// 是状态图片类
            if (sourceState != null)
            {
                SkinItemPart p = sourceState.Owner;
                if (p == null)
                    return;
                Int32 curState = p.States.IndexOf(sourceState);

                // 不是第一个
                if (curState > 0)
                {
                    // The rectangle is captured before SaveToState so a shifted rectangle starts
                    // from the box being left.
                    Rectangle R = sliceEditor.ClipRect;
                    SkinItemState ss = p.States[curState - 1];     // 以前的state必定在当前slice的左侧
                    SaveToState(sourceState);
                    Rectangle r1 = ss.Bounds;
                    sourceState = ss;
                    // Ctrl shifts even when the previous item has stored bounds; with ClipRect
                    // (64, 0, 32, 16), Ctrl gives (32, 0, 32, 16) and Ctrl+Alt gives (64, -16, 32,
                    // 16).
                    if (ctrl || r1.IsEmpty)          // 上一个区域为空
                    {
                        if (ctrl && alt)
                        { R.Offset(0, -R.Height); }
                        else
                        { R.Offset(-R.Width, 0); }
                    }
                    else
                    {
                        R = r1;
                        sliceEditor.ClipMargins = ss.Margins;
                    }
                    sliceEditor.ClipRect = R;

                    DesignPanel.ScrollControlIntoView(sliceEditor);
                    this.Text = saveCaption + "-" + sourceState.ImageName + "(" + curStateText(curState - 1) + ")";
                }
            }
            else if (sourceSlice != null)
            {
                // 不是第一个
                if (sourceSlice != null)
                {
                    SkinItem item = sourceSlice.Owner;
                    if (item == null)
                        return;
                    // Slices use their own Index within the owner's Slices list instead of
                    // IndexOf.
                    Int32 curSlice = sourceSlice.Index;
                    if (curSlice > 0)
                    {
                        Rectangle R = sliceEditor.ClipRect;
                        SkinItemSlice sl = item.Slices[curSlice - 1];     // 以前的state必定在当前slice的左侧
                        SaveToSlice(sourceSlice);
                        Rectangle r1 = sl.Bounds;
                        sourceSlice = sl;
                        if (ctrl || r1.IsEmpty)          // 上一个区域为空
                        {
                            if (ctrl && alt)
                            { R.Offset(0, -R.Height); }
                            else
                            { R.Offset(-R.Width, 0); }
                        }
                        else
                        {
                            R = r1;
                            sliceEditor.ClipMargins = sl.Margins;
                        }
                        sliceEditor.ClipRect = R;

                        DesignPanel.ScrollControlIntoView(sliceEditor);
                        this.Text = saveCaption + "-" + sl.ImageName + "(" + sl.Caption + ")";
                    }
                }
            }
        }

        /// <summary>
        /// 导航到下一状态图
        /// </summary>
        private void btnNextState_Click(object sender, EventArgs e)
        {
            // Mirrors btnPreState_Click toward the next item: shifts go one width right, or one
            // height down with Ctrl+Alt, and nothing happens on the last item.
            Boolean ctrl = (Control.ModifierKeys & Keys.Control) != 0;
            Boolean alt = (Control.ModifierKeys & Keys.Alt) != 0;
            /// 是状态图片类
            if (sourceState != null)
            {
                SkinItemPart p = sourceState.Owner;
                if (p == null)
                    return;
                Int32 curState = p.States.IndexOf(sourceState);

                if (curState < p.States.Count - 1)
                {
                    Rectangle R = sliceEditor.ClipRect;
                    SkinItemState ss = p.States[curState + 1];
                    SaveToState(sourceState);
                    Rectangle r1 = ss.Bounds;
                    sourceState = ss;
                    if (ctrl || r1.IsEmpty)
                    {
                        if (ctrl && alt)
                        { R.Offset(0, +R.Height); }
                        else
                        { R.Offset(+R.Width, 0); }
                    }
                    else
                    {
                        R = r1;
                        sliceEditor.ClipMargins = ss.Margins;
                    }
                    sliceEditor.ClipRect = R;

                    DesignPanel.ScrollControlIntoView(sliceEditor);
                    this.Text = saveCaption + "-" + sourceState.ImageName + "(" + curStateText(curState + 1) + ")";
                }
            }
            else if (sourceSlice != null)
            {
                if (sourceSlice != null)
                {
                    SkinItem item = sourceSlice.Owner;
                    if (item == null)
                        return;
                    Int32 curSlice = sourceSlice.Index;
                    if (curSlice < item.Slices.Count - 1)
                    {
                        Rectangle R = sliceEditor.ClipRect;
                        SkinItemSlice sl = item.Slices[curSlice + 1];
                        SaveToSlice(sourceSlice);
                        Rectangle r1 = sl.Bounds;
                        sourceSlice = sl;
                        if (ctrl || r1.IsEmpty)
                        {
                            if (ctrl && alt)
                            { R.Offset(0, +R.Height); }
                            else
                            { R.Offset(+R.Width, 0); }
                        }
                        else
                        {
                            R = r1;
                            sliceEditor.ClipMargins = sl.Margins;
                        }
                        sliceEditor.ClipRect = R;

                        DesignPanel.ScrollControlIntoView(sliceEditor);
                        this.Text = saveCaption + "-" + sl.ImageName + "(" + sl.Caption + ")";
                    }
                }
            }
        }

        /// <summary>
        /// State names indexed by a state's position in its part; the last entry serves for every
        /// index out of range.
        /// </summary>
        private static readonly String[] itemState = new String[]
        { "Normal", "Hot", "Pressed", "Disabled", "Focused", "Undefined" };

        /// <summary>
        /// An index of -1, as IndexOf gives for a missing state, or 7 both return "Undefined".
        /// </summary>
        private String curStateText(Int32 idx)
        {
            if (idx >= 0 && idx < itemState.Length)
                return itemState[idx];
            return itemState[itemState.Length - 1];
        }

        /// <summary>
        /// Handles arrow keys through KeyPreview: Shift+arrow grows or shrinks the clip box by one
        /// pixel, while Ctrl+arrow, or a plain arrow with DesignPanel focused, moves it by one
        /// pixel.
        /// </summary>
        private void SliceEditorForm_KeyDown(object sender, KeyEventArgs e)
        {
            Int32 disX = 0;
            Int32 disY = 0;
            // Shift is tested first, so Shift+Ctrl+Left resizes; with ClipRect (10, 10, 32, 16),
            // Shift+Left gives width 31.
            if (e.Shift == true)
            {
                switch (e.KeyCode)
                {
                    case Keys.Left:
                        disX = -1;
                        break;
                    case Keys.Up:
                        disY = -1;
                        break;
                    case Keys.Right:
                        disX = +1;
                        break;
                    case Keys.Down:
                        disY = +1;
                        break;
                }
                if (disX != 0 || disY != 0)
                {
                    Rectangle R = sliceEditor.ClipRect;
                    // Only width and height change, so the top-left corner stays fixed.
                    R.Width += disX;
                    R.Height += disY;
                    sliceEditor.ClipRect = R;
                    e.Handled = true;
                }
            }
            else if (e.Control == true || DesignPanel.Focused == true)
            {
                // Setting Handled on a move keeps the arrow key from also reaching the focused
                // control.
                switch (e.KeyCode)
                {
                    case Keys.Left:
                        disX = -1;
                        break;
                    case Keys.Up:
                        disY = -1;
                        break;
                    case Keys.Right:
                        disX = +1;
                        break;
                    case Keys.Down:
                        disY = +1;
                        break;
                }
                if (disX != 0 || disY != 0)
                {
                    Rectangle R = sliceEditor.ClipRect;
                    R.Offset(disX, disY);
                    sliceEditor.ClipRect = R;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Brings a lost clip box back: the control is made at least 20x20 screen pixels and moved
        /// to the visible origin when it is not fully in view or its rectangle starts past the
        /// image.
        /// </summary>
        private void btnResetClipbox_Click(object sender, EventArgs e)
        {
            if (sliceEditor.Width < 20)
                sliceEditor.Width = 20;
            if (sliceEditor.Height < 20)
                sliceEditor.Height = 20;

            Point autoScrollPos = Point.Empty;
            // With VirtualScroll the target is the current scroll position; otherwise the box goes
            // to (0, 0).
            if (DesignPanel.VirtualScroll)
                autoScrollPos.Offset(DesignPanel.AutoScrollPosition);
            if (!DesignPanel.CheckControlInView(sliceEditor, true))
                sliceEditor.ResizeBounds(autoScrollPos.X, autoScrollPos.Y, sliceEditor.Width, sliceEditor.Height);
            else
            {
                if (designImage != null)
                {
                    // For a 64-pixel-wide image, a Left of 70 moves the box, while a Left of
                    // exactly 64 does not.
                    if ((sliceEditor.ClipRect.Left > designImage.Width)
                        || (sliceEditor.ClipRect.Top > designImage.Height)
                        )
                        sliceEditor.ResizeBounds(autoScrollPos.X, autoScrollPos.Y, sliceEditor.Width, sliceEditor.Height);
                }
            }
        }

        /// <summary>
        /// Scrolls the panel so the clip box is in view.
        /// </summary>
        private void btnGotoClipBox_Click(object sender, EventArgs e)
        {
            DesignPanel.ScrollControlIntoView(sliceEditor);
        }

        /// <summary>
        /// Loads the newly selected image through ReselectImage.
        /// </summary>
        private void lbImageList_SelectedIndexChanged(object sender, EventArgs e)
        {
            ReselectImage();
        }

        /// <summary>
        /// Only a repaint is needed, because DesignPanel_Paint reads the checkbox state each time
        /// it draws.
        /// </summary>
        private void cbxImageAsTransparent_Click(object sender, EventArgs e)
        {
            DesignPanel.Invalidate();
        }
        /// <summary>
        /// These static fields are shared by every instance in the process: FormClosed stores the
        /// last zoom and placement, and Load applies them.
        /// </summary>
        public static FormWindowState DefaultWindowState = FormWindowState.Normal;
        public static Rectangle DefaultWindowPosition = Rectangle.Empty;
        public static Double DefaultZoom = 4;
        /// <summary>
        /// Applies the remembered zoom, then bounds only when some were stored, then the window
        /// state.
        /// </summary>
        private void SliceEditorForm_Load(object sender, EventArgs e)
        {
            this.Zoom = DefaultZoom;
            if (!DefaultWindowPosition.IsEmpty)
                this.Bounds = DefaultWindowPosition;
            this.WindowState = DefaultWindowState;
        }

        /// <summary>
        /// Keeps the large scroll step equal to one page of the panel as it resizes.
        /// </summary>
        private void DesignPanel_Resize(object sender, EventArgs e)
        {
            this.DesignPanel.HorizontalScroll.LargeChange = this.DesignPanel.ClientSize.Width;
            this.DesignPanel.VerticalScroll.LargeChange = this.DesignPanel.ClientSize.Height;
        }

        /// <summary>
        /// Records zoom, window state and bounds for the next dialog opened.
        /// </summary>
        private void SliceEditorForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            DefaultZoom = Zoom;
            DefaultWindowState = this.WindowState;
            DefaultWindowPosition = this.Bounds;
        }

        /// <summary>
        /// Focuses the panel so that plain arrow keys move the clip box in SliceEditorForm_KeyDown.
        /// </summary>
        private void DesignPanel_MouseClick(object sender, MouseEventArgs e)
        {
            this.DesignPanel.Focus();
        }

        private void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {

        }

        /// <summary>
        /// Saves the clip region, in image pixels at zoom 1, as a PNG; with ClipRect (16, 0, 16,
        /// 16) the file is 16x16 and holds image columns 16 to 31, and nothing is written without
        /// an image or with an empty rectangle.
        /// </summary>
        private void miSaveClipToFile_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.InitialDirectory = SkinEngine.SkinPath;
                // The suggested file name is the name the source had when loaded, not a newly
                // selected one.
                sfd.FileName = imageName;
                sfd.DefaultExt = ".png";
                sfd.Filter = "PNG Image file|*.png";
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    Rectangle r = sliceEditor.ClipRect;
                    Image img = DesignImage;
                    if (img != null && r.Width > 0 && r.Height > 0)
                    {
                        using (Bitmap bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb))
                        {
                            using (Graphics g = Graphics.FromImage(bmp))
                            {
                                // The bitmap is cleared to transparent first, so transparent
                                // source pixels stay transparent in the 32-bit ARGB output.
                                g.Clear(Color.Transparent);
                                g.DrawImage(img, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
                            }
                            bmp.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads overlays from any HTML file the user picks, replacing the current ones without
        /// changing the image.
        /// </summary>
        private void btnImportHtml_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.InitialDirectory = skinPath;
                dlg.Multiselect = false;
                dlg.Filter = "Html file (*.html)|*.html";
                if (DialogResult.OK == dlg.ShowDialog(this))
                {
                    LoadImageCSS(dlg.FileName);
                }
            }
        }
    }
}
