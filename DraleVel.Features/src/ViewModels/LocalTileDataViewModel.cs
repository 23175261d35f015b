using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;

namespace DraleVel.ViewModels;

public partial class LocalTileDataViewModel : ObservableObject
{
    private readonly Func<int, (int ItemIndex, int Price)> _loadTc;
    private readonly Action<int, int, int> _commitTc;
    private bool _loadingTc;

    public LocalTileDataRecord Record { get; }

    private int _tcItemIndex = -1;
    private string _tcPriceText = "0";

    public LocalTileDataViewModel(
        LocalTileDataRecord record,
        Func<int, (int ItemIndex, int Price)> loadTc,
        Action<int, int, int> commitTc)
    {
        Record = record;
        _loadTc = loadTc;
        _commitTc = commitTc;

        // Without Tc, the item and price fields keep -1 and "0" until Tc is switched on.
        if (record.Tc)
        {
            LoadTcFields();
        }
    }

    public bool Move
    {
        get => Record.Move;
        set
        {
            Record.Move = value;
            OnPropertyChanged(nameof(Move));
            RefreshComputedState();
        }
    }

    public bool Fight
    {
        get => Record.Fight;
        set
        {
            Record.Fight = value;
            OnPropertyChanged(nameof(Fight));
            NormalizeAndRefresh();
        }
    }

    public bool Shop
    {
        get => Record.Shop;
        set
        {
            Record.Shop = value;
            OnPropertyChanged(nameof(Shop));
            NormalizeAndRefresh();
        }
    }

    public bool Tc
    {
        get => Record.Tc;
        set
        {
            Record.Tc = value;
            OnPropertyChanged(nameof(Tc));
            // Switching Tc on reloads the fields for the current TcIndex. Switching it off leaves
            // them as they are and does not force Move.
            if (value)
            {
                LoadTcFields();
            }

            RefreshComputedState();
        }
    }

    public bool Special
    {
        get => Record.Special;
        set
        {
            Record.Special = value;
            OnPropertyChanged(nameof(Special));
            NormalizeAndRefresh();
        }
    }

    public bool Warp
    {
        get => Record.Warp;
        set
        {
            Record.Warp = value;
            OnPropertyChanged(nameof(Warp));
            NormalizeAndRefresh();
        }
    }

    public bool Teleport
    {
        get => Record.Teleport;
        set
        {
            Record.Teleport = value;
            OnPropertyChanged(nameof(Teleport));
            NormalizeAndRefresh();
        }
    }

    public int FightIndex
    {
        get => Record.FightIndex;
        set
        {
            Record.FightIndex = value;
            OnPropertyChanged(nameof(FightIndex));
        }
    }

    public int ShopIndex
    {
        get => Record.ShopIndex;
        set
        {
            Record.ShopIndex = value;
            OnPropertyChanged(nameof(ShopIndex));
        }
    }

    public int TcIndex
    {
        get => Record.TcIndex;
        set
        {
            // Order matters: while Tc is on, the pending item and price are saved under the old
            // TcIndex before it changes, then the fields are reloaded from the new index.
            if (Record.Tc)
            {
                CommitTcFields();
            }

            Record.TcIndex = value;
            OnPropertyChanged(nameof(TcIndex));
            LoadTcFields();
        }
    }

    public int SpecialIndex
    {
        get => Record.SpecialIndex;
        set
        {
            Record.SpecialIndex = value;
            OnPropertyChanged(nameof(SpecialIndex));
            RefreshComputedState();
        }
    }

    public int TeleportIndex
    {
        get => Record.TeleportIndex;
        set
        {
            Record.TeleportIndex = value;
            OnPropertyChanged(nameof(TeleportIndex));
        }
    }

    public int TextIndex
    {
        get => Record.TextIndex;
        set
        {
            Record.TextIndex = value;
            OnPropertyChanged(nameof(TextIndex));
        }
    }

    public int TcItemIndex
    {
        get => _tcItemIndex;
        set
        {
            _tcItemIndex = value;
            OnPropertyChanged(nameof(TcItemIndex));
            CommitTcFields();
        }
    }

    public string TcPriceText
    {
        get => _tcPriceText;
        set
        {
            _tcPriceText = value;
            OnPropertyChanged(nameof(TcPriceText));
            CommitTcFields();
        }
    }

    /// <summary>
    /// Each flag is editable only while no incompatible flag is set. These are re-raised after
    /// every flag change.
    /// </summary>
    public bool CanToggleMove => !Fight && !Shop && !Special && !Warp && !Teleport;

    public bool CanToggleFight => !Shop && !Tc && !Special && !Warp && !Teleport;

    public bool CanToggleShop => !Fight && !Tc && !Special && !Warp && !Teleport;

    public bool CanToggleTc => !Fight && !Shop && !Special && !Warp && !Teleport;

    public bool CanToggleSpecial => !Fight && !Shop && !Tc;

    public bool CanToggleWarp => !Fight && !Shop && !Tc && !Teleport;

    /// <summary>
    /// Teleport may be combined with Special only when SpecialIndex is non-zero, which is why the
    /// SpecialIndex setter refreshes these states.
    /// </summary>
    public bool CanToggleTeleport => !Fight && !Shop && !Tc && !Warp && (!Special || SpecialIndex != 0);

    public bool IsTextVisible => !Fight && !Shop && !Tc && !Warp && !Teleport;

    private void NormalizeAndRefresh()
    {
        // Any of these flags forces Move on. CanToggleMove is then false, so Move cannot be turned
        // off while they are set.
        if (Fight || Shop || Special || Warp || Teleport)
        {
            Record.Move = true;
            OnPropertyChanged(nameof(Move));
        }

        RefreshComputedState();
    }

    private void RefreshComputedState()
    {
        OnPropertyChanged(nameof(CanToggleMove));
        OnPropertyChanged(nameof(CanToggleFight));
        OnPropertyChanged(nameof(CanToggleShop));
        OnPropertyChanged(nameof(CanToggleTc));
        OnPropertyChanged(nameof(CanToggleSpecial));
        OnPropertyChanged(nameof(CanToggleWarp));
        OnPropertyChanged(nameof(CanToggleTeleport));
        OnPropertyChanged(nameof(IsTextVisible));
    }

    private void LoadTcFields()
    {
        var (itemIndex, price) = _loadTc(Record.TcIndex);
        // The flag stops the TcItemIndex and TcPriceText setters from committing midway, which
        // would write the new item together with the previous price text.
        _loadingTc = true;
        TcItemIndex = itemIndex;
        TcPriceText = price.ToString();
        _loadingTc = false;
    }

    private void CommitTcFields()
    {
        if (_loadingTc)
        {
            return;
        }

        // Price text that does not parse as an integer commits nothing, not even the item index,
        // until the text is valid.
        if (int.TryParse(_tcPriceText, out var price))
        {
            _commitTc(Record.TcIndex, _tcItemIndex, price);
        }
    }
}
