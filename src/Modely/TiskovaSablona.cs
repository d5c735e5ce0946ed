/*
 * Holds one print layout for a document type. It covers the layout style, colours as hex strings,
 * fonts and sizes, and whether and where the logo, stamp, QR payment code and bank details appear.
 * It also holds header and footer text, table styling and offsets for moving blocks on the page.
 * Most switches default to shown. The delivery-note clause text defaults to the constant
 * VychoziTextDodaciListADolozky. This class only stores the settings.
 */
namespace Účetní.Modely
{
    public class TiskovaSablona
    {
        public int Id { get; set; }
        public string Nazev { get; set; } = string.Empty;
            public string TypDokladu { get; set; } = string.Empty;
            public string StylRozvrzeni { get; set; } = "Moderni";
            /// <summary>
            /// Colours are kept as text in #RRGGBB form. This one defaults to #005A9E.
            /// </summary>
            public string HlavniBarvaHex { get; set; } = "#005A9E";
            public int VelikostPisma { get; set; } = 10;
            public bool ZobrazitLogo { get; set; } = true;
            public string PoziceLoga { get; set; } = "Vlevo";
            public int VelikostLoga { get; set; } = 120;
            public bool ZobrazitRazitko { get; set; } = true;
            public string RazitkoPozice { get; set; } = "PuvodniPozice";
            public bool ZobrazitQrPlatbu { get; set; } = true;
            public string PoziceQrKodu { get; set; } = "PodTabulkouVlevo";
            public int VelikostQrKodu { get; set; } = 110;
            public bool ZobrazitBankovniUdaje { get; set; } = true;
            /// <summary>
            /// Plain flag. Nothing in this class keeps it set on only one template per document
            /// type.
            /// </summary>
            public bool JeVychozi { get; set; }
            public bool ZobrazitPoznamku { get; set; } = true;
            public bool ZobrazitMnozstvi { get; set; } = true;
            public bool ZobrazitJednotkovouCenu { get; set; } = true;
            public bool ZobrazitDPH { get; set; } = true;
            public bool ZobrazitBezDPH { get; set; } = true;

            public string NadpisDokladu { get; set; } = string.Empty;
            public string? UvodniText { get; set; }
                /// <summary>
                /// Offsets for the logo, stamp, QR code and both address blocks. All default to 0,
                /// meaning no shift from the layout's own position.
                /// </summary>
                public int PosunLogaX { get; set; }
            public int PosunLogaY { get; set; }
            public int PosunRazitkaX { get; set; }
            public int PosunRazitkaY { get; set; }
            public int PosunQrX { get; set; }
            public int PosunQrY { get; set; }
            public int PosunAdresyFirmyX { get; set; }
            public int PosunAdresyFirmyY { get; set; }
            public int PosunAdresyProtistranyX { get; set; }
            public int PosunAdresyProtistranyY { get; set; }
            public int MezeraPredTabulkou { get; set; }

            public string RozvrzeniHlavicky { get; set; } = "KlasickeVedleSebe";
            public bool ZobrazitKontaktyDodavatele { get; set; } = true;
            public string StylPopiskuHodnot { get; set; } = "HodnotyTucne";
            public string PismoRodina { get; set; } = "Arial";
            public bool ZvyraznitCelkovouCastku { get; set; } = true;
            public bool ZebraRadkyTabulky { get; set; } = true;
            public string StylOhraniceniTabulky { get; set; } = "PouzeVodorovne";

                    /// <summary>
                    /// A const, so it is not a database column. It serves as the initial value of
                    /// TextDodaciListADolozky, which copies it into each new template.
                    /// </summary>
                    public const string VychoziTextDodaciListADolozky = "Tento doklad slouží zároveň jako dodací list a kupní smlouva. Odběratel potvrzuje převzetí zboží / služeb v bezvadném stavu.";
            // 🏷️ PATIČKA DOKUMENTU
            public string? TextPaticky { get; set; }
            public bool PatickaTucne { get; set; }
            public int VelikostPismaPaticky { get; set; } = 9;
            public string BarvaTextuPaticky { get; set; } = "#374151";
            public bool OddelovaciCaraNadPatickou { get; set; } = true;
            public bool ZobrazitRekapitulaciPlateb { get; set; } = true;
            public bool ZobrazitPotvrzeniPrevzeti { get; set; } = true;
            /// <summary>
            /// Starts as the constant text but is stored per template, so editing it does not
            /// change the constant or other templates.
            /// </summary>
            public string TextDodaciListADolozky { get; set; } = VychoziTextDodaciListADolozky;
            public bool ZobrazitPatickuVytiskl { get; set; } = true;
        
        public bool OddelitDodavateleAOdberateleRameckem { get; set; }

        public string StylHlavickyTabulky { get; set; } = "Vychozi";
        /// <summary>
        /// Unlike the other colours it has no default, so it is null unless set.
        /// </summary>
        public string? BarvaCelkemKUhrade { get; set; }
        public bool ZobrazitKonecnehoPrijemce { get; set; } = false;
        public bool ZobrazitDolozku { get; set; } = false;
        public bool RozsireneUdajeFaktury { get; set; } = false;
    }
}
