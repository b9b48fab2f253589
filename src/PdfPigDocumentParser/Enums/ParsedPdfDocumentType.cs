/*
 * Thirty document types with implicit values counting up from 0 in declaration order.
 */
namespace PdfPigDocumentParser.Enums
{
    public enum ParsedPdfDocumentType
    {
        /// <summary>
        /// NotDetected is 0, the enum's default, so an unassigned value reads as NotDetected.
        /// </summary>
        NotDetected,
        ValtalinSaleDocument,
        KonceptInvoice,
        RalvibexInvoice,
        RivileInvoice,
        Jarltech,
        Newland,
        Evlavia,
        Also,
        Modus,
        Elicom,
        ValtalinPaysera,
        ValtalinWDiscount,
        Telia,
        UniversalMusic,
        WarnerMusic,
        Neste,
        Tele2,
        Lindstrom,
        ValtalinDocumentV2,
        Jungtis,
        VilniausSigma,
        Argus,
        Artlist,
        Grifs,
        AceLogistics,
        Canva,
        Envato,
        SvarosDesantas,
        /// <summary>
        /// TenisoPasaulis is 29; inserting a member anywhere but the end shifts the numbers of all
        /// members after it.
        /// </summary>
        TenisoPasaulis,
    }
}
