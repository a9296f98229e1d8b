/*
 * Reads attributes from reqswpsigneds elements in an XML string passed in as text. Each public
 * method parses its own XmlDocument, so the class holds no state and calls can come in any order.
 * Every method catches its own exceptions and returns a fallback instead of throwing: "" for the
 * package version, "No Data" for the licensee id, and an empty list for the item list. The item
 * reader keeps a child element only when all eight of its attributes are non-blank, and it removes
 * duplicates. A private helper turns fixed long runs of digits back into XML special characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ixbebex
{
    internal class loadXML
    {
        public loadXML()
        {

        }

        /// <summary>
        /// Returns the trimmed packageversion attribute, or "" when the path does not match, the
        /// attribute is blank, or the XML does not parse.
        /// </summary>
        public string getTopLevelAttribs(string xmldata)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmldata);
                // The absolute path matches only a reqswpsigneds element directly under a root
                // element named root, unlike getPersonalizationItems, which takes the first reqswpsigneds
                // anywhere.
                var topXmlNode = doc.SelectSingleNode("/root/reqswpsigneds") as XmlElement;
                // Starts as "" rather than null because GetAttribute is skipped when the node is
                // missing, and the Trim call below needs a string.
                string packageversion = "";
                if (topXmlNode != null)
                { // doing this instead of using the top-level select, because we don't want to know that our node is not present, we want to know that it is not present under exactly /root/reqswpsigneds
                    packageversion = topXmlNode.GetAttribute("packageversion");
                }
                if (packageversion.Trim() != "")
                {
                    return packageversion.Trim();
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the trimmed licenseeobjectid attribute of the first reqswpsigneds element, or
        /// "No Data" when it is missing, blank, or the XML does not parse.
        /// </summary>
        public string getlicenseeobjectid(string xmldata)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmldata);
                // An XmlNodeList indexer returns null when the index is out of range, so when no
                // reqswpsigneds element exists, the null check below handles it instead of an
                // exception.
                var topXmlNode = doc.GetElementsByTagName("reqswpsigneds")[0] as XmlElement;
                if (topXmlNode != null && topXmlNode.GetAttribute("licenseeobjectid").Trim() != "")
                {
                    return topXmlNode.GetAttribute("licenseeobjectid").Trim();
                }
                return "No Data";
            }
            catch
            {
                return "No Data";
            }
        }

        /// <summary>
        /// Each tuple holds width, height, size, filename, creationtime and wpidentifier, followed
        /// by a nested pair of md5checksum and objecttype. Only children of the first reqswpsigneds
        /// element in document order are read.
        /// </summary>
        public List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> getPersonalizationItems(string xmldata)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmldata);
                XmlNodeList DocsList = doc.GetElementsByTagName("reqswpsigneds");
                List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> al = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();

                // When no reqswpsigneds element exists, DocsList[0] is null and the loop throws;
                // the outer catch then returns an empty list. Text or comment children have null
                // Attributes, so the lookup throws and the inner catch skips just that node.
                foreach (XmlNode XN in DocsList[0].ChildNodes)
                {
                    try
                    {
                        XmlAttribute widthattrib = XN.Attributes["width"]; string width = ""; if (widthattrib != null) { try { width = widthattrib.Value; } catch { } }
                        XmlAttribute heightattrib = XN.Attributes["height"]; string height = ""; if (heightattrib != null) { try { height = heightattrib.Value; } catch { } }
                        XmlAttribute sizeattrib = XN.Attributes["size"]; string size = ""; if (sizeattrib != null) { try { size = sizeattrib.Value; } catch { } }
                        XmlAttribute filenameattrib = XN.Attributes["filename"]; string filename = ""; if (filenameattrib != null) { try { filename = filenameattrib.Value; } catch { } }
                        XmlAttribute creationtimeattrib = XN.Attributes["creationtime"]; string creationtime = ""; if (creationtimeattrib != null) { try { creationtime = creationtimeattrib.Value; } catch { } }
                        XmlAttribute wpidentifierattrib = XN.Attributes["wpidentifier"]; string wpidentifier = ""; if (wpidentifierattrib != null) { try { wpidentifier = wpidentifierattrib.Value; } catch { } }
                        XmlAttribute md5checksumattrib = XN.Attributes["md5checksum"]; string md5checksum = ""; if (md5checksumattrib != null) { try { md5checksum = md5checksumattrib.Value; } catch { } }
                        XmlAttribute objecttypeattrib = XN.Attributes["objecttype"]; string objecttype = ""; if (objecttypeattrib != null) { try { objecttype = objecttypeattrib.Value; } catch { } }

                        // A child missing any one attribute, or with one that is only whitespace,
                        // is dropped. For example, a node with every attribute except md5checksum
                        // adds nothing.
                        if (width.Trim() != "" && height.Trim() != "" && size.Trim() != "" && filename.Trim() != "" && creationtime.Trim() != "" && wpidentifier.Trim() != "" && md5checksum.Trim() != "" && objecttype.Trim() != "")
                        {
                            al.Add(Tuple.Create(width.Trim(), height.Trim(), size.Trim(), filename.Trim(), creationtime.Trim(), wpidentifier.Trim(), Tuple.Create(md5checksum.Trim(), objecttype.Trim())));
                        }
                    }
                    catch { }
                }
                // Tuple equality compares every value, so two children with the same trimmed
                // values count as one entry.
                return al.Distinct().ToList();
            }
            catch
            {
                return new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
            }
        }

        /// <summary>
        /// Replaces each of five fixed 69-digit runs with &amp;, &lt;, &gt;, a double quote or a
        /// single quote, and returns all other text unchanged.
        /// </summary>
        private static string makexmldisplayready(string propertyval)
        {
            try
            {
                // A null value makes Trim throw, and the catch returns that null unchanged.
                if (propertyval.Trim() != "")
                {
                    propertyval = propertyval.Replace("111111111111111111111111111111111111111111111111111111111111111111111", "&");
                    propertyval = propertyval.Replace("222222222222222222222222222222222222222222222222222222222222222222222", "<");
                    propertyval = propertyval.Replace("333333333333333333333333333333333333333333333333333333333333333333333", ">");
                    propertyval = propertyval.Replace("444444444444444444444444444444444444444444444444444444444444444444444", "\"");
                    propertyval = propertyval.Replace("555555555555555555555555555555555555555555555555555555555555555555555", "'");
                }
                return propertyval;
            }
            catch
            {
                return propertyval;
            }
        }
    }
}
