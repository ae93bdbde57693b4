namespace DORLAVIO.SkinEditor
{
	using System;
	using System.IO;

	/// <summary>
	/// The editor's texts and its built-in template skin (Controls.xml).
	/// </summary>
	public static class Resources
	{
		public const string errStrLostGraphic = "This state or slice has no image. Choose one in the image list, or add one with Add Image.";

		/// <summary>
		/// The template: a skin file in the engine's format with the usual control items.
		/// </summary>
		public static string Controls
		{
			get
			{
				using( Stream s = typeof(Resources).Assembly.GetManifestResourceStream("DORLAVIO.SkinEditor.Controls.xml") )
				using( StreamReader reader = new StreamReader(s) )
					return reader.ReadToEnd();
			}
		}
	}
}
