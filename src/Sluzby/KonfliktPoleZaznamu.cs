/*
 * One field that both this user and another changed since the record was loaded. The conflict
 * window binds its rows to these objects and stores the user's choice in PonechatLokalni.
 */
using System.ComponentModel;

namespace Účetní.Sluzby;

/// <summary>
/// Pole záznamu v konfliktu mezi lokální a databázovou hodnotou.
/// </summary>
public sealed class KonfliktPoleZaznamu(string zaznam, string pole, object? lokalniHodnota, object? databazovaHodnota) : INotifyPropertyChanged
{
    private bool _ponechatLokalni = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Zaznam { get; } = zaznam;
    public string Pole { get; } = pole;
    public object? LokalniHodnota { get; } = lokalniHodnota;
    public object? DatabazovaHodnota { get; } = databazovaHodnota;

    public bool PonechatLokalni
    {
        get => _ponechatLokalni;
        set
        {
            if (_ponechatLokalni == value) return;
            _ponechatLokalni = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PonechatLokalni)));
        }
    }
}
