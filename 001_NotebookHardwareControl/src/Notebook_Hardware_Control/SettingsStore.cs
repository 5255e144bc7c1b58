/*
 * Keeps the application's settings in one XML document held in memory and written back to a file
 * after each change. Load must run first: it reads the file, or starts a new document with a
 * declaration and root element, and it picks the current profile. Every later lookup starts at
 * that profile's element below the root, then walks the section and element steps through
 * FindNode. The typed getters parse a stored "value" attribute; when it is missing or unreadable
 * they write the default back. Each setter, copy and delete calls Save, which rewrites the whole
 * file and retries if the write fails.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Notebook_Hardware_Control
{
    // some functions to ease the handling of the notebooks xml configuration file
    public class SettingsStore
    {
        const string mainNodeName = "GARVETRA"; // don't change this, since this will erase the user's saved settings
        /// <summary>
        /// Shared by every method; it stays null until Load runs, so any other call made before
        /// Load has nothing to work on.
        /// </summary>
        static XmlDocument xmldoc;
        static string _filepath; // local to this class only
        /// <summary>
        /// Name of the profile element directly under the root, such as "settings" or "model_03";
        /// all section paths start from it, and only SetCurrentIndex changes it.
        /// </summary>
        static string notebook_ID;
        /// <summary>
        /// Index that produced notebook_ID; SetCurrentIndex hands back its previous value.
        /// </summary>
        static byte lastStoredProfileID;
        public static byte m_lastStoredProfileID
        { get { return lastStoredProfileID; } }


        /// <summary>
        /// Loads or creates a new settings.xml file
        /// </summary>
        public static void Load(string passedFilePath, byte passedProfileIndex)
        {
            // The path and profile are set before the load attempt, so Save and the lookups still
            // have them when the file turns out to be missing or unreadable.
            _filepath = passedFilePath;
            SetCurrentIndex(passedProfileIndex);
            xmldoc = new XmlDocument();
            // With no resolver, external resources such as DTDs or external entities are not
            // fetched while the file is parsed.
            xmldoc.XmlResolver = null;
            // Any exception from reading lands in the catch, such as a missing file or malformed
            // XML, and a fresh document is started in place of the file's content.
            try
            {
                xmldoc.Load(_filepath);
                // The root element's name is compared with the unpacked string; on a mismatch the
                // loaded content is thrown away and a new document is started.
                if (xmldoc.DocumentElement.Name != string.Intern(global::Literals.StringUnpacker.Unpack("", 1813334356)))
                {
                    // RemoveAll has to come first because CreateNewXML only appends, and an
                    // XmlDocument refuses a second root element.
                    xmldoc.RemoveAll();
                    CreateNewXML();
                }
            }
            catch { CreateNewXML(); }
        }


        private static void CreateNewXML()
        {
            // Writes a version 1.0 declaration with no encoding or standalone attribute, then the
            // single root element that all profiles live under.
            xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0", null, null));

            // appends new XML root node
            xmldoc.AppendChild(xmldoc.CreateElement(mainNodeName));
        }


        /// <summary>
        /// Saves the XML structure to the settings.xml file, retries it every 10ms (max 100 retries)
        /// </summary>
        public static void Save()
        {
            // Attempt i = 0 is the first write; each failure up to i = 99 sleeps 10 ms and tries
            // again, so there are at most 101 attempts and about one second of waiting.
            for (int i = 0; ; i++)
            {
                try
                {
                    xmldoc.Save(_filepath);
                    return;
                }
                catch (Exception excep)
                {
                    // Reached after the 101st failure; the error is shown and the method returns,
                    // so in-memory changes stay unsaved.
                    if (i >= 100)
                    {
                        MainForm.ShowStaticError("Problem with saving the XML configuration file settings.xml\n" + excep.Message);
                        return;
                    }
                    System.Threading.Thread.Sleep(10);
                }
            }
        }


        /// <summary>
        /// Switches the profile that later reads and writes use and returns the previous index;
        /// passing 4 after 0 sets notebook_ID to "model_04" and returns 0.
        /// </summary>
        public static byte SetCurrentIndex(byte passedProfileIndex)
        {
            byte getBefore = lastStoredProfileID;
            notebook_ID = generateProfileString(passedProfileIndex);
            lastStoredProfileID = passedProfileIndex;
            return getBefore;
        }


        private static string generateProfileString(byte passedProfileIndex)
        {
            // Index 0 maps to "settings"; other indexes are padded to at least two digits, so 7
            // gives "model_07" and 123 gives "model_123".
            if (passedProfileIndex != 0)
                return "model_" + string.Format("{0:D2}", passedProfileIndex);
            else
                return "settings";
        }


        /// <summary>
        /// Finds the node of the given names below the root (a name may hold several steps joined by '/'),
        /// appending what is missing when create is set; an empty name makes no step
        /// </summary>
        private static XmlNode FindNode(bool create, params string[] names)
        {
            XmlNode node = xmldoc.DocumentElement;
            // All names are joined with '/' and split again, dropping empty pieces;
            // FindNode(false, "settings", "Fan/Curve", "") walks settings, then Fan, then Curve,
            // and with no steps at all it returns the root.
            foreach (string step in string.Join("/", names).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each step is evaluated as an XPath expression relative to the current node, and
                // only its first match is followed.
                XmlNode child = node.SelectSingleNode(step);
                if (child == null && create) child = node.AppendChild(xmldoc.CreateElement(step));
                // Without create, the first missing step ends the walk with null and nothing is
                // added to the document.
                if (child == null) return null;
                node = child;
            }
            return node;
        }


        /// <summary>
        /// Clone a profile to another profile
        /// </summary>
        /// <param name="sourceProfileIndex"></param>
        /// <param name="destinationProfileIndex"></param>
        public static void CopySection(byte sourceProfileIndex, byte destinationProfileIndex)
        {
            // Copies a whole profile; a missing source profile leaves the document unchanged and
            // skips the save.
            string sourceprofile = generateProfileString(sourceProfileIndex);
            string destinationprofile = generateProfileString(destinationProfileIndex);

            XmlNode mainNode = xmldoc.DocumentElement; // this retrieves the user's configuration root
            XmlNode sourceProfileNode = mainNode.SelectSingleNode(sourceprofile);
            XmlNode destinationProfileNode = mainNode.SelectSingleNode(destinationprofile);
            if (sourceProfileNode == null)
                return;

            // An existing destination is emptied with RemoveAll, which clears its attributes as
            // well as its children, before the copies go in.
            if (destinationProfileNode == null)
                destinationProfileNode = mainNode.AppendChild(xmldoc.CreateElement(destinationprofile));
            else
                destinationProfileNode.RemoveAll();
            // Each child is deep-cloned, so later edits to one profile do not change the other.
            for (int j = 0; j < sourceProfileNode.ChildNodes.Count; j++)
                destinationProfileNode.AppendChild(sourceProfileNode.ChildNodes[j].CloneNode(true)); // true = deep copy
            Save();
        }


        /// <summary>
        /// Delete a profile from the xml
        /// </summary>
        /// <param name="passedProfileIndex"></param>
        public static void RemoveSection(byte passedProfileIndex)
        {
            // Only an existing profile is removed, and the file is saved only in that case.
            string deleteprofile = generateProfileString(passedProfileIndex);

            XmlNode mainNode = xmldoc.DocumentElement; // get an XML object with the user's data
            XmlNode deleteNode = mainNode.SelectSingleNode(deleteprofile);
            if (deleteNode != null)
            {
                mainNode.RemoveChild(deleteNode);
                Save();
            }
        }


        /// <summary>
        /// Deletes a section of the current profile
        /// </summary>
        public static void RemoveKey(string section)
        {
            XmlNode mainNode = xmldoc.DocumentElement;
            // A missing current profile means there is nothing to delete, so the method returns
            // without saving.
            XmlNode profileNode = mainNode.SelectSingleNode(notebook_ID);
            if (profileNode == null)
                return;

            XmlNode deleteNode = FindNode(false, notebook_ID, section);
            // With an empty section FindNode returns the profile element itself; this check keeps
            // the profile from being treated as its own child.
            if (deleteNode != null && deleteNode != profileNode)
            {
                profileNode.RemoveChild(deleteNode);
                Save();
            }
        }


        /// <summary>
        /// Deletes an element of a section of the current profile, saves only if skipSave is false
        /// </summary>
        public static void RemoveSubKey(string section, string element, bool skipSave)
        {
            // The section must exist before an element under it can be removed; otherwise nothing
            // happens.
            XmlNode sectionNode = FindNode(false, notebook_ID, section);
            if (sectionNode == null)
                return;

            XmlNode deleteNode = FindNode(false, notebook_ID, section, element);
            // With an empty element name FindNode returns the section itself, which is not
            // removed.
            if (deleteNode == null || deleteNode == sectionNode)
                return;

            sectionNode.RemoveChild(deleteNode);
            // Passing skipSave lets a caller remove several elements and call Save once at the
            // end.
            if (!skipSave)
                Save();
        }


        public static bool GetBool(string section, string element, bool defaultValue)
        {
            // A missing element, an empty value or any text other than the two recognised ones
            // falls through to the default.
            string value = GetString(section, element, "");
            if (value == string.Intern(global::Literals.StringUnpacker.Unpack("", 1782217290)))
                return true;
            if (value == "0")
                return false;
            // The default is written back, and that write saves the file, so an absent setting is
            // stored by its first read.
            SetBool(section, element, defaultValue);
            return defaultValue;
        }


        public static byte GetByte(string section, string element, byte defaultValue)
        {
            // Reads the text and parses it; a FormatException falls through to writing and
            // returning the default.
            string value = GetString(section, element, "");
            if (value != "")
            {
                try { return Convert.ToByte(value); }
                catch (FormatException) { }
            }
            SetByte(section, element, defaultValue);
            return defaultValue;
        }


        public static byte GetByte(string section, string element, byte defaultValue, byte minValue, byte maxValue)
        {
            // The plain read may already have stored the default; a parsed value outside the range
            // is then replaced too, so a stored 9 with range 1 to 5 becomes the default.
            byte value = GetByte(section, element, defaultValue);
            if (value < minValue || value > maxValue)
            {
                SetByte(section, element, defaultValue);
                return defaultValue;
            }
            return value;
        }


        public static ushort GetUShort(string section, string element, ushort defaultValue)
        {
            // Same parse-or-write-default path as GetByte, for 16-bit unsigned values.
            string value = GetString(section, element, "");
            if (value != "")
            {
                try { return Convert.ToUInt16(value); }
                catch (FormatException) { }
            }
            SetUShort(section, element, defaultValue);
            return defaultValue;
        }


        public static ushort GetUShort(string section, string element, ushort defaultValue, ushort minValue, ushort maxValue)
        {
            // A value outside minValue..maxValue is overwritten with the default, which itself is
            // not checked against the range.
            ushort value = GetUShort(section, element, defaultValue);
            if (value < minValue || value > maxValue)
            {
                SetUShort(section, element, defaultValue);
                return defaultValue;
            }
            return value;
        }


        public static uint GetUInt(string section, string element, uint defaultValue)
        {
            // Same parse-or-write-default path, for 32-bit unsigned values.
            string value = GetString(section, element, "");
            if (value != "")
            {
                try { return Convert.ToUInt32(value); }
                catch (FormatException) { }
            }
            SetUInt(section, element, defaultValue);
            return defaultValue;
        }


        public static uint GetUInt(string section, string element, uint defaultValue, uint minValue, uint maxValue)
        {
            uint value = GetUInt(section, element, defaultValue);
            if (value < minValue || value > maxValue)
            {
                SetUInt(section, element, defaultValue);
                return defaultValue;
            }
            return value;
        }


        public static int GetInt(string section, string element, int defaultValue)
        {
            // Same parse-or-write-default path, for signed 32-bit values.
            string value = GetString(section, element, "");
            if (value != "")
            {
                try { return Convert.ToInt32(value); }
                catch (FormatException) { }
            }
            SetInt(section, element, defaultValue);
            return defaultValue;
        }


        public static int GetInt(string section, string element, int defaultValue, int minValue, int maxValue)
        {
            int value = GetInt(section, element, defaultValue);
            if (value < minValue || value > maxValue)
            {
                SetInt(section, element, defaultValue);
                return defaultValue;
            }
            return value;
        }


        public static float GetFloat(string section, string element, float defaultValue)
        {
            string value = GetString(section, element, "");
            if (value != "")
            {
                // Convert.ToSingle parses with the current culture, and SetFloat formats with the
                // current culture through ToString.
                try { return Convert.ToSingle(value); }
                catch (FormatException) { }
            }
            SetFloat(section, element, defaultValue);
            return defaultValue;
        }


        public static float GetFloat(string section, string element, float defaultValue, float minValue, float maxValue)
        {
            // Out-of-range floats are replaced by the default in the same way as the integer
            // overloads.
            float value = GetFloat(section, element, defaultValue);
            if (value < minValue || value > maxValue)
            {
                SetFloat(section, element, defaultValue);
                return defaultValue;
            }
            return value;
        }


        /// <summary>
        /// returns the setting from the notebook_ID XML section
        /// </summary>
        public static string GetString(string section, string element, string defaultValue)
        {
            // Looks up the element without creating anything, so reading a missing setting leaves
            // the document unchanged.
            XmlNode elementNode = FindNode(false, notebook_ID, section, element);
            if (elementNode == null)
                return defaultValue;

            // Only the attribute named "value" holds the setting; an element without it yields the
            // default.
            foreach (XmlAttribute att in elementNode.Attributes)
            {
                if (att.Name == "value")
                    return att.Value;
            }
            return defaultValue;
        }


        public static void SetBool(string section, string element, bool value)
        {
            if (value)
                SetString(section, element, string.Intern(global::Literals.StringUnpacker.Unpack("", 1766019825)));
            else
                SetString(section, element, "0");
        }


        public static void SetByte(string section, string element, byte value)
        {
            // Every typed setter formats with ToString and hands off to SetString, so each one
            // saves the file.
            SetString(section, element, value.ToString());
        }


        public static void SetFloat(string section, string element, float value)
        {
            SetString(section, element, value.ToString());
        }


        public static void SetInt(string section, string element, int value)
        {
            SetString(section, element, value.ToString());
        }


        public static void SetString(string section, string element, string value)
        {
            // With create set, each missing step of the path is added as a new element before the
            // value is stored.
            XmlNode newelement = FindNode(true, notebook_ID, section, element);

            // SetAttributeNode returns the existing "value" attribute if there is one, or adds a
            // new one, so a setting never gets two value attributes.
            XmlAttribute att = ((XmlElement)newelement).SetAttributeNode("value", "");
            att.Value = value;
            // Each single setting change rewrites the whole file.
            Save();
        }


        public static void SetUInt(string section, string element, uint value)
        {
            SetString(section, element, value.ToString());
        }


        public static void SetUShort(string section, string element, ushort value)
        {
            SetString(section, element, value.ToString());
        }


        public static bool GetBool(string section, string subSection, string element, bool defaultValue)
        {
            // The read joins section and subSection with '/', while the write passes them as
            // separate parts; FindNode joins them the same way, so both reach the same element.
            string value = GetString(section + '/' + subSection, element, "");
            if (value == string.Intern(global::Literals.StringUnpacker.Unpack("", 327965603)))
                return true;
            if (value == "0")
                return false;
            SetBool(section, subSection, element, defaultValue);
            return defaultValue;
        }


        public static void SetBool(string section, string subSection, string element, bool value)
        {
            if (value)
                SetString(section, subSection, element, string.Intern(global::Literals.StringUnpacker.Unpack("", 583909836)));
            else
                SetString(section, subSection, element, "0");
        }


        public static void SetString(string section, string subSection, string element, string value)
        {
            // Walks or creates profile, section, subSection and element in that order.
            XmlNode newelement = FindNode(true, notebook_ID, section, subSection, element);

            XmlAttribute att = ((XmlElement)newelement).SetAttributeNode("value", "");
            att.Value = value;
            Save();
        }


        public static bool GetBool(string section, string subSection, string category, string item, string element, bool defaultValue)
        {
            // The four path parts are joined into one section string for the read, and the write
            // below passes them separately to reach the same element.
            string value = GetString(section + '/' + subSection + '/' + category + '/' + item, element, "");
            if (value == string.Intern(global::Literals.StringUnpacker.Unpack("", 852314261)))
                return true;
            if (value == "0")
                return false;
            SetBool(section, subSection, category, item, element, defaultValue);
            return defaultValue;
        }


        public static int GetInt(string section, string subSection, string category, string item, string element, int defaultValue)
        {
            string value = GetString(section + '/' + subSection + '/' + category + '/' + item, element, "");
            if (value != "")
            {
                try { return Convert.ToInt32(value); }
                catch (FormatException) { }
            }
            // The default is written as its ToString text, which is what SetInt would store.
            SetString(section, subSection, category, item, element, defaultValue.ToString());
            return defaultValue;
        }


        public static int GetInt(string section, string subSection, string category, string item, string element, int defaultValue, int minValue, int maxValue)
        {
            // An out-of-range value is replaced by the default, whether it was parsed or just
            // written by the plain read.
            int value = GetInt(section, subSection, category, item, element, defaultValue);
            if (value < minValue || value > maxValue)
            {
                SetString(section, subSection, category, item, element, defaultValue.ToString());
                return defaultValue;
            }
            return value;
        }


        public static void SetBool(string section, string subSection, string category, string item, string element, bool value)
        {
            if (value)
                SetString(section, subSection, category, item, element, string.Intern(global::Literals.StringUnpacker.Unpack("", 685820481)));
            else
                SetString(section, subSection, category, item, element, "0");
        }


        public static void SetInt(string section, string subSection, string category, string item, string element, int value)
        {
            SetString(section, subSection, category, item, element, value.ToString());
        }


        public static void SetString(string section, string subSection, string category, string item, string element, string value)
        {
            // Creates any missing step of the six-level path below the current profile before the
            // value is stored.
            XmlNode newelement = FindNode(true, notebook_ID, section, subSection, category, item, element);

            XmlAttribute att = ((XmlElement)newelement).SetAttributeNode("value", "");
            att.Value = value;
            Save();
        }


        /// <summary>
        /// Stores all information about the current process filter in the XML File
        /// </summary>
        public static class ProcessFilterXml
        {
            /// <summary>
            /// Reads the process filter of the given section, missing attributes of a process are added as empty strings
            /// </summary>
            public static void LoadProcessFilter(string section, ref List<string> list_name, ref List<string> list_description, ref List<string> list_company, ref List<string> list_fileName)
            {
                // Process entries live in a ProcessFilter element directly under the given
                // section.
                section += '/' + "ProcessFilter";

                XmlNode nodeHardware = FindNode(false, notebook_ID, section);
                if (nodeHardware == null) return;

                // Only direct children named Process are read; other children of ProcessFilter are
                // ignored.
                XmlNodeList xnl = nodeHardware.SelectNodes("Process");
                if (xnl == null) return;

                for (int i = 0; i < xnl.Count; i++)
                {
                    XmlAttributeCollection attributes = xnl[i].Attributes;
                    bool hasName = false, hasDescription = false, hasCompany = false, hasFileName = false;
                    // Attributes are handled in document order, so description, company or
                    // filename count only when name came earlier on the same element.
                    foreach (XmlAttribute attribute in attributes)
                    {
                        switch (attribute.Name)
                        {
                            case "name":
                                list_name.Add(attribute.Value);
                                hasName = true;
                                break;
                            case "description":
                                if (hasName)
                                {
                                    list_description.Add(attribute.Value);
                                    hasDescription = true;
                                }
                                break;
                            case "company":
                                if (hasName)
                                {
                                    list_company.Add(attribute.Value);
                                    hasCompany = true;
                                }
                                break;
                            case "filename":
                                if (hasName)
                                {
                                    list_fileName.Add(attribute.Value);
                                    hasFileName = true;
                                }
                                break;
                        }
                    }
                    // A Process without a name adds nothing; the other lists are padded with ""
                    // for any attribute not taken. For <Process filename="a.exe" name="a"/> the
                    // filename comes before name, so "a" is added and all three other lists get
                    // "".
                    if (!hasName) continue;
                    if (!hasDescription) list_description.Add("");
                    if (!hasCompany) list_company.Add("");
                    if (!hasFileName) list_fileName.Add("");
                }
            }


            /// <summary>
            /// Replaces the process filter of the given section with the passed lists and saves the file
            /// </summary>
            public static void SaveProcessFilter(string section, ref List<string> list_name, ref List<string> list_description, ref List<string> list_company, ref List<string> list_fileName)
            {
                // <section>
                XmlNode sSectionNode = FindNode(true, notebook_ID, section);

                // clears current content of <ProcessFilter>:
                XmlNode filterNode = sSectionNode.SelectSingleNode("ProcessFilter");
                // The section path is created if missing, then ProcessFilter is found or added
                // under it.
                if (filterNode == null) filterNode = sSectionNode.AppendChild(xmldoc.CreateElement("ProcessFilter"));
                // RemoveAll drops the old Process entries, and any attributes of ProcessFilter,
                // before the lists are written.
                filterNode.RemoveAll();

                // The four lists are parallel by index, and each of the other three must hold at
                // least as many entries as list_name.
                for (int i = 0; i < list_name.Count; i++)
                {
                    // <item>
                    XmlNode new_element = filterNode.AppendChild(xmldoc.CreateElement("Process"));

                    // Each Process element gets its four attributes in the order name,
                    // description, company, filename, the order LoadProcessFilter needs to pick
                    // them all up.
                    XmlAttribute att = ((XmlElement)new_element).SetAttributeNode("name", "");
                    att.Value = list_name[i];
                    att = ((XmlElement)new_element).SetAttributeNode("description", "");
                    att.Value = list_description[i];
                    att = ((XmlElement)new_element).SetAttributeNode("company", "");
                    att.Value = list_company[i];
                    att = ((XmlElement)new_element).SetAttributeNode("filename", "");
                    att.Value = list_fileName[i];
                }
                // A single save runs after the whole filter has been rebuilt, rather than one save
                // per entry.
                Save();
            }
        }
    }
}
