// Small working replacement for LocalizationManager, a library that no registry serves:
// loads the calling plug-in's embedded translations/English.yml into the game's Localization.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            string resource = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("translations.English.yml"));
            if (resource == null)
                return;

            // Uma linha `chave: texto` por palavra.
            using (var reader = new StreamReader(plugin.GetManifestResourceStream(resource)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && !line.TrimStart().StartsWith("#"))
                        Localization.instance.AddWord(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim().Trim('"'));
                }
            }
        }
    }
}
