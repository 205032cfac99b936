/*
 * Numbers operations in a uint enum counting up from Invalid = 0, so RegisterByPackageFamilyName
 * is 20.
 */
namespace Evritra.VantageService.EventPump.KnownEventSource
{
    enum DeploymentOperation : uint
    {
        /// <summary>
        /// Zero, the default of an uninitialized field, is Invalid.
        /// </summary>
        Invalid,
        Add,
        Remove,
        Update,
        Stage,
        DeStage,
        Register,
        GetListOfRegisteredPackages,
        FixStagedPackages,
        DeleteAllFilesOfThePackage,
        RegisterByPackageFullName,
        StageUserData,
        PreRegisterPackage,
        MovePackageOperation,
        AddVolumeOperation,
        DeleteVolumeOperation,
        SetVolumeOfflineOperation,
        SetVolumeOnlineOperation,
        GetDefaultVolumeOperation,
        SetDefaultVolumeOperation,
        RegisterByPackageFamilyName,
        /// <summary>
        /// Pinned at 22, leaving 21 unnamed; the members after it continue from 23 up to 32 for
        /// RegisterPackageOnLogonForUserOperation.
        /// </summary>
        GeneratePreviewTilesOperation = 22,
        ResetApplicationDataOperation,
        ResetAllApplicationDataForUserOperation,
        ResumeOperation,
        ResetSingleApplicationDataOperation,
        OnDemandRegisterOperation,
        AddByPackageFamilyNameOperation,
        ProvisionPackageOperation,
        AddFromAppInstallerOperation,
        UpdateUsingAppInstallerOperation,
        RegisterPackageOnLogonForUserOperation
    }
}
