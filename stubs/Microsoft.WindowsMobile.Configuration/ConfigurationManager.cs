// Stand-in for the Windows Mobile device's configuration manager, which is not here. It applies
// nothing: it prints each e-mail account's settings from the EMAIL2 characteristic, one line per
// account, and returns the document.
using System;
using System.Xml;

namespace Microsoft.WindowsMobile.Configuration
{
    public static class ConfigurationManager
    {
        public static XmlDocument ProcessConfiguration(XmlDocument configDoc, bool metadataOnly)
        {
            foreach (XmlElement account in configDoc.SelectNodes("//characteristic[@type='EMAIL2']/characteristic"))
            {
                string line = "EMAIL2 " + account.GetAttribute("type");
                foreach (XmlElement parm in account.SelectNodes("parm"))
                    line += " " + parm.GetAttribute("name") + "=" + parm.GetAttribute("value");
                Console.WriteLine(line);
            }
            return configDoc;
        }
    }
}
