namespace DORLAVIO.Forms
{
    using System;
    using System.Windows.Forms;
    using DORLAVIO.Ctrls;

    /// <summary>
    /// A form that hosts skinned controls.
    /// </summary>
    public class GHostForm : Form
    {
        private readonly GControlCollection gControls;

        public GHostForm()
        {
            gControls = new GControlCollection(this);
        }

        public GControlCollection GControls
        {
            get { return gControls; }
        }

        public Boolean SkinEnabled { get; set; }

        /// <summary>
        /// Runs when the form loads, before its Load event.
        /// </summary>
        protected virtual void OnLoadSkin()
        {
        }

        protected override void OnLoad(EventArgs e)
        {
            OnLoadSkin();
            base.OnLoad(e);
        }
    }
}
