/*
 * Shows service orders in a grid, narrowed first by year tab and quick filter through a shared
 * filter helper and then by the search box, and runs editing, status changes, PDF printing,
 * invoicing and deletion on the selected row. Each action opens its own short-lived database
 * context. Each action that changes data then reloads the whole list through NacistData, which
 * refills _zakazky, passes it to the filter helper with the active year and reapplies the search.
 * The invoice button follows LzeFakturovat for the selected row and is rechecked after every
 * filter or selection change.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class ServisOkno : Window
{
    /// <summary>
    /// Full unfiltered list from the last load; Filtrovat always starts from it, so a new search
    /// never narrows an already narrowed set.
    /// </summary>
    private List<Radek> _zakazky = new();
    private readonly FiltryDokladu<Radek> _filtry;
    public ServisOkno()
    {
        InitializeComponent();
        // The helper builds year tabs from UcetniRok into OuskaRoku and quick-filter buttons into
        // RychleFiltry, and is given Filtrovat to call back; "Vše" accepts every row.
        _filtry=new FiltryDokladu<Radek>(OuskaRoku,RychleFiltry,r=>r.Zakazka.UcetniRok,
            [new DefiniceFiltru<Radek>("Vše","#475569","#F1F5F9",_=>true),
            new DefiniceFiltru<Radek>("Rozpracované","#0369A1","#E0F2FE",r=>JeRozpracovana(r.Zakazka)),
            new DefiniceFiltru<Radek>("Opraveno / k předání","#047857","#D1FAE5",r=>r.Zakazka.Stav=="Opraveno / Vyřízeno"),
            new DefiniceFiltru<Radek>("Předáno / uzavřeno","#B45309","#FEF3C7",r=>r.Zakazka.JeUzavrena),
            new DefiniceFiltru<Radek>("Odborné posudky","#6D28D9","#EDE9FE",r=>r.Zakazka.TypDokladu=="Odborný posudek / vyjádření")],Filtrovat,true);
        SpravceRozlozeniDataGridu.NacistAUplatnit(TabulkaServisniZakazky,"ServisniZakazky");
        Closing+=UlozitRozlozeni;
        // The first load waits for Loaded and goes through the loading helper; later reloads use
        // the synchronous NacistData.
        Loaded+=async (_, _) => await NacistDataAsync();
    }

    private static bool JeRozpracovana(ServisniZakazka z) => z.Stav is "Přijato" or "V diagnostice" or "Čeká na díl / schválení";
    /// <summary>
    /// The or-pattern applies only to Stav, so the null check covers both states. Example: a
    /// "Předáno" order without an invoice passes; once VydanaFakturaId is set it fails, which keeps
    /// the same order from being invoiced twice here.
    /// </summary>
    private static bool LzeFakturovat(ServisniZakazka z) => z.VydanaFakturaId == null && z.Stav is "Opraveno / Vyřízeno" or "Předáno";
    private async Task NacistDataAsync()
    {
        // Invoice numbers are looked up by id from a dictionary built first. Example:
        // VydanaFakturaId 7 missing from the dictionary shows "ID 7"; no invoice shows "—".
        var data = await NacitaciOkno.NacistAsync(this, "Načítám servisní zakázky…", () =>
        {
            using var db = new Databaze.UcetniDatabaze(); db.Inicializovat();
            var faktury = db.VydaneFaktury.AsNoTracking().ToDictionary(f => f.Id, f => f.CisloDokladu);
            // Newest intake date first, and among equal dates the higher Id first; ToList comes
            // before Select so the dictionary lookup runs in memory rather than in the query.
            return db.ServisniZakazky.AsNoTracking().OrderByDescending(z => z.DatumPrijeti).ThenByDescending(z => z.Id).ToList()
                .Select(z => new Radek(z, z.VydanaFakturaId is int id ? faktury.GetValueOrDefault(id, $"ID {id}") : "—")).ToList();
        });
        _zakazky = data; _filtry.Nacist(_zakazky, NastaveniProgramu.AktivniUcetniRok);
        Filtrovat();
    }
    /// <summary>
    /// Same query and ordering as NacistDataAsync, run synchronously after every change; the two
    /// must be kept in step.
    /// </summary>
    private void NacistData()
    {
        using var db = new Databaze.UcetniDatabaze(); db.Inicializovat();
        // Doklad za řádku se čte podle ID, ne podle textu – dvě zakázky k téže faktuře
        // by jinak ukazovaly vždy na tu první nalezenou.
        var faktury = db.VydaneFaktury.AsNoTracking().ToDictionary(f => f.Id, f => f.CisloDokladu);
        _zakazky = db.ServisniZakazky.AsNoTracking().OrderByDescending(z => z.DatumPrijeti).ThenByDescending(z => z.Id).ToList()
            .Select(z => new Radek(z, z.VydanaFakturaId is int id ? faktury.GetValueOrDefault(id, $"ID {id}") : "—")).ToList();
        _filtry.Nacist(_zakazky, NastaveniProgramu.AktivniUcetniRok);
        Filtrovat();
    }
    private void Filtrovat()
    {   if (_filtry==null || TxtHledat==null) return;
        // Trimmed, case-insensitive substring match; null fields never match, and empty text keeps
        // every row. Example: " novák " matches customer "Novák".
        string text=TxtHledat.Text.Trim(); bool Shoda(string? hodnota)=>hodnota?.Contains(text,StringComparison.OrdinalIgnoreCase)==true;
        // Searched fields are order number, customer name, phone, the combined device/model text,
        // serial number and the customer's fault description.
        var vysledek=_filtry.Vyfiltrovat(_zakazky.Where(r=>text.Length==0||Shoda(r.Zakazka.CisloZakazky)||Shoda(r.Zakazka.ZakaznikNazev)||Shoda(r.Zakazka.ZakaznikTelefon)||Shoda(r.ZarizeniModel)||Shoda(r.Zakazka.VyrobniCislo)||Shoda(r.Zakazka.PopisZavadyZakaznikem)));
        TabulkaServisniZakazky.ItemsSource=vysledek;
        // Counts and the price total cover only the rows currently shown, not the whole year.
        TxtStav.Text=$"Zobrazeno zakázek: {vysledek.Count} | Rozpracované: {vysledek.Count(r=>JeRozpracovana(r.Zakazka))} | Konečná cena celkem: {vysledek.Sum(r=>r.Zakazka.KonecnaCenaSDph):N2} Kč";
        AktualizovatVyber();
    }
    private ServisniZakazka? VybranaZakazka()=>(TabulkaServisniZakazky.SelectedItem as Radek)?.Zakazka;
    /// <summary>
    /// With no row selected the button is disabled.
    /// </summary>
    private void AktualizovatVyber(){ if(BtnFaktura!=null) BtnFaktura.IsEnabled=VybranaZakazka() is {} vybrana && LzeFakturovat(vybrana); }
    private void Vyber_Changed(object sender,System.Windows.Controls.SelectionChangedEventArgs e)=>AktualizovatVyber();
    private void Hledat_TextChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)=>Filtrovat();
    private void Nova_Click(object sender,RoutedEventArgs e)=>OtevritEditor(null);
    private void Upravit_Click(object sender,RoutedEventArgs e){ if(VybranaZakazka() is {} z) OtevritEditor(z); else VyberteZakazku(); }
    /// <summary>
    /// ContainerFromElement maps the clicked element to its row; double-clicks on headers or empty
    /// space find no row and do nothing.
    /// </summary>
    private void Tabulka_DoubleClick(object sender,System.Windows.Input.MouseButtonEventArgs e){if(System.Windows.Controls.ItemsControl.ContainerFromElement(TabulkaServisniZakazky,e.OriginalSource as DependencyObject) is System.Windows.Controls.DataGridRow row && row.Item is Radek rd)OtevritEditor(rd.Zakazka);}
    private void OtevritEditor(ServisniZakazka? z)
    {
        try
        {
            ServisniZakazkaEditOkno dialog;
            // The loading overlay is disposed as soon as the editor is constructed, so it covers
            // only the editor's setup, not the time it stays open; null starts a new order.
            using (NacitaciOkno.Zobrazit(this, z == null ? "Připravuji novou servisní zakázku…" : "Načítám servisní zakázku…"))
                dialog = new ServisniZakazkaEditOkno(z) { Owner = this };
            // The list is reloaded only when the editor reports saved changes.
            dialog.ShowDialog(); if (dialog.ZmenyUlozeny) NacistData();
        }
        catch (Exception ex) { ZobrazitChybu("Formulář zakázky se nepodařilo otevřít", ex); }
    }
    private void PrijemPdf_Click(object sender,RoutedEventArgs e)=>Tisknout(true);
    private void VyjadreniPdf_Click(object sender,RoutedEventArgs e)=>Tisknout(false);
    private void Tisknout(bool prijem)
    {
        var vybrana = VybranaZakazka(); if(vybrana==null) { VyberteZakazku(); return; }
        // The order is read again by id instead of using the grid's copy, so the PDF reflects the
        // stored data and a deleted order ends in a message. The viewer name is the order number
        // plus "_prijem" or "_vyjadreni".
        try { using var db=new Databaze.UcetniDatabaze(); var zakazka=db.ServisniZakazky.AsNoTracking().SingleOrDefault(x=>x.Id==vybrana.Id)??throw new InvalidOperationException("Zakázka již neexistuje."); var path=prijem ? PdfTiskSluzba.GenerovatPrijmovyServisniProtokolPdf(db,zakazka) : PdfTiskSluzba.GenerovatServisniVyjadreniPdf(db,zakazka); PdfTiskSluzba.OtevritPdfVProhlizeci(path,zakazka.CisloZakazky+"_"+(prijem?"prijem":"vyjadreni")); }
        catch(Exception ex){ZobrazitChybu("Protokol se nepodařilo vytisknout",ex);}
    }
    private void Faktura_Click(object sender,RoutedEventArgs e)
    {
        var zakazka=VybranaZakazka(); if(zakazka==null) {VyberteZakazku();return;}
        // The check runs on the row as last loaded.
        if(!LzeFakturovat(zakazka)) {MessageBox.Show(this,"Fakturu lze vystavit pouze k dokončené zakázce, která ještě nemá fakturu.","Servis",MessageBoxButton.OK,MessageBoxImage.Information);return;}
        if(MessageBox.Show(this,"Vystavit a uložit fakturu k zakázce "+zakazka.CisloZakazky+"?","Vystavit fakturu",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
        try
        {
            VydanaFaktura faktura;
            using (var db=new Databaze.UcetniDatabaze()) faktura=ServisSluzba.VytvoritFakturu(db,zakazka.Id);
            // Reload happens before the edit question, so the grid already shows the invoice
            // number and invoicing is turned off for this order.
            NacistData();
            var upravit=MessageBox.Show(this,"Faktura "+faktura.CisloDokladu+" byla vystavena a uložena.\n\nChcete ji nyní otevřít k úpravě (např. pro přidání dalších položek nebo zboží)?","Servis",MessageBoxButton.YesNo,MessageBoxImage.Question);
            if(upravit==MessageBoxResult.Yes)
            {
                // Polozky are included so the editor receives the invoice lines; if the invoice is
                // no longer found, nothing opens.
                using var db=new Databaze.UcetniDatabaze(); var zailoz=db.VydaneFaktury.AsNoTracking().Include(f=>f.Polozky).SingleOrDefault(f=>f.Id==faktura.Id);
                if(zailoz!=null) { new FakturaEditOkno(zailoz){Owner=this}.ShowDialog(); NacistData(); }
            }
        }catch(Exception ex){ZobrazitChybu("Fakturu se nepodařilo vystavit",ex);}
    }
    private void Smazat_Click(object sender,RoutedEventArgs e)
    {
        var z=VybranaZakazka(); if(z==null) {VyberteZakazku();return;}
        // Deleting removes only the order; the linked invoice is mentioned in the warning because
        // it stays.
        var faktura=z.VydanaFakturaId==null?string.Empty:"\nNavázaná faktura zůstane zachována.";
        if(MessageBox.Show(this,"Opravdu smazat zakázku "+z.CisloZakazky+"?"+faktura,"Smazat zakázku",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
        try
        {
            // Lookup, lock check on the order's stored year and removal run in one transaction; a
            // missing order or locked year throws before Remove, the transaction is disposed
            // uncommitted, and the list is reloaded only after commit.
            using var db=new Databaze.UcetniDatabaze(); using var t=db.Database.BeginTransaction(); var x=db.ServisniZakazky.SingleOrDefault(a=>a.Id==z.Id)??throw new InvalidOperationException("Zakázka již neexistuje."); if(AgendaSluzba.JeRokUzamceny(db,x.UcetniRok))throw new InvalidOperationException($"Účetní rok {x.UcetniRok} je uzamčen."); db.ServisniZakazky.Remove(x); db.SaveChanges(); t.Commit(); NacistData();
        }catch(Exception ex){ZobrazitChybu("Zakázku se nepodařilo smazat",ex);}
    }
    /// <summary>
    /// Returns silently without a selection; it is called only from the context menu, whose status
    /// item is disabled then.
    /// </summary>
    private void ZmenitStav(string stav)
    {
        var z=VybranaZakazka(); if(z==null) return;
        try{using var db=new Databaze.UcetniDatabaze();ServisSluzba.ZmenitStav(db,z.Id,stav);NacistData();}catch(Exception ex){ZobrazitChybu("Stav zakázky se nepodařilo změnit",ex);}
    }
    /// <summary>
    /// Right-click selects the row under the pointer before the menu opens, so the menu acts on
    /// that row; a click outside rows clears the selection.
    /// </summary>
    private void Tabulka_PreviewMouseRightButtonDown(object sender,System.Windows.Input.MouseButtonEventArgs e)
    {if(System.Windows.Controls.ItemsControl.ContainerFromElement(TabulkaServisniZakazky,e.OriginalSource as DependencyObject) is System.Windows.Controls.DataGridRow row){row.IsSelected=true;row.Focus();}else TabulkaServisniZakazky.UnselectAll();}
    /// <summary>
    /// The menu is rebuilt on every opening so enabled and checked states match the current
    /// selection; each entry of PlatneStavy becomes an item checked when it equals the order's
    /// Stav.
    /// </summary>
    private void Tabulka_ContextMenuOpening(object sender,System.Windows.Controls.ContextMenuEventArgs e)
    {var z=VybranaZakazka();var menu=TabulkaServisniZakazky.ContextMenu!;menu.Items.Clear();void Add(string text,RoutedEventHandler akce,bool enabled=true){var item=new System.Windows.Controls.MenuItem{Header=text,IsEnabled=enabled};item.Click+=akce;menu.Items.Add(item);}
    Add("+ Nová zakázka / posudek",Nova_Click);Add("Upravit",Upravit_Click,z!=null);
    var status=new System.Windows.Controls.MenuItem{Header="Změnit stav",IsEnabled=z!=null};foreach(var stav in ServisSluzba.PlatneStavy){var item=new System.Windows.Controls.MenuItem{Header=stav,IsCheckable=true,IsChecked=z?.Stav==stav};item.Click+=(_,_)=>ZmenitStav(stav);status.Items.Add(item);} menu.Items.Add(status);menu.Items.Add(new System.Windows.Controls.Separator());
    Add("Příjmový protokol (PDF)",PrijemPdf_Click,z!=null);Add("Servisní vyjádření / předání (PDF)",VyjadreniPdf_Click,z!=null);Add("Vystavit fakturu",Faktura_Click,z!=null&&LzeFakturovat(z));Add("Smazat",Smazat_Click,z!=null);}
    private void VyberteZakazku()=>MessageBox.Show(this,"Vyberte servisní zakázku.","Servis",MessageBoxButton.OK,MessageBoxImage.Information);
    /// <summary>
    /// The error box is skipped when the licence dialog reports that it handled the exception.
    /// </summary>
    private void ZobrazitChybu(string popis,Exception ex){if(!ZapisZakazanLicenciDialog.Zpracovat(this,ex))MessageBox.Show(this,popis+":\n"+ex.Message,"Servis",MessageBoxButton.OK,MessageBoxImage.Error);}
    private void UlozitRozlozeni(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try { SpravceRozlozeniDataGridu.Ulozit(TabulkaServisniZakazky,"ServisniZakazky"); }
        catch (Exception ex) { ZobrazitChybu("Rozložení tabulky se nepodařilo uložit", ex); }
    }
    /// <summary>
    /// Grid row: the order plus its resolved invoice text. Example: device "Pračka" with model "X1"
    /// shows "Pračka / X1"; a blank model shows "Pračka".
    /// </summary>
    private sealed record Radek(ServisniZakazka Zakazka,string CisloFaktury){public string ZarizeniModel=>string.IsNullOrWhiteSpace(Zakazka.VyrobceModel)?Zakazka.ZarizeniNazev:Zakazka.ZarizeniNazev+" / "+Zakazka.VyrobceModel;}
}
