/*
 * Numbers platforms from Universal = 0 to XboxEra = 12, with Invalid set apart at -1.
 */
namespace Evritra.VantageService.EventPump.KnownEventSource
{
    enum TargetPlatform
    {
        Universal,
        Windows8X,
        WindowsPhone8X,
        Desktop,
        Mobile,
        Xbox,
        Ppi,
        IoT,//Internet of Things
        IoTHeadless,
        Server,
        Analog,
        XboxSra,
        XboxEra,
        Invalid = -1
    }
}
