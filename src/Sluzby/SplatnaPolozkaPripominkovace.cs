using Microsoft.EntityFrameworkCore;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Jedna položka "Splatné/po termínu" v Připomínkovači — konkrétní připomínka se svým termínem.
/// </summary>
/// <param name="Druh">O jaký druh připomínky se jedná — viz <see cref="DruhPolozkyPripominkovace"/>.</param>
/// <param name="ZdrojId">Id zdroje, ze kterého položka vznikla.</param>
/// <param name="Termin">Datum splatnosti nebo termínu.</param>
/// <param name="Nazev">Kratký titulek položky.</param>
/// <param name="AkceText">Lidsky čitelný popis toho, co se má udělat.</param>
/// <param name="OpakovaniText">K jaké položce se připomínka váže.</param>
/// <param name="DetailText">Krátký dodatek k položce.</param>
/// <param name="Pravidlo">Případné již existující pravidlo (<see cref="Pripominka"/>), které
/// tuto položku eviduje; <c>null</c> pro položku, která zatím nemá pravidlo žádné.</param>
/// <param name="PocetUpominek">Kolik upomínek položka eviduje; výchozí hodnota je <c>0</c>.</param>
public sealed record SplatnaPolozkaPripominkovace(
    DruhPolozkyPripominkovace Druh,
    int ZdrojId,
    DateTime Termin,
    string Nazev,
    string AkceText,
    string OpakovaniText,
    string DetailText,
    Pripominka? Pravidlo = null,
    int PocetUpominek = 0);
