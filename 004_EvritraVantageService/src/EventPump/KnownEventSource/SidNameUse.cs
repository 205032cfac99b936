/*
 * Numbers SID kinds from SidTypeUser = 1 up to SidTypeComputer = 9, so 0 has no name.
 */
namespace Evritra.VantageService.EventPump.KnownEventSource
{
    enum SidNameUse
    {
        SidTypeUser = 1,
        SidTypeGroup,
        SidTypeDomain,
        SidTypeAlias,
        SidTypeWellKnownGroup,
        SidTypeDeletedAccount,
        SidTypeInvalid,
        SidTypeUnknown,
        SidTypeComputer,
    }
}
