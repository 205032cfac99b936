using System.Linq;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.WinRTHelper;

namespace Evritra.Vantage.Utilities.CVHelper
{
    public static class ProcTrustedStatusHelper
    {
        private static readonly string[] ProductApps =
            { Constants.ConsumerVantagePfn, Constants.CommercialVantagePfn, Constants.VantageBetaPfn };

        /// <summary>
        /// A caller is trusted when it is one of the product's apps or its program file is trusted.
        /// </summary>
        public static bool IsTrusted(uint pid)
        {
            if (ProductApps.Contains(WinRtUtil.GetPackageFamilyName(pid)))
            {
                return true;
            }
            var path = ProcessHelper.GetProcessFullPath(pid);
            return path != null && CvHelper.IsAssemblyTrusted(path, out _);
        }
    }
}
