/*
 * Looks up four private fields of the game's player and death-head classes once, when the class is
 * first used, and reads them for other code. Each accessor first applies Unity's bool conversion,
 * so a null or destroyed object returns false or null without touching reflection.
 */
using System.Reflection;
using HarmonyLib;

namespace MivaDor;

/// <summary>
/// Reads the game's non-public player and head fields. A missing avatar or head gives false or null.
/// </summary>
internal static class GameAccess
{
    private static readonly FieldInfo DeadSetField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    private static readonly FieldInfo IsDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    private static readonly FieldInfo DeathHeadField = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
    private static readonly FieldInfo PhysGrabObjectField = AccessTools.Field(typeof(PlayerDeathHead), "physGrabObject");

    /// <summary>
    /// The unboxing cast needs the field to hold a bool.
    /// </summary>
    internal static bool IsDead(PlayerAvatar avatar) => avatar && (bool)DeadSetField.GetValue(avatar);

    internal static bool IsDisabled(PlayerAvatar avatar) => avatar && (bool)IsDisabledField.GetValue(avatar);

    /// <summary>
    /// The as-cast gives null if the field holds anything other than a PlayerDeathHead.
    /// </summary>
    internal static PlayerDeathHead DeathHead(PlayerAvatar avatar) => avatar ? DeathHeadField.GetValue(avatar) as PlayerDeathHead : null;

    internal static PhysGrabObject HeadGrabObject(PlayerDeathHead head) => head ? PhysGrabObjectField.GetValue(head) as PhysGrabObject : null;
}
