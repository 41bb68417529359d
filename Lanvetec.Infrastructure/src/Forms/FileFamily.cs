/*
 * Coarse file kinds, from OOXML, zip and legacy OLE to Unknown.
 */
namespace Lanvetec.Infrastructure.Forms;

public enum FileFamily
{
    OoxmlDocx,
    OoxmlXlsx,
    ZipOther,
    LegacyOle,
    Pdf,
    Image,
    Rtf,
    Text,
    Unknown,
}
