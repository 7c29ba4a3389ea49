/*
 * Builds the radio setup view entirely in code and wires its controls to the class's event
 * handlers. InitializeComponent creates the header and footer, assembles the radio, network,
 * serial and timing cards, and sets them as Content in a DockPanel. It then registers every named
 * control in a NameScope. This registration has to come after Content is set, because it walks the
 * logical tree that starts at this control. Small static helpers build the labels, hints, text
 * boxes, number boxes and combo items with shared style classes, and SetResource applies theme
 * resources only when the application defines them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace HamCommandCenter.App.Views;

public partial class RadioSetupWindow : UserControl
{
    /// <summary>
    /// These fields start as null! and are filled by InitializeComponent, so none of them may be
    /// read before it has run.
    /// </summary>
    internal TextBlock HeaderTitle = null!;
    internal TextBlock HeaderSubtitle = null!;
    internal Border StatusPill = null!;
    /// <summary>
    /// Starts as "STANDBY". Its font and accent colour come from theme keys when they exist.
    /// </summary>
    internal TextBlock StatusPillText = null!;
    internal TextBlock HamlibVersionText = null!;
    internal Button TestButton = null!;
    internal TextBlock ProbeText = null!;
    internal Button ApplyButton = null!;
    internal TextBlock RadioCardTitle = null!;
    internal StackPanel PresetPanel = null!;
    internal TextBlock PresetLabel = null!;
    internal ComboBox PresetBox = null!;
    /// <summary>
    /// MaxLength caps a typed preset name at 40 characters.
    /// </summary>
    internal TextBox PresetNameBox = null!;
    internal Button PresetSaveButton = null!;
    internal Button PresetDeleteButton = null!;
    internal TextBlock PresetHint = null!;
    internal TextBlock LinkLabel = null!;
    /// <summary>
    /// The four connection options carry the tags "direct", "sdr", "scu" and "icom". OnLinkChanged
    /// receives the selection.
    /// </summary>
    internal ComboBox LinkBox = null!;
    internal StackPanel ModelPanel = null!;
    internal TextBlock ModelLabel = null!;
    internal TextBlock ModelCountText = null!;
    internal TextBox FilterBox = null!;
    internal ComboBox ModelBox = null!;
    /// <summary>
    /// SdrPanel, AtrBox, AtrHostPanel, ScuHostPanel, IcomHostPanel, PttPortPanel, PanPanel,
    /// ScopeNote and the rotor controls are all created hidden. Nothing in this layout makes them
    /// visible.
    /// </summary>
    internal StackPanel SdrPanel = null!;
    internal TextBlock SdrIndexLabel = null!;
    /// <summary>
    /// The range is 0 to 9 with format "0", so the device index shows as a whole number.
    /// </summary>
    internal NumericUpDown SdrIndexBox = null!;
    internal TextBlock SdrPpmLabel = null!;
    internal NumericUpDown SdrPpmBox = null!;
    internal CheckBox SdrBiasTBox = null!;
    internal TextBlock SdrHint = null!;
    internal CheckBox AtrBox = null!;
    internal StackPanel AtrHostPanel = null!;
    internal TextBlock AtrHostLabel = null!;
    internal Button AtrOpenBtn = null!;
    internal TextBox AtrHostBox = null!;
    internal TextBlock AtrHostHint = null!;
    internal StackPanel ScuHostPanel = null!;
    internal TextBlock ScuHostLabel = null!;
    internal TextBox ScuHostBox = null!;
    internal TextBlock ScuUserLabel = null!;
    internal TextBox ScuUserBox = null!;
    internal TextBlock ScuPassLabel = null!;
    internal TextBox ScuPassBox = null!;
    internal TextBlock ScuHostHint = null!;
    internal StackPanel IcomHostPanel = null!;
    internal TextBlock IcomModelLabel = null!;
    /// <summary>
    /// The tags are the bare model numbers, such as "7300", without the "IC-" prefix.
    /// </summary>
    internal ComboBox IcomModelBox = null!;
    internal TextBlock IcomHostLabel = null!;
    internal Button IcomPanelBtn = null!;
    internal TextBox IcomHostBox = null!;
    internal TextBlock IcomUserLabel = null!;
    internal TextBox IcomUserBox = null!;
    internal TextBlock IcomPassLabel = null!;
    internal TextBox IcomPassBox = null!;
    internal TextBlock IcomHostHint = null!;
    internal CheckBox RotorBox = null!;
    internal TextBlock RotorHint = null!;
    /// <summary>
    /// Built before radioCard and added as the last child of that card's DockPanel. Every sibling
    /// is docked top, so this panel takes the remaining space.
    /// </summary>
    internal StackPanel LocalRigPanel = null!;
    internal TextBlock DigiCatLabel = null!;
    internal ComboBox DigiCatBox = null!;
    internal TextBlock DigiCatHint = null!;
    internal TextBlock ScopeNote = null!;
    internal StackPanel DirectPortsPanel = null!;
    internal TextBlock SerialPortLabel = null!;
    internal ComboBox PortBox = null!;
    internal Button RefreshPortsButton = null!;
    internal TextBlock BaudLabel = null!;
    internal ComboBox BaudBox = null!;
    internal StackPanel PttPortPanel = null!;
    internal TextBlock PttPortLabel = null!;
    internal ComboBox PttPortBox = null!;
    internal TextBlock PttPortHint = null!;
    /// <summary>
    /// This is a Grid, not a StackPanel. The in and out boxes sit in star columns with a 10-pixel
    /// gutter.
    /// </summary>
    internal Grid RadioAudioPanel = null!;
    internal TextBlock RadioAudioInLabel = null!;
    internal ComboBox RadioAudioInBox = null!;
    internal TextBlock RadioAudioOutLabel = null!;
    internal ComboBox RadioAudioOutBox = null!;
    internal CheckBox PanOnBox = null!;
    internal StackPanel PanPanel = null!;
    internal TextBlock PanIfLabel = null!;
    internal TextBox PanIfBox = null!;
    internal TextBlock PanSdrIndexLabel = null!;
    internal NumericUpDown PanSdrIndexBox = null!;
    internal CheckBox PanInvertedBox = null!;
    internal TextBlock PanHint = null!;
    /// <summary>
    /// Placed in column 2 of the main grid, beside the radio card in column 0. SerialCard takes row
    /// 2, and TimingCard takes row 2, column 2.
    /// </summary>
    internal Border NetCard = null!;
    internal TextBlock NetCardTitle = null!;
    internal TextBlock NetHint = null!;
    internal TextBlock TcpPortLabel = null!;
    internal TextBox ListenPortBox = null!;
    internal TextBlock TcpPortHint = null!;
    internal CheckBox BindAllBox = null!;
    internal TextBlock BindAllHint = null!;
    /// <summary>
    /// A read-only TextBox instead of a TextBlock, so the address text shown in the well can be
    /// selected and copied.
    /// </summary>
    internal TextBox ClientHint = null!;
    internal Border SerialCard = null!;
    internal TextBlock SerialCardTitle = null!;
    internal TextBlock DataBitsLabel = null!;
    internal ComboBox DataBox = null!;
    internal TextBlock ParityLabel = null!;
    internal ComboBox ParityBox = null!;
    internal TextBlock StopBitsLabel = null!;
    internal ComboBox StopBox = null!;
    internal TextBlock RtsLabel = null!;
    internal ComboBox RtsBox = null!;
    internal TextBlock DtrLabel = null!;
    internal ComboBox DtrBox = null!;
    internal TextBlock PttLabel = null!;
    internal ComboBox PttBox = null!;
    internal TextBlock PttHint = null!;
    internal StackPanel CivPanel = null!;
    internal TextBlock CivLabel = null!;
    internal TextBox CivBox = null!;
    internal TextBlock CivHint = null!;
    internal CheckBox AutoPowerBox = null!;
    internal Border TimingCard = null!;
    internal TextBlock TimingCardTitle = null!;
    internal TextBlock PollLabel = null!;
    /// <summary>
    /// Defaults are 500 ms within 100 to 10000 in steps of 50. The timeout defaults to 4000 within
    /// 100 to 30000.
    /// </summary>
    internal NumericUpDown PollBox = null!;
    internal TextBlock TimeoutLabel = null!;
    internal NumericUpDown TimeoutBox = null!;
    internal TextBlock RetryLabel = null!;
    internal NumericUpDown RetryBox = null!;
    internal TextBlock WriteDelayLabel = null!;
    internal NumericUpDown WriteDelayBox = null!;
    internal TextBlock PostWriteLabel = null!;
    internal NumericUpDown PostWriteBox = null!;
    internal CheckBox BothModesBox = null!;
    internal TextBlock TimingHint = null!;

    /// <summary>
    /// Builds the whole control tree in code in place of markup: header and footer docked top and
    /// bottom, then a two-column grid holding the radio, network, serial and timing cards. Every
    /// field is assigned here, which is what makes the null-forgiving initializers hold once
    /// construction finishes.
    /// </summary>
    private void InitializeComponent()
    {
        Background = Brushes.Transparent;
        SetResource(this, FontFamilyProperty, "UiFont");

        var header = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Padding = new Thickness(16, 10, 16, 10),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Children =
                        {
                            (HeaderTitle = new TextBlock
                            {
                                Name = nameof(HeaderTitle),
                                Text = "RADIO SETUP",
                                Classes = { "h1" }
                            }),
                            (HeaderSubtitle = new TextBlock
                            {
                                Name = nameof(HeaderSubtitle),
                                Classes = { "subtitle" },
                                Margin = new Thickness(0, 2, 0, 0),
                                Text = "One radio · Hamlib NET · many clients"
                            })
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 6,
                        Children =
                        {
                            (StatusPill = new Border
                            {
                                Name = nameof(StatusPill),
                                CornerRadius = new CornerRadius(10),
                                Padding = new Thickness(10, 4, 10, 4),
                                Background = new SolidColorBrush(Color.Parse("#143EC8E8")),
                                BorderBrush = new SolidColorBrush(Color.Parse("#663EC8E8")),
                                BorderThickness = new Thickness(1),
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Child = (StatusPillText = new TextBlock
                                {
                                    Name = nameof(StatusPillText),
                                    Text = "STANDBY",
                                    FontSize = 11,
                                    FontWeight = FontWeight.Bold
                                })
                            }),
                            (HamlibVersionText = new TextBlock
                            {
                                Name = nameof(HamlibVersionText),
                                Classes = { "subtitle" },
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Text = "Hamlib —",
                                FontSize = 11,
                                Margin = new Thickness(0, 4, 0, 0)
                            })
                        }
                    }
                }
            }
        };
        SetResource(header, Border.BackgroundProperty, "RailBrush");
        SetResource(header, Border.BorderBrushProperty, "NeonGradientSoftBrush");
        SetResource(StatusPillText, TextBlock.FontFamilyProperty, "MonoFont");
        SetResource(StatusPillText, TextBlock.ForegroundProperty, "AccentBrush");

        var footer = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Padding = new Thickness(16, 10, 16, 10),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    (TestButton = new Button
                    {
                        Name = nameof(TestButton),
                        Classes = { "secondary" },
                        Content = "Test CAT"
                    }),
                    (ProbeText = new TextBlock
                    {
                        Name = nameof(ProbeText),
                        [Grid.ColumnProperty] = 1,
                        Classes = { "subtitle" },
                        Margin = new Thickness(12, 0, 12, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Applies settings, starts rigctld, then reads frequency and mode from the radio."
                    }),
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            (ApplyButton = new Button
                            {
                                Name = nameof(ApplyButton),
                                Classes = { "primary" },
                                Content = "Apply"
                            })
                        }
                    }
                }
            }
        };
        SetResource(footer, Border.BackgroundProperty, "RailBrush");
        SetResource(footer, Border.BorderBrushProperty, "HairlineBrush");

        LocalRigPanel = new StackPanel
        {
            Name = nameof(LocalRigPanel),
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                (DigiCatLabel = FieldLabel(nameof(DigiCatLabel), "DIGI CAT", new Thickness(0, 10, 0, 3))),
                (DigiCatBox = new ComboBox { Name = nameof(DigiCatBox) }),
                (DigiCatHint = Hint(nameof(DigiCatHint), "", new Thickness(0, 4, 0, 0))),
                (ScopeNote = Hint(nameof(ScopeNote),
                    "This radio's scope leaves it only through its SCU/LAN port, not over USB: choose the OpenSCU connection to see it in RX.",
                    new Thickness(0, 6, 0, 0), visible: false)),
                (DirectPortsPanel = new StackPanel
                {
                    Name = nameof(DirectPortsPanel),
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                            Children =
                            {
                                new StackPanel
                                {
                                    Children =
                                    {
                                        (SerialPortLabel = FieldLabel(nameof(SerialPortLabel), "Serial port")),
                                        new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
                                            Children =
                                            {
                                                (PortBox = new ComboBox { Name = nameof(PortBox) }),
                                                (RefreshPortsButton = new Button
                                                {
                                                    Name = nameof(RefreshPortsButton),
                                                    [Grid.ColumnProperty] = 2,
                                                    Classes = { "secondary" },
                                                    Content = "Refresh",
                                                    Padding = new Thickness(10, 6, 10, 6)
                                                })
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Children =
                                    {
                                        (BaudLabel = FieldLabel(nameof(BaudLabel), "Baud")),
                                        (BaudBox = new ComboBox { Name = nameof(BaudBox) })
                                    }
                                }
                            }
                        },
                        (PttPortPanel = new StackPanel
                        {
                            Name = nameof(PttPortPanel),
                            Margin = new Thickness(0, 8, 0, 0),
                            IsVisible = false,
                            Children =
                            {
                                (PttPortLabel = FieldLabel(nameof(PttPortLabel), "Standard (PTT)")),
                                (PttPortBox = new ComboBox { Name = nameof(PttPortBox) }),
                                (PttPortHint = Hint(nameof(PttPortHint), "", new Thickness(0, 4, 0, 0)))
                            }
                        }),
                        (RadioAudioPanel = new Grid
                        {
                            Name = nameof(RadioAudioPanel),
                            ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                            Margin = new Thickness(0, 10, 0, 0),
                            Children =
                            {
                                new StackPanel
                                {
                                    Children =
                                    {
                                        (RadioAudioInLabel = FieldLabel(nameof(RadioAudioInLabel), "Sound card in (RX)")),
                                        (RadioAudioInBox = new ComboBox
                                        {
                                            Name = nameof(RadioAudioInBox),
                                            HorizontalAlignment = HorizontalAlignment.Stretch
                                        })
                                    }
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Children =
                                    {
                                        (RadioAudioOutLabel = FieldLabel(nameof(RadioAudioOutLabel), "Sound card out (TX)")),
                                        (RadioAudioOutBox = new ComboBox
                                        {
                                            Name = nameof(RadioAudioOutBox),
                                            HorizontalAlignment = HorizontalAlignment.Stretch
                                        })
                                    }
                                }
                            }
                        }),
                        (PanOnBox = new CheckBox
                        {
                            Name = nameof(PanOnBox),
                            Content = "Panadapter on the IF (RTL-SDR)",
                            Margin = new Thickness(0, 12, 0, 0)
                        }),
                        (PanPanel = new StackPanel
                        {
                            Name = nameof(PanPanel),
                            Margin = new Thickness(0, 6, 0, 0),
                            IsVisible = false,
                            Children =
                            {
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,10,Auto"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            Children =
                                            {
                                                (PanIfLabel = FieldLabel(nameof(PanIfLabel), "Radio IF (Hz)")),
                                                (PanIfBox = SetupBox(nameof(PanIfBox), "69011500"))
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Children =
                                            {
                                                (PanSdrIndexLabel = FieldLabel(nameof(PanSdrIndexLabel), "RTL-SDR")),
                                                (PanSdrIndexBox = Number(nameof(PanSdrIndexBox), 0, 9, 1, 0, "0"))
                                            }
                                        }
                                    }
                                },
                                (PanInvertedBox = new CheckBox
                                {
                                    Name = nameof(PanInvertedBox),
                                    Content = "Mirrored spectrum (oscillator above the signal)",
                                    Margin = new Thickness(0, 8, 0, 0),
                                    IsChecked = true
                                }),
                                (PanHint = Hint(nameof(PanHint),
                                    "The RTL-SDR on this PC listens to the radio's IF and RX shows it as the radio's scope. IC-746: 69011500 Hz, mirrored.",
                                    new Thickness(0, 4, 0, 0)))
                            }
                        })
                    }
                })
            }
        };
        PanSdrIndexBox.MinWidth = 110;

        var radioCard = new Border
        {
            Classes = { "card" },
            MinHeight = 300,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new DockPanel
            {
                Children =
                {
                    (RadioCardTitle = new TextBlock
                    {
                        Name = nameof(RadioCardTitle),
                        [DockPanel.DockProperty] = Dock.Top,
                        Classes = { "section-title" },
                        Text = "RADIO"
                    }),
                    (PresetPanel = new StackPanel
                    {
                        Name = nameof(PresetPanel),
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 0, 0, 10),
                        Children =
                        {
                            (PresetLabel = FieldLabel(nameof(PresetLabel), "Preset", new Thickness(0, 0, 0, 3))),
                            (PresetBox = new ComboBox
                            {
                                Name = nameof(PresetBox),
                                HorizontalAlignment = HorizontalAlignment.Stretch
                            }),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,8,Auto,8,Auto"),
                                Margin = new Thickness(0, 6, 0, 0),
                                Children =
                                {
                                    (PresetNameBox = new TextBox
                                    {
                                        Name = nameof(PresetNameBox),
                                        Classes = { "setup" },
                                        MaxLength = 40,
                                        PlaceholderText = "Preset name"
                                    }),
                                    (PresetSaveButton = new Button
                                    {
                                        Name = nameof(PresetSaveButton),
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "secondary" },
                                        Content = "Save preset"
                                    }),
                                    (PresetDeleteButton = new Button
                                    {
                                        Name = nameof(PresetDeleteButton),
                                        [Grid.ColumnProperty] = 4,
                                        Classes = { "secondary" },
                                        Content = "Delete"
                                    })
                                }
                            },
                            (PresetHint = Hint(nameof(PresetHint),
                                "Saves the radio, its connection and the sound card under this name.",
                                new Thickness(0, 4, 0, 0)))
                        }
                    }),
                    (LinkLabel = WithDock(FieldLabel(nameof(LinkLabel), "Connection", new Thickness(0, 0, 0, 3)), Dock.Top)),
                    (LinkBox = new ComboBox
                    {
                        Name = nameof(LinkBox),
                        [DockPanel.DockProperty] = Dock.Top,
                        Items =
                        {
                            Option("Serial port (CAT)", "direct"),
                            Option("RTL-SDR (USB)", "sdr"),
                            Option("OpenSCU", "scu"),
                            Option("IcomLink", "icom")
                        }
                    }),
                    (ModelPanel = new StackPanel
                    {
                        Name = nameof(ModelPanel),
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 10, 0, 0),
                        Children =
                        {
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    (ModelLabel = FieldLabel(nameof(ModelLabel), "Hamlib model", new Thickness(0, 0, 0, 3))),
                                    (ModelCountText = new TextBlock
                                    {
                                        Name = nameof(ModelCountText),
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "subtitle" },
                                        FontSize = 11,
                                        VerticalAlignment = VerticalAlignment.Bottom,
                                        Text = ""
                                    })
                                }
                            },
                            (FilterBox = SetupBox(nameof(FilterBox), "Filter Icom, Kenwood, 7300…")),
                            (ModelBox = new ComboBox
                            {
                                Name = nameof(ModelBox),
                                Margin = new Thickness(0, 6, 0, 0),
                                MaxDropDownHeight = 420,
                                IsTextSearchEnabled = true,
                                PlaceholderText = "Select a radio"
                            })
                        }
                    }),
                    (SdrPanel = new StackPanel
                    {
                        Name = nameof(SdrPanel),
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 8, 0, 8),
                        IsVisible = false,
                        Children =
                        {
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Children =
                                        {
                                            (SdrIndexLabel = FieldLabel(nameof(SdrIndexLabel), "Device")),
                                            (SdrIndexBox = Number(nameof(SdrIndexBox), 0, 9, 1, 0, "0"))
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Children =
                                        {
                                            (SdrPpmLabel = FieldLabel(nameof(SdrPpmLabel), "Frequency correction (ppm)")),
                                            (SdrPpmBox = Number(nameof(SdrPpmBox), -200, 200, 1, 0, "0"))
                                        }
                                    }
                                }
                            },
                            (SdrBiasTBox = new CheckBox
                            {
                                Name = nameof(SdrBiasTBox),
                                Content = "Bias-T",
                                Margin = new Thickness(0, 10, 0, 0)
                            }),
                            (SdrHint = Hint(nameof(SdrHint),
                                "Gain, AGC, mode and width are on the radio strip.",
                                new Thickness(0, 4, 0, 0)))
                        }
                    }),
                    (AtrBox = new CheckBox
                    {
                        Name = nameof(AtrBox),
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 10, 0, 0),
                        Content = "ATR-1000",
                        IsVisible = false
                    }),
                    (AtrHostPanel = new StackPanel
                    {
                        Name = nameof(AtrHostPanel),
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 6, 0, 0),
                        IsVisible = false,
                        Children =
                        {
                            (AtrHostLabel = FieldLabel(nameof(AtrHostLabel), "ATR-1000 host")),
                            new DockPanel
                            {
                                Children =
                                {
                                    (AtrOpenBtn = new Button
                                    {
                                        Name = nameof(AtrOpenBtn),
                                        [DockPanel.DockProperty] = Dock.Right,
                                        Classes = { "secondary" },
                                        Content = "Show on desk",
                                        Margin = new Thickness(8, 0, 0, 0),
                                        VerticalAlignment = VerticalAlignment.Stretch,
                                        MinWidth = 96
                                    }),
                                    (AtrHostBox = SetupBox(nameof(AtrHostBox), "192.168.78.165"))
                                }
                            },
                            (AtrHostHint = Hint(nameof(AtrHostHint),
                                "LAN IP of the Antuner. QSY recalls that band's memory. Hold TUNER for an 8 W FM tune cycle.",
                                new Thickness(0, 4, 0, 0)))
                        }
                    }),
                    (ScuHostPanel = new StackPanel
                    {
                        Name = nameof(ScuHostPanel),
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 8, 0, 8),
                        IsVisible = false,
                        Children =
                        {
                            (ScuHostLabel = FieldLabel(nameof(ScuHostLabel), "SCU host")),
                            (ScuHostBox = SetupBox(nameof(ScuHostBox), "192.168.78.137:50000")),
                            (ScuUserLabel = FieldLabel(nameof(ScuUserLabel), "UDP user", new Thickness(0, 8, 0, 0))),
                            (ScuUserBox = SetupBox(nameof(ScuUserBox))),
                            (ScuPassLabel = FieldLabel(nameof(ScuPassLabel), "UDP password", new Thickness(0, 8, 0, 0))),
                            (ScuPassBox = new TextBox
                            {
                                Name = nameof(ScuPassBox),
                                Classes = { "setup" },
                                PasswordChar = '*'
                            }),
                            (ScuHostHint = Hint(nameof(ScuHostHint),
                                "Pi address and UDP base port (50000, plus the next three). OpenSCU listens on every LAN address, so any PC on this network can use the same host.",
                                new Thickness(0, 4, 0, 0)))
                        }
                    }),
                    (IcomHostPanel = new StackPanel
                    {
                        Name = nameof(IcomHostPanel),
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 8, 0, 8),
                        IsVisible = false,
                        Children =
                        {
                            (IcomModelLabel = FieldLabel(nameof(IcomModelLabel), "Radio")),
                            (IcomModelBox = new ComboBox
                            {
                                Name = nameof(IcomModelBox),
                                Margin = new Thickness(0, 0, 0, 8),
                                Items =
                                {
                                    Option("IC-7300", "7300"),
                                    Option("IC-910", "910"),
                                    Option("IC-746", "746"),
                                    Option("IC-9100", "9100"),
                                    Option("IC-705", "705"),
                                    Option("IC-9700", "9700"),
                                    Option("IC-7610", "7610"),
                                    Option("IC-7100", "7100"),
                                    Option("IC-706", "706")
                                }
                            }),
                            (IcomHostLabel = FieldLabel(nameof(IcomHostLabel), "ICOM host")),
                            new DockPanel
                            {
                                Children =
                                {
                                    (IcomPanelBtn = new Button
                                    {
                                        Name = nameof(IcomPanelBtn),
                                        [DockPanel.DockProperty] = Dock.Right,
                                        Classes = { "secondary" },
                                        Content = "Open on 214",
                                        Margin = new Thickness(8, 0, 0, 0),
                                        MinWidth = 108
                                    }),
                                    (IcomHostBox = SetupBox(nameof(IcomHostBox), "192.168.78.214:50101"))
                                }
                            },
                            (IcomUserLabel = FieldLabel(nameof(IcomUserLabel), "Login", new Thickness(0, 8, 0, 0))),
                            (IcomUserBox = SetupBox(nameof(IcomUserBox))),
                            (IcomPassLabel = FieldLabel(nameof(IcomPassLabel), "Password", new Thickness(0, 8, 0, 0))),
                            (IcomPassBox = new TextBox
                            {
                                Name = nameof(IcomPassBox),
                                Classes = { "setup" },
                                PasswordChar = '*'
                            }),
                            (IcomHostHint = Hint(nameof(IcomHostHint),
                                "Pick the radio here. Open on 214 chooses the COM port, the CI-V address and the G-5500. UDP stays on 50101.",
                                new Thickness(0, 4, 0, 0))),
                            (RotorBox = new CheckBox
                            {
                                Name = nameof(RotorBox),
                                Content = "G-5500 rotor",
                                Margin = new Thickness(0, 8, 0, 0),
                                IsVisible = false
                            }),
                            (RotorHint = Hint(nameof(RotorHint),
                                "Azimuth and elevation for the G-5500 on the Icom door.",
                                new Thickness(0, 4, 0, 0), visible: false))
                        }
                    }),
                    LocalRigPanel
                }
            }
        };

        NetCard = new Border
        {
            Name = nameof(NetCard),
            [Grid.ColumnProperty] = 2,
            Classes = { "card" },
            MinHeight = 240,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new DockPanel
            {
                Children =
                {
                    (NetCardTitle = new TextBlock
                    {
                        Name = nameof(NetCardTitle),
                        [DockPanel.DockProperty] = Dock.Top,
                        Classes = { "section-title" },
                        Text = "HAMLIB NET"
                    }),
                    (NetHint = new TextBlock
                    {
                        Name = nameof(NetHint),
                        [DockPanel.DockProperty] = Dock.Top,
                        Classes = { "subtitle" },
                        Text = "Other CAT clients on this PC: Rig = Hamlib NET rigctl. Do not open the COM port."
                    }),
                    new StackPanel
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 4, 0, 0),
                        Children =
                        {
                            (TcpPortLabel = FieldLabel(nameof(TcpPortLabel), "TCP port")),
                            (ListenPortBox = SetupBox(nameof(ListenPortBox))),
                            (TcpPortHint = Hint(nameof(TcpPortHint),
                                "Same as Setup → Rig (CAT) → TCP port.",
                                new Thickness(0, 4, 0, 0), wrap: false)),
                            (BindAllBox = new CheckBox
                            {
                                Name = nameof(BindAllBox),
                                Content = "Listen on all interfaces",
                                Margin = new Thickness(0, 10, 0, 0)
                            }),
                            (BindAllHint = Hint(nameof(BindAllHint),
                                "Off: this PC only. On: localhost, LAN, Wi-Fi, Tailscale and other VPNs. Any host that can reach this port can key PTT.",
                                new Thickness(0, 6, 0, 0)))
                        }
                    },
                    new Border
                    {
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Classes = { "data-well" },
                        Margin = new Thickness(0, 8, 0, 0),
                        Child = (ClientHint = new TextBox
                        {
                            Name = nameof(ClientHint),
                            IsReadOnly = true,
                            AcceptsReturn = true,
                            TextWrapping = TextWrapping.Wrap,
                            BorderThickness = new Thickness(0),
                            Background = Brushes.Transparent,
                            Padding = new Thickness(0),
                            FontSize = 12,
                            Text = "this PC only   127.0.0.1:4532"
                        })
                    }
                }
            }
        };
        SetResource(ClientHint, FontFamilyProperty, "MonoFont");
        SetResource(ClientHint, ForegroundProperty, "AccentBrush");

        SerialCard = new Border
        {
            Name = nameof(SerialCard),
            [Grid.RowProperty] = 2,
            Classes = { "card" },
            MinHeight = 268,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new StackPanel
            {
                Children =
                {
                    (SerialCardTitle = new TextBlock
                    {
                        Name = nameof(SerialCardTitle),
                        Classes = { "section-title" },
                        Text = "SERIAL · PTT · CI-V"
                    }),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*"),
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    (DataBitsLabel = FieldLabel(nameof(DataBitsLabel), "Data bits", new Thickness(0, 0, 0, 3))),
                                    (DataBox = new ComboBox { Name = nameof(DataBox) })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Children =
                                {
                                    (ParityLabel = FieldLabel(nameof(ParityLabel), "Parity", new Thickness(0, 0, 0, 3))),
                                    (ParityBox = new ComboBox { Name = nameof(ParityBox) })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 4,
                                Children =
                                {
                                    (StopBitsLabel = FieldLabel(nameof(StopBitsLabel), "Stop", new Thickness(0, 0, 0, 3))),
                                    (StopBox = new ComboBox { Name = nameof(StopBox) })
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                        Margin = new Thickness(0, 2, 0, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    (RtsLabel = FieldLabel(nameof(RtsLabel), "RTS")),
                                    (RtsBox = new ComboBox { Name = nameof(RtsBox) })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Children =
                                {
                                    (DtrLabel = FieldLabel(nameof(DtrLabel), "DTR")),
                                    (DtrBox = new ComboBox { Name = nameof(DtrBox) })
                                }
                            }
                        }
                    },
                    (PttLabel = FieldLabel(nameof(PttLabel), "PTT")),
                    (PttBox = new ComboBox { Name = nameof(PttBox) }),
                    (PttHint = Hint(nameof(PttHint), null, new Thickness(0, 4, 0, 0))),
                    (CivPanel = new StackPanel
                    {
                        Name = nameof(CivPanel),
                        Children =
                        {
                            (CivLabel = FieldLabel(nameof(CivLabel), "CI-V address")),
                            (CivBox = SetupBox(nameof(CivBox), "148 or 0x94")),
                            (CivHint = Hint(nameof(CivHint), "Icom / Xiegu only. 0 = Hamlib default.", wrap: false))
                        }
                    }),
                    (AutoPowerBox = new CheckBox
                    {
                        Name = nameof(AutoPowerBox),
                        Content = "Auto power on",
                        Margin = new Thickness(0, 10, 0, 0)
                    })
                }
            }
        };

        TimingCard = new Border
        {
            Name = nameof(TimingCard),
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 2,
            Classes = { "card" },
            MinHeight = 268,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new StackPanel
            {
                Children =
                {
                    (TimingCardTitle = new TextBlock
                    {
                        Name = nameof(TimingCardTitle),
                        Classes = { "section-title" },
                        Text = "TIMING"
                    }),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    (PollLabel = FieldLabel(nameof(PollLabel), "Status poll (ms)", new Thickness(0, 0, 0, 3))),
                                    (PollBox = Number(nameof(PollBox), 100, 10000, 50, 500))
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Children =
                                {
                                    (TimeoutLabel = FieldLabel(nameof(TimeoutLabel), "Timeout (ms)", new Thickness(0, 0, 0, 3))),
                                    (TimeoutBox = Number(nameof(TimeoutBox), 100, 30000, 100, 4000))
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                        Margin = new Thickness(0, 2, 0, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    (RetryLabel = FieldLabel(nameof(RetryLabel), "Retries")),
                                    (RetryBox = Number(nameof(RetryBox), 0, 20, 1, 0))
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Children =
                                {
                                    (WriteDelayLabel = FieldLabel(nameof(WriteDelayLabel), "Write delay (ms)")),
                                    (WriteDelayBox = Number(nameof(WriteDelayBox), 0, 500, 5, 0))
                                }
                            }
                        }
                    },
                    (PostWriteLabel = FieldLabel(nameof(PostWriteLabel), "Post-write delay (ms)")),
                    (PostWriteBox = Number(nameof(PostWriteBox), 0, 500, 5, 0)),
                    (BothModesBox = new CheckBox
                    {
                        Name = nameof(BothModesBox),
                        Content = "Set mode on both VFOs",
                        Margin = new Thickness(0, 12, 0, 0)
                    }),
                    (TimingHint = new TextBlock
                    {
                        Name = nameof(TimingHint),
                        Classes = { "subtitle" },
                        Margin = new Thickness(0, 8, 0, 0),
                        Text = "Poll is LORRALOR → rigctld. Timeout / retry / write delays go to Hamlib."
                    })
                }
            }
        };

        Content = new DockPanel
        {
            Children =
            {
                header,
                footer,
                new Grid
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    RowDefinitions = new RowDefinitions("Auto,12,Auto,12,Auto"),
                    ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                    Children = { radioCard, NetCard, SerialCard, TimingCard }
                }
            }
        };

        TestButton.Click += OnTest;
        ApplyButton.Click += OnApply;
        PresetBox.SelectionChanged += OnPresetChanged;
        PresetSaveButton.Click += OnPresetSave;
        PresetDeleteButton.Click += OnPresetDelete;
        LinkBox.SelectionChanged += OnLinkChanged;
        FilterBox.TextChanged += OnFilterChanged;
        ModelBox.SelectionChanged += OnModelChanged;
        AtrOpenBtn.Click += OnAtrOpen;
        IcomPanelBtn.Click += OnOpenIcomPanel;
        DigiCatBox.SelectionChanged += OnDigiCatChanged;
        PortBox.SelectionChanged += OnPortChanged;
        RefreshPortsButton.Click += OnRefreshPorts;
        PttPortBox.SelectionChanged += OnPttPortChanged;
        PanOnBox.IsCheckedChanged += OnPanOnChanged;
        ListenPortBox.TextChanged += OnListenPortChanged;
        BindAllBox.IsCheckedChanged += OnBindAllChanged;
        PttBox.SelectionChanged += OnPttChanged;

        // The names set above are registered in this control's own scope, so FindControl finds them.
        var scope = new NameScope();
        foreach (var named in this.GetLogicalDescendants().OfType<Control>().Where(c => !string.IsNullOrEmpty(c.Name)))
            scope.Register(named.Name!, named);
        NameScope.SetNameScope(this, scope);
    }

    /// <summary>
    /// Sets a themed value only when the running application defines the key; otherwise the
    /// property keeps its default, so a missing theme resource never throws and never clears a
    /// value set earlier.
    /// </summary>
    private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The pattern check skips everything when Application.Current is null, for example outside
        // a running app. A missing key also leaves the target unchanged.
        if (Application.Current is { } app && app.TryFindResource(key, out var value))
            target.SetValue(property, value);
    }

    /// <summary>
    /// Returns the control it was given, so the dock position can be set inside a collection
    /// initializer, as with the connection label.
    /// </summary>
    private static T WithDock<T>(T control, Dock dock) where T : Control
    {
        // SetDock writes the attached Dock property on the control itself, and the DockPanel reads
        // it once the control is added.
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>
    /// The margin is set only when one is passed; otherwise the "field-label" style decides the
    /// spacing.
    /// </summary>
    private static TextBlock FieldLabel(string name, string text, Thickness? margin = null)
    {
        // The "field-label" class supplies the shared label styling.
        var label = new TextBlock { Name = name, Classes = { "field-label" }, Text = text };
        // Margin is assigned only for a non-null argument, so the style's margin is not overridden
        // with a zero Thickness.
        if (margin is { } m) label.Margin = m;
        return label;
    }

    /// <summary>
    /// Every hint is small subtitle text that wraps by default. Only non-default choices are
    /// applied, so a null or empty text yields an empty block that still takes its margin.
    /// </summary>
    private static TextBlock Hint(string name, string? text, Thickness? margin = null, bool wrap = true, bool visible = true)
    {
        // All hints share the subtitle class and a fixed 11-point size, whatever the style sets.
        var hint = new TextBlock { Name = name, Classes = { "subtitle" }, FontSize = 11 };
        if (margin is { } m) hint.Margin = m;
        if (wrap) hint.TextWrapping = TextWrapping.Wrap;
        // IsVisible is touched only to hide the hint, so a visible hint keeps its default value.
        if (!visible) hint.IsVisible = false;
        // Text is assigned last and may be null, as for PttHint. DigiCatHint passes "" for the
        // same empty start.
        hint.Text = text;
        return hint;
    }

    /// <summary>
    /// A null placeholder leaves the TextBox's own default untouched instead of assigning null.
    /// </summary>
    private static TextBox SetupBox(string name, string? placeholder = null)
    {
        // The "setup" class gives every setup text box the same look. The password boxes set this
        // class themselves because they also need PasswordChar.
        var box = new TextBox { Name = name, Classes = { "setup" } };
        // The checks skip assignment when no placeholder is given, as for ListenPortBox and the
        // user boxes.
        if (placeholder is not null) box.PlaceholderText = placeholder;
        return box;
    }

    /// <summary>
    /// Minimum, maximum and value are decimals, as NumericUpDown uses them. The value should lie
    /// within the bounds: 500 for a range of 100 to 10000 with a step of 50 is one such case.
    /// </summary>
    private static NumericUpDown Number(string name, decimal minimum, decimal maximum, decimal increment, decimal value, string? format = null)
    {
        // The object initializer assigns in listed order, so Minimum and Maximum are set before
        // Value. A value such as -200 for the ppm box is therefore applied against its real
        // bounds.
        var box = new NumericUpDown
        {
            Name = name,
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment,
            Value = value
        };
        // Only the SDR device, ppm and pan device boxes pass "0", which shows whole numbers. The
        // timing boxes keep the control's default format.
        if (format is not null) box.FormatString = format;
        // The caller assigns the result to its field inside the tree initializer, so the field and
        // the tree hold the same instance.
        return box;
    }

    /// <summary>
    /// The tag holds the short key for the option ("direct", "sdr", "7300" and so on), so the code
    /// can tell choices apart without relying on the visible text.
    /// </summary>
    private static ComboBoxItem Option(string content, string tag) =>
        new() { Content = content, Tag = tag };
}
