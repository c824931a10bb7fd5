/*
 * Keeps per-company settings and named connection entries in one in-memory XML document. The
 * document is loaded from a file at construction and written back only by SaveSettings. The root's
 * CMCompany children, keyed by their Company attribute, hold Setting elements (ID and Value
 * attributes) and Connection elements (an ID plus any other attributes). Every read and write
 * first goes through FindCompanyNode, which creates the company element when it is absent. A dirty
 * flag set by writes lets SaveSettings skip the disk when nothing changed, so callers must call
 * SaveSettings to persist anything.
 */
using System;
using System.Xml;
using System.IO;
using System.Configuration;

namespace CardManager.CMConfiguration
{
    public class AppSettings
    {
        /// <summary>
        /// The whole settings tree: every method reads and edits this one instance, and the file on
        /// disk changes only in SaveSettings.
        /// </summary>
        readonly XmlDocument xmlDoc = new XmlDocument();
        /// <summary>
        /// Fixed at construction; LoadSettings and SaveSettings both use this same path.
        /// </summary>
        readonly string appDataFile;
        /// <summary>
        /// Set by writes and by loading a missing file, and cleared only after Save succeeds, so a
        /// missing file is created on the first SaveSettings even if no value was stored.
        /// </summary>
        bool blnChanged;

        public AppSettings()
        {
            // A non-empty SettingsXMLFile config value is used as the file path as given;
            // otherwise CMSettings.xml goes in a CardManager folder under the machine-wide
            // application data folder, and that folder is created if absent.
            string spath = ConfigurationManager.AppSettings["SettingsXMLFile"];
            if (String.IsNullOrEmpty(spath))
            {
                spath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                spath = Path.Combine(spath, "CardManager");
                if (!Directory.Exists(spath))
                {
                    Directory.CreateDirectory(spath);
                }

                appDataFile = Path.Combine(spath, "CMSettings.xml");
            }
            else
            {
                appDataFile = spath;
            }
            LoadSettings();
        }

        public AppSettings(string AppDataFile)
        {
            appDataFile = AppDataFile;
            LoadSettings();
        }

        public bool LoadSettings()
        {
            // With no resolver, the loader does not fetch external resources, such as a DTD, that
            // the file refers to.
            xmlDoc.XmlResolver = null;
            if (File.Exists(appDataFile))
            {
                // Load replaces the whole document; a malformed file makes it throw, and the
                // exception leaves the constructor.
                xmlDoc.Load(appDataFile);
            }
            else
            {
                // A missing file starts as an empty Settings root and is marked changed so that
                // the next save creates it.
                xmlDoc.LoadXml("<Settings></Settings>");
                blnChanged = true;
            }
            return true;
        }
        /// <summary>
        /// Returns the first CMCompany child whose Company attribute equals Company
        /// (case-sensitive), or appends and returns a new empty one. Each CMCompany element must
        /// carry a Company attribute, because the indexer result is dereferenced directly. Creating
        /// the element does not set the dirty flag, so a lookup such as GetValue("B", ...) for an
        /// unknown company leaves an empty element that reaches disk only if another change
        /// triggers a save.
        /// </summary>
        private XmlNode FindCompanyNode(string Company)
        {
            XmlNode xmlNode = xmlDoc.DocumentElement;
            if (xmlNode.HasChildNodes)
            {
                foreach (XmlNode cNode in xmlNode.ChildNodes)
                {
                    if (cNode.Name == "CMCompany")
                    {
                        if (cNode.Attributes?["Company"].Value == Company)
                        {
                            return cNode;
                        }
                    }
                }
            }
            XmlNode newCompanyNode = xmlDoc.CreateElement("CMCompany");
            XmlAttribute xmlAtt = xmlDoc.CreateAttribute("Company");
            xmlAtt.Value = Company;
            newCompanyNode.Attributes?.Append(xmlAtt);
            xmlNode.AppendChild(newCompanyNode);
            return newCompanyNode;
        }

        /// <summary>
        /// Upserts a Setting. The first Setting with a matching ID has its Value attribute
        /// overwritten, and that attribute must already exist. Otherwise a new Setting is appended
        /// after the company's existing children. Both paths mark the document dirty and return
        /// true; nothing is written until SaveSettings.
        /// </summary>
        public bool SaveValue(string Company, string SetName, string Value)
        {
            XmlNode xmlComp = FindCompanyNode(Company);
            if (xmlComp.HasChildNodes)
            {
                foreach (XmlNode setNode in xmlComp.ChildNodes)
                {
                    if (setNode.Name == "Setting")
                    {
                        if (setNode.Attributes?["ID"].Value == SetName)
                        {
                            if (setNode.Attributes != null) setNode.Attributes["Value"].Value = Value;
                            blnChanged = true;
                            return true;
                        }
                    }
                }
            }
            XmlNode newSetNode = xmlDoc.CreateElement("Setting");
            XmlAttribute xmlAtt = xmlDoc.CreateAttribute("ID");
            xmlAtt.Value = SetName;
            newSetNode.Attributes?.Append(xmlAtt);
            xmlAtt = xmlDoc.CreateAttribute("Value");
            xmlAtt.Value = Value;
            newSetNode.Attributes?.Append(xmlAtt);
            xmlComp.AppendChild(newSetNode);
            blnChanged = true;
            return true;
        }

        /// <summary>
        /// Builds a Connection element owned by this document but not attached to the tree. Callers
        /// add attributes with AddAttribute and then attach it with SetConnection. It must come
        /// from this same instance, because XmlDocument refuses to insert a node created by another
        /// document.
        /// </summary>
        public XmlNode NewConnection(string ConnectionName)
        {
            XmlElement newCon = xmlDoc.CreateElement("Connection");
            XmlAttribute newAtt = xmlDoc.CreateAttribute("ID");
            newAtt.Value = ConnectionName;
            newCon.Attributes?.Append(newAtt);
            return newCon;
        }

        /// <summary>
        /// Appending an attribute whose name is already present replaces the old one, so two calls
        /// with the same name keep the last value.
        /// </summary>
        public void AddAttribute(XmlNode conNode, string attName, string attValue)
        {
            XmlAttribute xmlAtt = xmlDoc.CreateAttribute(attName);
            xmlAtt.Value = attValue;
            conNode.Attributes?.Append(xmlAtt);
        }

        /// <summary>
        /// Returns the first Connection with a matching ID, or null; like every lookup here, it
        /// also creates the company element if it is missing.
        /// </summary>
        public XmlNode GetConnection(string Company, string ConnectionName)
        {
            XmlNode cNode = FindCompanyNode(Company);
            if (cNode.HasChildNodes)
            {
                foreach (XmlNode conNode in cNode.ChildNodes)
                {
                    if (conNode.Name == "Connection")
                    {
                        if (conNode.Attributes?["ID"].Value == ConnectionName)
                        {
                            return conNode;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the Connection with the same ID in its old position, or appends conNode when no
        /// such ID exists. prevCon follows every child, not only Connection elements. Example:
        /// children [Setting X, Connection A, Connection B] and conNode with ID B: prevCon ends at
        /// Connection A, B is removed, and conNode is inserted after A, so the order is kept.
        /// </summary>
        public void SetConnection(string Company, XmlNode conNode)
        {
            XmlNode cNode = FindCompanyNode(Company);
            XmlNode prevCon = null;
            string conid = conNode.Attributes?["ID"].Value;
            if (cNode.HasChildNodes)
            {
                foreach (XmlNode checkCon in cNode.ChildNodes)
                {
                    if (checkCon.Name == "Connection")
                    {
                        if (checkCon.Attributes?["ID"].Value == conid)
                        {
                            // An identical serialized form leaves the tree unchanged, but the flag
                            // is still set, so the next SaveSettings writes the file anyway.
                            if (checkCon.OuterXml == conNode.OuterXml)
                            {
                                blnChanged = true;
                                return;
                            }
                            // The method returns right after this edit, so the loop never advances
                            // over the changed child list.
                            cNode.RemoveChild(checkCon);
                            // With no previous sibling the old node was first, so the new one goes
                            // to the front, or is simply appended when the removal left the
                            // company empty.
                            if (prevCon == null)
                            {
                                if (cNode.ChildNodes.Count > 0)
                                {
                                    cNode.InsertBefore(conNode, cNode.FirstChild);
                                }
                                else
                                {
                                    cNode.AppendChild(conNode);
                                }
                            }
                            else
                            {
                                cNode.InsertAfter(conNode, prevCon);
                            }
                            blnChanged = true;
                            return;
                        }
                    }
                    prevCon = checkCon;
                }
            }
            cNode.AppendChild(conNode);
            blnChanged = true;
        }

        /// <summary>
        /// Returns null when no Setting matches, which callers can tell apart from a stored empty
        /// Value.
        /// </summary>
        public string GetValue(string Company, string SetName)
        {
            XmlNode xmlComp = FindCompanyNode(Company);
            if (xmlComp.HasChildNodes)
            {
                foreach (XmlNode setNode in xmlComp.ChildNodes)
                {
                    if (setNode.Name == "Setting")
                    {
                        if (setNode.Attributes?["ID"].Value == SetName)
                        {
                            return setNode.Attributes?["Value"].Value;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes only when something changed. If Save throws (for example, on an unwritable path),
        /// the flag stays set and a later call tries again.
        /// </summary>
        public bool SaveSettings()
        {
            if (!blnChanged)
            {
                return true;
            }
            xmlDoc.Save(appDataFile);
            blnChanged = false;
            return true;
        }
    }
}
