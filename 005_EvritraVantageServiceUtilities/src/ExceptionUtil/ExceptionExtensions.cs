using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;

namespace Evritra.VantageService.Utilities.ExceptionUtil
{
    public static class ExceptionExtensions
    {
        private const string FrameworkResources = "mscorlib";

        /// <summary>
        /// The message as the culture gives it: a message the framework took from its resources is
        /// looked up again in that culture; any other message, or one from a framework without
        /// such resources (Mono), comes back as it is.
        /// </summary>
        public static string GetTranslatedExceptionMessage(this Exception exception, string cultureName)
        {
            try
            {
                if (!typeof(object).Assembly.GetManifestResourceNames().Contains(FrameworkResources + ".resources"))
                {
                    return exception.Message;
                }
                var resources = new ResourceManager(FrameworkResources, typeof(object).Assembly);
                var key = resources.GetResourceSet(CultureInfo.CurrentUICulture, true, true)?
                    .Cast<DictionaryEntry>().FirstOrDefault(entry => entry.Value as string == exception.Message).Key as string;
                return key == null ? exception.Message : resources.GetString(key, new CultureInfo(cultureName)) ?? exception.Message;
            }
            catch (Exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// Each exception's type and stack trace, from the outermost to the innermost.
        /// </summary>
        public static string GetStackTrace(this Exception exception)
        {
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.GetType().FullName).AppendLine(current.StackTrace);
            }
            return text.ToString();
        }
    }
}
