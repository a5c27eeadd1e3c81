using System;
using System.Globalization;
using System.Reflection;

namespace LoadResources
{
    /// <summary>
    /// Ressources du programme : nom, version, culture et textes (les textes restent en français).
    /// </summary>
    public static class LoadPack
    {
        public static string ProductName
        {
            get { return typeof(LoadPack).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product; }
        }

        public static Version ProductVersion
        {
            get { return typeof(LoadPack).Assembly.GetName().Version; }
        }

        public static CultureInfo CurrentCulture { get; set; } = new CultureInfo("fr-FR");

        public static string Translate(string text)
        {
            return text;
        }

        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(CurrentCulture, Translate(format), args);
        }
    }
}
