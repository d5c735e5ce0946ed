/*
 * Keeps the built-in posting templates in the database and tells listeners when templates change.
 * ZajistitVychoziPredkontace compares a fixed list built through Nova with the stored rows by code
 * and inserts only the missing ones, so a repeat call adds nothing. Rows that already exist just
 * get their system flag back. JeVychoziSystemovaZkratka checks codes against a separate set
 * holding the same codes as that list, so a new default must be added to both.
 */
using Účetní.Databaze;
using Účetní.Modely;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Účetní.Sluzby
{
	/// <summary>
	/// The event is static, so the class keeps its subscribers referenced until they unsubscribe.
	/// OznamitZmenuPredkontaci does nothing when nobody listens; its argument, null by default,
	/// names the template to select.
	/// </summary>
	public static class PredkontaceSluzba
	{
		/// <summary>Vyvolá se po změně předkontací; parametr nese ID vybrané předkontace.</summary>
		public static event Action<int?>? PredkontaceZmeneny;

		/// <summary>Ohlásí změnu předkontací.</summary>
		public static void OznamitZmenuPredkontaci(int? vybranaId = null)
			=> PredkontaceZmeneny?.Invoke(vybranaId);

		/// <summary>Zkratky výchozích systémových předkontací.</summary>
		private static readonly HashSet<string> VychoziZkratky = new(StringComparer.Ordinal)
		{
			"IT-SLUZBY", "OST-PRIJEM", "PRODEJ-ZBOZI", "PRODEJ-MAJETKU", "PROVOZ",
			"MATERIAL", "NAKUP-ZBOZI", "SUBDODAVKY", "NAJEM", "ENERGIE",
			"TELEFON-INTERNET", "CESTOVNE", "AUTO-PROVOZ", "REKLAMA", "KANCELAR",
			"POJISTENI", "MZDY", "UROKY", "BANK-POPL", "VKLAD",
			"UVER-CERPANI", "VRATKA-DPH", "FU-VRATKA", "PREPLATEK-P", "PREPLATEK-V",
			"SPOTREBA", "ODVODY", "SOC-OSVC", "ZDR-OSVC", "DAN-PRIJ",
			"DPH-ODVOD", "POKUTY", "UVER-SPLATKA", "PREVOD", "PREVOD-PRIJEM"
		};

		/// <summary>
		/// Null returns false. The comparison is ordinal, so case must match exactly.
		/// </summary>
		public static bool JeVychoziSystemovaZkratka(string? zkratka)
			=> zkratka != null && VychoziZkratky.Contains(zkratka);

		public static void ZajistitVychoziPredkontace(UcetniDatabaze db)
		{
			// Each template sets its direction (Prijem or Vydej, without diacritics), whether it
			// is taxable, and its journal column. Only BANK-POPL and FU-VRATKA carry text for
			// matching bank entries.
			var vychozi = new[]
			{
				Nova("IT-SLUZBY", "Příjem za IT služby", "Prijem", true,
					"Příjmy ze samostatné činnosti"),
				Nova("OST-PRIJEM", "Ostatní zdanitelné příjmy", "Prijem", true,
					"Ostatní příjmy zahrnované do základu daně"),
				Nova("PROVOZ", "Provozní výdaje (SW, hardware, materiál)", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("BANK-POPL", "Bankovní poplatky", "Vydej", true,
					"Ostatní daňové výdaje", pravidloBanka: "poplatek"),
				Nova("VKLAD", "Osobní vklad podnikatele", "Prijem", false,
					"Příjmy neovlivňující základ daně"),
				Nova("SPOTREBA", "Osobní spotřeba / převod na soukromý účet", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("ODVODY", "Sociální a zdravotní pojištění OSVČ", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("DAN-PRIJ", "Daň z příjmů fyzických osob", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("PREVOD", "Průběžná položka (převod mezi účty / pokladnou)", "Vydej", false,
					"Průběžné položky"),
				Nova("PRODEJ-ZBOZI", "Tržby z prodeje zboží", "Prijem", true,
					"Příjmy ze samostatné činnosti"),
				Nova("PRODEJ-MAJETKU", "Příjem z prodeje obchodního majetku", "Prijem", true,
					"Ostatní příjmy zahrnované do základu daně"),
				Nova("MATERIAL", "Nákup materiálu", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("NAKUP-ZBOZI", "Nákup zboží k dalšímu prodeji", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("SUBDODAVKY", "Subdodávky a externí služby", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("NAJEM", "Nájemné provozovny a pracovních prostor", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("ENERGIE", "Energie a služby provozovny", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("TELEFON-INTERNET", "Telefon, internet a datové služby", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("CESTOVNE", "Cestovní náhrady a pracovní cesty", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("AUTO-PROVOZ", "Provoz vozidla pro podnikání", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("REKLAMA", "Reklama a propagace", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("KANCELAR", "Kancelářské potřeby a drobný majetek", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("POJISTENI", "Provozní a podnikatelské pojištění", "Vydej", true,
					"Výdaje na dosažení, zajištění a udržení příjmů"),
				Nova("MZDY", "Mzdy a odvody zaměstnavatele", "Vydej", true,
					"Mzdové výdaje"),
				Nova("UROKY", "Úroky z podnikatelských úvěrů", "Vydej", true,
					"Ostatní daňové výdaje"),
				Nova("UVER-CERPANI", "Čerpání úvěru (nedaňový příjem)", "Prijem", false,
					"Příjmy neovlivňující základ daně"),
				Nova("VRATKA-DPH", "Vrácení nadměrného odpočtu DPH", "Prijem", false,
					"Příjmy neovlivňující základ daně"),
				Nova("FU-VRATKA", "Vratka přeplatku od finančního úřadu", "Prijem", false,
					"Příjmy neovlivňující základ daně", pravidloBanka: "Finanční úřad"),
				Nova("SOC-OSVC", "Sociální pojištění OSVČ", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("ZDR-OSVC", "Zdravotní pojištění OSVČ", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("DPH-ODVOD", "Odvod DPH finančnímu úřadu", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("POKUTY", "Pokuty a penále (nedaňový výdaj)", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("UVER-SPLATKA", "Splátka jistiny úvěru (nedaňový výdaj)", "Vydej", false,
					"Výdaje neovlivňující základ daně"),
				Nova("PREVOD-PRIJEM", "Převod mezi vlastními účty – příjem", "Prijem", false,
					"Průběžné položky"),
				Nova("PREPLATEK-P", "Přijatý přeplatek / omylná platba (nedaňový)", "Prijem", false,
					"Příjmy neovlivňující základ daně"),
				Nova("PREPLATEK-V", "Vrácení přeplatku / omylné platby (nedaňový)", "Vydej", false,
					"Výdaje neovlivňující základ daně")
			};
			// All templates are loaded into memory. ToDictionary throws if two stored rows share a
			// code, and with the ordinal comparer, codes that differ only in case are separate
			// keys.
			var existujici = db.Predkontace.ToList().ToDictionary(p => p.Zkratka, StringComparer.Ordinal);
			bool zmena = false;
			foreach (var nova in vychozi)
			{
				// An existing row keeps its stored name, direction, tax flag and column, so user
				// edits survive; only JeSystemovy is set again.
				if (existujici.TryGetValue(nova.Zkratka, out var stavajici))
				{
					if (!stavajici.JeSystemovy)
					{
						stavajici.JeSystemovy = true;
						zmena = true;
					}
				}
				else
				{
					db.Predkontace.Add(nova);
					// Keeps the lookup in step with the pending insert, so a code cannot be queued
					// twice within one call.
					existujici.Add(nova.Zkratka, nova);
					zmena = true;
				}
			}
			// Saving only on change means no database write when all defaults already exist.
			if (zmena) db.SaveChanges();
		}

		private static Predkontace Nova(string zkratka, string nazev, string typPohybu, bool jeDanovy,
			string sloupecDeniku, string? pravidloBanka = null)
		{
			// New templates are always active and marked as system.
			var predkontace = new Predkontace
			{
				Zkratka = zkratka,
				Nazev = nazev,
				TypPohybu = typPohybu,
				JeDanovy = jeDanovy,
				SloupecDeniku = sloupecDeniku,
				Aktivni = true,
				JeSystemovy = true
			};
			// Without a rule, the entity keeps its own default for PravidloBanka.
			if (pravidloBanka != null)
				predkontace.PravidloBanka = pravidloBanka;
			return predkontace;
		}
	}
}
