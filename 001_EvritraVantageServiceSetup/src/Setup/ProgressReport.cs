/*
 * Describes the install stages as StepInfo values. Each value pairs a string-resource key and a
 * step name with a cumulative percent: 10, 15, 20, 30, 40, 50 and then 100. ReportProgress turns
 * the key into localized text through StringLoader and passes the percent and text to an optional
 * callback, which the Installing page supplies. It then sends the step name and percent to
 * ProgressReportHelper. ReportException sends errors to the same helper.
 */
namespace Evritra.Vantage.ServiceSetup.Setup
{
    using System;
    using Evritra.Vantage.SetupUtility.Helpers;

    public static class ProgressReport
    {
        public static void ReportProgress(StepInfo step, Action<int, string> progressDetailMsgCallback = null)
        {
            var msg = StringLoader.GetString(step.StepNlsKey);
            var percent = step.Percent;
            // The callback may be null, in which case only the helper is told of the progress.
            progressDetailMsgCallback?.Invoke(percent, msg);

            ProgressReportHelper.ReportProgress(step.StepName, percent);
        }

        public static void ReportException(Exception exception)
        {
            ProgressReportHelper.ReportException( exception);
        }

        /// <summary>
        /// Percent is the overall progress reached at this step, not the step's own share of the
        /// work.
        /// </summary>
        public struct StepInfo
        {
            public string StepName;
            public string StepNlsKey;
            public int Percent;
        }

        public static readonly StepInfo GetVantageInstalledFolder = new StepInfo()
        {
            StepNlsKey = "Install-Step1",
            StepName = "Step1.getVantageInstalledFolder",
            Percent = 10
        };

        public static readonly StepInfo ExtractImcCab = new StepInfo()
        {
            StepNlsKey = "Install-Step2",
            StepName = "Step2.ExtractImcCab",
            Percent = 15
        };

        public static readonly StepInfo ExtractPluginCab = new StepInfo()
        {
            StepNlsKey = "Install-Step3",
            StepName = "Step3.ExtractPluginCab",
            Percent = 20
        };

        public static readonly StepInfo ExtractServiceCab = new StepInfo()
        {
            StepNlsKey = "Install-Step4",
            StepName = "Step4.ExtractServiceCab",
            Percent = 30
        };

        public static readonly StepInfo ExtractAddinCab = new StepInfo()
        {
            StepNlsKey = "Install-Step5",
            StepName = "Step5.ExtractAddinCab",
            Percent = 40
        };

        public static readonly StepInfo RunInstallerHelper = new StepInfo()
        {
            StepNlsKey = "Install-Step6",
            StepName = "Step6.RunInstallerHelper",
            Percent = 50
        };

        /// <summary>
        /// The last step jumps from 50 to 100. On the Installing page the bar only moves forward,
        /// so this report is what finally fills it.
        /// </summary>
        public static readonly StepInfo DeleteTmpAndDone = new StepInfo()
        {
            StepNlsKey = "Install-Step7",
            StepName = "Step7.DeleteTmpAndDone",
            Percent = 100
        };
    }
}
