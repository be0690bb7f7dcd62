/*
 * Keeps a list of signature appearance entries in memory and mirrors it in an XML file, with the
 * default entry's index stored as an attribute on the root element. Both constructors load the
 * file through Initialize, which writes a new empty file and loads it again when the first load
 * fails. Each member that changes data reopens the file, edits the loaded DOM, saves it, and only
 * then updates the in-memory list, so list position i and the i-th entry element stay matched.
 * Reads (Count, the indexer getter, enumeration) use only the in-memory list and never touch the
 * file.
 */
using System.Xml;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
namespace PdfSigning
{
    
    internal class SignerStore : IEnumerable<AppearanceOption>
    {
        private const string RootElement = "SignerProfile";

        private const string DefaultSignerAttribute = "DefaultSigner";

        private const string SignerElement = "Signer";

        private const string NameAttribute = "Name";

        private const string AppearanceModeAttribute = "AppearanceMode";

        private const string ShowLabelAttribute = "ShowLabel";

        private const string ShowEmailAttribute = "ShowEmail";

        private const string ShowOrgAttribute = "ShowOrg";

        private const string ShowDateAttribute = "ShowDate";

        private const string ShowJobAttribute = "ShowJob";

        private const string OrgAttribute = "Org";

        private const string JobAttribute = "Job";

        private const string PositionAttribute = "Position";

        private const string RotationAttribute = "Rotation";

        private const string SigWidthAttribute = "SigWidth";

        private const string SigHeightAttribute = "SigHeight";

        private const string ImageElement = "Image";

        private const string SignatureTypeAttribute = "SignatureType";

        private const string SignWithDefaultPositionAttribute = "SignWithDefaultPosition";

        /// <summary>
        /// Location of the XML file; every load and every save opens this exact path, so it must
        /// name the file itself rather than only its folder.
        /// </summary>
        private string filePath;

        /// <summary>
        /// In-memory copy of the entries, in file order; Load replaces it and the mutating members
        /// keep it in step after each save.
        /// </summary>
        private List<AppearanceOption> items = new List<AppearanceOption>();

        /// <summary>
        /// -1 means no default entry; it changes only when the root attribute parses as an integer,
        /// or through DefaultIndex, Add with setAsDefault, or RemoveAt.
        /// </summary>
        private int defaultIndex = -1;

        public SignerStore()
        {

            // The default path comes from AppSettings.DataFolder and is used as the file path with
            // nothing appended.
            filePath = AppSettings.DataFolder;
            // The result of Initialize is ignored, so a store whose file could not be read or
            // created still constructs, with no entries and DefaultIndex -1.
            Initialize();
        }

        public SignerStore(string filePath)
        {

            this.filePath = filePath;

            Initialize();
        }

        /// <summary>
        /// Any int is stored as given, -1 included; the setter changes the field first and then
        /// writes the value to the root element's attribute in the file.
        /// </summary>
        public int DefaultIndex
        {
            get
            {
                return defaultIndex;
            }
            set
            {
                defaultIndex = value;
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, loading fetches no external resources such as DTDs or external
                // entities that the file might reference.
                xmlDocument.XmlResolver = null;
                // FileMode.Open requires the file to exist; if it has been deleted since
                // construction, this throws FileNotFoundException.
                using (FileStream inStream = new FileStream(filePath, FileMode.Open))
                {

                    xmlDocument.Load(inStream);
                    ((XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40509))[0]).SetAttribute(StringTable.GetString(40536), value.ToString());
                }

                // Save runs after the using block has disposed the read stream, because that
                // stream still has the file open while Save opens it again for writing.
                xmlDocument.Save(filePath);
            }
        }

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        /// <summary>
        /// The setter overwrites every stored attribute of the entry at index and its image text,
        /// rather than replacing the element.
        /// </summary>
        public virtual AppearanceOption this[int index]
        {
            get
            {
                // Comes straight from the list, so an index outside 0 to Count-1 throws
                // ArgumentOutOfRangeException.
                return items[index];
            }
            set
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                using (FileStream inStream = new FileStream(filePath, FileMode.Open))
                {

                    xmlDocument.Load(inStream);
                    // Both this lookup and the image lookup below count matching elements across
                    // the whole document, so the entry at index is paired with the index-th image
                    // element; that holds while each entry has exactly one image child, as Add
                    // writes it.
                    XmlElement signerElement = (XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40563))[index];
                    signerElement.SetAttribute(StringTable.GetString(40576), value.Name);
                    signerElement.SetAttribute(StringTable.GetString(40585), value.DisplayMode.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40614), value.ShowSignerName.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40633), value.ShowSubjectDetails.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40652), value.ShowIdentifier.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40667), value.ShowSigningDate.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40684), value.ShowExtraText.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40699), value.Org);
                    signerElement.SetAttribute(StringTable.GetString(40706), value.ExtraText);
                    signerElement.SetAttribute(StringTable.GetString(40713), value.Position);
                    signerElement.SetAttribute(StringTable.GetString(40730), value.Rotation.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40747), value.Height.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40766), value.Width.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40783), value.SignatureType.ToString());
                    signerElement.SetAttribute(StringTable.GetString(40810), value.SignWithDefaultPosition.ToString());
                    ((XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40857))[index]).InnerText = value.ImagePath;
                }

                xmlDocument.Save(filePath);
                // The cached item is replaced only after Save succeeds, so a failed write leaves
                // the list as it was.
                items[index] = value;
            }
        }

        /// <summary>
        /// Overwrites any existing file at filePath with an XML declaration and one empty root
        /// element in UTF-8, giving Load an empty store with no default attribute.
        /// </summary>
        private void CreateFile()
        {

            XmlTextWriter xmlTextWriter = new XmlTextWriter(filePath, System.Text.Encoding.UTF8);
            xmlTextWriter.WriteStartDocument();
            xmlTextWriter.WriteStartElement(StringTable.GetString(40509));
            xmlTextWriter.WriteEndElement();
            xmlTextWriter.Close();
        }

        /// <summary>
        /// Loads once; on failure writes a fresh file and returns the second Load's result. For
        /// example, with a missing folder the first Load creates the folder and returns false,
        /// CreateFile writes the empty file, and the second Load yields zero entries.
        /// </summary>
        private bool Initialize()
        {

            bool loaded = Load();
            if (!loaded)
            {

                CreateFile();
            }
            else
            {
                return loaded;
            }

            // If CreateFile threw, this line is never reached and the exception escapes to the
            // constructor.
            return Load();
        }

        private bool Load()
        {

            try
            {

                // Starting from a new list means a reload never keeps entries from an earlier
                // call.
                items = new List<AppearanceOption>();
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {

                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileStream);
                    XmlNodeList signerElements = xmlDocument.GetElementsByTagName(StringTable.GetString(40563));
                    for (int i = 0; i < signerElements.Count; i++)
                    {

                        // The entry element is looked up again by index in a fresh node list
                        // instead of reusing signerElements[i]; both count the same elements in
                        // document order.
                        XmlElement signerElement = (XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40563))[i];
                        // When there are fewer image elements than entry elements, this lookup
                        // yields null, reading InnerText throws, and the general catch below makes
                        // Load return false.
                        XmlElement imageElement = (XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40857))[i];
                        AppearanceOption item = new AppearanceOption(
                            signerElement.GetAttribute(StringTable.GetString(40576)),
                            imageElement.InnerText
                        );
                        int displayMode = 0;
                        // DisplayMode falls back to 0 when missing or not an integer.
                        int.TryParse(signerElement.GetAttribute(StringTable.GetString(40585)), out displayMode);
                        item.DisplayMode = displayMode;
                        item.ShowSigningDate = ParseBool(signerElement.GetAttribute(StringTable.GetString(40667)));
                        item.ShowSubjectDetails = ParseBool(signerElement.GetAttribute(StringTable.GetString(40633)));
                        item.ShowIdentifier = ParseBool(signerElement.GetAttribute(StringTable.GetString(40652)));
                        item.ShowSignerName = ParseBool(signerElement.GetAttribute(StringTable.GetString(40614)));
                        item.ShowExtraText = ParseBool(signerElement.GetAttribute(StringTable.GetString(40684)));
                        item.Org = signerElement.GetAttribute(StringTable.GetString(40699));
                        item.ExtraText = signerElement.GetAttribute(StringTable.GetString(40706));
                        item.Position = signerElement.GetAttribute(StringTable.GetString(40713));
                        int result = 0;
                        int.TryParse(signerElement.GetAttribute(StringTable.GetString(40730)), out result);
                        item.Rotation = result;
                        // int.TryParse writes 0 to result when it fails, so the preset 140 is lost
                        // and must be assigned again inside the if. For example, a Width attribute
                        // of "abc" gives result 0, then 140.
                        result = 140;
                        if (!int.TryParse(signerElement.GetAttribute(StringTable.GetString(40766)), out result))
                        {

                            result = 140;
                        }

                        item.Width = result;
                        // Height falls back to 55 in the same way, since a failed parse has left
                        // result at 0.
                        result = 55;
                        if (!int.TryParse(signerElement.GetAttribute(StringTable.GetString(40747)), out result))
                        {

                            result = 55;
                        }

                        item.Height = result;
                        // SignatureType falls back to 0 when missing or not an integer.
                        result = 0;
                        if (!int.TryParse(signerElement.GetAttribute(StringTable.GetString(40783)), out result))
                        {

                            result = 0;
                        }

                        item.SignatureType = result;
                        item.SignWithDefaultPosition = ParseBool(signerElement.GetAttribute(StringTable.GetString(40810)));
                        items.Add(item);
                    }

                    // The default index is read from the first element with the root name; if
                    // there is no such element, the cast gives null, this throws, and Load fails.
                    string attribute = ((XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40509))[0]).GetAttribute(StringTable.GetString(40536));
                    int parsedIndex = -1;
                    if (int.TryParse(attribute, out parsedIndex))
                    {

                        defaultIndex = parsedIndex;
                    }
                }

                return true;
            }
            catch (DirectoryNotFoundException)
            {

                try
                {

                    // The folder name is built with a format string from StringTable around the
                    // file's directory; any error while creating it is swallowed, and the false
                    // result below still sends Initialize on to CreateFile.
                    Directory.CreateDirectory(string.Format(StringTable.GetString(40868), Path.GetDirectoryName(filePath)));
                }
                catch
                {
                }

                return false;
            }
            catch (Exception)
            {

                // Any other failure, including malformed XML, also returns false, which makes
                // Initialize overwrite the file with an empty one.
                return false;
            }
        }

        /// <summary>
        /// A missing or malformed flag reads as false, so one bad attribute does not fail the
        /// whole load, which would make Initialize replace the file.
        /// </summary>
        private static bool ParseBool(string value)
        {

            bool result;
            bool.TryParse(value, out result);
            return result;
        }

        /// <summary>
        /// Appends a new entry with all its attributes and an image child holding ImagePath; the
        /// stored default is left unchanged.
        /// </summary>
        public void Add(AppearanceOption option)
        {

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
            {

                xmlDocument.Load(fileStream);
                XmlElement signerElement = xmlDocument.CreateElement(StringTable.GetString(40563));
                signerElement.SetAttribute(StringTable.GetString(40576), option.Name);
                signerElement.SetAttribute(StringTable.GetString(40585), option.DisplayMode.ToString());
                signerElement.SetAttribute(StringTable.GetString(40614), option.ShowSignerName.ToString());
                signerElement.SetAttribute(StringTable.GetString(40633), option.ShowSubjectDetails.ToString());
                signerElement.SetAttribute(StringTable.GetString(40652), option.ShowIdentifier.ToString());
                signerElement.SetAttribute(StringTable.GetString(40667), option.ShowSigningDate.ToString());
                signerElement.SetAttribute(StringTable.GetString(40684), option.ShowExtraText.ToString());
                signerElement.SetAttribute(StringTable.GetString(40699), option.Org);
                signerElement.SetAttribute(StringTable.GetString(40706), option.ExtraText);
                signerElement.SetAttribute(StringTable.GetString(40713), option.Position);
                signerElement.SetAttribute(StringTable.GetString(40730), option.Rotation.ToString());
                signerElement.SetAttribute(StringTable.GetString(40747), option.Height.ToString());
                signerElement.SetAttribute(StringTable.GetString(40766), option.Width.ToString());
                signerElement.SetAttribute(StringTable.GetString(40783), option.SignatureType.ToString());
                signerElement.SetAttribute(StringTable.GetString(40810), option.SignWithDefaultPosition.ToString());
                XmlElement imageElement = xmlDocument.CreateElement(StringTable.GetString(40857));
                XmlText xmlText = xmlDocument.CreateTextNode(option.ImagePath);
                imageElement.AppendChild(xmlText);
                signerElement.AppendChild(imageElement);
                // The entry is appended under DocumentElement, so it becomes the last entry and
                // its index equals the old Count.
                xmlDocument.DocumentElement.AppendChild(signerElement);
            }

            xmlDocument.Save(filePath);
            // Adding to the list only after Save keeps the list matched with the file when the
            // write throws.
            items.Add(option);
        }

        /// <summary>
        /// Same as Add(option), but can also make the new entry the default before it is appended.
        /// </summary>
        public void Add(AppearanceOption option, bool setAsDefault)
        {

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
            {

                xmlDocument.Load(fileStream);
                if (setAsDefault)
                {

                    ((XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40509))[0]).SetAttribute(StringTable.GetString(40536), Count.ToString());
                    // Count is read before items.Add, so it equals the index the new entry will
                    // get. For example, with three entries the default becomes 3, which is the new
                    // entry's index.
                    defaultIndex = Count;
                }

                XmlElement signerElement = xmlDocument.CreateElement(StringTable.GetString(40563));
                signerElement.SetAttribute(StringTable.GetString(40576), option.Name);
                signerElement.SetAttribute(StringTable.GetString(40585), option.DisplayMode.ToString());
                signerElement.SetAttribute(StringTable.GetString(40614), option.ShowSignerName.ToString());
                signerElement.SetAttribute(StringTable.GetString(40633), option.ShowSubjectDetails.ToString());
                signerElement.SetAttribute(StringTable.GetString(40652), option.ShowIdentifier.ToString());
                signerElement.SetAttribute(StringTable.GetString(40667), option.ShowSigningDate.ToString());
                signerElement.SetAttribute(StringTable.GetString(40684), option.ShowExtraText.ToString());
                signerElement.SetAttribute(StringTable.GetString(40699), option.Org);
                signerElement.SetAttribute(StringTable.GetString(40706), option.ExtraText);
                signerElement.SetAttribute(StringTable.GetString(40713), option.Position);
                signerElement.SetAttribute(StringTable.GetString(40730), option.Rotation.ToString());
                signerElement.SetAttribute(StringTable.GetString(40747), option.Height.ToString());
                signerElement.SetAttribute(StringTable.GetString(40766), option.Width.ToString());
                signerElement.SetAttribute(StringTable.GetString(40783), option.SignatureType.ToString());
                signerElement.SetAttribute(StringTable.GetString(40810), option.SignWithDefaultPosition.ToString());
                XmlElement imageElement = xmlDocument.CreateElement(StringTable.GetString(40857));
                XmlText xmlText = xmlDocument.CreateTextNode(option.ImagePath);
                imageElement.AppendChild(xmlText);
                signerElement.AppendChild(imageElement);
                xmlDocument.DocumentElement.AppendChild(signerElement);
            }

            xmlDocument.Save(filePath);
            items.Add(option);
        }

        public void RemoveAt(int index)
        {

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
            {

                xmlDocument.Load(fileStream);
                XmlElement rootElement = (XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40509))[0];
                string attribute = rootElement.GetAttribute(StringTable.GetString(40536));
                // Removing the default entry clears the default. Entries after the removed one
                // move down by one, and a stored default above the index moves down with them.
                if (index == defaultIndex)
                {

                    // The file gets a clearing value from StringTable, while memory holds -1; a
                    // later Load keeps -1 only when that stored value does not parse as an
                    // integer.
                    rootElement.SetAttribute(StringTable.GetString(40536), StringTable.GetString(40875));
                    defaultIndex = -1;
                }
                else if (index < defaultIndex)
                {

                    defaultIndex--;
                    rootElement.SetAttribute(StringTable.GetString(40536), defaultIndex.ToString());
                }

                // Removing the entry element also removes its image child, so the entry and image
                // lookups stay paired by index for the remaining entries.
                XmlElement oldChild = (XmlElement)xmlDocument.GetElementsByTagName(StringTable.GetString(40563))[index];
                XmlNode xmlNode = xmlDocument.DocumentElement.RemoveChild(oldChild);
            }

            xmlDocument.Save(filePath);
            // The list is trimmed only after the save, mirroring the removal just written to the
            // file.
            items.RemoveAt(index);
        }

        /// <summary>
        /// Hands out the list's own enumerator, so calling Add or RemoveAt during a foreach makes
        /// the next step throw InvalidOperationException.
        /// </summary>
        public IEnumerator<AppearanceOption> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
