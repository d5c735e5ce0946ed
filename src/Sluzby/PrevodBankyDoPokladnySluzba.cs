/*
 * Turns one bank withdrawal into a numbered cash receipt inside a single database transaction.
 * Prevest first checks the bank document, then makes sure the PREVOD template and the receipt
 * number series exist. It saves the receipt to get its key, links the two documents to each other
 * and to PREVOD, and writes both into the cash journal before committing. Any exception leaves the
 * transaction uncommitted.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby
{
	/// <summary>
	/// Transakční převod jednoho bankovního výdaje do pokladny. Vazbu nese pole
	/// <c>PokladniDoklad.BankovniDokladId</c>; neodhaduje podle textu ani podle
	/// částky a nevytvoří DPH, cizí měnu ani fakturu.
	/// </summary>
	public static class PrevodBankyDoPokladnySluzba
	{
		/// <summary>
		/// Založí příjmový pokladní doklad z kladného bankovního výdaje a oba doklady promítne do peněžního deníku.
		/// </summary>
		public static PokladniDoklad Prevest(UcetniDatabaze db, int bankovniDokladId)
		{
			// Disposing an uncommitted transaction rolls it back, so the saves below are undone if
			// a later step throws.
			using var transakce = db.Database.BeginTransaction();
			var banka = db.BankovniDoklady.SingleOrDefault(d => d.Id == bankovniDokladId)
				?? throw new InvalidOperationException("Bankovní doklad již neexistuje.");

			if (AgendaSluzba.JeRokUzamceny(db, banka.UcetniRok)
				|| AgendaSluzba.NacistAgenduProRok(db, banka.UcetniRok) == null)
			{
				throw new InvalidOperationException("Účetní rok není založen nebo je uzamčen.");
			}
			if (banka.Smer != "Výdaj" || banka.Castka <= 0)
				throw new InvalidOperationException("Do pokladny lze převést pouze kladný bankovní výdaj.");
			if (banka.VydanaFakturaId.HasValue || banka.PrijataFakturaId.HasValue)
				throw new InvalidOperationException("Bankovní doklad spárovaný s fakturou nelze převést do pokladny.");
			// The link is checked from both sides, so a receipt that points to this withdrawal
			// blocks a second transfer even when the bank side has no receipt id.
			if (banka.PokladniDokladId.HasValue || db.PokladniDoklady.Any(p => p.BankovniDokladId == banka.Id))
				throw new InvalidOperationException("Tento bankovní doklad již má převod do pokladny.");

			PredkontaceSluzba.ZajistitVychoziPredkontace(db);
			var predkontace = db.Predkontace.SingleOrDefault(p => p.Zkratka == "PREVOD")
				?? throw new InvalidOperationException("Systémová předkontace PREVOD není dostupná.");
			// ZajistitVychoziPredkontace does not overwrite existing templates, so an edited
			// PREVOD is rejected here instead of posting the transfer as taxable.
			if (predkontace.JeDanovy || predkontace.SloupecDeniku != "Průběžné položky" || predkontace.TypPohybu != "Vydej")
				throw new InvalidOperationException("Předkontace PREVOD má neočekávané nastavení. Opravte ji před převodem.");

			CiselneRadySluzba.ZajistitVychoziRady(db, banka.UcetniRok);
			// Chybí-li řada příjmových pokladních dokladů, založí se.
			if (!db.CiselneRady.Any(r => r.UcetniRok == banka.UcetniRok && r.Agenda == "PokladnaPrijem"))
			{
				// The new series uses the prefix PP followed by the year, with four digits.
				db.CiselneRady.Add(new CiselnaRada
				{
					UcetniRok = banka.UcetniRok,
					Agenda = "PokladnaPrijem",
					Nazev = "Příjmové pokladní doklady",
					Prefix = $"PP{banka.UcetniRok}",
					PocetMist = 4,
					Aktivni = true
				});
				db.SaveChanges();
			}

			// An existing inactive series is not reactivated; the transfer stops instead.
			if (!db.CiselneRady.Any(r => r.UcetniRok == banka.UcetniRok
					&& r.Agenda == "PokladnaPrijem" && r.Aktivni))
			{
				throw new InvalidOperationException("Pro příjmové pokladní doklady není aktivní číselná řada.");
			}
			string cislo = CiselneRadySluzba.PridelitDalsiCislo(db, "PokladnaPrijem", banka.UcetniRok);
			if (db.PokladniDoklady.Any(p => p.UcetniRok == banka.UcetniRok && p.CisloDokladu == cislo))
			{
				throw new InvalidOperationException("Číselná řada vygenerovala již použitý pokladní doklad " + cislo
					+ ". Převod nebyl proveden.");
			}

			var pokladna = new PokladniDoklad
			{
				UcetniRok = banka.UcetniRok,
				CisloDokladu = cislo,
				DatumUhrady = banka.DatumUhrady,
				Smer = "Příjem",
				Castka = banka.Castka,
				Popis = "Dotace pokladny – výběr z bankomatu (k dokladu " + banka.CisloDokladu + ")",
				PredkontaceId = predkontace.Id,
				BankovniDokladId = banka.Id
			};
			db.PokladniDoklady.Add(pokladna);
			// This save assigns pokladna.Id, which the back link below needs.
			db.SaveChanges();

			banka.PokladniDokladId = pokladna.Id;
			banka.PredkontaceId = predkontace.Id;
			// Both documents now carry PREVOD, whose column was checked above to be Průběžné
			// položky.
			PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, banka);
			PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, pokladna);
			db.SaveChanges();
			transakce.Commit();
			return pokladna;
		}
	}
}
