/*
 * Overrides launcher settings from an XML file in the current working directory. Init loads the
 * file and stores the target object and its public fields in static fields; overrideFromFile then
 * applies each key/value element found directly under the root. Two keys also set ConstData
 * values, and any key that names a public string field of the target sets that field by
 * reflection. overrideFromFile relies on the state Init stores, so it runs only after a successful
 * load.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using MHLab.PATCH.Utilities;
using UnityEngine;

public static class LaunchSettingsManager
{
    private static FieldInfo[] fis = null;
    private static object settingsObj = null;
    /// <summary>
    /// Set once the file parses, even when the settings object then turns out to be null.
    /// </summary>
    public static bool configExist = false;
    public static bool Init(object tempSetting)
    {
        XmlDocument doc = new XmlDocument();
        // A null resolver keeps the loader from fetching external DTDs or entities.
        doc.XmlResolver = null;
        try
        {
            // A read or parse error returns false before configExist or the target is touched.
            doc.LoadXml(File.ReadAllText(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + ConstData.configFile));
        }
        catch
        {
            return false;
        }
        configExist = true;
        settingsObj = tempSetting;
        if (settingsObj == null)
        {
            Debug.Log("settingsObj null");
            return false;
        }
        // All public fields of the target's type, as GetFields returns them.
        fis = tempSetting.GetType().GetFields();

        return overrideFromFile(doc);
    }

    static bool overrideFromFile(XmlDocument xdoc)
    {
        XmlElement xRoot = xdoc.DocumentElement;

        List<XmlElement> xitems = GetXmlElements(xRoot);

        if (xitems != null)
        {
            for(int i=0;i< xitems.Count; i++)
            {
                XmlElement xl = xitems[i];
                // Every element below the root must carry key and value attributes or this throws.
                string key = xl.Attributes["key"].Value;
                string value = xl.Attributes["value"].Value;
                if (key == "PATCH_VERSION_URL")
                {
                    // Values starting with "http" are used as they are; anything else is a base
                    // that gets "version" appended, so "files/" becomes "files/version".
                    if (value.StartsWith("http"))
                    {
                        ConstData.versionUrl = value;
                    }
                    else
                    {
                        ConstData.versionUrl = value + "version";
                    }
                }
                // Only "false", in any case, is applied; other values leave ConstData.useLocalFile
                // unchanged.
                if (key == "USE_LOCAL_FILES")
                {
                    if (value.ToLower() == "false")
                    {
                        ConstData.useLocalFile = false;
                    }
                }

                // Matches an exact field name on string fields only. The two special keys above
                // also pass through this loop.
                foreach (FieldInfo fi in fis)
                {
                    if (fi.FieldType.FullName == "System.String")
                    {
                        if (fi.Name == key)
                        {
                            fi.SetValue(settingsObj, value);
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the given node if it is an element below the root, otherwise the elements found below
    /// it; it does not descend into those.
    /// </summary>
    static List<XmlElement> GetXmlElements(XmlNode xn)
    {
        List<XmlElement> items = new List<XmlElement>();

        // The root fails this test, so its children are scanned. Each child element is returned as
        // it is, while other child nodes add only elements found beneath them.
        if (xn is XmlElement && xn != xn.OwnerDocument.DocumentElement)
        {
            items.Add((XmlElement)xn);
            return items;
        }

        XmlNodeList xnl = xn.ChildNodes;

        for(int i=0;i< xnl.Count; i++)
        {
            XmlNode xn1 = xnl[i];
            foreach(XmlElement xe in GetXmlElements(xn1))
            {
                items.Add(xe);
            }
        }
        return items;
    }

}
