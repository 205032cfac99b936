/*
 * Maps a language tag to the EULA text stored for it in resources, and falls back to the English
 * text when the tag has no entry.
 */
using System.Collections.Generic;
using Evritra.Vantage.ServiceSetup.Properties;

namespace Evritra.Vantage.ServiceSetup.Eula
{

    internal static class EulaHelper
    {
        #region Private Fields

        /// <summary>
        /// Keys are lowercase tags, with regional ones hyphenated. Matching uses the default
        /// case-sensitive comparer, so "EN" or "pt-BR" find nothing. Each value is read from the
        /// resource class once, when this class is first used.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageEulaDict = new Dictionary<string, string>()
        {
            {"ar", Resource.ar}, 
            {"bg", Resource.bg},
            {"cz", Resource.cz},
            {"da", Resource.da},
            {"de", Resource.de},
            {"el", Resource.el},
            {"en", Resource.en},
            {"es-la", Resource.es_la},
            {"es", Resource.es},
            {"et", Resource.et},
            {"fi", Resource.fi},
            {"fr", Resource.fr},
            {"he", Resource.he},
            {"hr", Resource.hr},
            {"hu", Resource.hu},
            {"id", Resource.id},
            {"it", Resource.it},
            {"ja", Resource.ja},
            {"ko", Resource.ko},
            {"lt", Resource.lt},
            {"lv", Resource.lv},
            {"nb", Resource.nb},
            {"nl", Resource.nl},
            {"pl", Resource.pl},
            {"pt-br", Resource.pt_br},
            {"pt-pt", Resource.pt_pt},
            {"ro", Resource.ro},
            {"ru", Resource.ru},
            {"sk", Resource.sk},
            {"sl", Resource.sl},
            {"sr", Resource.sr},
            {"sv", Resource.sv},
            {"th", Resource.th},
            {"tr", Resource.tr},
            {"uk", Resource.uk},
            {"zh-hans", Resource.zh_hans},
            {"zh-hant", Resource.zh_hant},
            {"zh-tw", Resource.zh_tw},
            {"tl", Resource.tl}
        };

        #endregion

        #region Public Methods

        /// <summary>
        /// Transforms the input language into supported language and gets the EULA, defaults to en if no supported language is found.
        /// </summary>
        public static string GetEula(string preferredLanguage)
        {
            // Only exact keys match: "pt-br" returns its own text, while "pt" or "de-DE" get the
            // English text. A null argument makes ContainsKey throw ArgumentNullException instead
            // of falling back.
            return LanguageEulaDict.ContainsKey(preferredLanguage) ? LanguageEulaDict[preferredLanguage] : LanguageEulaDict["en"];
        }
        #endregion
    }
}
