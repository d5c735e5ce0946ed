/*
 * Defines licence modules as power-of-two bit flags, so several modules combine into one value.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace Účetní.Sluzby;

/// <summary>
/// Moduly zahrnuté v licenci.
/// </summary>
[Flags]
public enum ModulyLicence
{
    /// <summary>
    /// Zero means no module is licensed.
    /// </summary>
    Zadne = 0,
    Agenda = 1,
    Sklad = 2,
    Servis = 4,
    Dane = 8
}
