/*
 * Functions a channel can be given, with NONE as zero and so the default value.
 */
namespace briveDor
{
    public enum ChannelAssignment
    {
        NONE,
        FWD,
        REV,
        LEFT,
        RIGHT,
        MODE,
        PROP_FR,
        PROP_LR,
        SIPNPUFF,
        SAFETYSW,
        TTS
    }
}
