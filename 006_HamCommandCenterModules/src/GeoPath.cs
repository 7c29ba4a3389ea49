namespace HamCommandCenter.Modules;

/// <summary>A position on Earth: degrees, east and north positive.</summary>
public readonly record struct GeoPoint(double Lat, double Lon);

/// <summary>A distance and a direction: the bearings are degrees clockwise from north,
/// the forward and reverse readings of the same path. <see cref="IaruKm"/> is the
/// distance as a whole number of kilometres.</summary>
public readonly record struct GeoPath(double Km, int IaruKm, double AzimuthDeg, double BackAzimuthDeg);
