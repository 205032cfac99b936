namespace Evritra.Vantage.ServiceSetup
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resource
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resource()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Evritra.Vantage.ServiceSetup.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string ar => ResourceManager.GetString("ar", resourceCulture);

        internal static string bg => ResourceManager.GetString("bg", resourceCulture);

        internal static string cz => ResourceManager.GetString("cz", resourceCulture);

        internal static string da => ResourceManager.GetString("da", resourceCulture);

        internal static string de => ResourceManager.GetString("de", resourceCulture);

        internal static string el => ResourceManager.GetString("el", resourceCulture);

        internal static string en => ResourceManager.GetString("en", resourceCulture);

        internal static string es => ResourceManager.GetString("es", resourceCulture);

        internal static string es_la => ResourceManager.GetString("es_la", resourceCulture);

        internal static string et => ResourceManager.GetString("et", resourceCulture);

        internal static string fi => ResourceManager.GetString("fi", resourceCulture);

        internal static string fr => ResourceManager.GetString("fr", resourceCulture);

        internal static string he => ResourceManager.GetString("he", resourceCulture);

        internal static string hr => ResourceManager.GetString("hr", resourceCulture);

        internal static string hu => ResourceManager.GetString("hu", resourceCulture);

        internal static string id => ResourceManager.GetString("id", resourceCulture);

        internal static string it => ResourceManager.GetString("it", resourceCulture);

        internal static string ja => ResourceManager.GetString("ja", resourceCulture);

        internal static string ko => ResourceManager.GetString("ko", resourceCulture);

        internal static string lt => ResourceManager.GetString("lt", resourceCulture);

        internal static string lv => ResourceManager.GetString("lv", resourceCulture);

        internal static string nb => ResourceManager.GetString("nb", resourceCulture);

        internal static string nl => ResourceManager.GetString("nl", resourceCulture);

        internal static string pl => ResourceManager.GetString("pl", resourceCulture);

        internal static string pt_br => ResourceManager.GetString("pt_br", resourceCulture);

        internal static string pt_pt => ResourceManager.GetString("pt_pt", resourceCulture);

        internal static string ro => ResourceManager.GetString("ro", resourceCulture);

        internal static string ru => ResourceManager.GetString("ru", resourceCulture);

        internal static string sk => ResourceManager.GetString("sk", resourceCulture);

        internal static string sl => ResourceManager.GetString("sl", resourceCulture);

        internal static string sr => ResourceManager.GetString("sr", resourceCulture);

        internal static string sv => ResourceManager.GetString("sv", resourceCulture);

        internal static string th => ResourceManager.GetString("th", resourceCulture);

        internal static string tl => ResourceManager.GetString("tl", resourceCulture);

        internal static string tr => ResourceManager.GetString("tr", resourceCulture);

        internal static string uk => ResourceManager.GetString("uk", resourceCulture);

        internal static string zh_hans => ResourceManager.GetString("zh_hans", resourceCulture);

        internal static string zh_hant => ResourceManager.GetString("zh_hant", resourceCulture);

        internal static string zh_tw => ResourceManager.GetString("zh_tw", resourceCulture);
    }
}
