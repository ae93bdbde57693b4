namespace DORLAVIO.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public enum SkinNotifyType
    {
        snClear,
        snRename
    }

    public delegate void SkinNotifyEvent(object Sender, SkinNotifyType notifyType);

    public delegate void BeforeSendChangeEvent(object Sender, object Src, int Param);

    public delegate void SkinPaintEventHandler(object sender, SkinPaintEventArgs e);

    public class SkinPaintEventArgs : PaintEventArgs
    {
        public SkinPaintEventArgs(Graphics graphics, Rectangle clipRect)
            : base(graphics, clipRect)
        {
        }
    }

    /// <summary>
    /// Reads skin files and their images from disk for the engine.
    /// </summary>
    public class SkinReader
    {
        /// <summary>
        /// Null when the file cannot be read as a skin file; the reason is traced.
        /// </summary>
        public SkinFile Load(String fileName)
        {
            SkinFile file = new SkinFile();
            file.FileName = fileName;
            try
            {
                if (file.LoadFromXml(File.ReadAllText(fileName)))
                    return file;
            }
            catch (IOException e)
            {
                Trace.WriteLine(e.Message);
            }
            Trace.WriteLine("Not a skin file: " + fileName);
            return null;
        }

        /// <summary>
        /// A name that is not rooted is looked up in folder. The bitmap is copied, so the file is
        /// not held open. Null when the file is missing or is not an image.
        /// </summary>
        public Bitmap LoadImage(String name, String folder)
        {
            String path = Path.IsPathRooted(name) ? name : Path.Combine(folder, name);
            if (!File.Exists(path))
                return null;
            try
            {
                using (Image img = Image.FromFile(path))
                    return new Bitmap(img);
            }
            catch (OutOfMemoryException)
            {
                Trace.WriteLine("Not an image: " + path);
                return null;
            }
        }
    }

    /// <summary>
    /// The skins in use, their images, and the listeners told when they change.
    /// </summary>
    public static class SkinEngine
    {
        private static readonly List<SkinNotifyEvent> notifications = new List<SkinNotifyEvent>();
        private static readonly List<SkinFile> files = new List<SkinFile>();
        private static readonly SortedList<String, SkinImage> imageList = new SortedList<String, SkinImage>();
        private static readonly List<String> preloadSkins = new List<String>();
        private static readonly SkinReader skinReader = new SkinReader();

        public static List<SkinFile> Files
        {
            get { return files; }
        }

        public static SkinReader SkinReader
        {
            get { return skinReader; }
        }

        /// <summary>
        /// Images by name: the name a skin file gives, or the path an image was added under.
        /// </summary>
        public static SortedList<String, SkinImage> ImageList
        {
            get { return imageList; }
        }

        /// <summary>
        /// Skin files the engine loads ahead.
        /// </summary>
        public static List<String> PreloadSkins
        {
            get { return preloadSkins; }
        }

        /// <summary>
        /// When true, LoadSkin loads the skin's images with it.
        /// </summary>
        public static Boolean AutoFullLoad = true;

        /// <summary>
        /// The folder of the skin in use.
        /// </summary>
        public static String SkinPath = "";

        public static Boolean Modified { get; private set; }

        public static void MarkModified()
        {
            Modified = true;
        }

        public static Int32 RegisterNotification(SkinNotifyEvent notification)
        {
            notifications.Add(notification);
            return notifications.Count - 1;
        }

        /// <summary>
        /// Empties the slot RegisterNotification gave, so the other indexes stay valid.
        /// </summary>
        public static void UnregisterNotification(Int32 index)
        {
            notifications[index] = null;
        }

        internal static void Notify(Object sender, SkinNotifyType notifyType)
        {
            foreach (SkinNotifyEvent notification in notifications.ToArray())
                if (notification != null)
                    notification(sender, notifyType);
        }

        /// <summary>
        /// Reads a skin file and adds it to Files; null when it cannot be read.
        /// </summary>
        public static SkinFile LoadSkin(String fileName)
        {
            SkinFile file = skinReader.Load(fileName);
            if (file != null)
            {
                files.Add(file);
                SkinPath = file.FilePath;
                if (AutoFullLoad)
                    LoadAllImage();
            }
            return file;
        }

        /// <summary>
        /// Runs before with src and param, then tells the listeners (unless silent) and repaints.
        /// </summary>
        public static void SendSkinChanged(BeforeSendChangeEvent before, Object src, Int32 param, Boolean silent)
        {
            if (before != null)
                before(skinReader, src, param);
            if (!silent)
                Notify(skinReader, SkinNotifyType.snClear);
            RefreshUI();
        }

        /// <summary>
        /// Drops all files, images and the skin folder; nothing is left to save.
        /// </summary>
        public static void Clear()
        {
            files.Clear();
            imageList.Clear();
            SkinPath = "";
            Modified = false;
            Notify(skinReader, SkinNotifyType.snClear);
        }

        public static void RefreshUI()
        {
            foreach (Form form in Application.OpenForms)
                form.Invalidate(true);
        }

        /// <summary>
        /// Writes every file to its FileName; Modified is false afterwards.
        /// </summary>
        public static void SaveAllSkinFile()
        {
            foreach (SkinFile file in files)
                file.Save();
            Modified = false;
        }

        public static SkinItem GetSkinItem(String name)
        {
            foreach (SkinFile file in files)
                foreach (SkinItem item in file.Items)
                    if (item.Name == name)
                        return item;
            return null;
        }

        /// <summary>
        /// Loads every image that a loaded file's items and parts name and the list lacks, from
        /// that file's folder. Missing files are left out.
        /// </summary>
        public static void LoadAllImage()
        {
            foreach (SkinFile file in files)
                foreach (SkinItem item in file.Items)
                {
                    LoadImage(item.Image.Name, file.FilePath);
                    foreach (SkinItemPart part in item.Parts)
                        LoadImage(part.Image.Name, file.FilePath);
                }
        }

        private static void LoadImage(String name, String folder)
        {
            if (!String.IsNullOrEmpty(name) && !imageList.ContainsKey(name))
            {
                Bitmap bmp = skinReader.LoadImage(name, folder);
                if (bmp != null)
                    AddImage(name, bmp);
            }
        }

        public static void AddImage(String name, Bitmap bmp)
        {
            imageList[name] = new SkinImage(name, bmp);
        }

        public static Boolean RemoveImage(String name)
        {
            return imageList.Remove(name);
        }
    }
}
