/*
 * Stores an issued invoice as a template: the whole document with its items as JSON in
 * VzorFaktury.DataJson. A document read back is a new one, without the ids of the invoice it was
 * taken from. The invoice and template editors share its totals and discount arithmetic, and the
 * invoice editor makes a draft a new invoice through it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class VzorFakturySluzba
{
    internal static readonly JsonSerializerOptions Volby = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles };

    public static string Serializovat(VydanaFaktura faktura) => JsonSerializer.Serialize(faktura, Volby);

    public static VydanaFaktura Deserializovat(VzorFaktury vzor)
    {
        var faktura = (string.IsNullOrWhiteSpace(vzor.DataJson) ? null : JsonSerializer.Deserialize<VydanaFaktura>(vzor.DataJson, Volby))
            ?? new VydanaFaktura();
        faktura.Id = 0;
        foreach (var polozka in faktura.Polozky)
        {
            polozka.Id = 0;
            polozka.VydanaFakturaId = 0;
            polozka.VydanaFaktura = null;
        }
        return faktura;
    }

    /// <summary>
    /// Makes a draft (a template, a received order or a blank invoice) a new invoice dated datum:
    /// no id, number, payment or reminders, and no variable symbol, which saving then takes from
    /// the new number, so nothing of an invoice a template was saved from stays on it.
    /// </summary>
    internal static void PripravitNovouFakturu(VydanaFaktura data, DateTime datum, NastaveniAgendy? agenda)
    {
        data.Id = 0;
        data.JeVzor = false;
        data.CisloDokladu = string.Empty;
        data.VariabilniSymbol = string.Empty;
        data.UcetniRok = datum.Year;
        data.DatumVystaveni = datum;
        data.DatumZdanitelnehoPlneni = datum;
        data.DatumSplatnosti = datum.AddDays(agenda?.VychoziSplatnostDny ?? 14);
        data.DatumUhrady = null;
        data.UhrazenoCelkem = 0;
        data.PocetUpominek = 0;
        data.DatumPosledniUpominky = null;
        data.PredkontaceId ??= agenda?.VychoziPredkontaceVydaneId;
        for (var i = 0; i < data.Polozky.Count; i++)
        {
            data.Polozky[i].Id = 0;
            data.Polozky[i].VydanaFakturaId = 0;
            data.Polozky[i].VydejkaDokladId = null;
            data.Polozky[i].Poradi = i + 1;
        }
    }

    /// <summary>
    /// The discount percentage is not stored. It is reconstructed from the saved net total
    /// against the undiscounted item sum. For example, items summing to 1000 with a saved total
    /// of 900 give 1 - 0.9 = 0.1, shown as "10". A saved total at or above the sum gives null.
    /// </summary>
    internal static string? SlevaZUlozenychSouctu(VydanaFaktura data)
    {
        var hrubyZaklad = data.Polozky.Sum(p => Math.Round(p.Mnozstvi * p.CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero));
        if (hrubyZaklad > 0 && data.CelkemBezDph > 0 && data.CelkemBezDph < hrubyZaklad)
        {
            var sleva = Math.Round((1 - (data.CelkemBezDph / hrubyZaklad)) * 100m, 2, MidpointRounding.AwayFromZero);
            if (sleva > 0 && sleva <= 100) return sleva.ToString("0.##", CultureInfo.GetCultureInfo("cs-CZ"));
        }
        return null;
    }

    /// <summary>
    /// Shared by the invoice and template editors: recalculates the items of the document and
    /// stores its rounded totals after the overall discount given as text.
    /// </summary>
    internal static void SpocitatSouhrn(VydanaFaktura data, string sleva)
    {
        decimal celkemBezDph = 0, celkemDph = 0, celkemSDph = 0;
        foreach (var p in data.Polozky)
        {
            // Without the VAT-payer flag, every item's rate is reset to 0 before recalculation.
            if (!data.VystavenoPlatcemDph) p.SazbaDph = 0;
            p.Prepocitat(data.VystavenoPlatcemDph);
            celkemBezDph += p.CelkemBezDph;
            celkemDph += p.CastkaDph;
            celkemSDph += p.CelkemSDph;
        }
        // Dots become commas so that "12.5" is accepted as "12,5" when the current culture uses a
        // decimal comma. Values outside the range above 0 up to 100, or text that fails to parse,
        // apply no discount.
        if (decimal.TryParse(sleva.Replace(".", ","), out var slevaProcenta)
            && slevaProcenta > 0 && slevaProcenta <= 100)
        {
            // The discount scales all three totals before rounding. For example, totals of 1000
            // with "10" give a ratio of 0.9 and 900.00.
            var pomer = (100m - slevaProcenta) / 100m;
            celkemBezDph *= pomer;
            celkemDph *= pomer;
            celkemSDph *= pomer;
        }
        data.CelkemBezDph = Math.Round(celkemBezDph, 2, MidpointRounding.AwayFromZero);
        data.CelkemDph = Math.Round(celkemDph, 2, MidpointRounding.AwayFromZero);
        data.CelkemSDph = Math.Round(celkemSDph, 2, MidpointRounding.AwayFromZero);
    }
}
