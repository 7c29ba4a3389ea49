/*
 * Holds the shell's header strings and notifies bound controls when they change. Apply copies each
 * ShellFace field through the private setters. Set raises PropertyChanged only when a value
 * actually differs, so a refresh that changes nothing notifies nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using HamCommandCenter.Core;

namespace HamCommandCenter.App;

/// <summary>
/// The shell's display state: clock, station, mode, band, solar, propagation,
/// desk, rig and transmit status, refreshed from a <see cref="ShellFace"/>.
/// </summary>
public sealed class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Placeholder text shown until the first Apply replaces it.
    /// </summary>
    private string _utc = "--:--:--";
    public string Utc { get => _utc; private set => Set(ref _utc, value); }

    private string _local = "--:--:--";
    public string Local { get => _local; private set => Set(ref _local, value); }

    private string _date = "----------- · ---";
    public string Date { get => _date; private set => Set(ref _date, value); }

    private string _station = "";
    public string Station { get => _station; private set => Set(ref _station, value); }

    private string _brand = "";
    public string Brand { get => _brand; private set => Set(ref _brand, value); }

    private string _mode = "—";
    public string Mode { get => _mode; private set => Set(ref _mode, value); }

    private string _dx = "—";
    public string Dx { get => _dx; private set => Set(ref _dx, value); }

    private string _solar = "";
    public string Solar { get => _solar; private set => Set(ref _solar, value); }

    private string _prop = "";
    public string Prop { get => _prop; private set => Set(ref _prop, value); }

    private string _desk = "—";
    public string Desk { get => _desk; private set => Set(ref _desk, value); }

    private string _rig = "";
    public string Rig { get => _rig; private set => Set(ref _rig, value); }

    /// <summary>
    /// Starts at RX, so the transmit status reads receive before any face has been applied.
    /// </summary>
    private string _tx = "RX";
    public string Tx { get => _tx; private set => Set(ref _tx, value); }

    public void Apply(ShellFace face)
    {
        // Each assignment goes through Set, so only the fields that differ from the last face
        // raise an event.
        Utc = face.Utc;
        Local = face.Local;
        Date = face.Date;
        Station = face.Station;
        Brand = face.Brand;
        Mode = face.Mode;
        Dx = face.Dx;
        Solar = face.Solar;
        Prop = face.Prop;
        Desk = face.Desk;
        Rig = face.Rig;
        Tx = face.Tx;
    }

    /// <summary>
    /// CallerMemberName fills name with the calling property, for example Mode, so each setter
    /// notifies under its own name without passing a string.
    /// </summary>
    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        // String equality compares by value, so reassigning an equal string is a no-op and raises
        // no event.
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
