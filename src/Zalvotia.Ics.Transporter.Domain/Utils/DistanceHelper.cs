/*
 * Haversine distance on a sphere of radius 6371000 m, and range tests that compare it with a
 * point's or task's Radius.
 */
using System;
using Zalvotia.Ics.Transporter.Infos;

namespace Zalvotia.Ics.Transporter.Utils;

/// <summary>
/// 距离计算
/// </summary>
public static class DistanceHelper
{
    private const double EarthRadius = 6371000;

    /// <summary>
    /// 定位是否在地点半径内
    /// </summary>
    public static bool IsInRange(TransporterPoint point, double lng, double lat) => GetDistance(point.Lng, point.Lat, lng, lat) <= point.Radius;

    /// <summary>
    /// 定位是否在任务目的地半径内
    /// </summary>
    public static bool IsInRange(TransporterTask task, double lng, double lat) => GetDistance(task.Lng, task.Lat, lng, lat) <= task.Radius;

    /// <summary>
    /// 两点间球面距离（米）
    /// </summary>
    public static double GetDistance(double lng1, double lat1, double lng2, double lat2)
    {
        static double ToRadian(double degree) => degree * Math.PI / 180;
        // Example: two positions 0.001° of latitude apart at the same Lng give a≈7.6e-11 and about
        // 111.2 m, so a Radius of 100 fails and 120 passes; identical positions give 0, which
        // passes even with a Radius of 0.
        var a = Math.Pow(Math.Sin(ToRadian(lat2 - lat1) / 2), 2)
            + Math.Cos(ToRadian(lat1)) * Math.Cos(ToRadian(lat2)) * Math.Pow(Math.Sin(ToRadian(lng2 - lng1) / 2), 2);
        return 2 * EarthRadius * Math.Asin(Math.Sqrt(a));
    }
}
