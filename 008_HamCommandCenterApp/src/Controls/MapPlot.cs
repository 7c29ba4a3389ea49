/*
 * Draws a world map as a control, either as a camera-driven Mercator view or as a disk centred on
 * the station, layered with land, local tiles, coverage and spot-density cells, a grid, paths, PSK
 * links, station markers and labels. Show merges each incoming JSON snapshot into the kept fields
 * and rebuilds one document, which every draw method reads through _snap. Render first fits or
 * resizes the camera, then clips to a disk for the azimuthal view and calls DrawWorld, whose call
 * order is the paint order. Every geographic point goes through Project, which also reports
 * whether it is visible. Dragging and the wheel move the camera only in Mercator mode; a press
 * released without a drag is inverted to lat/lon and raised through Probed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using HamCommandCenter.Core;

namespace HamCommandCenter.App.Controls;

/// <summary>
/// Mappa del mondo (Mercatore o azimutale centrata sulla stazione) con terre, tile,
/// copertura, densità degli spot, percorsi, collegamenti PSK, stazione ed etichette.
/// </summary>
public sealed partial class MapPlot : Control
  {
  static readonly SolidColorBrush Bg = new SolidColorBrush(Color.FromRgb(6, 24, 40));
  static readonly SolidColorBrush Land = new SolidColorBrush(Color.Parse("#245a38"));
  static readonly SolidColorBrush Amber = new SolidColorBrush(Color.FromRgb(255, 179, 0));
  static readonly SolidColorBrush Cyan = new SolidColorBrush(Color.FromRgb(0, 229, 255));
  static readonly SolidColorBrush Mute = new SolidColorBrush(Color.FromRgb(80, 110, 130));
  static readonly Pen GridPen = new Pen(new SolidColorBrush(Color.FromRgb(28, 48, 64)), 1);
  static readonly Pen CoastPen = new Pen(new SolidColorBrush(Color.Parse("#1a3a28")), 1);
  static readonly Pen MutePen = new Pen(Mute, 1);
  static readonly Pen SpPen = new Pen(Cyan, 1.2);
  static readonly Pen PskTxPen = new Pen(Cyan, 1);
  static readonly Pen PskRxPen = new Pen(Amber, 1);
  static readonly Rect ButtonRect = new Rect(6, 6, 92, 20);

  /// <summary>
  /// Land rings shared by every instance and filled once by LandRings.
  /// </summary>
  static IReadOnlyList<IReadOnlyList<(double, double)>> _land;
  /// <summary>
  /// Root of the merged document. It is null until the first Show and stays valid only while
  /// _merged is not disposed.
  /// </summary>
  JsonElement? _snap;
  /// <summary>
  /// Owns the memory that _snap points into and is disposed when Show replaces it.
  /// </summary>
  JsonDocument _merged;
  /// <summary>
  /// Merges repaint requests from tile loads, so tiles that finish together cause one
  /// background-priority InvalidateVisual.
  /// </summary>
  bool _tilePaintQueued;
  MapProjectionKind _kind;
  bool _camFit;                       // la camera è stata adattata alla vista
  bool _cameraUserMoved;              // drag/zoom attivo → resize non rifà il fit
  /// <summary>
  /// Viewport size at the last fit or resize, which EnsureCamera compares against with a tolerance
  /// of half a pixel.
  /// </summary>
  Size _lastViewport;
  /// <summary>
  /// _drag is the reference point of the current press and moves forward on each pan step. _dragged
  /// turns true past the movement threshold, so that the release is not treated as a tap.
  /// </summary>
  Point? _drag; bool _dragged;
  /// <summary>
  /// Latest value of each top-level snapshot field, with ordinal keys. Show rebuilds the merged
  /// document from it.
  /// </summary>
  readonly Dictionary<string, JsonElement> _kept = new(StringComparer.Ordinal);
  /// <summary>
  /// Keys of tiles whose load is in flight, so that a tile is never queued twice.
  /// </summary>
  readonly HashSet<string> _tilePending = new(StringComparer.Ordinal);
  readonly MapCamera _cam = new();
  /// <summary>
  /// Maps a z/x/y key to a bitmap. A null value records a missing or undecodable tile, so that tile
  /// is not retried.
  /// </summary>
  readonly Dictionary<string, Bitmap> _tileCache = new();

  public MapPlot() => ClipToBounds = true;

  public MapProjectionKind Projection
    {
    get => _kind;
    // Setting the same value does nothing, and a change only repaints. The camera fit is kept, so
    // switching back to Mercator restores the previous view.
    set { if (_kind == value) return; _kind = value; InvalidateVisual(); }
    }
  public double StationLon { get; set; }
  public double StationLat { get; set; }
  // Tap su un punto della mappa: (lat, lon).
  public event Action<(double Lat, double Lon)> Probed;

  /// Fonde lo snapshot in quello tenuto: un campo oggetto con `same: true` già noto
  /// resta com'era, gli altri sostituiscono la copia precedente.
  public void Show(JsonElement snap)
    {
    // Example: a field "spots": {"same": true} keeps the stored spots if they are already known.
    // The first time it arrives, it is stored as it stands. Clone detaches the value from the
    // caller's document.
    foreach (var p in snap.EnumerateObject())
      {
      if (p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("same", out var same) &&
          same.ValueKind == JsonValueKind.True && _kept.ContainsKey(p.Name)) continue;
      _kept[p.Name] = p.Value.Clone();
      }
    // The kept fields are written into a new object and parsed again, so that _snap is a single
    // element over a single document.
    using var ms = new MemoryStream();
    using (var w = new Utf8JsonWriter(ms))
      {
      w.WriteStartObject();
      foreach (var p in _kept) { w.WritePropertyName(p.Key); p.Value.WriteTo(w); }
      w.WriteEndObject();
      }
    var doc = JsonDocument.Parse(ms.ToArray());
    // The old document is disposed only after the new one is parsed, because _snap pointed into it
    // until this point.
    _merged?.Dispose();
    _merged = doc;
    _snap = doc.RootElement;
    InvalidateVisual();
    }

  public void ToggleProjection() => Projection = _kind == MapProjectionKind.Mercator
    ? MapProjectionKind.Azimuthal : MapProjectionKind.Mercator;

  protected override void OnPointerMoved(PointerEventArgs e)
    {
    base.OnPointerMoved(e);
    // Panning exists only in Mercator. The azimuthal view stays centred on the station, so a drag
    // there still ends as a tap.
    if (_drag is not { } start || _kind != MapProjectionKind.Mercator) return;
    var current = e.GetPosition(this);
    var dx = current.X - start.X;
    var dy = current.Y - start.Y;
    // The threshold uses |dx|+|dy| < 4. For example, dx=2 and dy=1 give 3, which is ignored, so
    // the press can still become a tap. Once a drag has started, every move pans.
    if (!_dragged && Math.Abs(dx) + Math.Abs(dy) < 4) return;
    _dragged = true;
    _cameraUserMoved = true;
    _cam.PanPixels(dx, dy, Bounds.Width, Bounds.Height);
    // Moving the reference point forward means each PanPixels call gets only the movement since
    // the previous event.
    _drag = current;
    InvalidateVisual();
    e.Handled = true;
    }

  protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
    base.OnPointerReleased(e);
    if (_drag is not null) e.Pointer.Capture(null);
    if (_drag is not { }) return;
    var p = e.GetPosition(this);
    _drag = null;
    // A Mercator drag ends without a probe. Only a press that stayed under the threshold reaches
    // Invert.
    if (_dragged && _kind == MapProjectionKind.Mercator) { _dragged = false; return; }
    _dragged = false;
    // Outside the azimuthal disk, Invert returns null, so no Probed event is raised, but the event
    // is still marked handled.
    var ll = Invert(p, new Rect(Bounds.Size));
    if (ll is { } tap) Probed?.Invoke(tap);
    e.Handled = true;
    }

  protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
    base.OnPointerWheelChanged(e);
    if (_kind != MapProjectionKind.Mercator) return;
    var point = e.GetPosition(this);
    // Only the sign of the wheel delta is used. Each event zooms by a factor of 1.2 or 1/1.2
    // around the cursor.
    var ratio = e.Delta.Y > 0 ? 1.2 : 1 / 1.2;
    _cameraUserMoved = true;
    _cam.ZoomAt(point.X, point.Y, Bounds.Width, Bounds.Height, ratio);
    InvalidateVisual();
    e.Handled = true;
    }

  public override void Render(DrawingContext ctx)
    {
    var b = new Rect(Bounds.Size);
    if (b.Width < 2 || b.Height < 2) return;
    EnsureCamera(b);
    ctx.FillRectangle(Bg, b);
    if (_kind == MapProjectionKind.Azimuthal)
      {
      // The disk diameter is the shorter side. For example, 800×600 gives a 600 px disk at x=100,
      // y=0, the same circle that Project and Invert use.
      var radius = Math.Min(b.Width, b.Height);
      var disk = new Rect(b.Width / 2d - radius / 2d, b.Height / 2d - radius / 2d, radius, radius);
      using (ctx.PushGeometryClip(new EllipseGeometry(disk))) DrawWorld(ctx, b);
      }
    else DrawWorld(ctx, b);
    // The button is drawn after the world and outside the disk clip, so it sits on top in both
    // projections.
    DrawButton(ctx);
    }

  void EnsureCamera(Rect b)
    {
    if (_kind != MapProjectionKind.Mercator) return;
    var size = b.Size;
    // The first Mercator render fits the width and stores the viewport. After that, only a size
    // change larger than half a pixel calls Resize, and _cameraUserMoved tells it whether the user
    // has moved the view.
    if (!_camFit) { _cam.FitWidth(b.Width, b.Height); _lastViewport = size; _camFit = true; return; }
    if (Math.Abs(size.Width - _lastViewport.Width) < .5 && Math.Abs(size.Height - _lastViewport.Height) < .5) return;
    _cam.Resize(_lastViewport.Width, _lastViewport.Height, b.Width, b.Height, _cameraUserMoved);
    _lastViewport = size;
    }

  void DrawWorld(DrawingContext ctx, Rect b)
    {
    // Later layers paint over earlier ones. Land comes first, tiles cover it at 0.72 opacity, then
    // coverage, heat and grid. The snapshot layers follow, with the long path before the short
    // path.
    DrawLand(ctx, b);
    if (_kind == MapProjectionKind.Mercator) DrawTiles(ctx, b);
    DrawCover(ctx, b);
    DrawHeat(ctx, b);
    DrawGrid(ctx, b);
    if (_snap is not JsonElement s) return;
    if (s.TryGetProperty("pathLp", out var lp) && lp.ValueKind == JsonValueKind.Array)
      DrawPath(ctx, MutePen, lp, b);
    if (s.TryGetProperty("pathSp", out var sp) && sp.ValueKind == JsonValueKind.Array)
      DrawPath(ctx, SpPen, sp, b);
    DrawSpots(ctx, s, b);
    DrawPsk(ctx, s, b);
    DrawStation(ctx, s, b);
    if (_kind == MapProjectionKind.Mercator) DrawLabels(ctx, s, b);
    }

  /// Proiezione condivisa di tutti i punti disegnati: Mercatore tramite la camera,
  /// altrimenti azimutale centrata su StationLon/StationLat. Il bool dice se il
  /// punto cade nell'area visibile.
  ValueTuple<Point, bool> Project(double lon, double lat, Rect b)
    {
    if (_kind == MapProjectionKind.Mercator)
      {
      // Calling EnsureCamera here keeps the camera fitted even if Project runs before Render has
      // done so.
      EnsureCamera(b);
      var (px, py) = _cam.Project(lon, lat, b.Width, b.Height);
      // Points up to 80 px outside the view still count as visible, so lines and cells that cross
      // the edge are drawn instead of being dropped. For example, px=-50 is kept and px=-100 is
      // not.
      var visible = px >= -80 && py >= -80 && px <= b.Width + 80 && py <= b.Height + 80;
      return (new Point(px, py), visible);
      }
    var (u, v) = MapProjection.Azimuthal(lon, lat, StationLon, StationLat);
    var radius = Math.Min(b.Width, b.Height);
    // The unit square (u,v) from the azimuthal projection is scaled by the disk diameter around
    // the centre. A point is visible when it lies within radius 0.5, and the small tolerance keeps
    // rim points such as u=1, v=0.5 (distance squared 0.25).
    var x = b.Width / 2 + (u - .5) * radius;
    var y = b.Height / 2 + (v - .5) * radius;
    var dx = u - .5; var dy = v - .5;
    return (new Point(x, y), dx * dx + dy * dy <= .25 + 1e-6);
    }

  (double Lat, double Lon)? Invert(Point p, Rect b)
    {
    if (_kind == MapProjectionKind.Mercator)
      {
      var y = _cam.Inverse(p.X, p.Y, b.Width, b.Height);
      // The camera returns longitude first, so the pair is swapped into the (Lat, Lon) order of
      // Probed.
      return (y.Item2, y.Item1);
      }
    var radius = Math.Min(b.Width, b.Height);
    // This reverses the azimuthal scaling in Project. It has no rim tolerance, so points just
    // outside the disk give null.
    var u = (p.X - b.Width / 2) / radius + .5;
    var v = (p.Y - b.Height / 2) / radius + .5;
    var dx = u - .5; var dy = v - .5;
    if (dx * dx + dy * dy > .25) return null;
    var ll = MapProjection.InverseAzimuthal(u, v, StationLon, StationLat);
    return (ll.Item2, ll.Item1);
    }

  void DrawCover(DrawingContext ctx, Rect b)
    {
    // The coverage grid is base64 bytes in row-major order, nLat rows by nLon columns. A missing
    // field, a size over 90×180 or an undecodable or short payload skips the layer with no error.
    if (_snap is not JsonElement s || !s.TryGetProperty("coverGrid", out var grid) || grid.ValueKind != JsonValueKind.Object) return;
    if (!grid.TryGetProperty("rel", out var relEl) || relEl.GetString() is not { Length: > 0 } rel) return;
    if (!grid.TryGetProperty("nLat", out var nLatEl) || !nLatEl.TryGetInt32(out var nLat)) return;
    if (!grid.TryGetProperty("nLon", out var nLonEl) || !nLonEl.TryGetInt32(out var nLon)) return;
    if (nLat is <= 0 or > 90 || nLon is <= 0 or > 180) return;
    byte[] bytes;
    try { bytes = Convert.FromBase64String(rel); } catch { return; }
    if (bytes.Length < nLat * nLon) return;
    if (!grid.TryGetProperty("lat0", out var lat0El) || !lat0El.TryGetDouble(out var lat0)) return;
    if (!grid.TryGetProperty("lon0", out var lon0El) || !lon0El.TryGetDouble(out var lon0)) return;
    if (!grid.TryGetProperty("dLat", out var dLatEl) || !dLatEl.TryGetDouble(out var dLat)) return;
    if (!grid.TryGetProperty("dLon", out var dLonEl) || !dLonEl.TryGetDouble(out var dLon)) return;
    // Only every fourth row and column is sampled, and each sample is drawn as a block four steps
    // wide. A 90×180 grid therefore gives at most 23×45 cells.
    const int step = 4;
    for (var i = 0; i < nLat; i += step)
      for (var j = 0; j < nLon; j += step)
        {
        var coverage = bytes[i * nLon + j];
        // Values under 20 are skipped. Alpha is half the value, clamped to 16..110, so 60 gives 30
        // and 250 gives 110.
        if (coverage < 20) continue;
        var x0 = lon0 + j * dLon;
        var y0 = lat0 + i * dLat;
        FillCell(ctx, b, x0, x0 + dLon * step, y0, y0 + dLat * step, (byte)Math.Clamp(coverage / 2, 16, 110));
        }
    }

  void DrawHeat(DrawingContext ctx, Rect b)
    {
    // Spot positivi contati in celle di 10°×10°: l'opacità segue il conteggio
    // rispetto alla cella più piena.
    if (_snap is not JsonElement s || !s.TryGetProperty("spots", out var spots) || spots.ValueKind != JsonValueKind.Array) return;
    // The array holds 36 longitude bands by 18 latitude bands, indexed [lon, lat].
    var counts = new int[36, 18];
    var max = 0;
    var n = 0;
    foreach (var row in spots.EnumerateArray())
      {
      // n is tested before it is incremented, so entries 0 through 400 (401 in total) are counted,
      // the same cap DrawSpots uses.
      if (n++ > 400) break;
      if (!row.TryGetProperty("pos", out var pos) || pos.ValueKind != JsonValueKind.True) continue;
      if (!row.TryGetProperty("lat", out var latEl) || !latEl.TryGetDouble(out var lat)) continue;
      if (!row.TryGetProperty("lon", out var lonEl) || !lonEl.TryGetDouble(out var lon)) continue;
      // For example, lon=180 gives 36, clamped to 35, and lat=-90 gives 18, clamped to 17.
      // lat=45.5 falls in row 4, which covers latitudes 50 to 40.
      var i = Math.Clamp((int)Math.Floor((lon + 180) / 10), 0, 35);
      var j = Math.Clamp((int)Math.Floor((90 - lat) / 10), 0, 17);
      var c = ++counts[i, j];
      if (c > max) max = c;
      }
    if (max == 0) return;
    for (var i = 0; i < 36; i++)
      for (var j = 0; j < 18; j++)
        {
        var c = counts[i, j];
        if (c == 0) continue;
        var lon0 = -180 + i * 10.0;
        var latTop = 90 - j * 10.0;
        // Alpha is 18+70·c/max, so the fullest cell gets 88. When max is 4, a single spot gives
        // 35.5, which truncates to 35.
        FillCell(ctx, b, lon0, lon0 + 10, latTop - 10, latTop, (byte)Math.Clamp(18 + 70.0 * c / max, 0, 96));
        }
    }

  void FillCell(DrawingContext ctx, Rect b, double lon0, double lon1, double latBot, double latTop, byte alpha)
    {
    var topLeft = Project(lon0, latTop, b);
    var topRight = Project(lon1, latTop, b);
    var bottomRight = Project(lon1, latBot, b);
    var bottomLeft = Project(lon0, latBot, b);
    // A cell is drawn only when all four corners are visible. Cells crossing the disk rim or lying
    // far off screen are dropped, not clipped, and edges are straight lines between the projected
    // corners.
    if (!topLeft.Item2 || !topRight.Item2 || !bottomRight.Item2 || !bottomLeft.Item2) return;
    var g = new StreamGeometry();
    using (var f = g.Open())
      {
      f.BeginFigure(topLeft.Item1, true);
      f.LineTo(topRight.Item1, true);
      f.LineTo(bottomRight.Item1, true);
      f.LineTo(bottomLeft.Item1, true);
      f.EndFigure(true);
      }
    ctx.DrawGeometry(new SolidColorBrush(Color.FromArgb(alpha, 255, 179, 0)), null, g);
    }

  void DrawGrid(DrawingContext ctx, Rect b)
    {
    // Meridians are drawn every 30° and sampled every 5° between ±85°, so they bend in the
    // azimuthal view.
    for (var x = -180; x <= 180; x += 30)
      {
      var pts = new List<(double Lon, double Lat)>();
      for (var y = -85; y <= 85; y += 5) pts.Add((x, y));
      DrawGeoLine(ctx, GridPen, pts, b);
      }
    // Parallels are drawn at -60, -30, 0, 30 and 60°, sampled every 5° of longitude.
    for (var y = -60; y <= 60; y += 30)
      {
      var pts = new List<(double Lon, double Lat)>();
      for (var x = -180; x <= 180; x += 5) pts.Add((x, y));
      DrawGeoLine(ctx, GridPen, pts, b);
      }
    }

  static IReadOnlyList<IReadOnlyList<(double, double)>> LandRings()
    {
    // The asset file is read once per process. If it is missing, throws or parses to no rings, the
    // built-in coastline is used.
    if (_land is not null) return _land;
    var path = Path.Combine(AppContext.BaseDirectory, "Assets", "geo", "world.geojson");
    try { if (File.Exists(path)) { _land = LandOutline.Parse(File.ReadAllText(path)); if (_land.Count > 0) return _land; } }
    catch { /* file assente o illeggibile: si ricade sulla costa incorporata */ }
    _land = Coastline.Polylines;
    return _land;
    }

  void DrawLand(DrawingContext ctx, Rect b)
    {
    foreach (var ring in LandRings())
      {
      // Fewer than three points cannot enclose an area.
      if (ring.Count < 3) continue;
      if (CrossesAntimeridian(ring)) { DrawGeoLine(ctx, CoastPen, ring, b); continue; }
      var g = new StreamGeometry();
      using (var f = g.Open())
        {
        var open = false;
        foreach (var (lon, lat) in ring)
          {
          var p = Project(lon, lat, b);
          // A hidden point breaks the outline, and the next visible point starts a new figure. A
          // ring that is partly out of view is therefore filled as separate pieces.
          if (!p.Item2) { open = false; continue; }
          if (!open) { f.BeginFigure(p.Item1, true); open = true; } else f.LineTo(p.Item1, true);
          }
        if (open) f.EndFigure(true);
        }
      ctx.DrawGeometry(Land, null, g);
      }
    }

  // Un anello con un salto di oltre 180° fra punti consecutivi attraversa
  // l'antimeridiano: riempito traccerebbe una fascia su tutta la mappa, quindi
  // se ne disegna solo il contorno.
  static bool CrossesAntimeridian(IReadOnlyList<(double Lon, double Lat)> ring)
  {
      // For example, a step from 179 to -179 jumps 358°, which is more than 180, so the ring is
      // drawn only as an outline.
      for (var k = 1; k < ring.Count; k++) if (Math.Abs(ring[k].Lon - ring[k - 1].Lon) > 180) return true;
      return false;
  }

  void DrawTiles(DrawingContext ctx, Rect b)
    {
    EnsureCamera(b);
    // Tiles come only from the tiles folder under the data root. If that folder does not exist,
    // the layer is skipped.
    var root = Path.Combine(AppInfo.DataRoot(), "tiles");
    if (!Directory.Exists(root)) return;
    var z = _cam.TileZoom();
    var n = MapTiles.WorldCount(z);
    using var tint = ctx.PushOpacity(.72);
    // Limiti della vista in frazioni del mondo, nelle coordinate della camera.
    var left = _cam.X - b.Width / 2 / _cam.WorldPx;
    var top = _cam.Y - b.Height / 2 / _cam.WorldPx;
    var right = _cam.X + b.Width / 2 / _cam.WorldPx;
    var bottom = _cam.Y + b.Height / 2 / _cam.WorldPx;
    // One extra tile is taken on each side. Columns are not clamped because they wrap around,
    // while rows are clamped to 0..n-1.
    var x0 = (int)Math.Floor(left * n) - 1;
    var x1 = (int)Math.Floor(right * n) + 1;
    var y0 = Math.Clamp((int)Math.Floor(top * n) - 1, 0, n - 1);
    var y1 = Math.Clamp((int)Math.Floor(bottom * n) + 1, 0, n - 1);
    var drawn = 0;
    // At most 96 tiles are drawn per frame. Tiles that are still loading or missing do not count.
    for (var tx = x0; tx <= x1 && drawn < 96; tx++)
      {
      // The tile column wraps into 0..n-1; for example, n=4 and tx=-1 give 3. The tile is still
      // placed at tx on screen, so repeated copies of the world line up.
      var x = tx % n; if (x < 0) x += n;
      for (var ty = y0; ty <= y1 && drawn < 96; ty++)
        {
        var bmp = TileBitmap(root, z, x, ty);
        if (bmp is null) continue;
        var (sx, sy, size) = _cam.TileScreen(z, tx, ty, b.Width, b.Height);
        // The extra half pixel overlaps neighbouring tiles to hide seams between them.
        ctx.DrawImage(bmp, new Rect(sx, sy, size + .5, size + .5));
        drawn++;
        }
      }
    }

  Bitmap TileBitmap(string root, int z, int x, int y)
    {
    var key = $"{z}/{x}/{y}";
    if (_tileCache.TryGetValue(key, out var cached)) return cached;
    // The first request returns null. The bitmap appears on a later repaint once it has loaded.
    if (!_tilePending.Add(key)) return null;
    var path = Path.Combine(root, z.ToString(CultureInfo.InvariantCulture), x.ToString(CultureInfo.InvariantCulture), $"{y}.png");
    // A missing file is cached as null and never checked again.
    if (!System.IO.File.Exists(path)) { _tilePending.Remove(key); _tileCache[key] = null; return null; }
    _ = System.Threading.Tasks.Task.Run(() =>
      {
      Bitmap bmp = null;
      try { bmp = new Bitmap(path); } catch { bmp = null; }
      // Decoding runs on the thread pool, but the cache and the pending set are changed only on
      // the UI thread.
      Dispatcher.UIThread.Post(() =>
        {
        _tilePending.Remove(key);
        _tileCache[key] = bmp;
        // A failed decode is cached as null without a repaint. _tilePaintQueued keeps one
        // background repaint for a whole batch of loaded tiles.
        if (bmp is null || _tilePaintQueued) return;
        _tilePaintQueued = true;
        Dispatcher.UIThread.Post(() =>
          {
          _tilePaintQueued = false;
          InvalidateVisual();
          }, DispatcherPriority.Background);
        });
      });
    return null;
    }

  void DrawGeoLine(DrawingContext ctx, Pen pen, IReadOnlyList<(double Lon, double Lat)> pts, Rect b)
    {
    (Point P, bool V)? prev = null;
    double prevLon = 0;
    foreach (var (lon, lat) in pts)
      {
      var p = Project(lon, lat, b); if (!p.Item2) { prev = null; continue; }
      // A segment is skipped when the longitude jumps by more than 180°, for example from 170 to
      // -170, so it does not span the whole map. A hidden point also breaks the line.
      if (prev is { } a) { if (Math.Abs(lon - prevLon) <= 180) ctx.DrawLine(pen, a.P, p.Item1); }
      prev = (p.Item1, true); prevLon = lon;
      }
    }

  void DrawPath(DrawingContext ctx, Pen pen, JsonElement arr, Rect b)
    {
    (Point P, bool V)? prev = null;
    double prevLon = 0;
    foreach (var e in arr.EnumerateArray())
      {
      // Entries are [lon, lat] pairs. A malformed entry breaks the line in the same way as a
      // hidden point.
      if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() < 2 || !e[0].TryGetDouble(out var lon) || !e[1].TryGetDouble(out var lat)) { prev = null; continue; }
      var p = Project(lon, lat, b); if (!p.Item2) { prev = null; continue; }
      if (prev is { } a && Math.Abs(lon - prevLon) <= 180) ctx.DrawLine(pen, a.P, p.Item1);
      prev = (p.Item1, true); prevLon = lon;
      }
    }

  void DrawSpots(DrawingContext ctx, JsonElement s, Rect b)
    {
    if (!s.TryGetProperty("spots", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
    var n = 0;
    foreach (var e in arr.EnumerateArray())
      {
      if (n++ > 400) return;
      // Only entries with pos true are drawn, capped at the first 401.
      if (!e.TryGetProperty("pos", out var pos) || pos.ValueKind != JsonValueKind.True) continue;
      if (!e.TryGetProperty("lat", out var a) || !a.TryGetDouble(out var la) || !e.TryGetProperty("lon", out var o) || !o.TryGetDouble(out var lo)) continue;
      var p = Project(lo, la, b);
      if (p.Item2) ctx.DrawEllipse(Amber, null, p.Item1, 2.6, 2.6);
      }
    }

  void DrawPsk(DrawingContext ctx, JsonElement s, Rect b)
    {
    if (!s.TryGetProperty("psk", out var psk) || !psk.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array) return;
    var station = StationOf(s);
    var n = 0;
    foreach (var e in links.EnumerateArray())
      {
      // Only the first 201 links are used.
      if (n++ > 200) return;
      if (!e.TryGetProperty("lat", out var a) || !a.TryGetDouble(out var la) || !e.TryGetProperty("lon", out var o) || !o.TryGetDouble(out var lo)) continue;
      var p = Project(lo, la, b); if (!p.Item2) continue;
      // Role "tx" uses the cyan pen and dot, and any other role uses amber.
      var pen = e.TryGetProperty("role", out var rl) && rl.GetString() == "tx" ? PskTxPen : PskRxPen;
      // The arc is drawn only when the station position is known. Its 13 samples go through
      // DrawGeoLine, so the arc bends with the projection and breaks at the antimeridian.
      if (station is { } st) DrawGeoLine(ctx, pen, SampleArc(st.Lon, st.Lat, lo, la), b);
      ctx.DrawEllipse(pen == PskTxPen ? Cyan : Amber, null, p.Item1, 2.2, 2.2);
      }
    }

  static (double Lon, double Lat)? StationOf(JsonElement s)
    {
    // The station position is used only when identity.ok is true and both coordinates are numbers.
    // It is returned as (lon, lat).
    if (!s.TryGetProperty("identity", out var id)) return null;
    if (!id.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
    if (!id.TryGetProperty("lat", out var a) || !a.TryGetDouble(out var la)) return null;
    if (!id.TryGetProperty("lon", out var o) || !o.TryGetDouble(out var lo)) return null;
    return (lo, la);
    }

  static List<(double Lon, double Lat)> SampleArc(double lon1, double lat1, double lon2, double lat2)
    {
    var pts = new List<(double, double)>(13);
    var (p1, p2, p3, p4) = (lat1 * Math.PI / 180, lon1 * Math.PI / 180, lat2 * Math.PI / 180, lon2 * Math.PI / 180);
    // sigma is the haversine central angle between the two ends. Math.Min guards against rounding
    // above 1 before Asin.
    var sigma = 2 * Math.Asin(Math.Min(1, Math.Sqrt(Math.Pow(Math.Sin((p3 - p1) / 2), 2) + Math.Cos(p1) * Math.Cos(p3) * Math.Pow(Math.Sin((p4 - p2) / 2), 2))));
    for (var i = 0; i <= 12; i++)
      {
      var f = i / 12.0;
      // When the two ends coincide, sigma is near zero and would divide by zero, so all 13 samples
      // repeat the start point.
      if (sigma < 1e-9) { pts.Add((lon1, lat1)); continue; }
      // This is spherical linear interpolation. For example, from (0,0) to (90,0) sigma is π/2; at
      // f=0.5, a0 and b0 are both about 0.707, x and y are both 0.707, and the result is lon 45,
      // lat 0.
      var (a0, b0) = (Math.Sin((1 - f) * sigma) / Math.Sin(sigma), Math.Sin(f * sigma) / Math.Sin(sigma));
      var x = a0 * Math.Cos(p1) * Math.Cos(p2) + b0 * Math.Cos(p3) * Math.Cos(p4);
      var y = a0 * Math.Cos(p1) * Math.Sin(p2) + b0 * Math.Cos(p3) * Math.Sin(p4);
      pts.Add((Math.Atan2(y, x) * 180 / Math.PI, Math.Atan2(a0 * Math.Sin(p1) + b0 * Math.Sin(p3), Math.Sqrt(x * x + y * y)) * 180 / Math.PI));
      }
    return pts;
    }

  void DrawStation(DrawingContext ctx, JsonElement s, Rect b)
    {
    // The station dot uses the same identity checks as StationOf.
    if (s.TryGetProperty("identity", out var id) && id.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
        id.TryGetProperty("lat", out var a) && a.TryGetDouble(out var la) && id.TryGetProperty("lon", out var o) && o.TryGetDouble(out var lo))
      {
      var p = Project(lo, la, b);
      if (p.Item2) ctx.DrawEllipse(Amber, null, p.Item1, 5, 5);
      }
    // The circuit receiver position, when it is present, gets a smaller cyan dot.
    if (s.TryGetProperty("circuit", out var cc) && cc.ValueKind == JsonValueKind.Object &&
        cc.TryGetProperty("rxLat", out var rla) && rla.TryGetDouble(out var rlat) &&
        cc.TryGetProperty("rxLon", out var rlo) && rlo.TryGetDouble(out var rlon))
      {
      var p = Project(rlon, rlat, b);
      if (p.Item2) ctx.DrawEllipse(Cyan, null, p.Item1, 4.5, 4.5);
      }
    }

  void DrawLabels(DrawingContext ctx, JsonElement s, Rect b)
    {
    var typeface = new Typeface(DeskChrome.Font("DeskMonoFont"));
    var ink = new SolidColorBrush(Color.Parse("#E6EDF6"));
    // Candidates come from every PSK link and from the first 201 positive spots. Strength is
    // |snr|, and 0 when snr is missing.
    var pending = new List<(double X0, double X1, double Y0, int Strength, FormattedText Text)>();
    if (s.TryGetProperty("psk", out var psk) && psk.TryGetProperty("links", out var links) && links.ValueKind == JsonValueKind.Array)
      foreach (var e in links.EnumerateArray())
        if (e.TryGetProperty("lat", out var a) && a.TryGetDouble(out var la) && e.TryGetProperty("lon", out var o) && o.TryGetDouble(out var lo))
          {
          var strength = e.TryGetProperty("snr", out var snr) && snr.TryGetInt32(out var v) ? v : 0;
          Label(e.TryGetProperty("call", out var c) ? c.GetString() : "", lo, la, Math.Abs(strength));
          }
    if (s.TryGetProperty("spots", out var spots) && spots.ValueKind == JsonValueKind.Array)
      {
      var n = 0;
      foreach (var e in spots.EnumerateArray())
        {
        if (n++ > 200) break;
        if (!e.TryGetProperty("pos", out var pos) || pos.ValueKind != JsonValueKind.True) continue;
        if (!e.TryGetProperty("lat", out var a) || !a.TryGetDouble(out var la) || !e.TryGetProperty("lon", out var o) || !o.TryGetDouble(out var lo)) continue;
        var strength = e.TryGetProperty("snr", out var snr) && snr.TryGetInt32(out var v) ? v : 0;
        Label(e.TryGetProperty("call", out var c) ? c.GetString() : "", lo, la, Math.Abs(strength));
        }
      }
    // Strongest labels are placed first. Because strength is |snr|, a snr of -20 ranks above +5.
    pending.Sort(static (a, b) => b.Strength.CompareTo(a.Strength));
    var used = new List<(double X0, double X1, double Y0, double Y1)>();
    var drawn = 0;
    foreach (var l in pending)
      {
      if (drawn == 36) return;
      var bottom = l.Y0 + l.Text.Height;
      var blocked = false;
      // Placement is greedy. A label is skipped if it overlaps a placed one widened by 3 px
      // horizontally and 2 px vertically, and at most 36 labels are drawn.
      foreach (var u in used) if (l.X0 < u.X1 + 3 && l.X1 > u.X0 - 3 && l.Y0 < u.Y1 + 2 && bottom > u.Y0 - 2) { blocked = true; break; }
      if (blocked) continue;
      used.Add((l.X0, l.X1, l.Y0, bottom));
      ctx.DrawText(l.Text, new Point(l.X0, l.Y0));
      drawn++;
      }
    return;

    void Label(string call, double lon, double lat, int strength)
      {
      // The pool is capped at 80. PSK links are added first, so spots only fill the places that
      // are left.
      if (string.IsNullOrWhiteSpace(call) || pending.Count >= 80) return;
      var p = Project(lon, lat, b); if (!p.Item2) return;
      var t = new FormattedText(call, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 11, ink);
      var x = p.Item1.X + 6; var y = p.Item1.Y - t.Height / 2;
      // A label that would overflow the right edge is moved to the left of its point.
      if (x + t.Width > b.Width) x = p.Item1.X - t.Width - 6;
      pending.Add((x, x + t.Width, y, strength, t));
      }
    }
  }
