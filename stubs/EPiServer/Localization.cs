// Stand-in for the CMS host's localization (EPiServer.Framework.Localization), written from the add-on's calls:
// reads language XML files (<languages><language id="en">...</language></languages>) and resolves "/a/b/c" paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework.Localization
{
    /// <summary>
    /// Unlike the host's LocalizationService, which is abstract and gets its texts through
    /// registered localization providers, this stub is a concrete class that keeps the loaded
    /// language elements itself and searches them directly.
    /// </summary>
    public class LocalizationService
    {
        readonly List<XElement> _languages = new List<XElement>();
        readonly object _lock = new object();

        public static LocalizationService Current
        {
            get { return ServiceLocator.Current.GetInstance<LocalizationService>(); }
        }

        /// <summary>Language of last resort when a text is missing in the current UI culture.</summary>
        public CultureInfo FallbackCulture { get; set; } = CultureInfo.GetCultureInfo("en");

        /// <summary>Loads every *.xml file of the folder and its subfolders.</summary>
        public void AddFolder(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                using (var stream = File.OpenRead(file)) AddXml(stream);
        }

        public void AddXml(Stream xml)
        {
            var document = XDocument.Load(xml);
            lock (_lock) _languages.AddRange(document.Descendants().Where(e => e.Name.LocalName == "language" && e.Attribute("id") != null));
        }

        public virtual string GetString(string resourceKey)
        {
            return GetStringByCulture(resourceKey, CultureInfo.CurrentUICulture);
        }

        public virtual string GetString(string resourceKey, string fallback)
        {
            string text;
            return TryGetString(resourceKey, CultureInfo.CurrentUICulture, out text) ? text : fallback;
        }

        public virtual string GetStringByCulture(string resourceKey, CultureInfo culture)
        {
            string text;
            return TryGetString(resourceKey, culture, out text) ? text : string.Format("[Missing text '{0}' for '{1}']", resourceKey, culture.EnglishName);
        }

        bool TryGetString(string resourceKey, CultureInfo culture, out string text)
        {
            text = null;
            if (string.IsNullOrEmpty(resourceKey)) return false;
            var path = resourceKey.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var language in LanguagesFor(culture))
            {
                var element = language;
                foreach (var name in path)
                {
                    element = element.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                    if (element == null) break;
                }
                if (element != null && !element.HasElements)
                {
                    text = element.Value;
                    return true;
                }
            }
            return false;
        }

        IEnumerable<XElement> LanguagesFor(CultureInfo culture)
        {
            var ids = new[] { culture.Name, culture.TwoLetterISOLanguageName, FallbackCulture.Name, FallbackCulture.TwoLetterISOLanguageName }
                .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase);
            List<XElement> languages;
            lock (_lock) languages = _languages.ToList();
            return ids.SelectMany(id => languages.Where(l => string.Equals((string)l.Attribute("id"), id, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
