/*
 * Reads one settings block from an XmlReader that is already positioned on its start element,
 * named settingsName. Each element inside it named settingsElement that carries attributes becomes
 * one dictionary of attribute names to values, appended to the caller's configValues list in
 * document order. Reading stops at the block's end tag.
 */
#region Using clause directives
using System.Xml;
using System.Collections.Generic;

#endregion

namespace ValvaVio.Agent
{
    /// <summary>
    /// Holds one key and value pair; ToString joins them with a colon, so ("rate", "5") prints as
    /// "rate:5".
    /// </summary>
    internal class KeyValue
    {
        private string key;
        private string value;

        public KeyValue(string k, string v)
        {
            this.key = k;
            this.value = v;
        }

        public override string ToString()
        {
            return key + ":" + value;
        }

    }


    internal static class ConfigFileSection
    {
       /// <summary>
       /// Does nothing unless the reader is on a start element named settingsName; otherwise it
       /// consumes nodes until that name's end tag and leaves the reader there.
       /// </summary>
       internal static void LoadSettingsElement(XmlReader xmlReader, string settingsName, string settingsElement, List<Dictionary<string, string>> configValues)
        {
            if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == settingsName)
            {
                string key, value;

                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == settingsElement)
                    {
                        // Elements without attributes add no dictionary, so configValues grows
                        // only by attributed elements.
                        if (xmlReader.AttributeCount > 0)
                        {
                            Dictionary<string, string> attributeDictionary = new Dictionary<string, string>();
                            while (xmlReader.MoveToNextAttribute())
                            {
                                key = xmlReader.Name;
                                value = null;
                                // When ReadAttributeValue finds nothing to read, the key is still
                                // stored, with a null value.
                                if (xmlReader.ReadAttributeValue())
                                {
                                    value = xmlReader.Value;
                                }

                                attributeDictionary.Add(key, value);
                            }
                            configValues.Add(attributeDictionary);
                        } 
                        continue;
                    }

                    if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == settingsName) //break out once the end of the settings element is reached
                    {
                        break;
                    }

                }

            }
        }
    }
}
