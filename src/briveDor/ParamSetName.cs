/*
 * Names each parameter set that get and set commands address; values run from zero in declaration
 * order, so inserting a member shifts every later value.
 */
namespace briveDor
{
    public enum ParamSetName
    {
        DEFAULT,
        MODE,
        TRSERIAL,
        STSERIAL,
        PORTCONF,
        DOUBLETAP,
        MULTITAP,
        ASSIGNMENT,
        SIPNPUFF,
        MASSIGNMENT,
        LINKEDLR,
        DAC,
        FWVER,
        HWVER,
        MINUTES,
        NAME,
        VOLTAGE,
        BEEP,
        RAW,
        MAPPED,
        OUTPUT,
        SPEED,
        TETHER,
        FWU,
        FBR,
        FWB
    }
}
