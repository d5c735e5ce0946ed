/*
 * Remembers each WPF DataGrid's column order, width and visibility per computer as JSON, under a
 * key of the form PC:<computer>:<table>, with the bare table name as a shared fallback. Whichever
 * public grid method runs first for a grid snapshots its current columns as that grid's defaults,
 * kept in a weak table keyed by the grid. Ulozit, ObnovitVychozi and the header menu all compare
 * against or restore that snapshot. Grid layouts go through UlozisteRozlozeniXml, while the
 * database methods keep the same per-computer-then-shared lookup in NastaveniTabulek. A stored
 * "[]" means "use defaults" and hides a shared layout, whereas a missing per-computer entry lets
 * the shared one apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    public static class SpravceRozlozeniDataGridu
    {
        /// <summary>
        /// Example: table "Faktury" on a computer whose normalized name is X gives "PC:X:Faktury".
        /// The plain "Faktury" key is the shared layout.
        /// </summary>
        public static string SestavitKlicProPocitac(string nazevTabulky, string? nazevPocitace = null)
            => $"PC:{SpravceRozlozeniOken.NormalizovatNazevPocitace(nazevPocitace ?? Environment.MachineName)}:{nazevTabulky}";

        public static string? NacistJsonZDatabaze(UcetniDatabaze db, string nazevTabulky, string? nazevPocitace = null)
        {
            var klicPocitace = SestavitKlicProPocitac(nazevTabulky, nazevPocitace);
            // SingleOrDefault throws if two rows share the key. The unique index created in
            // VytvoritDatabazi keeps each key to one row.
            var ulozeno = db.NastaveniTabulek.AsNoTracking().SingleOrDefault(n => n.NazevTabulky == klicPocitace);
            if (ulozeno is not null)
                return ulozeno.KonfiguraceJson;

            // Falls back to the shared row only when no per-computer row exists. A per-computer
            // "[]" is returned as is and shadows the shared one.
            return db.NastaveniTabulek.AsNoTracking().SingleOrDefault(n => n.NazevTabulky == nazevTabulky)?.KonfiguraceJson;
        }

        public static void UlozitJsonDoDatabaze(
            UcetniDatabaze db,
            string nazevTabulky,
            string? konfiguraceJson,
            string? nazevPocitace = null)
        {
            var klicPocitace = SestavitKlicProPocitac(nazevTabulky, nazevPocitace);
            // This query is tracked, unlike the reads, so setting KonfiguraceJson below becomes an
            // UPDATE on SaveChanges.
            var ulozeno = db.NastaveniTabulek
                .SingleOrDefault(n => n.NazevTabulky == klicPocitace);

            if (konfiguraceJson is null)
            {
                // With a shared row present, deleting the per-computer row would let the shared
                // layout apply again. A "[]" row is written to override it instead. Without a
                // shared row, the per-computer row is removed.
                if (db.NastaveniTabulek.AsNoTracking().Any(n => n.NazevTabulky == nazevTabulky))
                {
                    // Prázdná konfigurace je explicitní přepis staršího sdíleného layoutu.
                    if (ulozeno is null)
                        db.NastaveniTabulek.Add(new NastaveniTabulky { NazevTabulky = klicPocitace, KonfiguraceJson = "[]" });
                    else
                        ulozeno.KonfiguraceJson = "[]";

                    db.SaveChanges();
                }
                else if (ulozeno is not null)
                {
                    db.NastaveniTabulek.Remove(ulozeno);
                    db.SaveChanges();
                }
                return;
            }

            if (ulozeno is null)
                db.NastaveniTabulek.Add(new NastaveniTabulky { NazevTabulky = klicPocitace, KonfiguraceJson = konfiguraceJson });
            else
                ulozeno.KonfiguraceJson = konfiguraceJson;

            db.SaveChanges();
        }

        /// <summary>
        /// True once the defaults for this grid have been captured by NacistAUplatnit, Ulozit or
        /// ObnovitVychozi.
        /// </summary>
        public static bool JePripojen(DataGrid grid)
            => VychoziRozlozeniGridu.TryGetValue(grid, out _);

        public static void NacistAUplatnit(DataGrid grid, string nazevTabulky)
        {
            // Runs before the saved layout is applied, so on the first call the snapshot holds the
            // grid's layout as designed, not the restored one.
            ZachytitVychozi(grid, nazevTabulky);
            PripojitMenuHlavicek(grid);

            // The ?? falls back only on null. A per-computer "[]" stops the fallback and leaves
            // the defaults in place through the Count check below.
            var kvalidacniJson = UlozisteRozlozeniXml.Ziskat(SestavitKlicProPocitac(nazevTabulky))
                ?? UlozisteRozlozeniXml.Ziskat(nazevTabulky);
            if (string.IsNullOrWhiteSpace(kvalidacniJson)) return;

            // JSON text "null" deserializes to null and is turned into InvalidDataException.
            // Malformed JSON throws JsonException from the serializer.
            var konfigurace = JsonSerializer.Deserialize<List<SloupecKonfigurace>>(kvalidacniJson, JsonMoznosti)
                ?? throw new InvalidDataException($"Rozložení tabulky {nazevTabulky} není platný JSON.");
            if (konfigurace.Count == 0) return;

            Aplikovat(grid, konfigurace);
        }

        public static void Ulozit(DataGrid grid, string nazevTabulky)
        {
            ZachytitVychozi(grid, nazevTabulky);
            // Widths are rounded to one decimal, so 120.04 and 120.0 compare equal in JeVychozi.
            // The unit type is recorded by its name.
            var konfigurace = grid.Columns.Select(sloupec => new SloupecKonfigurace(
                ZiskatKlic(sloupec),
                sloupec.DisplayIndex,
                Math.Round(sloupec.Width.Value, 1),
                sloupec.Width.UnitType.ToString(),
                sloupec.Visibility == Visibility.Visible)).ToList();

            var klicPocitace = SestavitKlicProPocitac(nazevTabulky);
            // A layout identical to the defaults is not stored. Only an override of an existing
            // shared layout is kept, as "[]".
            if (JeVychozi(grid, konfigurace))
            {
                if (UlozisteRozlozeniXml.ObsahujeKlic(nazevTabulky))
                    UlozisteRozlozeniXml.Nastavit(klicPocitace, "[]");
                else
                    UlozisteRozlozeniXml.Nastavit(klicPocitace, null);
            }
            else
            {
                // Serialized with default options, so property names keep their record casing.
                // Reading uses case-insensitive names, so both casings load.
                UlozisteRozlozeniXml.Nastavit(klicPocitace, JsonSerializer.Serialize(konfigurace));
            }
        }

        private static bool JeVychozi(DataGrid grid, IReadOnlyCollection<SloupecKonfigurace> konfigurace)
        {
            // A different column count counts as changed. This covers grids whose column set
            // differs from the snapshot.
            if (!VychoziRozlozeniGridu.TryGetValue(grid, out var vychozi) || vychozi.Sloupce.Count != konfigurace.Count)
                return false;

            var aktualni = konfigurace.ToDictionary(s => s.KlicSloupce, StringComparer.Ordinal);
            // Record value equality compares key, index, width, unit and visibility together, so
            // any one difference makes the layout non-default.
            return vychozi.Sloupce.All(par => aktualni.TryGetValue(par.Key, out var s) && s == par.Value);
        }

        public static void ObnovitVychozi(DataGrid grid, string nazevTabulky)
        {
            ZachytitVychozi(grid, nazevTabulky);
            var klicPocitace = SestavitKlicProPocitac(nazevTabulky);
            if (UlozisteRozlozeniXml.ObsahujeKlic(nazevTabulky))
                UlozisteRozlozeniXml.Nastavit(klicPocitace, "[]");
            else
                UlozisteRozlozeniXml.Nastavit(klicPocitace, null);

            // After the stored override is cleared, the captured snapshot is pushed back onto the
            // columns so the grid changes without a reload.
            if (VychoziRozlozeniGridu.TryGetValue(grid, out var vychozi))
                Aplikovat(grid, vychozi.Sloupce.Values.ToList());
        }

        private static UcetniDatabaze VytvoritDatabazi()
        {
            var db = new UcetniDatabaze();
            // EnsureCreated builds the schema only for a new database. The raw statements add the
            // table and its unique index to an existing file as well.
            db.Database.EnsureCreated();
            db.Database.ExecuteSqlRaw("""
                CREATE TABLE IF NOT EXISTS "NastaveniTabulek" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_NastaveniTabulek" PRIMARY KEY AUTOINCREMENT,
                    "NazevTabulky" TEXT NOT NULL,
                    "KonfiguraceJson" TEXT NOT NULL);
                """);
            db.Database.ExecuteSqlRaw("""
                CREATE UNIQUE INDEX IF NOT EXISTS "IX_NastaveniTabulek_NazevTabulky"
                    ON "NastaveniTabulek" ("NazevTabulky");
                """);
            return db;
        }

        /// <summary>
        /// ConditionalWeakTable does not keep a grid alive, and the entry goes away with the grid.
        /// Add throws for an existing key, hence the TryGetValue guard in ZachytitVychozi.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGrid, VychoziRozlozeni> VychoziRozlozeniGridu = new();
        private static readonly JsonSerializerOptions JsonMoznosti = new() { PropertyNameCaseInsensitive = true };

        private static void ZachytitVychozi(DataGrid grid, string nazevTabulky)
        {
            // Only the first capture per grid counts. Later calls keep the original defaults and
            // table name.
            if (VychoziRozlozeniGridu.TryGetValue(grid, out _)) return;
            // Two columns with the same key make ToDictionary throw ArgumentException. Examples
            // are two bindings to one path, or two equal headers.
            var vychozi = grid.Columns.ToDictionary(
                ZiskatKlic,
                sloupec => new SloupecKonfigurace(ZiskatKlic(sloupec), sloupec.DisplayIndex, Math.Round(sloupec.Width.Value, 1),
                    sloupec.Width.UnitType.ToString(), sloupec.Visibility == Visibility.Visible));
            VychoziRozlozeniGridu.Add(grid, new VychoziRozlozeni { Sloupce = vychozi, NazevTabulky = nazevTabulky });
        }

        private static void Aplikovat(DataGrid grid, IReadOnlyCollection<SloupecKonfigurace> konfigurace)
        {
            // Duplicate keys in the stored JSON throw here. Columns missing from the configuration
            // keep their current visibility and width.
            var podleKlice = konfigurace.ToDictionary(s => s.KlicSloupce, StringComparer.Ordinal);
            foreach (var sloupec in grid.Columns)
            {
                if (!podleKlice.TryGetValue(ZiskatKlic(sloupec), out var nastaveni)) continue;
                sloupec.Visibility = nastaveni.Viditelny ? Visibility.Visible : Visibility.Collapsed;
                // Zero, negative, NaN or infinite widths are skipped, so the column keeps its
                // current width.
                if (double.IsFinite(nastaveni.Sirka) && nastaveni.Sirka > 0)
                    sloupec.Width = Enum.TryParse<DataGridLengthUnitType>(nastaveni.TypSirky, out var typSirky)
                        ? new DataGridLength(nastaveni.Sirka, typSirky)
                        : new DataGridLength(nastaveni.Sirka, DataGridLengthUnitType.Pixel);
            }

            // Columns without a saved entry use their position in Columns as the wanted index.
            // Saved indices are clamped into 0..Count-1 before sorting, and ties keep the current
            // visual order.
            var dodatecneNastaveni = grid.Columns.Select((sloupec, index) => (sloupec, poradi: podleKlice.TryGetValue(ZiskatKlic(sloupec), out var nastaveni) ? nastaveni.DisplayIndex : index));
            var serazene = dodatecneNastaveni.OrderBy(x => Math.Clamp(x.poradi, 0, grid.Columns.Count - 1)).ThenBy(x => x.sloupec.DisplayIndex).ToList();
            // Assigning 0, 1, 2 in sorted order gives contiguous indices. Example: saved A=2, B=0
            // and C unsaved at position 2 yields B, then A and C ordered by their current
            // DisplayIndex.
            for (int i = 0; i < serazene.Count; i++) serazene[i].sloupec.DisplayIndex = i;
        }

        private static string ZiskatKlic(DataGridColumn sloupec)
        {
            // The binding path is the preferred key, e.g. "Castka". Header text such as " Datum "
            // becomes "__hdr:Datum". With neither, the key is built from the column's DisplayIndex
            // when its key is first requested, and kept for that column.
            if (sloupec is DataGridBoundColumn boundSloupec &&
                boundSloupec.Binding is System.Windows.Data.Binding vazba &&
                !string.IsNullOrWhiteSpace(vazba.Path?.Path))
            {
                return vazba.Path.Path;
            }

            var hlavicka = sloupec.Header is TextBlock textovaHlavicka
                ? textovaHlavicka.Text
                : sloupec.Header?.ToString() ?? string.Empty;
            return string.IsNullOrWhiteSpace(hlavicka)
                ? KliceSloupcuBezNazvu.GetValue(sloupec, s => $"__col:{s.DisplayIndex}")
                : "__hdr:" + hlavicka.Trim();
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGridColumn, string> KliceSloupcuBezNazvu = new();

        public static bool JeHlavickaSloupce(System.Windows.DependencyObject zdroj)
            => NajitHlavicku(zdroj) is not null;

        private static void PripojitMenuHlavicek(DataGrid grid)
        {
            // handledEventsToo makes the handler run even when an inner element has already marked
            // the event handled.
            grid.AddHandler(FrameworkElement.ContextMenuOpeningEvent, new ContextMenuEventHandler((_, e) =>
            {
                var hlavicka = NajitHlavicku(e.OriginalSource as System.Windows.DependencyObject);
                // Events from outside a header, or from a header without a column, leave the
                // default context-menu behaviour alone.
                if (hlavicka?.Column is null) return;

                // The menu is rebuilt on every opening, so the check marks reflect the visibility
                // at that moment.
                var menu = new ContextMenu { PlacementTarget = hlavicka };
                foreach (var sloupec in grid.Columns)
                {
                    var polozka = new MenuItem
                    {
                        Header = HlavickaTextu(sloupec),
                        IsCheckable = true,
                        IsChecked = sloupec.Visibility == Visibility.Visible,
                        Tag = sloupec
                    };
                    polozka.Click += (_, _) =>
                    {
                        var sloupecZMenu = (DataGridColumn)polozka.Tag;
                        // A checkable MenuItem toggles IsChecked before Click, so false here means
                        // the user is hiding a column. The last visible column is kept, and its
                        // check mark is restored.
                        if (!polozka.IsChecked && grid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
                        {
                            polozka.IsChecked = true;
                            return;
                        }

                        sloupecZMenu.Visibility = polozka.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                        // Saves under the table name from the snapshot. Each visibility change is
                        // stored immediately.
                        Ulozit(grid, VychoziRozlozeniGridu.TryGetValue(grid, out var vychozi) ? vychozi.NazevTabulky : string.Empty);
                    };
                    menu.Items.Add(polozka);
                }

                menu.Items.Add(new Separator());
                var obnovit = new MenuItem { Header = "↺ Obnovit výchozí rozložení" };
                obnovit.Click += (_, _) =>
                {
                    if (VychoziRozlozeniGridu.TryGetValue(grid, out var vychozi))
                        ObnovitVychozi(grid, vychozi.NazevTabulky);
                };
                menu.Items.Add(obnovit);
                hlavicka.ContextMenu = menu;
                // Opened here and marked handled, so the grid's own row menu, which WPF picked
                // before this menu existed, does not open over the header.
                menu.IsOpen = true;
                e.Handled = true;
            }), handledEventsToo: true);
        }

        private static string HlavickaTextu(DataGridColumn sloupec)
            => sloupec.Header is TextBlock t ? t.Text : sloupec.Header?.ToString() ?? ZiskatKlic(sloupec);

        private static System.Windows.Controls.Primitives.DataGridColumnHeader? NajitHlavicku(System.Windows.DependencyObject? zdroj)
        {
            while (zdroj is not null)
            {
                if (zdroj is System.Windows.Controls.Primitives.DataGridColumnHeader hlavicka) return hlavicka;
                // Content elements such as a Run are not visuals, so their parent comes from the
                // logical tree. The walk ends with null at the top of the tree.
                zdroj = zdroj is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(zdroj)
                    : System.Windows.LogicalTreeHelper.GetParent(zdroj);
            }
            return null;
        }

        /// <summary>
        /// Snapshot of the designed layout, keyed by column key. It also carries the table name the
        /// header menu needs for saving.
        /// </summary>
        private sealed class VychoziRozlozeni
        {
            public required Dictionary<string, SloupecKonfigurace> Sloupce { get; init; }
            public string NazevTabulky { get; set; } = string.Empty;
        }

        /// <summary>
        /// One column's stored state. Record equality drives the default check in JeVychozi, and
        /// the property names are the JSON field names.
        /// </summary>
        private sealed record SloupecKonfigurace(string KlicSloupce, int DisplayIndex, double Sirka, string TypSirky, bool Viditelny);
    }
}
