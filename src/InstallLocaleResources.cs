/*
 * Reads every SquareWebPayments.<culture>.xml file under the plugin's Localization folder and
 * collects each resource name with one value per culture. It then writes each resource to every
 * store language, inserting missing rows and optionally overwriting existing ones. The culture
 * code comes from the file name, and the XML is read as a stream of nodes rather than loaded as a
 * tree. All files are parsed into one in-memory dictionary before any database write starts.
 * Uninstalling deletes every resource whose name contains a given substring.
 */
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace MelveVo.Plugin.Payments.SquareWebPayments;

public class InstallLocaleResources
{
    #region Classes
    /// <summary>
    /// Builds a resource from a LocaleResource XML node, with nested Children nodes turned into
    /// child resources whose names are prefixed by the parent's full dotted name.
    /// </summary>
    private class LocaleStringResourceWithAutoSave : LocaleStringResource
    {
        private string _path;
        private bool _autoSave;
        public IList<LocaleStringResourceWithAutoSave> Children = new List<LocaleStringResourceWithAutoSave>();

        public LocaleStringResourceWithAutoSave(XmlNode node, string path = "")
        {
            Path = path;
            // A missing or blank Name attribute throws NopException. A missing or blank Value only
            // sets AutoSave to false and leaves ResourceValue unset.
            var valueAttribute = node.Attributes["Name"];
            var valueNode = node.SelectSingleNode("Value");
            if (valueAttribute == null)
                throw new NopException("All language resource must have a Name attribute");
            var resourceName = valueAttribute.Value.Trim();
            if (string.IsNullOrEmpty(resourceName))
                throw new NopException("All language resource must have not empty Name attribute");
            ResourceName = resourceName;

            if (valueNode == null || string.IsNullOrEmpty(valueNode.InnerText.Trim()))
            {
                AutoSave = false;
            }
            else
            {
                AutoSave = true;
                ResourceValue = valueNode.InnerText.Trim();
            }

            // Each child gets this node's FullName as its Path. For example, a parent named
            // "Plugins" with a child named "Title" gives the child the FullName "Plugins.Title".
            foreach (XmlNode childNode in node.SelectNodes("Children/LocaleResource"))
                Children.Add(new LocaleStringResourceWithAutoSave(childNode, FullName));
        }

        public string Path
        {
            get => _path;
            set => _path = value;
        }

        public bool AutoSave
        {
            get => _autoSave;
            set => _autoSave = value;
        }

        public string FullName
        {
            get
            {
                string str = Path;
                if (!string.IsNullOrEmpty(str))
                    str += ".";
                return str + ResourceName;
            }
        }
    }
    
    /// <summary>
    /// Adapts a single Comparison delegate to both comparer interfaces. The non-generic overload
    /// casts its arguments to T, so arguments of another type throw InvalidCastException.
    /// </summary>
    private class NaturalSortComparer<T> : IComparer<T>, System.Collections.IComparer
    {
        #region Fields
        private readonly Comparison<T> _comparison;
        #endregion

        #region Ctor
        public NaturalSortComparer(Comparison<T> comparison)
        {
            _comparison = comparison;
        }
        #endregion

        #region Methods
        public int Compare(T x, T y)
        {
            return _comparison(x, y);
        }
        #endregion

        #region Implementation of IComparer
        public int Compare(object x, object y)
        {
            return _comparison((T)x, (T)y);
        }
        #endregion
    }
    /// <summary>
    /// Holds one culture code taken from a file name and the text read for a resource in that file.
    /// </summary>
    private class LocalesContent
    {
        private string _locale;
        private string _value;

        public string Locale
        {
            get => _locale;
            set => _locale = value;
        }
        public string Value
        {
            get => _value;
            set => _value = value;
        }
    }
    #endregion
    /// <summary>
    /// For each language, picks the value whose culture matches the language, or else the first
    /// collected value. It then inserts a new row or, when isUpdateIfFound is true, overwrites the
    /// existing one.
    /// </summary>
    private static async Task AddOrUpdateLocaleStringResource(ILocalizationService localizationService, ILanguageService languageService, string resourceName, List<LocalesContent> localizedValues, bool isUpdateIfFound = true)
    {
        // A blank name or an empty value list writes nothing.
        if(!string.IsNullOrWhiteSpace(resourceName))
        {
            if(localizedValues.Any())
            {
                // Passing true includes hidden languages, so they receive the resources too.
                var allLanguages = await languageService.GetAllLanguagesAsync(true);

                foreach (var lang in allLanguages)
                {
                    // The false argument avoids logging when the resource does not exist yet.
                    var res = await localizationService.GetLocaleStringResourceByNameAsync(resourceName, lang.Id, false);

                    // Cultures are matched case-insensitively. For example, with languages en-US
                    // and fr-FR and only an en-US file, fr-FR gets the en-US text. The fallback is
                    // the first entry collected, which follows file enumeration order.
                    var localizedValue = localizedValues.FirstOrDefault(l => l.Locale.Equals(lang.LanguageCulture, System.StringComparison.InvariantCultureIgnoreCase))?.Value;
                    if(string.IsNullOrWhiteSpace(localizedValue))
                    {
                        localizedValue = localizedValues.FirstOrDefault()?.Value;
                    }

                    if(string.IsNullOrWhiteSpace(localizedValue))
                    {
                        continue;
                    }
                    if (res == null)
                    {
                        //insert
                        res = new LocaleStringResource
                        {
                            LanguageId = lang.Id,
                            ResourceName = resourceName,
                            ResourceValue = localizedValue
                        };
                        await localizationService.InsertLocaleStringResourceAsync(res);
                    }
                    else
                    {
                        //update
                        if (isUpdateIfFound)
                        {
                            res.ResourceValue = localizedValue;
                            await localizationService.UpdateLocaleStringResourceAsync(res);
                            //do not check if the value was updated. Update all the time. Otherwise user cannot reset data
                        }
                    }
                } 
            }

        }
    }

    /// <summary>
    /// Install overwrites any values that already exist.
    /// </summary>
    public static async Task InstallAsync()
    {
        await InstallOrUpdateAsync(true);
    }

    /// <summary>
    /// Update only adds resources that are missing, leaving existing values untouched.
    /// </summary>
    public static async Task UpdateAsync()
    {
        await InstallOrUpdateAsync(false);
    }

    private static async Task InstallOrUpdateAsync(bool isUpdateIfFound)
    {
        var pluginPath = PluginLog.Folder + "/Localization";

        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var languageService = EngineContext.Current.Resolve<ILanguageService>();
        var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
        Dictionary<string, List<LocalesContent>> resources = new Dictionary<string, List<LocalesContent>>();
        // The search is recursive, so matching files in subfolders are read too.
        foreach (var filePath in fileProvider.EnumerateFiles(fileProvider.MapPath(pluginPath), "SquareWebPayments.*.xml", true).ToList())
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("File path: " + filePath);
            var file = System.IO.Path.GetFileName(filePath);
            if (!file.StartsWith("SquareWebPayments.", StringComparison.InvariantCultureIgnoreCase) || file.Length < 19)
                continue;
            // The culture is the five characters after the prefix. For example,
            // "SquareWebPayments.en-US.xml" gives "en-US".
            var locale = file.Substring("SquareWebPayments.".Length, 5);
            sb.AppendLine($"  Locale: {locale}");

            string resourceName = "";
            string localizedName = "";

            using (var reader = new XmlTextReader(filePath))
            {
                // Clearing the resolver stops the reader from fetching external DTDs or entities.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Remembers the name of the latest LocaleResource start tag until some
                            // text or an end tag consumes or clears it.
                            if (reader.Name == "LocaleResource")
                            {
                                var name = reader.GetAttribute("Name");
                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    resourceName = name.Trim();
                                }
                            }
                            break;
                        case XmlNodeType.CDATA:
                        case XmlNodeType.Text:
                            // Only non-blank text or CDATA after a named LocaleResource is
                            // recorded. Whitespace nodes have their own node type and do not reach
                            // this branch, so indentation before a Value tag keeps the pending
                            // name.
                            if (!string.IsNullOrWhiteSpace(reader.Value))
                            {
                                localizedName = reader.Value.Trim();

                                if (!string.IsNullOrWhiteSpace(resourceName))
                                {
                                    sb.AppendLine($"  Locale: {locale} | Name: {resourceName} | Value: {localizedName}");
                                    var newItem = new LocalesContent()
                                    {
                                        Locale = locale,
                                        Value = localizedName
                                    };
                                    // The same name in several files adds one entry per culture. A
                                    // repeated name within one file adds a second entry, but the
                                    // culture match only ever uses the first.
                                    if (resources.ContainsKey(resourceName))
                                    {
                                        resources[resourceName].Add(newItem);
                                    }
                                    else
                                    {
                                        resources.Add(resourceName, new List<LocalesContent>() { newItem });
                                    }

                                }


                            }
                            // After any text node the name is cleared, so only the first text
                            // after a LocaleResource tag counts as its value.
                            resourceName = "";
                            localizedName = "";
                            break;
                        case XmlNodeType.EndElement:
                            // Any closing tag drops the pending name, so a LocaleResource whose
                            // text never arrives before the next end tag is ignored.
                            resourceName = "";
                            localizedName = "";
                            break;
                    }
                }
            }
        }

        // Database writes start only after every file has been parsed, with one call per distinct
        // resource name.
        foreach (var resource in resources)
        {
            await AddOrUpdateLocaleStringResource(localizationService, languageService, resource.Key, resource.Value, isUpdateIfFound);
        }
    }

    public static async Task UnInstallAsync(string languageResourceMask)
    {
        // A blank mask deletes nothing. Without this check, Contains with an empty string would
        // match every resource.
        if (!string.IsNullOrWhiteSpace(languageResourceMask))
        {
            var localeStringResourceRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();
            // The mask matches anywhere in the name, not only as a prefix, and affects all
            // languages. Matching rows are loaded, then deleted one by one.
            var toDelete = localeStringResourceRepository.Table.Where(x => x.ResourceName.Contains(languageResourceMask)).ToList();
            foreach (var item in toDelete)
            {
                await localeStringResourceRepository.DeleteAsync(item, true);
            }
        }
    }
}
