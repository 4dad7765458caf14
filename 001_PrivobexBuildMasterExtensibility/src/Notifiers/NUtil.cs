/*
 * Loads HTML email templates embedded in the assembly and merges a named body template into a
 * shared base layout.
 */
using System;
using System.IO;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    internal static class NUtil
    {
        public static string GetHtmlEmailTemplate(string templateName)
        {
            var baseTemplate = GetTemplate("TemplateBase.html");
            var specificTemplate = GetTemplate(templateName);

            // Only the base template's percent signs are doubled, so "50%" becomes "50%%" before
            // the body template replaces the [[MainContent]] marker.
            return baseTemplate
                .Replace("%", "%%")
                .Replace("[[MainContent]]", specificTemplate);
        }

        private static string GetTemplate(string templateName)
        {
            var resourceName = "Privobex.BuildMaster.Extensibility.Notifiers." + templateName;
            var res = typeof(NUtil).Assembly.GetManifestResourceStream(resourceName);
            if (res == null) throw new ArgumentException("templateName");

            return new StreamReader(res).ReadToEnd();
        }
    }
}
