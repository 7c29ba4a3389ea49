namespace HamCommandCenter.App.Controls;

/// <summary>One DX spot.</summary>
public sealed record ClusterSpot(string Utc, string Call, string KhzText, double Khz, string Mode, string Rel,
                                 string Dxcc, string Grid, double Lat, double Lon);
