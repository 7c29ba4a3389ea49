namespace HamCommandCenter.Core;

/// <summary>Latitude / longitude pair.</summary>
public readonly record struct LatLon(double Lat, double Lon);
