using System.Xml;

namespace DordeNex
{
    public static class XmlHelper
    {
        /// <summary>
        /// The text of the node that xpath finds in the file at path, or null where there is none.
        /// </summary>
        public static string GetValue(string path, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            var node = doc.SelectSingleNode(xpath);
            return node?.InnerText;
        }
    }
}
