/*
 * Attaches a context menu to an order grid. A preview right-click handler selects the clicked row
 * and stores the clicked cell's text and column header in captured locals. The ContextMenuOpening
 * handler then builds a fresh menu from the selection count and those values. JedinyVyber lets
 * single-document actions refuse a multi-selection, and Predchudce walks up from the clicked
 * element to the enclosing row, cell or header.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Účetní.OvladaciPrvky;

/// <summary>
/// Kontextová nabídka výpisu objednávek. Pravý klik na řádek nabízí akce podle počtu
/// vybraných dokladů: podrobnosti, úpravu, navazující fakturu, tisk a kopírování.
/// Smazání zůstává až na konci a je dostupné jen pro vybraný jednotlivý doklad.
/// </summary>
public static class NabidkaObjednavek
{
    public static void Pripojit(
        DataGrid tabulka, Window okno, Action detail, Action upravit, Action? faktura, Action smazat,
        Action? tisk = null, string nazev = "objednávku")
    {
        // Shared by both handlers of this grid; each Pripojit call gets its own pair.
        string? textBunky = null;
        string? nazevSloupce = null;
        tabulka.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Reset on every right-click, so a click outside a cell does not offer text from an
            // earlier cell.
            textBunky = null;
            nazevSloupce = null;
            var bunka = Predchudce<DataGridCell>(e.OriginalSource as DependencyObject);
            var radek = Predchudce<DataGridRow>(e.OriginalSource as DependencyObject);
            // A click outside any row leaves the selection unchanged.
            if (radek is null) return;
            // pravý klik mimo výběr — nabídka má platit pro řádek, na který bylo kliknuto
            if (!radek.IsSelected)
            {
                tabulka.SelectedItems.Clear();
                radek.IsSelected = true;
            }
            // A click on a row but outside a cell still keeps the selection change above.
            if (bunka is null) return;
            // Only cells that show a TextBlock or TextBox give copyable text; any other content
            // leaves out the copy-cell item.
            textBunky = bunka.Content switch
            {
                TextBlock tb => tb.Text,
                TextBox tbx => tbx.Text,
                _ => null
            };
            // The header may be a TextBlock or any other object; for other objects its ToString is
            // used.
            nazevSloupce = bunka.Column.Header is TextBlock hlavicka ? hlavicka.Text : bunka.Column.Header?.ToString();
        };

        tabulka.ContextMenuOpening += (_, e) =>
        {
            // A right-click on a column header skips building a row menu.
            if (Predchudce<DataGridColumnHeader>(e.OriginalSource as DependencyObject) is not null)
            {
                e.Handled = true;
                return;
            }
            var vybrano = tabulka.SelectedItems.Count;
            if (vybrano == 0)
            {
                // Marking the event handled when nothing is selected stops the menu from opening.
                e.Handled = true;
                return;
            }
            // Rebuilt on every opening so the items match the current selection. With one row the
            // order is: detail, edit, optional invoice and print, optional cell copy, row copy,
            // then delete after a separator.
            var menu = new ContextMenu();
            if (vybrano == 1)
            {
                Polozka("🔎 Podrobnosti a navázané doklady...", detail);
                Polozka("✏️ Upravit " + nazev + "...", upravit);
                if (faktura is not null)
                    Polozka("📄 Vytvořit navazující fakturu...", faktura);
                if (tisk is not null)
                    Polozka("🖨️ Tisk / PDF...", tisk);
                menu.Items.Add(new Separator());
            }
            if (!string.IsNullOrEmpty(textBunky))
            {
                Polozka("📋 Kopírovat buňku (" + nazevSloupce + ")", () => Kopirovat(okno, textBunky));
            }
            Polozka(vybrano == 1
                    ? "📑 Kopírovat celý řádek"
                    : $"📑 Kopírovat vybrané řádky ({vybrano})",
                () =>
                {
                    // Uses the grid's own copy command for the selected rows; a failure is shown
                    // in a message box instead of propagating.
                    try { ApplicationCommands.Copy.Execute(null, tabulka); }
                    catch (Exception ex) { MessageBox.Show(okno, "Řádky se nepodařilo zkopírovat:\n" + ex.Message, "Schránka", MessageBoxButton.OK, MessageBoxImage.Error); }
                });
            if (vybrano == 1)
            {
                menu.Items.Add(new Separator());
                Polozka("🗑️ Smazat " + nazev + "...", smazat);
            }
            tabulka.ContextMenu = menu;

            // Adds to the menu being built by this particular opening.
            void Polozka(string text, Action akce)
            {
                var polozka = new MenuItem { Header = text };
                polozka.Click += (_, _) => akce();
                menu.Items.Add(polozka);
            }
        };
    }

    /// <summary>
    /// Akce nad jedním dokladem nejdřív ověří, že je opravdu vybraný jen jeden záznam.
    /// Ani klávesová zkratka nesmí omylem vzít první řádek z výběru.
    /// </summary>
    public static bool JedinyVyber(DataGrid tabulka, Window okno)
    {
        // No selection returns false without a message; exactly one selected row returns true.
        if (tabulka.SelectedItems.Count <= 1)
        {
            return tabulka.SelectedItems.Count == 1;
        }

        MessageBox.Show(okno, "Pro tuto akci vyberte pouze jeden doklad.",
            "Více vybraných dokladů", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private static void Kopirovat(Window okno, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Clipboard access can fail while another process holds it; the error is reported instead
        // of thrown.
        try { Clipboard.SetText(text); }
        catch (Exception ex)
        {
            MessageBox.Show(okno, "Obsah se nepodařilo zkopírovat:\n" + ex.Message,
                "Schránka", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static T? Predchudce<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T cil) return cil;
            // Text elements such as a Run are not Visuals, so their parent comes from the logical
            // or content tree. Without this, a click on such text would find no row or cell.
            element = element is Visual or Visual3D ? VisualTreeHelper.GetParent(element)
                    : element is FrameworkContentElement obsahovyPrvek ? obsahovyPrvek.Parent
                        : element is ContentElement content ? ContentOperations.GetParent(content)
                            : null;
        }
        return null;
    }
}
