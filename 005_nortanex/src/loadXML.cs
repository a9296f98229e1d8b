/*
 * Parses a campaign XML document into a version string and a list of campaign tuples, restoring
 * placeholder runs in each campaign's text. getTopLevelCampaignAttribs reads one attribute from
 * the /root/campaigns element, while getCampaigns walks the children of the first campaigns
 * element found and turns each into a seven-item tuple. Parsing is forgiving at every level: a bad
 * attribute falls back to a default, a bad campaign is skipped, and a bad document yields an empty
 * string or list. The two methods each load the XML themselves and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/*

Handles the XML from the campaign block.

Transforms the XML into version strings and campaign tuples.

*/

namespace nortanex
{

    class loadXML
    {

        /// <summary>
        /// Returns the trimmed campaignversion attribute, or "" when the XML fails to load, the
        /// path below matches nothing, or the attribute is missing or blank (GetAttribute returns
        /// "" for a missing attribute).
        /// </summary>
        public string getTopLevelCampaignAttribs(string xmldata)
        {
            /*

            Used to get campaignversion.

            */

            try
            {
                XmlDocument campaignDoc = new XmlDocument();
                campaignDoc.LoadXml(xmldata);

                // The absolute XPath needs the document element itself to be named root with a
                // direct campaigns child; a campaigns element nested deeper is not found here,
                // unlike in getCampaigns.
                XmlElement rootElement = campaignDoc.SelectSingleNode("/root/campaigns") as XmlElement;

                string campaignVersion = "";

                if (rootElement != null)
                {
                    campaignVersion = rootElement.GetAttribute("campaignversion");
                }

                if (campaignVersion.Trim() != "")
                {
                    return campaignVersion.Trim();
                }

                return "";

            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Each tuple holds, in order: version, formatted start date, formatted end date, priority,
        /// group, display text and campaignid.
        /// </summary>
        public List<Tuple<Version, string, string, int, int, string, int>> getCampaigns(string xmldata)
        {

            /*

            Used to get campaigns.

            */

            try
            {

                XmlDocument campaignDoc = new XmlDocument();
                campaignDoc.LoadXml(xmldata);

                // Matches campaigns elements anywhere in the document, and only the first is used.
                // If there is none, campaigns[0] is null, the loop throws and the outer catch
                // returns an empty list.
                XmlNodeList campaigns = campaignDoc.GetElementsByTagName("campaigns");

                List<Tuple<Version, string, string, int, int, string, int>> campaignList = new List<Tuple<Version, string, string, int, int, string, int>>();

                foreach (XmlNode campaign in campaigns[0].ChildNodes)
                {

                    // Each child has its own catch, so one bad campaign is skipped without losing
                    // the rest. A text or comment child has no Attributes collection, so the first
                    // lookup throws and that child is dropped.
                    try
                    {

                        XmlAttribute startYear = campaign.Attributes["startyear"];

                        int startYearInt = 0;

                        if (startYear != null)
                        {
                            try
                            {
                                // A missing or non-numeric attribute leaves the value at 0; the
                                // same pattern repeats for each numeric attribute below.
                                startYearInt = Convert.ToInt32(startYear.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute versionAttrib = campaign.Attributes["version"];

                        // new Version() is 0.0. Version.Parse needs at least two parts, so
                        // version="1" throws and stays 0.0, while "1.2" parses.
                        Version version = new Version();

                        if (versionAttrib != null)
                        {
                            try
                            {
                                version = Version.Parse(versionAttrib.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute campaignId = campaign.Attributes["campaignid"];

                        int campaignIdInt = 0;

                        if (campaignId != null)
                        {
                            try
                            {
                                campaignIdInt = Convert.ToInt32(campaignId.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute startMonth = campaign.Attributes["startmonth"];

                        int startMonthInt = 0;

                        if (startMonth != null)
                        {
                            try
                            {
                                startMonthInt = Convert.ToInt32(startMonth.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute startDay = campaign.Attributes["startday"];

                        int startDayInt = 0;

                        if (startDay != null)
                        {
                            try
                            {
                                startDayInt = Convert.ToInt32(startDay.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute endYear = campaign.Attributes["endyear"];

                        int endYearInt = 0;

                        if (endYear != null)
                        {
                            try
                            {
                                endYearInt = Convert.ToInt32(endYear.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute endMonth = campaign.Attributes["endmonth"];

                        int endMonthInt = 0;

                        if (endMonth != null)
                        {
                            try
                            {
                                endMonthInt = Convert.ToInt32(endMonth.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute endDay = campaign.Attributes["endday"];

                        int endDayInt = 0;

                        if (endDay != null)
                        {
                            try
                            {
                                endDayInt = Convert.ToInt32(endDay.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute priority = campaign.Attributes["priority"];

                        int priorityInt = 0;

                        if (priority != null)
                        {
                            try
                            {
                                priorityInt = Convert.ToInt32(priority.Value);
                            }
                            catch
                            {
                            }
                        }

                        XmlAttribute groupId = campaign.Attributes["group"];

                        int groupIdInt = 0;

                        if (groupId != null)
                        {
                            try
                            {
                                groupIdInt = Convert.ToInt32(groupId.Value);
                            }
                            catch
                            {
                            }
                        }

						// InnerText joins the text of every descendant node, so any nested markup
						// is flattened into one string.
						string displayContent = campaign.InnerText;

                        string displayContentDisplayReady = "";
                        if (displayContent != null)
                        {
                            try
                            {
                                displayContentDisplayReady = makexmldisplayready(campaign.InnerText);
                            }
                            catch
                            {
                            }
                        }

                        // A campaign whose fields are all zero or default is treated as empty and
                        // skipped.
                        if (version.CompareTo(new Version("0.0")) > 0 || startYearInt != 0 || startMonthInt != 0 || startDayInt != 0 || endYearInt != 0 || endMonthInt != 0 || endDayInt != 0 || priorityInt != 0 || groupIdInt != 0 || campaignIdInt != 0)
                        {
                            // The DateTime constructor throws for a zero or out-of-range year,
                            // month or day, so a campaign that passed the check above but lacks a
                            // full valid start and end date, for example startmonth="13", is still
                            // dropped by the catch. Day and month names follow the current
                            // culture.
                            campaignList.Add(Tuple.Create(version, new DateTime(startYearInt, startMonthInt, startDayInt).ToString("dddd, MMMM dd yyyy"), new DateTime(endYearInt, endMonthInt, endDayInt).ToString("dddd, MMMM dd yyyy"), priorityInt, groupIdInt, displayContentDisplayReady, campaignIdInt));
                        }
                    }
                    catch
                    {
                    }
                }

                // Tuple and Version compare by value, so Distinct drops campaigns that match in
                // all seven items and keeps first occurrences in their original order.
                return campaignList.Distinct().ToList();
            }
            catch
            {
                return new List<Tuple<Version, string, string, int, int, string, int>>();
            }
        }

        /*

         Turns the placeholder sequences back into the XML special characters.

         */
        private static string makexmldisplayready(string propertyval)
        {
            try
            {
                // Empty or whitespace-only text is returned as is. A null value throws on Trim and
                // the catch returns it unchanged.
                if (propertyval.Trim() != "")
                {
                    // Each Replace scans left to right without overlap, so a run one digit longer
                    // than a placeholder becomes "&" followed by a single "1".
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
