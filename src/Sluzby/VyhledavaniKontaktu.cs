/*
 * Contact search shared by the address book and the document editors: text and category
 * matching, reloading the current copy of a chosen contact, the quick-search box joined to a
 * contact combo, and picking a contact in the address book window.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Okna;

namespace Účetní.Sluzby;

public static class VyhledavaniKontaktu
{
    /// <summary>
    /// True when the text occurs (ignoring case and diacritics) in the name, IČO, DIČ, street,
    /// city, postcode, phone or one of the e-mails.
    /// </summary>
    public static bool Odpovida(Kontakt kontakt, string text)
    {
        string hledany = Normalizovat(text);
        if (hledany.Length == 0) return true;
        return new[] { kontakt.Nazev, kontakt.Ico, kontakt.Dic, kontakt.Ulice, kontakt.Mesto, kontakt.Psc,
                       kontakt.Telefon, kontakt.Email1, kontakt.Email2, kontakt.Email3 }
            .Any(p => !string.IsNullOrEmpty(p) && Normalizovat(p).Contains(hledany));
    }

    /// <summary>
    /// "Vše" matches every contact; "Ostatní" also holds contacts of custom categories (they are
    /// its children in the tree) and those without a category.
    /// </summary>
    public static bool OdpovidaSkupine(Kontakt kontakt, string skupina)
    {
        if (string.Equals(skupina, "Vše", StringComparison.OrdinalIgnoreCase)) return true;
        string vlastni = kontakt.Skupina?.Trim() ?? string.Empty;
        if (string.Equals(skupina, "Ostatní", StringComparison.OrdinalIgnoreCase))
            return !string.Equals(vlastni, "Odběratelé", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(vlastni, "Dodavatelé", StringComparison.OrdinalIgnoreCase);
        return string.Equals(vlastni, skupina.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Names are the same when they differ only in case, diacritics and spacing.</summary>
    public static bool StejnyNazev(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && Normalizovat(a) == Normalizovat(b);

    /// <summary>The stored copy of the contact, or null when it is unsaved or no longer exists.</summary>
    public static Kontakt? NacistAktualniKontakt(Kontakt kontakt)
    {
        if (kontakt.Id <= 0) return null;
        using var db = new UcetniDatabaze();
        db.Inicializovat();
        return db.Adresar.AsNoTracking().FirstOrDefault(k => k.Id == kontakt.Id);
    }

    /// <summary>
    /// Filters the combo's contacts as the user types in the box and opens its list. With
    /// hledatVAresari the whole address-book record is searched (as in Odpovida), otherwise the
    /// name alone.
    /// </summary>
    public static void Pripojit(TextBox hledani, ComboBox kontakty, bool hledatVAresari)
    {
        hledani.TextChanged += (_, _) =>
        {
            string text = hledani.Text;
            kontakty.Items.Filter = string.IsNullOrWhiteSpace(text)
                ? null
                : o => o is Kontakt k && (hledatVAresari
                    ? Odpovida(k, text)
                    : Normalizovat(k.Nazev).Contains(Normalizovat(text)));
            if (hledani.IsKeyboardFocusWithin && !string.IsNullOrWhiteSpace(text))
                kontakty.IsDropDownOpen = kontakty.Items.Count > 0;
        };
    }

    /// <summary>Opens the address book for picking; null when the user picks nothing.</summary>
    public static Kontakt? VybratKontakt(Window vlastnik, string? skupina)
    {
        var okno = new AdresarOkno(rezimVyberu: true, vychoziSkupina: skupina) { Owner = vlastnik };
        return okno.ShowDialog() == true ? okno.VybranyKontakt : null;
    }

    /// <summary>
    /// Picks a contact in the address book and selects it in the combo (adding it when the combo
    /// does not hold it yet). The selection handler runs as for a direct selection, also when the
    /// same contact was already selected.
    /// </summary>
    public static void VybratZAdresare(Window vlastnik, ComboBox kontakty, SelectionChangedEventHandler poVyberu)
    {
        var vybrany = VybratKontakt(vlastnik, null);
        if (vybrany == null) return;

        kontakty.Items.Filter = null;
        var polozka = kontakty.Items.OfType<Kontakt>().FirstOrDefault(k => k.Id == vybrany.Id);
        if (polozka == null)
        {
            if (kontakty.ItemsSource is System.Collections.IList seznam && !seznam.IsFixedSize)
            {
                seznam.Add(vybrany);
                kontakty.Items.Refresh();
            }
            else if (kontakty.ItemsSource == null)
                kontakty.Items.Add(vybrany);
            polozka = vybrany;
        }

        if (ReferenceEquals(kontakty.SelectedItem, polozka))
            poVyberu(kontakty, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                Array.Empty<object>(), new object[] { polozka }));
        else
            kontakty.SelectedItem = polozka;
    }

    private static string Normalizovat(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var sb = new StringBuilder();
        foreach (char c in text.Trim().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(c))
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                continue;
            }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
