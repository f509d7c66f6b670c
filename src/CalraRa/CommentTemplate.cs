/*
 * Loads an XML settings file into two string dictionaries. Under each top-level
 * VMwareReportSetting element, Objection children of Objections go into ObjectionMap and Style
 * children of Styles go into StyleMap, each keyed by its key attribute with its inner text as the
 * value.
 */
using System.Collections.Generic;
using System.Xml;
namespace CalraRa
{
  class CommentTemplate
  {
    public Dictionary<string, string> ObjectionMap { get; private set; }
    public Dictionary<string, string> StyleMap { get; private set; }

    public CommentTemplate()
    {
      this.ObjectionMap = new Dictionary<string, string>();
      this.StyleMap = new Dictionary<string, string>();
    }

    public void Load(string filepath)
    {
      XmlDocument document = new XmlDocument();
      document.Load(filepath);

      foreach (XmlNode rootNode in document)
      {
        XmlElement rootElement = rootNode as XmlElement;
        if (rootElement == null ||
            rootElement.Name != "VMwareReportSetting")
          continue;

        // SelectNodes("*") returns only element children, so every item fits the XmlElement loop
        // variable; elements other than Objections and Styles are skipped.
        foreach (XmlElement templateElement in rootElement.SelectNodes("*"))
        {
          Dictionary<string, string> map = null;
          string element = null;
          if (templateElement.Name == "Objections")
          {
            map = this.ObjectionMap;
            element = "Objection";
          }
          else if (templateElement.Name == "Styles")
          {
            map = this.StyleMap;
            element = "Style";
          }
          else
            continue;
          foreach (XmlNode childNode in templateElement.ChildNodes)
          {
            XmlElement node = childNode as XmlElement;
            // Comments, text and elements with other names inside a section are ignored.
            if (node == null || node.Name != element)
              continue;
            string key = node.GetAttribute("key");
            string value = node.InnerText;
            // Add throws on a repeated key, so a duplicate key attribute stops the load with
            // earlier entries already stored; calling Load twice on one instance does the same.
            map.Add(key, value);
          }
        }
      }
    }
  }
}
