/*
 * Defines the data shapes exchanged with a reporting service: fixed string code sets, order and
 * payment classes, ticket transaction classes and response classes, all plain public members that
 * Newtonsoft.Json can serialize or fill. The order and ticket classes take timestamps as
 * "yyyy-MM-dd HH:mm:ss" text, keep them as DateTime, and emit them in the round-trip "o" format.
 * Constructors and field initializers pre-create nested objects and lists, so callers can fill
 * them without null checks.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FruitSync
{
    /// <summary>
    /// Each code class holds static strings whose value equals the field name. They are plain
    /// static fields, not const or readonly, so code can reassign them at run time.
    /// </summary>
    public static class ntakmennyisegEgysegtype
    {
        public static string DARAB = "DARAB";
        public static string EGYSEG = "EGYSEG";
        public static string LITER = "LITER";
        public static string KILOGRAMM = "KILOGRAMM";
    }
    public static class ntakosszesitettIndoklasatype
    {
        public static string UZEMSZUNET_ARAMSZOLGALTATAS_TERVEZETT_KIMARADASA_MIATT = "UZEMSZUNET_ARAMSZOLGALTATAS_TERVEZETT_KIMARADASA_MIATT";
        public static string UZEMSZUNET_INTERNETSZOLGALTATAS_TERVEZETT_KIMARADASA_MIATT = "UZEMSZUNET_INTERNETSZOLGALTATAS_TERVEZETT_KIMARADASA_MIATT";
        public static string UZEMZAVAR_ARAMSZOLGALTATAS_ATMENETI_KIMARADASA_MIATT = "UZEMZAVAR_ARAMSZOLGALTATAS_ATMENETI_KIMARADASA_MIATT";
        public static string UZEMZAVAR_TERMESZETI_KATASZTROFA_MIATT = "UZEMZAVAR_TERMESZETI_KATASZTROFA_MIATT";
    }
    /// <summary>
    /// Code values for afaKategoria on order items and sold tickets.
    /// </summary>
    public static class ntakafaKategoriatype
    {
        public static string A_5 = "A_5";
        public static string B_18 = "B_18";
        public static string C_27 = "C_27";
        public static string D_AJT = "D_AJT";
        public static string E_0 = "E_0";
    }
    public static class ntakrendelesBesorolasatipus
    {
        public static string NORMAL = "NORMAL";
        public static string SZTORNO = "SZTORNO";
    }
    /// <summary>
    /// Code values meant for fizetesiModoktype.fizetesiMod.
    /// </summary>
    public static class ntakfizetesiModtipus
    {
        public static string KESZPENZHUF = "KESZPENZHUF";
        public static string BANKKARTYA = "BANKKARTYA";
        public static string VOUCHER = "VOUCHER";
        public static string EGYEB = "EGYEB";
        public static string KESZPENZEUR = "KESZPENZEUR";
        public static string SZEPKARTYA = "SZEPKARTYA";
        public static string ATUTALAS = "ATUTALAS";
        public static string SZOBAHITEL = "SZOBAHITEL";
        public static string KEREKITES = "KEREKITES";
    }
    /// <summary>
    /// Pairs a main category (fokat) with a subcategory (alkat); the constructor stores both values
    /// unchecked, nulls included.
    /// </summary>
    public class ntakkategoria
    {
        public string fokat;
        public string alkat;
        public ntakkategoria(string fokat, string alkat)
        {
            this.fokat = fokat;
            this.alkat = alkat;
        }
    }
    public class ntakvalasz
    {
        public Boolean success { get; set; }
    }
    /// <summary>
    /// Response shape for a ticket submission; data carries the transaction identifier when the
    /// service returns one.
    /// </summary>
    public class ntakvalaszjegy
    {
        public Boolean success { get; set; }
        public string message { get; set; }
        public ntakvalaszjegydata data { get; set; }
    }
    public class ntakvalaszjegydata
    {
        public string tranzakcioAzonosito { get; set; }
    }
    /// <summary>
    /// Per-item row that carries an order id, a menu id and two prices alongside the same naming,
    /// category, VAT and quantity values as rendelesTetelektype.
    /// </summary>
    public class ntakmenu
    {
        public long rendelesid { get; set; }
        public long menu_id { get; set; }
        public double eredetidarab { get; set; }
        public double termek_ar { get; set; }
        public double eladasi_ar { get; set; }
        public string fokategoria { get; set; }
        public string alkategoria { get; set; }
        public string afaKategoria { get; set; }
        public string megnevezes { get; set; }
        public double mennyiseg { get; set; }
        public string mennyisegiEgyseg { get; set; }
    }
    /// <summary>
    /// The constructor creates order up front, so callers can set order fields straight away.
    /// </summary>
    public class ntakszamla
    {
        public int providerID { get; set; }
        public ntakszamlaorder order { get; set; }

        public ntakszamla()
        {
            order = new ntakszamlaorder();
        }
    }
    public class ntakszamlaorder
    {
        /// <summary>
        /// These private backing fields are not serialized; only the string properties that wrap
        /// them appear in JSON.
        /// </summary>
        DateTime rendelesKezdetee;
        DateTime rendelesVegee;

        public ntakszamlaorder()
        {
            fizetesiInformaciok = new fizetesiInformacioktype();
        }
        public string rendelesBesorolasa { get; set; }
        public string orderUID { get; set; }
        public string targynap { get; set; }
        /// <summary>
        /// The setter accepts only the exact form "yyyy-MM-dd HH:mm:ss" and throws FormatException
        /// otherwise. The getter writes the stored value with "o", so a 14:30:00 input reads back
        /// as "...T14:30:00.0000000" with no offset, since the parsed Kind is Unspecified. Reading
        /// before any set returns the default DateTime in that format.
        /// </summary>
        public string rendelesKezdete
        {
            get
            {
                return rendelesKezdetee.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                rendelesKezdetee = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// The same parse and format rules as rendelesKezdete apply; nothing checks
        /// that the end falls after the start.
        /// </summary>
        public string rendelesVege
        {
            get
            {
                return rendelesVegee.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                rendelesVegee = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        public Boolean helybenFogyasztott { get; set; }
        public Boolean osszesitett { get; set; }
        public string osszesitettIndoklasa { get; set; }
        public fizetesiInformacioktype fizetesiInformaciok { get; set; }
        /// <summary>
        /// A public field rather than a property, which Json.NET still serializes. It starts empty,
        /// so items can be added directly.
        /// </summary>
        public List<rendelesTetelektype> rendelesTetelek = new List<rendelesTetelektype>();
    }
    public class fizetesiInformacioktype
    {
        /// <summary>
        /// Amounts are whole forints. Nothing compares this total with the sum of the
        /// fizetettOsszegHUF entries.
        /// </summary>
        public int rendelesVegosszegeHUF { get; set; }
        public List<fizetesiModoktype> fizetesiModok = new List<fizetesiModoktype>();
    }
    public class fizetesiModoktype
    {
        public string fizetesiMod { get; set; }
        public int fizetettOsszegHUF { get; set; }
    }
    public class rendelesTetelektype
    {
        public string megnevezes { get; set; }
        public string fokategoria { get; set; }
        public string alkategoria { get; set; }
        public string afaKategoria { get; set; }
        public double bruttoEgysegar { get; set; }
        public string mennyisegiEgyseg { get; set; }
        public double mennyiseg { get; set; }
        public double tetelszam { get; set; }
    }
    /// <summary>
    /// kesz starts at 0 from the constructor; every other member keeps its type default until it is
    /// set.
    /// </summary>
    public class borravalolistatype
    {
        public borravalolistatype()
        {
            kesz = 0;
        }
        public double borravalo_osszeg { get; set; }
        public long penznem { get; set; }
        public int kesz {get; set; }
        public double arfolyam { get; set; }
        public string adoparos1 { get; set; }
        public string adoparos2 { get; set; }
        public string ntakparos { get; set; }
    }
    /// <summary>
    /// Wrapper that pairs a provider id with a single ticket transaction.
    /// </summary>
    public class ntakjegyfulltype
    {
        public int providerID { get; set; }
        public ntakjegytype transaction { get; set; }
    }
    public class ntakjegytype
    {
        DateTime tranzakcioIdopontjaa;

        /// <summary>
        /// Starts with the literal defaults "AUTO" for the transaction id and "HELYSZINI" for the
        /// sales channel. Callers overwrite them when other values apply.
        /// </summary>
        public ntakjegytype()
        {
            tranzakcioAzonosito = "AUTO";
            ertekesitesiCsatorna = "HELYSZINI";
        }
        /// <summary>
        /// All four collections are pre-created public fields, so a new ticket serializes empty
        /// lists and an empty visitor object instead of nulls.
        /// </summary>
        public List<fizetesiModoktype> fizetesiModok = new List<fizetesiModoktype>();
        public latogatoiAdatoktype latogatoiAdatok = new latogatoiAdatoktype();
        public List<eladottJegyektype> eladottJegyek = new List<eladottJegyektype>();
        public List<string> egyebTetelek = new List<string>();
        public string tranzakcioAzonosito { get; set; }
        /// <summary>
        /// Uses the same exact parse format and "o" output rules as rendelesKezdete.
        /// </summary>
        public string tranzakcioIdopontja
        {
            get
            {
                return tranzakcioIdopontjaa.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                tranzakcioIdopontjaa = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        public string ertekesitesiCsatorna { get; set; }
        public string touristCardId { get; set; }
    }
    public class eladottJegyektype
    {
        /// <summary>
        /// Each ticket defaults to one entry, one person, an empty touristCardId, no discounts and
        /// the program id "DEFAULT".
        /// </summary>
        public eladottJegyektype()
        {
            touristCardId = "";
            kedvezmenyek = new List<string>();
            maxBelepesekSzama = 1;
            szemelyekSzama = 1;
            tssProgramAzonosito = "DEFAULT";
        }
        public string afaKategoria { get; set; }
        public Boolean azonnalFelhasznalt { get; set; }
        /// <summary>
        /// The gross price is kept as text here, whereas rendelesTetelektype.bruttoEgysegar is a
        /// double.
        /// </summary>
        public string bruttoAr { get; set; }
        public string ervenyessegKezdete { get; set; }
        public string jegyAzonosito { get; set; }
        public string jegyErvenyessegTipusa { get; set; }
        public string jegyMegnevezes { get; set; }
        public string korcsoport { get; set; }
        public string touristCardId { get; set; }
        public int maxBelepesekSzama { get; set; }
        public string ntakRendszerKategoria { get; set; }
        public int szemelyekSzama { get; set; }
        public string tssProgramAzonosito { get; set; }
        public List<string> kedvezmenyek;
    }
    public class latogatoiAdatoktype
    {
        /// <summary>
        /// Defaults to a non-foreign visitor with an empty place of residence.
        /// </summary>
        public Boolean kulfoldi = false;
        public string latogatokLakohelye = "";
    }
}
