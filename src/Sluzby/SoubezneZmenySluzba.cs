/*
 * Notices that another program instance wrote the database file since this context loaded it, and
 * settles rows that both changed: fields only the other side changed are taken over, fields both
 * changed are put to the user in KonfliktZmenOkno.
 */
using System.Collections.Concurrent;
using System.Windows;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Účetní.Sluzby;

public static class SoubezneZmenySluzba
{
    /// <summary>The stamp each file had after this process last wrote it.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> VlastniRazitka = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The later write time of the file and its WAL, since in WAL mode a write may touch only the
    /// WAL. Null when there is no file.
    /// </summary>
    public static DateTime? ZiskatRazitkoSouboruUtc(string? cesta)
    {
        if (string.IsNullOrWhiteSpace(cesta) || !File.Exists(cesta)) return null;
        var razitko = File.GetLastWriteTimeUtc(cesta);
        var wal = cesta + "-wal";
        if (File.Exists(wal) && File.GetLastWriteTimeUtc(wal) > razitko) razitko = File.GetLastWriteTimeUtc(wal);
        return razitko;
    }

    public static void ZaznamenatRazitkoSouboru(string? cesta)
    {
        if (ZiskatRazitkoSouboruUtc(cesta) is DateTime razitko)
            VlastniRazitka[Path.GetFullPath(cesta!)] = razitko;
    }

    /// <summary>
    /// True when the file changed since razitkoPriNacteniUtc and the change is not the last write
    /// of this process.
    /// </summary>
    public static bool BylSouborZmenenExterne(string? cesta, DateTime? razitkoPriNacteniUtc)
    {
        if (ZiskatRazitkoSouboruUtc(cesta) is not DateTime aktualni || aktualni == razitkoPriNacteniUtc) return false;
        return !(VlastniRazitka.TryGetValue(Path.GetFullPath(cesta!), out var vlastni) && vlastni == aktualni);
    }

    public static VysledekReseniSoubeznychZmen VyresitSoubezneZmeny(IEnumerable<EntityEntry> zaznamy)
    {
        var konflikty = new List<(KonfliktPoleZaznamu Konflikt, PropertyEntry Vlastnost, object? Databazova)>();
        var slouceno = false;
        var zpracovane = new List<(EntityEntry Zaznam, PropertyValues Databazove)>();
        foreach (var zaznam in zaznamy)
        {
            var databazove = zaznam.GetDatabaseValues();
            // A row deleted by the other side cannot be merged; the save is given up.
            if (databazove is null) return VysledekReseniSoubeznychZmen.ZrusenoUzivatelem;
            zpracovane.Add((zaznam, databazove));
            foreach (var vlastnost in zaznam.Properties)
            {
                var nazev = vlastnost.Metadata.Name;
                var databazova = databazove[nazev];
                if (Equals(vlastnost.OriginalValue, databazova)) continue;
                if (nazev == "VerzeZaznamu" || vlastnost.Metadata.IsPrimaryKey()) continue;
                if (vlastnost.IsModified && !Equals(vlastnost.CurrentValue, databazova))
                {
                    konflikty.Add((new KonfliktPoleZaznamu(zaznam.Metadata.ClrType.Name, nazev, vlastnost.CurrentValue, databazova), vlastnost, databazova));
                }
                else if (!vlastnost.IsModified)
                {
                    vlastnost.CurrentValue = databazova;
                    slouceno = true;
                }
            }
        }

        if (konflikty.Count > 0)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return VysledekReseniSoubeznychZmen.ZrusenoUzivatelem;
            var potvrzeno = dispatcher.Invoke(() => new Okna.KonfliktZmenOkno(konflikty.Select(k => k.Konflikt).ToList()).ShowDialog() == true);
            if (!potvrzeno) return VysledekReseniSoubeznychZmen.ZrusenoUzivatelem;
            foreach (var (konflikt, vlastnost, databazova) in konflikty.Where(k => !k.Konflikt.PonechatLokalni))
                vlastnost.CurrentValue = databazova;
        }

        // The loaded originals become the database values, so the concurrency check of the next
        // write compares with what is stored now.
        foreach (var (zaznam, databazove) in zpracovane)
        {
            var modifikovane = zaznam.Properties.Where(p => p.IsModified).Select(p => p.Metadata.Name).ToHashSet();
            zaznam.OriginalValues.SetValues(databazove);
            foreach (var vlastnost in zaznam.Properties)
                vlastnost.IsModified = modifikovane.Contains(vlastnost.Metadata.Name) && !Equals(vlastnost.CurrentValue, vlastnost.OriginalValue);
        }

        return konflikty.Count > 0 ? VysledekReseniSoubeznychZmen.VyresenoUzivatelem
            : slouceno ? VysledekReseniSoubeznychZmen.SloucenoAutomaticky
            : VysledekReseniSoubeznychZmen.BezZmen;
    }
}
