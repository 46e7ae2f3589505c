/*
 * Supported UI languages named by two-letter codes, each with a resource key and a description in
 * its own language.
 */
using System.ComponentModel;
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.Enums;

public enum ApplicationLanguage
{
    [ResourceKey("LNG_ENGLISH")]
    [Description("English")]
    en,

    [ResourceKey("LNG_FRENCH")]
    [Description("Français")]
    fr,

    [ResourceKey("LNG_SPANISH")]
    [Description("Español")]
    es
}
