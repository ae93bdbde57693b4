/*
 * Models a skin as a tree: a SkinFile holds SkinItems, each item holds SkinItemParts and
 * SkinItemSlices, and each part holds SkinItemStates. States and slices share SkinItemBox's
 * rectangle and margins. LoadFromXml builds a new tree in a scratch list and swaps it in only
 * after every element has parsed, so a file that fails leaves the current items as they were.
 * SaveToXml writes the same shape back, with numbers in invariant culture. Each child keeps a
 * read-only reference to the owner given to its constructor, and resolves its image name and
 * caption through that owner; the public name and id setters call SkinEngine.Notify with snRename,
 * while the loader and Assign write the internal fields directly and raise nothing.
 */
namespace DORLAVIO.Engine
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// An image by name. In SkinEngine.ImageList it holds the loaded bitmap; on an item or part it
    /// names the bitmap the slices are cut from.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SkinImage
    {
        /// <summary>
        /// The setter maps null to an empty string, but the two-argument constructor stores its
        /// argument as given.
        /// </summary>
        private String name = "";
        /// <summary>
        /// Set only by the two-argument constructor. Items and parts create theirs with the empty
        /// constructor, so their Image stays null and the bitmap is looked up in
        /// SkinEngine.ImageList under the same Name.
        /// </summary>
        private Image image;

        public SkinImage()
        {
        }

        public SkinImage(String name, Image image)
        {
            this.name = name;
            this.image = image;
        }

        public String Name
        {
            get { return name; }
            set { name = value ?? ""; }
        }

        /// <summary>
        /// Browsable(false) hides the bitmap from a PropertyGrid, which expands the owner's
        /// SkinImage through the class's ExpandableObjectConverter and shows only Name.
        /// </summary>
        [Browsable(false)]
        public Image Image
        {
            get { return image; }
        }

        public override String ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// The four insets of a box. SkinItemBox exposes them through a property without a setter, so
    /// values are copied with Assign rather than by sharing one object.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SkinMargins
    {
        public Int32 Left { get; set; }
        public Int32 Top { get; set; }
        public Int32 Right { get; set; }
        public Int32 Bottom { get; set; }

        public void Reset()
        {
            Left = Top = Right = Bottom = 0;
        }

        public void Assign(SkinMargins source)
        {
            Left = source.Left;
            Top = source.Top;
            Right = source.Right;
            Bottom = source.Bottom;
        }

        public override String ToString()
        {
            // Uses the current culture and ", " between numbers, for display only; the XML form
            // comes from AddBox instead.
            return String.Format("{0}, {1}, {2}, {3}", Left, Top, Right, Bottom);
        }
    }

    /// <summary>
    /// A skin file: plain XML of items with their parts, states and slices.
    /// &lt;SkinFile&gt;&lt;Item Name="" Image=""&gt;&lt;Part Id="" Name="" Image=""&gt;&lt;State Bounds="x,y,w,h"
    /// Margins="l,t,r,b"/&gt;&lt;/Part&gt;&lt;Slice Id="" Bounds="" Margins=""/&gt;&lt;/Item&gt;&lt;/SkinFile&gt;
    /// </summary>
    public class SkinFile
    {
        /// <summary>
        /// Starts empty and the setter maps null to empty, so FilePath and Caption can call Length
        /// and the Path methods without a null check.
        /// </summary>
        private String fileName = "";
        private readonly List<SkinItem> items = new List<SkinItem>();

        public String FileName
        {
            get { return fileName; }
            set
            {
                // Each assignment raises snRename, including the one SkinReader.Load makes before
                // the file is parsed.
                fileName = value ?? "";
                SkinEngine.Notify(this, SkinNotifyType.snRename);
            }
        }

        public String FilePath
        {
            // An empty name is read as ".", so the result is the parent of the current directory:
            // with the current directory C:\work it gives C:\. With "skins\a.xml" and the same
            // current directory, it gives C:\work\skins. SkinEngine uses this as the folder to
            // load images from.
            get { return Path.GetDirectoryName(Path.GetFullPath(fileName.Length > 0 ? fileName : ".")); }
        }

        public String Caption
        {
            // The name without its folder; empty when no name is set.
            get { return Path.GetFileName(fileName); }
        }

        public List<SkinItem> Items
        {
            get { return items; }
        }

        /// <summary>
        /// Replaces the items with those in xml; false when xml is not a skin file.
        /// </summary>
        public Boolean LoadFromXml(String xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xml);
                // The match is case-sensitive. Any other root makes the method return false before
                // the items are touched.
                if (doc.DocumentElement.Name != "SkinFile")
                    return false;
                // Collects the new items. The live list is replaced only after the loop completes,
                // so an exception part-way leaves the old items in place.
                List<SkinItem> read = new List<SkinItem>();
                // Only direct children named Item are read, and other elements are ignored.
                // GetAttribute gives "" for a missing attribute, so a missing Name or Image
                // becomes empty.
                foreach (XmlElement el in doc.DocumentElement.SelectNodes("Item"))
                {
                    SkinItem item = new SkinItem(this);
                    // Writing the field directly means no snRename is raised for each element
                    // read.
                    item.name = el.GetAttribute("Name");
                    item.Image.Name = el.GetAttribute("Image");
                    foreach (XmlElement pe in el.SelectNodes("Part"))
                    {
                        // A missing or non-numeric Id throws FormatException and a value beyond
                        // Int32 throws OverflowException; either way the whole load returns false.
                        SkinItemPart part = new SkinItemPart(item, Int32.Parse(pe.GetAttribute("Id"), CultureInfo.InvariantCulture));
                        part.name = pe.GetAttribute("Name");
                        part.Image.Name = pe.GetAttribute("Image");
                        foreach (XmlElement se in pe.SelectNodes("State"))
                        {
                            SkinItemState state = new SkinItemState(part);
                            // Fills the state's own Margins object, and its bounds field through
                            // the out argument.
                            ReadBox(se, state.Margins, out state.bounds);
                            part.States.Add(state);
                        }
                        item.Parts.Add(part);
                    }
                    // A slice Id is free text and stays empty when the attribute is absent.
                    foreach (XmlElement se in el.SelectNodes("Slice"))
                    {
                        SkinItemSlice slice = new SkinItemSlice(item);
                        slice.id = se.GetAttribute("Id");
                        ReadBox(se, slice.Margins, out slice.bounds);
                        item.Slices.Add(slice);
                    }
                    read.Add(item);
                }
                items.Clear();
                items.AddRange(read);
                return true;
            }
            catch (XmlException)
            {
                // Only the exception types caught here become false; any other exception
                // propagates to the caller.
                return false;
            }
            catch (FormatException)
            {
                // Raised by a non-numeric Id or box number, or by a Bounds or Margins value
                // without exactly four entries.
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// An empty value, which is also what a missing attribute gives, yields four zeros.
        /// Otherwise exactly four comma-separated integers are needed: "1, 2,3 ,4" gives 1,2,3,4,
        /// while "1,2,3" throws FormatException.
        /// </summary>
        private static Int32[] ReadNumbers(String text)
        {
            if (text.Length == 0)
                return new Int32[4];
            String[] parts = text.Split(',');
            if (parts.Length != 4)
                throw new FormatException(text);
            Int32[] numbers = new Int32[4];
            for (Int32 i = 0; i < 4; i++)
                numbers[i] = Int32.Parse(parts[i].Trim(), CultureInfo.InvariantCulture);
            return numbers;
        }

        private static void ReadBox(XmlElement el, SkinMargins margins, out Rectangle bounds)
        {
            // Bounds are read as x, y, width and height, and margins as left, top, right and
            // bottom, in that order.
            Int32[] b = ReadNumbers(el.GetAttribute("Bounds"));
            Int32[] m = ReadNumbers(el.GetAttribute("Margins"));
            bounds = new Rectangle(b[0], b[1], b[2], b[3]);
            margins.Left = m[0];
            margins.Top = m[1];
            margins.Right = m[2];
            margins.Bottom = m[3];
        }

        /// <summary>
        /// Writes the shape LoadFromXml reads. Every attribute is written, even when empty, so
        /// reading the result back gives the same items.
        /// </summary>
        public String SaveToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("SkinFile");
            doc.AppendChild(root);
            foreach (SkinItem item in items)
            {
                XmlElement el = Add(root, "Item", "Name", item.Name, "Image", item.Image.Name);
                foreach (SkinItemPart part in item.Parts)
                {
                    // Invariant culture here matches the invariant parse in LoadFromXml.
                    XmlElement pe = Add(el, "Part", "Id", part.Id.ToString(CultureInfo.InvariantCulture), "Name", part.Name, "Image", part.Image.Name);
                    foreach (SkinItemState state in part.States)
                        AddBox(pe, "State", state.Bounds, state.Margins);
                }
                foreach (SkinItemSlice slice in item.Slices)
                    AddBox(el, "Slice", slice.Bounds, slice.Margins).SetAttribute("Id", slice.Id);
            }
            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                doc.Save(sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// attributes holds alternating names and values, so its length must be even: ("Name", "a",
        /// "Image", "b") sets Name="a" and Image="b".
        /// </summary>
        private static XmlElement Add(XmlElement parent, String name, params String[] attributes)
        {
            XmlElement el = parent.OwnerDocument.CreateElement(name);
            for (Int32 i = 0; i < attributes.Length; i += 2)
                el.SetAttribute(attributes[i], attributes[i + 1]);
            parent.AppendChild(el);
            return el;
        }

        private static XmlElement AddBox(XmlElement parent, String name, Rectangle r, SkinMargins m)
        {
            // Numbers are written with commas and no spaces, the form ReadNumbers splits.
            return Add(parent, name,
                "Bounds", String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", r.X, r.Y, r.Width, r.Height),
                "Margins", String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", m.Left, m.Top, m.Right, m.Bottom));
        }

        public void Save()
        {
            // Writes UTF-16 through Encoding.Unicode. A relative FileName resolves against the
            // current directory, and an empty one makes File.WriteAllText throw.
            File.WriteAllText(fileName, SaveToXml(), System.Text.Encoding.Unicode);
        }

        public override String ToString()
        {
            return Caption;
        }
    }

    /// <summary>
    /// An entry of a skin file that SkinEngine.GetSkinItem finds by Name. Its Image names the
    /// bitmap its slices are cut from, parts may name their own, and Owner is fixed at
    /// construction.
    /// </summary>
    public class SkinItem
    {
        /// <summary>
        /// Internal so that the loader and Assign can set it without raising snRename.
        /// </summary>
        internal String name = "";
        private readonly SkinFile owner;
        private readonly SkinImage image = new SkinImage();
        private readonly List<SkinItemPart> parts = new List<SkinItemPart>();
        private readonly List<SkinItemSlice> slices = new List<SkinItemSlice>();

        public SkinItem(SkinFile owner)
        {
            this.owner = owner;
        }

        public SkinFile Owner
        {
            get { return owner; }
        }

        public String Name
        {
            get { return name; }
            set
            {
                name = value ?? "";
                // Every assignment raises snRename, even when the value is unchanged.
                SkinEngine.Notify(this, SkinNotifyType.snRename);
            }
        }

        public String Caption
        {
            get { return name; }
        }

        public SkinImage Image
        {
            get { return image; }
        }

        public List<SkinItemPart> Parts
        {
            get { return parts; }
        }

        public List<SkinItemSlice> Slices
        {
            get { return slices; }
        }

        /// <summary>
        /// Copies the name, image name, parts with their states, and slices; the copies belong to
        /// this item.
        /// </summary>
        public void Assign(SkinItem source)
        {
            // Assign raises no notification. The lists are cleared before the source's lists are
            // read, so assigning an item to itself leaves it with no parts or slices.
            name = source.name;
            image.Name = source.image.Name;
            parts.Clear();
            slices.Clear();
            foreach (SkinItemPart sp in source.parts)
            {
                // Each copied part is created with this item as owner, so its Owner and its
                // states' Owner point here and not at source.
                SkinItemPart part = new SkinItemPart(this, sp.Id);
                part.name = sp.name;
                part.Image.Name = sp.Image.Name;
                foreach (SkinItemState ss in sp.States)
                {
                    SkinItemState state = new SkinItemState(part);
                    // Rectangle is a struct, so this copies the value. Margins has no setter, so
                    // its numbers are copied through Assign.
                    state.bounds = ss.bounds;
                    state.Margins.Assign(ss.Margins);
                    part.States.Add(state);
                }
                parts.Add(part);
            }
            foreach (SkinItemSlice ss in source.slices)
            {
                SkinItemSlice slice = new SkinItemSlice(this);
                slice.id = ss.id;
                slice.bounds = ss.bounds;
                slice.Margins.Assign(ss.Margins);
                slices.Add(slice);
            }
        }

        public override String ToString()
        {
            return Caption;
        }
    }

    /// <summary>
    /// A numbered part of an item with its own image name. Its States are kept in the order the
    /// file lists them.
    /// </summary>
    public class SkinItemPart
    {
        internal String name = "";
        private Int32 id;
        private readonly SkinItem owner;
        private readonly SkinImage image = new SkinImage();
        private readonly List<SkinItemState> states = new List<SkinItemState>();

        public SkinItemPart(SkinItem owner, Int32 id)
        {
            this.owner = owner;
            // The constructor writes the field directly, so creating a part raises no snRename,
            // while the Id setter does.
            this.id = id;
        }

        public SkinItem Owner
        {
            get { return owner; }
        }

        public Int32 Id
        {
            get { return id; }
            set
            {
                id = value;
                SkinEngine.Notify(this, SkinNotifyType.snRename);
            }
        }

        public String Name
        {
            get { return name; }
            set
            {
                name = value ?? "";
                SkinEngine.Notify(this, SkinNotifyType.snRename);
            }
        }

        /// <summary>
        /// As the tree shows it, e.g. "Back(1)".
        /// </summary>
        public String Caption
        {
            // The number is formatted with the current culture, while the XML uses invariant
            // culture.
            get { return name + "(" + id.ToString() + ")"; }
        }

        public SkinImage Image
        {
            get { return image; }
        }

        public List<SkinItemState> States
        {
            get { return states; }
        }

        public override String ToString()
        {
            return Caption;
        }
    }

    /// <summary>
    /// A rectangle of an image with its margins, as states and slices have.
    /// </summary>
    public class SkinItemBox
    {
        /// <summary>
        /// A field rather than only a property so that SkinFile.ReadBox can fill it as an out
        /// argument, which a property cannot be.
        /// </summary>
        internal Rectangle bounds;
        /// <summary>
        /// Each box owns its margins. Callers change its members or call Assign, since the property
        /// cannot be replaced.
        /// </summary>
        private readonly SkinMargins margins = new SkinMargins();

        public Rectangle Bounds
        {
            get { return bounds; }
            set { bounds = value; }
        }

        public SkinMargins Margins
        {
            get { return margins; }
        }
    }

    /// <summary>
    /// One rectangle of its part's image, with margins; which state it is depends only on its
    /// position in the part's States.
    /// </summary>
    public class SkinItemState : SkinItemBox
    {
        private readonly SkinItemPart owner;

        public SkinItemState(SkinItemPart owner)
        {
            this.owner = owner;
        }

        public SkinItemPart Owner
        {
            get { return owner; }
        }

        /// <summary>
        /// The image of the part this state belongs to.
        /// </summary>
        public String ImageName
        {
            // Read through the owner each time, so renaming the part's image changes this at once.
            get { return owner.Image.Name; }
        }
    }

    public class SkinItemSlice : SkinItemBox
    {
        /// <summary>
        /// Internal so that the loader and Assign can set it without raising snRename.
        /// </summary>
        internal String id = "";
        private readonly SkinItem owner;

        public SkinItemSlice(SkinItem owner)
        {
            this.owner = owner;
        }

        public SkinItem Owner
        {
            get { return owner; }
        }

        public String Id
        {
            get { return id; }
            set
            {
                id = value ?? "";
                SkinEngine.Notify(this, SkinNotifyType.snRename);
            }
        }

        /// <summary>
        /// The Id, or the slice's place in its item when it has none.
        /// </summary>
        public String Caption
        {
            // Without an Id, the third slice of its item shows "2". A slice not in its owner's
            // Slices list shows "-1".
            get { return id != "" ? id : Index.ToString(); }
        }

        public Int32 Index
        {
            // A linear search on each read. SkinItemSlice does not override Equals, so the slice
            // is found by reference.
            get { return owner.Slices.IndexOf(this); }
        }

        /// <summary>
        /// The image of the item this slice belongs to.
        /// </summary>
        public String ImageName
        {
            // Read through the owning item, so all slices of one item share its image.
            get { return owner.Image.Name; }
        }
    }
}
