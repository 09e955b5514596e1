/*
 * Declares two enums of license types and license modules. Their explicit numbers tie each member
 * to a fixed integer, so reordering the members does not change their values.
 */
using System.IO.Compression;

namespace splg;

public enum GrouperLicenseType
{
    Interne_Lizenz = 0,
    ZH_Listenspital = 1,
    Kantonslizenz = 2,
    Kantonslizenz_Sammel = 3,
    Hplus_Lizenz = 4,
    Andere_Lizenz = 5,
    IT_Partner_Lizenz = 6,
    Entwicklerlizenz = 7
}

public enum GrouperLicenseModule
{
    Grouper_Akutsomatik = 0,
    Grouper_Rehabilitation = 1,
    Grouper_Psychiatrie = 2,
    Akutsomatik_LC_Basis = 3,
    Akutsomatik_LC_AVS = 4
}
