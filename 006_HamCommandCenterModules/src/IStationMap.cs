/*
 * Declares map operations: plot points, draw a path, focus a call and grid, or clear.
 */
using System.Collections.Generic;

namespace HamCommandCenter.Modules;

public interface IStationMap
{
    void Points(IReadOnlyList<MapPoint> points);

    void Path(MapPath path);

    void Focus(string call, string grid);

    void Clear();
}
