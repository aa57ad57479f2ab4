/*
 * Builds route room ids and hint keys by appending the enum member's name to fixed prefixes, so
 * Route2 maps to "labyrinth_gnomish_bridge_Route2" and
 * "lions-labyrinth.gnomishBridge.formula.Route2". None maps to null in both cases.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Maps a gnomish-bridge route to its authored trap-template room id and
/// its hint localization key. The None route has neither.
/// </summary>
public static class GnomishBridgeRouteResolver
{
    private const string RouteRoomIdPrefix = "labyrinth_gnomish_bridge_";
    private const string HintKeyPrefix = "lions-labyrinth.gnomishBridge.formula.";

    /// <summary>Every route except None, in enum order.</summary>
    public static readonly GnomishBridgeRoomLogic.GnomishBridgeRouteType[] TrappedRoutes;

    /// <summary>
    /// Filters out None once, leaving the seven trapped routes in enum order.
    /// </summary>
    static GnomishBridgeRouteResolver()
    {
        var allRoutes = (GnomishBridgeRoomLogic.GnomishBridgeRouteType[])
            Enum.GetValues(typeof(GnomishBridgeRoomLogic.GnomishBridgeRouteType));
        var trapped = new List<GnomishBridgeRoomLogic.GnomishBridgeRouteType>(allRoutes.Length);
        foreach (var route in allRoutes)
        {
            if (route != GnomishBridgeRoomLogic.GnomishBridgeRouteType.None)
                trapped.Add(route);
        }
        TrappedRoutes = trapped.ToArray();
    }

    public static string RoomIdFor(GnomishBridgeRoomLogic.GnomishBridgeRouteType type)
    {
        if (type == GnomishBridgeRoomLogic.GnomishBridgeRouteType.None) return null;
        // The id depends on the member name, so renaming a member changes which template loads.
        return RouteRoomIdPrefix + type.ToString();
    }

    public static string HintKeyFor(GnomishBridgeRoomLogic.GnomishBridgeRouteType type)
    {
        if (type == GnomishBridgeRoomLogic.GnomishBridgeRouteType.None) return null;
        return HintKeyPrefix + type.ToString();
    }

    public static string[] AllHintKeys
    {
        get
        {
            // Builds a new array on each read, ordered like TrappedRoutes, so a random index into
            // it picks a trapped route's key.
            var keys = new string[TrappedRoutes.Length];
            for (int i = 0; i < TrappedRoutes.Length; i++)
            {
                keys[i] = HintKeyPrefix + TrappedRoutes[i].ToString();
            }
            return keys;
        }
    }
}
