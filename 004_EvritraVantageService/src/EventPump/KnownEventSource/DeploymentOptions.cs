/*
 * Defines bit flags in a 64-bit enum where every named option is a single bit within the low 32
 * bits, so options combine with bitwise OR.
 */
using System;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    [Flags]
    enum DeploymentOptions : UInt64
    {
        /// <summary>
        /// Zero means no options; with Flags, HasFlag(DefaultOption) is true for every value, so
        /// test it with equality instead.
        /// </summary>
        DefaultOption = 0,
        /// <summary>
        /// For example, ForceApplicationShutdownOption | DevelopmentModeOption gives 0x3.
        /// </summary>
        ForceApplicationShutdownOption = 0x00000001,
        DevelopmentModeOption = 0x00000002,
        RepositoryRecoveryOption = 0x00000004,
        PushButtonResetOption = 0x00000008,
        BackgroundTaskOption = 0x00000010,
        InstallAllResources = 0x00000020,
        ForceTargetApplicationShutdownOption = 0x00000040,
        StageInPlaceUpdate = 0x00000080,
        RequiredContentGroupOnly = 0x00000100,
        SkipReregisterIfPackageStatusOk = 0x00000200,
        PackageIsCoServicing = 0x00000400,
        RegisterHighestVersion = 0x00000800,
        PreserveApplicationData = 0x00001000,
        RegisterProvisionedApp = 0x00002000,
        FailIfNeedsRemediation = 0x00004000,
        SkipSignatureValidationOption = 0x00008000,
        SkipStagingForMoveOption = 0x00010000,
        PreRegisterApplyTrustAce = 0x00020000,
        RegisterAsSystem = 0x00040000,
        DisableUninstall = 0x00080000,
        MobilePreInstall = 0x00100000,
        MobileFullPreInstall = 0x00200000,
        DeferredMdilBind = 0x00400000,
        DeleteXapFile = 0x00800000,
        /// <summary>
        /// The priority requests are separate bits, so the type itself does not stop several of
        /// them being set at once.
        /// </summary>
        HighPriorityRequest = 0x01000000,
        NormalPriorityRequest = 0x02000000,
        LowPriorityRequest = 0x04000000,
        AppRestoreRequest = 0x08000000,
        ImmediatePriorityRequest = 0x10000000,
        PreRegisterIndexing = 0x20000000,
        RepairAppRegistrationOption = 0x40000000,
        FirstLogonInstall = 0x80000000,
    }
}
