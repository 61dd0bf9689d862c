/*
 * Holds a fixed in-memory table of Turkey's provinces, each with its plate code and its district
 * names, and answers two membership questions against it. The table is built once when the class
 * is first used and is only read afterwards; no method here writes to it, and no call order is
 * required. Both lookups scan the table linearly with ordinal string comparison, so a match needs
 * the exact uppercase Turkish spelling stored here, dotted İ included. The province check looks
 * only at names. The province–district check first finds the province by name and then searches
 * only that province's own district list, because the same district name can appear under several
 * provinces.
 */
namespace Drabeno.LocalCore.Reference;

/// <summary>
/// Türkiye'nin 81 ilini ve her birinin ilçelerini statik olarak tutar.
///
/// Adlar Türkçe karakterlerle büyük harf olarak tutulur; karşılaştırma
/// ordinal (birebir) yapılır.
/// </summary>
public static class TurkeyProvinces
{
    /// <summary>
    /// Entries run in plate-code order from 1 to 81, so in this list the entry at index i has plate
    /// code i + 1, though neither method relies on that and both search by name. District names are
    /// unique only within a province: MERKEZ appears under many provinces, GÖLBAŞI under both
    /// ADIYAMAN and ANKARA, and YENİŞEHİR under BURSA, DİYARBAKIR and MERSİN, so a district is only
    /// ever checked together with its province. Names must keep the exact spelling used here,
    /// including digits and spaces as in the SAMSUN district 19 MAYIS, because the lookups compare
    /// them ordinally.
    /// </summary>
    public static readonly IReadOnlyList<Province> All = new List<Province>
    {
        new(PlateCode: 1, Name: "ADANA", Districts: new List<string>
        {
            "ALADAĞ", "CEYHAN", "ÇUKUROVA", "FEKE", "İMAMOĞLU", "KARAİSALI",
            "KARATAŞ", "KOZAN", "POZANTI", "SAİMBEYLİ", "SARIÇAM", "SEYHAN",
            "TUFANBEYLİ", "YUMURTALIK", "YÜREĞİR"
        }),
        new(PlateCode: 2, Name: "ADIYAMAN", Districts: new List<string>
        {
            "BESNİ", "ÇELİKHAN", "GERGER", "GÖLBAŞI", "KAHTA", "MERKEZ",
            "SAMSAT", "SİNCİK", "TUT"
        }),
        new(PlateCode: 3, Name: "AFYONKARAHİSAR", Districts: new List<string>
        {
            "BAŞMAKÇI", "BAYAT", "BOLVADİN", "ÇAY", "ÇOBANLAR", "DAZKIRI",
            "DİNAR", "EMİRDAĞ", "EVCİLER", "HOCALAR", "İHSANİYE", "İSCEHİSAR",
            "KIZILÖREN", "MERKEZ", "SANDIKLI", "SİNANPAŞA", "SULTANDAĞI", "ŞUHUT"
        }),
        new(PlateCode: 4, Name: "AĞRI", Districts: new List<string>
        {
            "DİYADİN", "DOĞUBAYAZIT", "ELEŞKİRT", "HAMUR", "MERKEZ", "PATNOS",
            "TAŞLIÇAY", "TUTAK"
        }),
        new(PlateCode: 5, Name: "AMASYA", Districts: new List<string>
        {
            "GÖYNÜCEK", "GÜMÜŞHACIKÖY", "HAMAMÖZÜ", "MERKEZ", "MERZİFON",
            "SULUOVA", "TAŞOVA"
        }),
        new(PlateCode: 6, Name: "ANKARA", Districts: new List<string>
        {
            "AKYURT", "ALTINDAĞ", "AYAŞ", "BALA", "BEYPAZARI", "ÇAMLIDERE",
            "ÇANKAYA", "ÇUBUK", "ELMADAĞ", "ETİMESGUT", "EVREN", "GÖLBAŞI",
            "GÜDÜL", "HAYMANA", "KAHRAMANKAZAN", "KALECİK", "KEÇİÖREN",
            "KIZILCAHAMAM", "MAMAK", "NALLIHAN", "POLATLI", "PURSAKLAR",
            "SİNCAN", "ŞEREFLİKOÇHİSAR", "YENİMAHALLE"
        }),
        new(PlateCode: 7, Name: "ANTALYA", Districts: new List<string>
        {
            "AKSEKİ", "AKSU", "ALANYA", "DEMRE", "DÖŞEMEALTI", "ELMALI",
            "FİNİKE", "GAZİPAŞA", "GÜNDOĞMUŞ", "İBRADI", "KAŞ", "KEMER",
            "KEPEZ", "KONYAALTI", "KORKUTELİ", "KUMLUCA", "MANAVGAT",
            "MURATPAŞA", "SERİK"
        }),
        new(PlateCode: 8, Name: "ARTVİN", Districts: new List<string>
        {
            "ARDANUÇ", "ARHAVİ", "BORÇKA", "HOPA", "KEMALPAŞA", "MERKEZ",
            "MURGUL", "ŞAVŞAT", "YUSUFELİ"
        }),
        new(PlateCode: 9, Name: "AYDIN", Districts: new List<string>
        {
            "BOZDOĞAN", "BUHARKENT", "ÇİNE", "DİDİM", "EFELER", "GERMENCİK",
            "İNCİRLİOVA", "KARACASU", "KARPUZLU", "KOÇARLI", "KÖŞK", "KUŞADASI",
            "KUYUCAK", "NAZİLLİ", "SÖKE", "SULTANHİSAR", "YENİPAZAR"
        }),
        new(PlateCode: 10, Name: "BALIKESİR", Districts: new List<string>
        {
            "ALTIEYLÜL", "AYVALIK", "BALYA", "BANDIRMA", "BİGADİÇ", "BURHANİYE",
            "DURSUNBEY", "EDREMİT", "ERDEK", "GÖMEÇ", "GÖNEN", "HAVRAN",
            "İVRİNDİ", "KARESİ", "KEPSUT", "MANYAS", "MARMARA", "SAVAŞTEPE",
            "SINDIRGI", "SUSURLUK"
        }),
        new(PlateCode: 11, Name: "BİLECİK", Districts: new List<string>
        {
            "BOZÜYÜK", "GÖLPAZARI", "İNHİSAR", "MERKEZ", "OSMANELİ",
            "PAZARYERİ", "SÖĞÜT", "YENİPAZAR"
        }),
        new(PlateCode: 12, Name: "BİNGÖL", Districts: new List<string>
        {
            "ADAKLI", "GENÇ", "KARLIOVA", "KİĞI", "MERKEZ", "SOLHAN",
            "YAYLADERE", "YEDİSU"
        }),
        new(PlateCode: 13, Name: "BİTLİS", Districts: new List<string>
        {
            "ADİLCEVAZ", "AHLAT", "GÜROYMAK", "HİZAN", "MERKEZ", "MUTKİ", "TATVAN"
        }),
        new(PlateCode: 14, Name: "BOLU", Districts: new List<string>
        {
            "DÖRTDİVAN", "GEREDE", "GÖYNÜK", "KIBRISCIK", "MENGEN", "MERKEZ",
            "MUDURNU", "SEBEN", "YENİÇAĞA"
        }),
        new(PlateCode: 15, Name: "BURDUR", Districts: new List<string>
        {
            "AĞLASUN", "ALTINYAYLA", "BUCAK", "ÇAVDIR", "ÇELTİKÇİ", "GÖLHİSAR",
            "KARAMANLI", "KEMER", "MERKEZ", "TEFENNİ", "YEŞİLOVA"
        }),
        new(PlateCode: 16, Name: "BURSA", Districts: new List<string>
        {
            "BÜYÜKORHAN", "GEMLİK", "GÜRSU", "HARMANCIK", "İNEGÖL", "İZNİK",
            "KARACABEY", "KELES", "KESTEL", "MUDANYA", "MUSTAFAKEMALPAŞA",
            "NİLÜFER", "ORHANELİ", "ORHANGAZİ", "OSMANGAZİ", "YENİŞEHİR",
            "YILDIRIM"
        }),
        new(PlateCode: 17, Name: "ÇANAKKALE", Districts: new List<string>
        {
            "AYVACIK", "BAYRAMİÇ", "BİGA", "BOZCAADA", "ÇAN", "ECEABAT",
            "EZİNE", "GELİBOLU", "GÖKÇEADA", "LAPSEKİ", "MERKEZ", "YENİCE"
        }),
        new(PlateCode: 18, Name: "ÇANKIRI", Districts: new List<string>
        {
            "ATKARACALAR", "BAYRAMÖREN", "ÇERKEŞ", "ELDİVAN", "ILGAZ",
            "KIZILIRMAK", "KORGUN", "KURŞUNLU", "MERKEZ", "ORTA", "ŞABANÖZÜ",
            "YAPRAKLI"
        }),
        new(PlateCode: 19, Name: "ÇORUM", Districts: new List<string>
        {
            "ALACA", "BAYAT", "BOĞAZKALE", "DODURGA", "İSKİLİP", "KARGI",
            "LAÇİN", "MECİTÖZÜ", "MERKEZ", "OĞUZLAR", "ORTAKÖY", "OSMANCIK",
            "SUNGURLU", "UĞURLUDAĞ"
        }),
        new(PlateCode: 20, Name: "DENİZLİ", Districts: new List<string>
        {
            "ACIPAYAM", "BABADAĞ", "BAKLAN", "BEKİLLİ", "BEYAĞAÇ", "BOZKURT",
            "BULDAN", "ÇAL", "ÇAMELİ", "ÇARDAK", "ÇİVRİL", "GÜNEY", "HONAZ",
            "KALE", "MERKEZEFENDİ", "PAMUKKALE", "SARAYKÖY", "SERİNHİSAR",
            "TAVAS"
        }),
        new(PlateCode: 21, Name: "DİYARBAKIR", Districts: new List<string>
        {
            "BAĞLAR", "BİSMİL", "ÇERMİK", "ÇINAR", "ÇÜNGÜŞ", "DİCLE", "EĞİL",
            "ERGANİ", "HANİ", "HAZRO", "KAYAPINAR", "KOCAKÖY", "KULP", "LİCE",
            "SİLVAN", "SUR", "YENİŞEHİR"
        }),
        new(PlateCode: 22, Name: "EDİRNE", Districts: new List<string>
        {
            "ENEZ", "HAVSA", "İPSALA", "KEŞAN", "LALAPAŞA", "MERİÇ", "MERKEZ",
            "SÜLOĞLU", "UZUNKÖPRÜ"
        }),
        new(PlateCode: 23, Name: "ELAZIĞ", Districts: new List<string>
        {
            "AĞIN", "ALACAKAYA", "ARICAK", "BASKİL", "KARAKOÇAN", "KEBAN",
            "KOVANCILAR", "MADEN", "MERKEZ", "PALU", "SİVRİCE"
        }),
        new(PlateCode: 24, Name: "ERZİNCAN", Districts: new List<string>
        {
            "ÇAYIRLI", "İLİÇ", "KEMAH", "KEMALİYE", "MERKEZ", "OTLUKBELİ",
            "REFAHİYE", "TERCAN", "ÜZÜMLÜ"
        }),
        new(PlateCode: 25, Name: "ERZURUM", Districts: new List<string>
        {
            "AŞKALE", "AZİZİYE", "ÇAT", "HINIS", "HORASAN", "İSPİR",
            "KARAÇOBAN", "KARAYAZI", "KÖPRÜKÖY", "NARMAN", "OLTU", "OLUR",
            "PALANDÖKEN", "PASİNLER", "PAZARYOLU", "ŞENKAYA", "TEKMAN",
            "TORTUM", "UZUNDERE", "YAKUTİYE"
        }),
        new(PlateCode: 26, Name: "ESKİŞEHİR", Districts: new List<string>
        {
            "ALPU", "BEYLİKOVA", "ÇİFTELER", "GÜNYÜZÜ", "HAN", "İNÖNÜ",
            "MAHMUDİYE", "MİHALGAZİ", "MİHALIÇÇIK", "ODUNPAZARI", "SARICAKAYA",
            "SEYİTGAZİ", "SİVRİHİSAR", "TEPEBAŞI"
        }),
        new(PlateCode: 27, Name: "GAZİANTEP", Districts: new List<string>
        {
            "ARABAN", "İSLAHİYE", "KARKAMIŞ", "NİZİP", "NURDAĞI", "OĞUZELİ",
            "ŞAHİNBEY", "ŞEHİTKAMİL", "YAVUZELİ"
        }),
        new(PlateCode: 28, Name: "GİRESUN", Districts: new List<string>
        {
            "ALUCRA", "BULANCAK", "ÇAMOLUK", "ÇANAKÇI", "DERELİ", "DOĞANKENT",
            "ESPİYE", "EYNESİL", "GÖRELE", "GÜCE", "KEŞAP", "MERKEZ", "PİRAZİZ",
            "ŞEBİNKARAHİSAR", "TİREBOLU", "YAĞLIDERE"
        }),
        new(PlateCode: 29, Name: "GÜMÜŞHANE", Districts: new List<string>
        {
            "KELKİT", "KÖSE", "KÜRTÜN", "MERKEZ", "ŞİRAN", "TORUL"
        }),
        new(PlateCode: 30, Name: "HAKKARİ", Districts: new List<string>
        {
            "ÇUKURCA", "DERECİK", "MERKEZ", "ŞEMDİNLİ", "YÜKSEKOVA"
        }),
        new(PlateCode: 31, Name: "HATAY", Districts: new List<string>
        {
            "ALTINÖZÜ", "ANTAKYA", "ARSUZ", "BELEN", "DEFNE", "DÖRTYOL", "ERZİN",
            "HASSA", "İSKENDERUN", "KIRIKHAN", "KUMLU", "PAYAS", "REYHANLI",
            "SAMANDAĞ", "YAYLADAĞI"
        }),
        new(PlateCode: 32, Name: "ISPARTA", Districts: new List<string>
        {
            "AKSU", "ATABEY", "EĞİRDİR", "GELENDOST", "GÖNEN", "KEÇİBORLU",
            "MERKEZ", "SENİRKENT", "SÜTÇÜLER", "ŞARKİKARAAĞAÇ", "ULUBORLU",
            "YALVAÇ", "YENİŞARBADEMLİ"
        }),
        new(PlateCode: 33, Name: "MERSİN", Districts: new List<string>
        {
            "AKDENİZ", "ANAMUR", "AYDINCIK", "BOZYAZI", "ÇAMLIYAYLA", "ERDEMLİ",
            "GÜLNAR", "MEZİTLİ", "MUT", "SİLİFKE", "TARSUS", "TOROSLAR",
            "YENİŞEHİR"
        }),
        new(PlateCode: 34, Name: "İSTANBUL", Districts: new List<string>
        {
            "ADALAR", "ARNAVUTKÖY", "ATAŞEHİR", "AVCILAR", "BAĞCILAR",
            "BAHÇELİEVLER", "BAKIRKÖY", "BAŞAKŞEHİR", "BAYRAMPAŞA", "BEŞİKTAŞ",
            "BEYKOZ", "BEYLİKDÜZÜ", "BEYOĞLU", "BÜYÜKÇEKMECE", "ÇATALCA",
            "ÇEKMEKÖY", "ESENLER", "ESENYURT", "EYÜPSULTAN", "FATİH",
            "GAZİOSMANPAŞA", "GÜNGÖREN", "KADIKÖY", "KAĞITHANE", "KARTAL",
            "KÜÇÜKÇEKMECE", "MALTEPE", "PENDİK", "SANCAKTEPE", "SARIYER",
            "SİLİVRİ", "SULTANBEYLİ", "SULTANGAZİ", "ŞİLE", "ŞİŞLİ", "TUZLA",
            "ÜMRANİYE", "ÜSKÜDAR", "ZEYTİNBURNU"
        }),
        new(PlateCode: 35, Name: "İZMİR", Districts: new List<string>
        {
            "ALİAĞA", "BALÇOVA", "BAYINDIR", "BAYRAKLI", "BERGAMA", "BEYDAĞ",
            "BORNOVA", "BUCA", "ÇEŞME", "ÇİĞLİ", "DİKİLİ", "FOÇA", "GAZİEMİR",
            "GÜZELBAHÇE", "KARABAĞLAR", "KARABURUN", "KARŞIYAKA", "KEMALPAŞA",
            "KINIK", "KİRAZ", "KONAK", "MENDERES", "MENEMEN", "NARLIDERE",
            "ÖDEMİŞ", "SEFERİHİSAR", "SELÇUK", "TİRE", "TORBALI", "URLA"
        }),
        new(PlateCode: 36, Name: "KARS", Districts: new List<string>
        {
            "AKYAKA", "ARPAÇAY", "DİGOR", "KAĞIZMAN", "MERKEZ", "SARIKAMIŞ",
            "SELİM", "SUSUZ"
        }),
        new(PlateCode: 37, Name: "KASTAMONU", Districts: new List<string>
        {
            "ABANA", "AĞLI", "ARAÇ", "AZDAVAY", "BOZKURT", "CİDE", "ÇATALZEYTİN",
            "DADAY", "DEVREKANİ", "DOĞANYURT", "HANÖNÜ", "İHSANGAZİ", "İNEBOLU",
            "KÜRE", "MERKEZ", "PINARBAŞI", "SEYDİLER", "ŞENPAZAR", "TAŞKÖPRÜ",
            "TOSYA"
        }),
        new(PlateCode: 38, Name: "KAYSERİ", Districts: new List<string>
        {
            "AKKIŞLA", "BÜNYAN", "DEVELİ", "FELAHİYE", "HACILAR", "İNCESU",
            "KOCASİNAN", "MELİKGAZİ", "ÖZVATAN", "PINARBAŞI", "SARIOĞLAN",
            "SARIZ", "TALAS", "TOMARZA", "YAHYALI", "YEŞİLHİSAR"
        }),
        new(PlateCode: 39, Name: "KIRKLARELİ", Districts: new List<string>
        {
            "BABAESKİ", "DEMİRKÖY", "KOFÇAZ", "LÜLEBURGAZ", "MERKEZ",
            "PEHLİVANKÖY", "PINARHİSAR", "VİZE"
        }),
        new(PlateCode: 40, Name: "KIRŞEHİR", Districts: new List<string>
        {
            "AKÇAKENT", "AKPINAR", "BOZTEPE", "ÇİÇEKDAĞI", "KAMAN", "MERKEZ",
            "MUCUR"
        }),
        new(PlateCode: 41, Name: "KOCAELİ", Districts: new List<string>
        {
            "BAŞİSKELE", "ÇAYIROVA", "DARICA", "DERİNCE", "DİLOVASI", "GEBZE",
            "GÖLCÜK", "İZMİT", "KANDIRA", "KARAMÜRSEL", "KARTEPE", "KÖRFEZ"
        }),
        new(PlateCode: 42, Name: "KONYA", Districts: new List<string>
        {
            "AHIRLI", "AKÖREN", "AKŞEHİR", "ALTINEKİN", "BEYŞEHİR", "BOZKIR",
            "CİHANBEYLİ", "ÇELTİK", "ÇUMRA", "DERBENT", "DEREBUCAK",
            "DOĞANHİSAR", "EMİRGAZİ", "EREĞLİ", "GÜNEYSINIR", "HADİM",
            "HALKAPINAR", "HÜYÜK", "ILGIN", "KADINHANI", "KARAPINAR",
            "KARATAY", "KULU", "MERAM", "SARAYÖNÜ", "SELÇUKLU", "SEYDİŞEHİR",
            "TAŞKENT", "TUZLUKÇU", "YALIHÜYÜK", "YUNAK"
        }),
        new(PlateCode: 43, Name: "KÜTAHYA", Districts: new List<string>
        {
            "ALTINTAŞ", "ASLANAPA", "ÇAVDARHİSAR", "DOMANİÇ", "DUMLUPINAR",
            "EMET", "GEDİZ", "HİSARCIK", "MERKEZ", "PAZARLAR", "SİMAV",
            "ŞAPHANE", "TAVŞANLI"
        }),
        new(PlateCode: 44, Name: "MALATYA", Districts: new List<string>
        {
            "AKÇADAĞ", "ARAPGİR", "ARGUVAN", "BATTALGAZİ", "DARENDE",
            "DOĞANŞEHİR", "DOĞANYOL", "HEKİMHAN", "KALE", "KULUNCAK", "PÜTÜRGE",
            "YAZIHAN", "YEŞİLYURT"
        }),
        new(PlateCode: 45, Name: "MANİSA", Districts: new List<string>
        {
            "AHMETLİ", "AKHİSAR", "ALAŞEHİR", "DEMİRCİ", "GÖLMARMARA", "GÖRDES",
            "KIRKAĞAÇ", "KÖPRÜBAŞI", "KULA", "SALİHLİ", "SARIGÖL", "SARUHANLI",
            "SELENDİ", "SOMA", "ŞEHZADELER", "TURGUTLU", "YUNUSEMRE"
        }),
        new(PlateCode: 46, Name: "KAHRAMANMARAŞ", Districts: new List<string>
        {
            "AFŞİN", "ANDIRIN", "ÇAĞLAYANCERİT", "DULKADİROĞLU", "EKİNÖZÜ",
            "ELBİSTAN", "GÖKSUN", "NURHAK", "ONİKİŞUBAT", "PAZARCIK", "TÜRKOĞLU"
        }),
        new(PlateCode: 47, Name: "MARDİN", Districts: new List<string>
        {
            "ARTUKLU", "DARGEÇİT", "DERİK", "KIZILTEPE", "MAZIDAĞI", "MİDYAT",
            "NUSAYBİN", "ÖMERLİ", "SAVUR", "YEŞİLLİ"
        }),
        new(PlateCode: 48, Name: "MUĞLA", Districts: new List<string>
        {
            "BODRUM", "DALAMAN", "DATÇA", "FETHİYE", "KAVAKLIDERE", "KÖYCEĞİZ",
            "MARMARİS", "MENTEŞE", "MİLAS", "ORTACA", "SEYDİKEMER", "ULA",
            "YATAĞAN"
        }),
        new(PlateCode: 49, Name: "MUŞ", Districts: new List<string>
        {
            "BULANIK", "HASKÖY", "KORKUT", "MALAZGİRT", "MERKEZ", "VARTO"
        }),
        new(PlateCode: 50, Name: "NEVŞEHİR", Districts: new List<string>
        {
            "ACIGÖL", "AVANOS", "DERİNKUYU", "GÜLŞEHİR", "HACIBEKTAŞ", "KOZAKLI",
            "MERKEZ", "ÜRGÜP"
        }),
        new(PlateCode: 51, Name: "NİĞDE", Districts: new List<string>
        {
            "ALTUNHİSAR", "BOR", "ÇAMARDI", "ÇİFTLİK", "MERKEZ", "ULUKIŞLA"
        }),
        new(PlateCode: 52, Name: "ORDU", Districts: new List<string>
        {
            "AKKUŞ", "ALTINORDU", "AYBASTI", "ÇAMAŞ", "ÇATALPINAR", "ÇAYBAŞI",
            "FATSA", "GÖLKÖY", "GÜLYALI", "GÜRGENTEPE", "İKİZCE", "KABADÜZ",
            "KABATAŞ", "KORGAN", "KUMRU", "MESUDİYE", "PERŞEMBE", "ULUBEY", "ÜNYE"
        }),
        new(PlateCode: 53, Name: "RİZE", Districts: new List<string>
        {
            "ARDEŞEN", "ÇAMLIHEMŞİN", "ÇAYELİ", "DEREPAZARI", "FINDIKLI",
            "GÜNEYSU", "HEMŞİN", "İKİZDERE", "İYİDERE", "KALKANDERE", "MERKEZ",
            "PAZAR"
        }),
        new(PlateCode: 54, Name: "SAKARYA", Districts: new List<string>
        {
            "ADAPAZARI", "AKYAZI", "ARİFİYE", "ERENLER", "FERİZLİ", "GEYVE",
            "HENDEK", "KARAPÜRÇEK", "KARASU", "KAYNARCA", "KOCAALİ", "PAMUKOVA",
            "SAPANCA", "SERDİVAN", "SÖĞÜTLÜ", "TARAKLI"
        }),
        new(PlateCode: 55, Name: "SAMSUN", Districts: new List<string>
        {
            "19 MAYIS", "ALAÇAM", "ASARCIK", "ATAKUM", "AYVACIK", "BAFRA",
            "CANİK", "ÇARŞAMBA", "HAVZA", "İLKADIM", "KAVAK", "LADİK",
            "SALIPAZARI", "TEKKEKÖY", "TERME", "VEZİRKÖPRÜ", "YAKAKENT"
        }),
        new(PlateCode: 56, Name: "SİİRT", Districts: new List<string>
        {
            "BAYKAN", "ERUH", "KURTALAN", "MERKEZ", "PERVARİ", "ŞİRVAN", "TİLLO"
        }),
        new(PlateCode: 57, Name: "SİNOP", Districts: new List<string>
        {
            "AYANCIK", "BOYABAT", "DİKMEN", "DURAĞAN", "ERFELEK", "GERZE",
            "MERKEZ", "SARAYDÜZÜ", "TÜRKELİ"
        }),
        new(PlateCode: 58, Name: "SİVAS", Districts: new List<string>
        {
            "AKINCILAR", "ALTINYAYLA", "DİVRİĞİ", "DOĞANŞAR", "GEMEREK",
            "GÖLOVA", "GÜRÜN", "HAFİK", "İMRANLI", "KANGAL", "KOYULHİSAR",
            "MERKEZ", "SUŞEHRİ", "ŞARKIŞLA", "ULAŞ", "YILDIZELİ", "ZARA"
        }),
        new(PlateCode: 59, Name: "TEKİRDAĞ", Districts: new List<string>
        {
            "ÇERKEZKÖY", "ÇORLU", "ERGENE", "HAYRABOLU", "KAPAKLI", "MALKARA",
            "MARMARAEREĞLİSİ", "MURATLI", "SARAY", "SÜLEYMANPAŞA", "ŞARKÖY"
        }),
        new(PlateCode: 60, Name: "TOKAT", Districts: new List<string>
        {
            "ALMUS", "ARTOVA", "BAŞÇİFTLİK", "ERBAA", "MERKEZ", "NİKSAR",
            "PAZAR", "REŞADİYE", "SULUSARAY", "TURHAL", "YEŞİLYURT", "ZİLE"
        }),
        new(PlateCode: 61, Name: "TRABZON", Districts: new List<string>
        {
            "AKÇAABAT", "ARAKLI", "ARSİN", "BEŞİKDÜZÜ", "ÇARŞIBAŞI", "ÇAYKARA",
            "DERNEKPAZARI", "DÜZKÖY", "HAYRAT", "KÖPRÜBAŞI", "MAÇKA", "OF",
            "ORTAHİSAR", "SÜRMENE", "ŞALPAZARI", "TONYA", "VAKFIKEBİR", "YOMRA"
        }),
        new(PlateCode: 62, Name: "TUNCELİ", Districts: new List<string>
        {
            "ÇEMİŞGEZEK", "HOZAT", "MAZGİRT", "MERKEZ", "NAZIMİYE", "OVACIK",
            "PERTEK", "PÜLÜMÜR"
        }),
        new(PlateCode: 63, Name: "ŞANLIURFA", Districts: new List<string>
        {
            "AKÇAKALE", "BİRECİK", "BOZOVA", "CEYLANPINAR", "EYYÜBİYE",
            "HALFETİ", "HALİLİYE", "HARRAN", "HİLVAN", "KARAKÖPRÜ", "SİVEREK",
            "SURUÇ", "VİRANŞEHİR"
        }),
        new(PlateCode: 64, Name: "UŞAK", Districts: new List<string>
        {
            "BANAZ", "EŞME", "KARAHALLI", "MERKEZ", "SİVASLI", "ULUBEY"
        }),
        new(PlateCode: 65, Name: "VAN", Districts: new List<string>
        {
            "BAHÇESARAY", "BAŞKALE", "ÇALDIRAN", "ÇATAK", "EDREMİT", "ERCİŞ",
            "GEVAŞ", "GÜRPINAR", "İPEKYOLU", "MURADİYE", "ÖZALP", "SARAY",
            "TUŞBA"
        }),
        new(PlateCode: 66, Name: "YOZGAT", Districts: new List<string>
        {
            "AKDAĞMADENİ", "AYDINCIK", "BOĞAZLIYAN", "ÇANDIR", "ÇAYIRALAN",
            "ÇEKEREK", "KADIŞEHRİ", "MERKEZ", "SARAYKENT", "SARIKAYA", "SORGUN",
            "ŞEFAATLİ", "YENİFAKILI", "YERKÖY"
        }),
        new(PlateCode: 67, Name: "ZONGULDAK", Districts: new List<string>
        {
            "ALAPLI", "ÇAYCUMA", "DEVREK", "EREĞLİ", "GÖKÇEBEY", "KİLİMLİ",
            "KOZLU", "MERKEZ"
        }),
        new(PlateCode: 68, Name: "AKSARAY", Districts: new List<string>
        {
            "AĞAÇÖREN", "ESKİL", "GÜLAĞAÇ", "GÜZELYURT", "MERKEZ", "ORTAKÖY",
            "SARIYAHŞİ", "SULTANHANI"
        }),
        new(PlateCode: 69, Name: "BAYBURT", Districts: new List<string>
        {
            "AYDINTEPE", "DEMİRÖZÜ", "MERKEZ"
        }),
        new(PlateCode: 70, Name: "KARAMAN", Districts: new List<string>
        {
            "AYRANCI", "BAŞYAYLA", "ERMENEK", "KAZIMKARABEKİR", "MERKEZ",
            "SARIVELİLER"
        }),
        new(PlateCode: 71, Name: "KIRIKKALE", Districts: new List<string>
        {
            "BAHŞİLİ", "BALIŞEYH", "ÇELEBİ", "DELİCE", "KARAKEÇİLİ", "KESKİN",
            "MERKEZ", "SULAKYURT", "YAHŞİHAN"
        }),
        new(PlateCode: 72, Name: "BATMAN", Districts: new List<string>
        {
            "BEŞİRİ", "GERCÜŞ", "HASANKEYF", "KOZLUK", "MERKEZ", "SASON"
        }),
        new(PlateCode: 73, Name: "ŞIRNAK", Districts: new List<string>
        {
            "BEYTÜŞŞEBAP", "CİZRE", "GÜÇLÜKONAK", "İDİL", "MERKEZ", "SİLOPİ",
            "ULUDERE"
        }),
        new(PlateCode: 74, Name: "BARTIN", Districts: new List<string>
        {
            "AMASRA", "KURUCAŞİLE", "MERKEZ", "ULUS"
        }),
        new(PlateCode: 75, Name: "ARDAHAN", Districts: new List<string>
        {
            "ÇILDIR", "DAMAL", "GÖLE", "HANAK", "MERKEZ", "POSOF"
        }),
        new(PlateCode: 76, Name: "IĞDIR", Districts: new List<string>
        {
            "ARALIK", "KARAKOYUNLU", "MERKEZ", "TUZLUCA"
        }),
        new(PlateCode: 77, Name: "YALOVA", Districts: new List<string>
        {
            "ALTINOVA", "ARMUTLU", "ÇINARCIK", "ÇİFTLİKKÖY", "MERKEZ", "TERMAL"
        }),
        new(PlateCode: 78, Name: "KARABÜK", Districts: new List<string>
        {
            "EFLANİ", "ESKİPAZAR", "MERKEZ", "OVACIK", "SAFRANBOLU", "YENİCE"
        }),
        new(PlateCode: 79, Name: "KİLİS", Districts: new List<string>
        {
            "ELBEYLİ", "MERKEZ", "MUSABEYLİ", "POLATELİ"
        }),
        new(PlateCode: 80, Name: "OSMANİYE", Districts: new List<string>
        {
            "BAHÇE", "DÜZİÇİ", "HASANBEYLİ", "KADİRLİ", "MERKEZ", "SUMBAS",
            "TOPRAKKALE"
        }),
        new(PlateCode: 81, Name: "DÜZCE", Districts: new List<string>
        {
            "AKÇAKOCA", "CUMAYERİ", "ÇİLİMLİ", "GÖLYAKA", "GÜMÜŞOVA", "KAYNAŞLI",
            "MERKEZ", "YIĞILCA"
        })
    };

    /// <summary>
    /// Verilen il adı listede var mı?
    /// </summary>
    public static bool IsValidProvince(string name) =>
        All.Any(p => string.Equals(p.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// İl ve ilçe çifti geçerli mi?
    /// </summary>
    public static bool IsValidProvinceDistrict(string province, string district)
    {
        var p = All.FirstOrDefault(p => string.Equals(p.Name, province, StringComparison.Ordinal));
        // A null, empty or unknown province name leaves p null, and the pair is rejected without
        // looking at the district at all. So a real district such as ÇANKAYA is still invalid when
        // it is paired with a misspelled province name.
        if (p is null) return false;
        // Only the matched province's own list is searched, so the answer depends on the pair.
        // ANKARA with GÖLBAŞI is true and ADIYAMAN with GÖLBAŞI is also true, but ADIYAMAN with
        // ÇANKAYA is false because ÇANKAYA is listed only under ANKARA. A null or empty district
        // never equals a stored name, so it gives false. Each call scans up to 81 provinces and
        // then one district list, which at most is İSTANBUL's 39 names.
        return p.Districts.Any(d => string.Equals(d, district, StringComparison.Ordinal));
    }

    /// <summary>
    /// A positional record whose Name and Districts hold the spellings that the lookups match
    /// ordinally. PlateCode is stored alongside them but neither lookup uses it. Record equality
    /// compares Districts by reference, because IReadOnlyList has no value equality. So two
    /// Province values with the same code and name but separately built district lists are not
    /// equal.
    /// </summary>
    public sealed record Province(int PlateCode, string Name, IReadOnlyList<string> Districts);
}
