/*
 * Holds yes/no rules for handing the map planner's choices to a live mission. They cover whether
 * it may replace or extend the plan, why a replacement goal is refused, and whether the plan
 * treats the vessel as sitting at its start. Each method is a pure function of the flags passed in
 * and shares no state, so callers decide what those flags mean.
 */
namespace DeltaVMap.Mission;

/// <summary>
/// The planner's choices about a live mission's own rules, where the author's checks are too
/// strict: the backup reading of them substitutes a live call for a loaded script's, meaning a
/// mod's mission, so the planner adds a fallback where the author's call is refused.
/// </summary>
internal static class PlannerHandoffRules
{
    /// <summary>Whether Plan for Selection may replace the tree's plan with its own.</summary>
    public static bool CanReplace(bool hasPlan, bool edited)
    {
        // Editing a live epoch builds a successor for the ride (EditGuide), so the live plan
        // can be replaced: EditMissionPlanStep's same-family remap and the game's epoch-doubt
        // check handle old progress. A saved mission refuses edits by its own WillReplace.
        // A plan the player edited stays theirs to change in the Mission Planner (EditedText).
        return !hasPlan || !edited;
    }

    /// <summary>Whether Plan for Selection may append its target as a stop after the current goal.</summary>
    public static bool CanAddStop(bool hasPlan, bool planGoesSomewhere)
    {
        // Adding a stop needs an existing plan that still leads somewhere; with no plan, only
        // replacing is possible.
        return hasPlan && planGoesSomewhere;
    }

    /// <summary>
    /// Why a replacement goal would be refused, in the game's own words (MissionLanguage), or
    /// null when it should pass. Mirrors MissionPlan.WillReplace's serialized-plan rules for
    /// these cases: the home body takes a return mission (which may add a way out first when the
    /// vessel starts elsewhere), a departure body takes a low-orbit stop.
    /// </summary>
    public static string ReplaceRefusal(
        bool targetIsHome,
        bool startIsHome,
        bool targetIsStart,
        bool startArriving,
        RouteEnd end)
    {
        // Example: a home target from a home start is refused as low-orbit-only with a Surface end
        // and passes with an Orbit end; from any other start, the home body is always refused.
        if (targetIsHome)
        {
            if (!startIsHome)
            {
                return "REPLACE MISSION DOES NOT TAKE THE HOME BODY, A RETURN TRIP GOES THERE";
            }

            if (end != RouteEnd.Orbit)
            {
                return "REPLACE MISSION TAKES THE START BODY ONLY AS LOW ORBIT";
            }

            return null;
        }

        // Climbing to the start body is in the game's serialized plan (the starting-body stay
        // with its low-orbit way out), but only while the vessel arrives there, never once it has
        // left it behind.
        return targetIsStart && end == RouteEnd.Flyby && !startArriving
            ? "REPLACE MISSION FLIES BY THE START BODY ONLY WHILE THE VESSEL ARRIVES THERE"
            : null;
    }

    /// <summary>
    /// Whether the plan assumes the vessel sits at the mission's start: when flying, with no
    /// mission at all (nothing progressed to break) or one still standing on its start under
    /// launch rules.
    /// </summary>
    public static bool StartsFromHere(bool inFlight, bool hasPlan, bool startsOnGround, bool edited)
    {
        // Outside flight nothing is assumed about the start; in flight a missing plan counts as
        // starting here, and so does an unedited plan that starts on the ground.
        if (!inFlight)
        {
            return false;
        }

        return !hasPlan || (startsOnGround && !edited);
    }
}
