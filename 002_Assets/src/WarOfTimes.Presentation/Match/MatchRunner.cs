/*
 * Builds the fixed, ordered catalogue of trailer shots, each pairing an id, a length in seconds
 * and a lighting look with two delegates: a setup that returns the AIMatch to stage, and a direct
 * callback that receives the runner and a time value and drives orders, camera and playback speed.
 * Setup delegates that stage a fight create a scenario match, call Field or FindWater, and then
 * place armies with Block, storing the returned unit lists in the shared _tA, _tB and _tC fields.
 * Direct callbacks read those same fields, so they depend on the matching setup having run first
 * on the same runner. TrailerShotIds walks the catalogue for its ids alone, and two small numeric
 * helpers convert floats to Fix64 and ease a 0..1 progress value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.AI;
using WarOfTimes.Math;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Presentation.Match
{
    public sealed partial class MatchRunner : MonoBehaviour
    {
        /// <summary>
        /// Every Dolly, LockedLine and TownOrbit call below is given the same duration as the
        /// seconds value of its own shot, such as 5f for a1_valley and 9.5f for end_bg, so a change
        /// to one number needs the matching change to the other.
        /// </summary>
        private static List<TrailerShot> TrailerShots()
        {
            var shots = new List<TrailerShot>();

            // Local helper that binds the shared list, so each entry below only states its id,
            // seconds, look, setup and direct callback and passes them to Add together with that
            // list.
            void Shot(string id, float seconds, TrailerLook look, Func<MatchRunner, AIMatch> setup, Action<MatchRunner, float> direct)
            {
                Add(id, seconds, look, setup, direct, shots);
            }

            Shot("a1_valley", 5f, TrailerLook.Dawn,
                r => r.GrownMatch(TrailerSeed, 4, true),
                (r, t) =>
                {
                    // Frames player 1's capital from a high offset, 130 back on x and 120 on z at
                    // height 80, easing in to (-82, 50, -76) while the look-at point stays on the
                    // capital itself.
                    Vector3 capital = r.CapitalOf(1);
                    r.Dolly(t, 5f, capital + new Vector3(-130f, 80f, -120f), capital + new Vector3(-82f, 50f, -76f), capital, capital, 36f, 0f);
                });

            Shot("a1_town", 5f, TrailerLook.Dawn,
                r => r.GrownMatch(TrailerSeed, 6, true),
                (r, t) =>
                {
                    Vector3 capital = r.CapitalOf(1);
                    Vector3 focus = capital + new Vector3(0f, 2f, 0f);
                    Vector3 from = capital + new Vector3(-34f, 9f, -26f);
                    Vector3 to = capital + new Vector3(-20f, 6.5f, -30f);
                    // This is the pattern used by every shot that calls ClearView: the key "clear"
                    // and float.MinValue as the threshold, with the focus and the camera's path
                    // points passed in so the camera line can be cleared.
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 5f, from, to, focus, focus, 38f, 0f);
                });

            Shot("a1_build", 4f, TrailerLook.Dawn,
                r => r.HouseGoingUp(),
                (r, t) =>
                {
                    // The focus is taken from the spot stored in _tSpot by the HouseGoingUp setup
                    // and raised 1.2 units, so this callback depends on that setup having run
                    // first.
                    Vector3 focus = r.SpotWorld(r._tSpot, 2) + Vector3.up * 1.2f;
                    Vector3 from = focus + new Vector3(-11f, 3.2f, -8f);
                    Vector3 to = focus + new Vector3(-7f, 2.4f, -10f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(7f, focus, new[] { from, to });
                    r.Dolly(t, 4f, from, to, focus, focus + new Vector3(0.5f, 0f, 0f), 36f, 0f);
                });

            Shot("a1_march", 5f, TrailerLook.Dawn,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, false, false);
                    // Field(match.Sim) has to run before _tField is read on the next lines; every
                    // fighting setup in this catalogue keeps that order, apart from the naval one,
                    // which sets _tField directly from FindWater.
                    r.Field(match.Sim);
                    r.PlaceAt(match.Sim, 1, "barracks", r._tField.x - 15, r._tField.y + 4);
                    r._tA = r.Block(match.Sim, 1, "spearman", 24, r._tField.x - 12, r._tField.y, 4, 1, 1f);
                    return match;
                },
                (r, t) =>
                {
                    // The formation order and the move order use different thresholds, -1.4f and
                    // -1.2f, so that when both pass in the same frame the SetFormation order is
                    // still issued on the line above the move.
                    if (r.TOnce("form", t, -1.4f))
                        r.TOrder(Command.Simple(1, CommandType.SetFormation, r._tA.ToArray(), 2));
                    if (r.TOnce("go", t, -1.2f))
                        r.MoveTo(1, r._tA, r.P(30f, 0f, 0f), false);
                    // The camera is kept fixed at cam and only the look-at point follows the
                    // column's centroid, raised 1.3 units; P(0,0,0) is passed as the second
                    // argument to Centroid.
                    Vector3 centre = r.Centroid(r._tA, r.P(0f, 0f, 0f));
                    Vector3 cam = r.P(2f, -5.5f, 1f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(9f, r.P(0f, 0f, 0f), new[] { r.P(-30f, 0f, 0f), cam, r.P(30f, 0f, 0f) });
                    r.TCam(cam, centre + Vector3.up * 1.3f, 42f, 0f, 0f);
                });

            // The four line-up shots differ only in the arguments passed to LineUp, and all four
            // use LockedLine for three seconds.
            Shot("a1_spear", 3f, TrailerLook.Dawn,
                r => r.LineUp(false, "barracks", "spearman", null, false),
                (r, t) => r.LockedLine(t, 3f));

            Shot("a1_pike", 3f, TrailerLook.Dawn,
                r => r.LineUp(true, "barracks", "pikeman", "pikemen", false),
                (r, t) => r.LockedLine(t, 3f));

            Shot("a1_archer", 3f, TrailerLook.Dawn,
                r => r.LineUp(false, "archery_range", "archer", null, false),
                (r, t) => r.LockedLine(t, 3f));

            Shot("a1_longbow", 3f, TrailerLook.Dawn,
                r => r.LineUp(true, "archery_range", "longbowman", "longbowmen", false),
                (r, t) => r.LockedLine(t, 3f));

            Shot("a2_town", 5f, TrailerLook.Afternoon,
                r => r.GrownMatch(TrailerSeed, 24, true),
                (r, t) =>
                {
                    Vector3 capital = r.CapitalOf(1);
                    Vector3 focus = capital + new Vector3(0f, 3f, 0f);
                    Vector3 from = capital + new Vector3(-26f, 6f, -30f);
                    Vector3 to = capital + new Vector3(-44f, 34f, -50f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 5f, from, to, focus, focus, 40f, 0f);
                });

            Shot("a2_wall", 4f, TrailerLook.Afternoon,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, true, false);
                    r.Field(match.Sim);
                    // The wall runs along y from 13 tiles below the field centre to 13 above it,
                    // at a column five tiles east of the centre, and the guards of player 0 are
                    // placed four tiles further east, behind it.
                    int wallX = r._tField.x + 5;
                    r.WallLine(match.Sim, 0, "great_wall", "great_wall_gate", wallX, r._tField.y - 13, r._tField.y + 13);
                    r._tB = r.Block(match.Sim, 0, "terracotta_guard", 18, wallX + 4, r._tField.y, 9, -1, 1.1f);
                    return match;
                },
                (r, t) =>
                {
                    Vector3 from = r.P(-8f, -20f, 2.5f);
                    Vector3 to = r.P(-2f, -15f, 17f);
                    Vector3 focus = r.P(10f, 2f, 2f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 4f, from, to, focus, r.P(10f, 0f, 1f), 40f, 0f);
                });

            Shot("a2_ride", 4f, TrailerLook.Afternoon,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, true, false);
                    r.Field(match.Sim);
                    // The knights and light cavalry are placed as two blocks seven tiles apart in
                    // y, and both are merged into the one list _tA, so a single move order
                    // launches the whole charge.
                    r._tA = r.Block(match.Sim, 1, "knight", 12, r._tField.x - 16, r._tField.y - 2, 4, 1, 1.6f);
                    r._tA.AddRange(r.Block(match.Sim, 1, "light_cavalry", 12, r._tField.x - 16, r._tField.y + 5, 4, 1, 1.6f));
                    return match;
                },
                (r, t) =>
                {
                    if (r.TOnce("go", t, -0.8f))
                        r.MoveTo(1, r._tA, r.P(60f, 2f, 0f), false);
                    Vector3 centre = r.Centroid(r._tA, r.P(0f, 0f, 0f));
                    // The camera's x tracks the riders' centroid, four units behind it, while its
                    // height and side line come from fixed field points, so it runs alongside the
                    // charge at a constant distance from the line of travel.
                    Vector3 cam = new Vector3(centre.x - 4f, r.P(0f, 0f, 0f).y + 2.6f, r.P(0f, -15f, 0f).z);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(9f, r.P(0f, 0f, 0f), new[] { r.P(-40f, -15f, 0f), r.P(40f, -15f, 0f) });
                    r.TCam(cam, centre + Vector3.up * 1.4f, 38f, 0.5f, 0f);
                });

            Shot("a2_ram", 5f, TrailerLook.Afternoon,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, true, false);
                    r.Field(match.Sim);
                    int gateX = r._tField.x + 3;
                    r.WallLine(match.Sim, 1, "palisade_wall", "palisade_gate", gateX, r._tField.y - 12, r._tField.y + 12);
                    r._tA = r.Block(match.Sim, 1, "pikeman", 12, gateX + 3, r._tField.y, 6, -1, 1.1f);
                    r._tA.AddRange(r.Block(match.Sim, 1, "man_at_arms", 12, gateX + 5, r._tField.y, 6, -1, 1.1f));
                    r._tB = r.Block(match.Sim, 0, "siege_ram", 3, r._tField.x - 6, r._tField.y, 3, 1, 2.5f);
                    r._tC = r.Block(match.Sim, 0, "terracotta_guard", 16, r._tField.x - 10, r._tField.y, 8, 1, 1.1f);
                    // The gate is looked up by the map index of the wall's column at the field
                    // centre, the same cell passed to WallLine; a negative result makes the ram
                    // order below be skipped.
                    r._tGate = match.Sim.Buildings.At(match.Sim.Map.Index(gateX, r._tField.y));
                    return match;
                },
                (r, t) =>
                {
                    // The && is evaluated left to right, so TOnce is called before the gate test,
                    // and the attack order is issued only when a building was found at the gate
                    // cell.
                    if (r.TOnce("ram", t, -1.4f) && r._tGate >= 0)
                        r.TOrder(Command.AttackBuilding(0, r._tB.ToArray(), r._tGate));
                    if (r.TOnce("hold", t, -1.4f))
                        r.TOrder(Command.Simple(1, CommandType.SetStance, r._tA.ToArray(), 0));
                    // The escorting guards are sent at a later threshold, 1f, than the ram and the
                    // hold orders at -1.4f, so they set off after the rams have their target.
                    if (r.TOnce("escort", t, 1f))
                        r.MoveTo(0, r._tC, r.P(-2f, 0f, 0f), true);
                    Vector3 from = r.P(-24f, -4f, 1.4f);
                    Vector3 to = r.P(-17f, -2.5f, 1.8f);
                    Vector3 focus = r.P(6f, 0f, 1.5f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 5f, from, to, focus, focus, 36f, 0.4f);
                });

            Shot("a2_volley", 4f, TrailerLook.Afternoon,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, true, false);
                    r.Field(match.Sim);
                    r._tA = r.Block(match.Sim, 1, "longbowman", 20, r._tField.x - 8, r._tField.y, 10, 1, 1.1f);
                    r._tB = r.Block(match.Sim, 0, "terracotta_guard", 24, r._tField.x + 12, r._tField.y, 8, -1, 1.1f);
                    return match;
                },
                (r, t) =>
                {
                    // Player 0's guards advance 16 units toward the longbowmen, while player 1's
                    // longbowmen are given a SetStance order with value 0 at the same threshold,
                    // so they stay put as the enemy approaches.
                    if (r.TOnce("adv", t, -1.5f))
                        r.MoveTo(0, r._tB, r.P(-16f, 0f, 0f), true);
                    if (r.TOnce("hold", t, -1.5f))
                        r.TOrder(Command.Simple(1, CommandType.SetStance, r._tA.ToArray(), 0));
                    Vector3 from = r.P(-24f, -5f, 2.6f);
                    Vector3 to = r.P(-22f, -3f, 2.3f);
                    Vector3 focus = r.P(8f, 1f, 1.2f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 4f, from, to, focus, focus, 34f, 0f);
                });

            Shot("a2_clash", 6f, TrailerLook.Afternoon,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, true, false);
                    r.Field(match.Sim);
                    Vector2Int field = r._tField;
                    r._tA = r.Block(match.Sim, 1, "pikeman", 30, field.x - 4, field.y, 10, 1, 1.1f);
                    r._tA.AddRange(r.Block(match.Sim, 1, "longbowman", 20, field.x - 9, field.y, 10, 1, 1.1f));
                    r._tB = r.Block(match.Sim, 0, "knight", 16, field.x + 10, field.y, 8, -1, 1.6f);
                    r._tB.AddRange(r.Block(match.Sim, 0, "terracotta_guard", 24, field.x + 14, field.y, 8, -1, 1.1f));
                    return match;
                },
                (r, t) =>
                {
                    // This is the same advance-and-hold setup as the volley shot, but with a
                    // two-sided army of pikemen and longbowmen against knights and guards.
                    if (r.TOnce("charge", t, -1f))
                        r.MoveTo(0, r._tB, r.P(-16f, 0f, 0f), true);
                    if (r.TOnce("hold", t, -1f))
                        r.TOrder(Command.Simple(1, CommandType.SetStance, r._tA.ToArray(), 0));
                    // Playback runs at 0.45 speed only while t is strictly between 2.2 and 4.4 and
                    // at full speed otherwise, which gives a slow-motion window in the middle of
                    // the six-second clash.
                    r.TSpeed(t > 2.2f && t < 4.4f ? 0.45f : 1f);
                    Vector3 from = r.P(-8f, -22f, 4.5f);
                    Vector3 to = r.P(8f, -22f, 4.5f);
                    Vector3 focus = r.P(-2f, 0f, 1.5f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 6f, from, to, focus, r.P(2f, 0f, 1.5f), 34f, 0.6f);
                });

            Shot("a2_cry", 3f, TrailerLook.Afternoon,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, true, false);
                    r.Field(match.Sim);
                    r._tA = r.Block(match.Sim, 1, "celtic_warband", 16, r._tField.x - 3, r._tField.y, 8, 1, 1.1f);
                    r._tB = r.Block(match.Sim, 0, "terracotta_guard", 16, r._tField.x + 5, r._tField.y, 8, -1, 1.1f);
                    return match;
                },
                (r, t) =>
                {
                    // Here it is player 0 whose units are held, so the warband has a stationary
                    // line to face when BattleCry is issued at threshold 0.3.
                    if (r.TOnce("hold", t, -1.5f))
                        r.TOrder(Command.Simple(0, CommandType.SetStance, r._tB.ToArray(), 0));
                    if (r.TOnce("cry", t, 0.3f))
                        r.TOrder(Command.BattleCry(1, r._tA.ToArray()));
                    Vector3 from = r.P(2f, -11f, 1.3f);
                    Vector3 to = r.P(4f, -10f, 1.5f);
                    Vector3 focus = r.P(-2f, 0f, 1.4f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 3f, from, to, focus, r.P(4f, 0f, 1.4f), 40f, 0.7f);
                });

            Shot("a2_pike", 3f, TrailerLook.Afternoon,
                r => r.LineUp(true, "barracks", "pikeman", "pikemen", false),
                (r, t) => r.LockedLine(t, 3f));

            Shot("a2_pikeshot", 3f, TrailerLook.Afternoon,
                r => r.LineUp(true, "barracks", "pike_and_shot", "pike_and_shot_drill", true),
                (r, t) => r.LockedLine(t, 3f));

            Shot("a2_tc_med", 3f, TrailerLook.Afternoon,
                r => r.Townscape(false),
                (r, t) => r.TownOrbit(t, 3f));

            Shot("a2_tc_gp", 3f, TrailerLook.Afternoon,
                r => r.Townscape(true),
                (r, t) => r.TownOrbit(t, 3f));

            Shot("a3_volley", 5f, TrailerLook.Smoke,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, false, true);
                    r.Field(match.Sim);
                    r._tA = r.Block(match.Sim, 1, "musketeer", 14, r._tField.x - 8, r._tField.y, 14, 1, 1.1f);
                    // The second rank uses a float x offset, 9.2 rather than 8, which puts it 1.2
                    // tiles behind the musketeers, close to the 1.1 value passed as the last Block
                    // argument for both ranks.
                    r._tA.AddRange(r.Block(match.Sim, 1, "arquebusier", 14, r._tField.x - 9.2f, r._tField.y, 14, 1, 1.1f));
                    r._tB = r.Block(match.Sim, 0, "pike_and_shot", 24, r._tField.x + 12, r._tField.y, 12, -1, 1.1f);
                    return match;
                },
                (r, t) =>
                {
                    if (r.TOnce("adv", t, -1.5f))
                        r.MoveTo(0, r._tB, r.P(-16f, 0f, 0f), true);
                    if (r.TOnce("hold", t, -1.5f))
                        r.TOrder(Command.Simple(1, CommandType.SetStance, r._tA.ToArray(), 0));
                    Vector3 from = r.P(-11f, -20f, 1.4f);
                    Vector3 to = r.P(-11f, -12f, 1.5f);
                    Vector3 focus = r.P(-16f, 8f, 1.4f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 5f, from, to, focus, r.P(-16f, 10f, 1.4f), 38f, 0.5f);
                });

            Shot("a3_cannon", 4f, TrailerLook.Smoke,
                r => r.Battery(),
                (r, t) =>
                {
                    // Both battery shots stage the same Battery setup and call BatteryOrders every
                    // frame; they differ only in the camera path, which here looks from behind the
                    // guns and in a3_impact from near the target.
                    r.BatteryOrders(t);
                    Vector3 from = r.P(-26f, -4f, 2.4f);
                    Vector3 to = r.P(-23f, -2.5f, 2.1f);
                    Vector3 focus = r.P(14f, 0f, 0.5f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 4f, from, to, focus, focus, 34f, 0.4f);
                });

            Shot("a3_impact", 3f, TrailerLook.Smoke,
                r => r.Battery(),
                (r, t) =>
                {
                    r.BatteryOrders(t);
                    Vector3 from = r.P(6f, -13f, 2.6f);
                    Vector3 to = r.P(7f, -12f, 2.4f);
                    Vector3 focus = r.P(14f, 0f, 1f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 3f, from, to, focus, focus, 36f, 0.6f);
                });

            Shot("a3_naval", 5f, TrailerLook.Overcast,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, false, true);
                    // Instead of Field, the water search sets _tField directly, passing 46 and 26
                    // as its arguments, and the fleets are then placed on either side of that
                    // point.
                    r._tField = r.FindWater(match.Sim, 46, 26);
                    r._tA = r.Block(match.Sim, 1, "galleon", 4, r._tField.x - 10, r._tField.y, 2, 1, 6.5f);
                    r._tB = r.Block(match.Sim, 0, "galley", 3, r._tField.x + 9, r._tField.y - 3, 3, -1, 5f);
                    r._tB.AddRange(r.Block(match.Sim, 0, "cog", 2, r._tField.x + 12, r._tField.y + 5, 2, -1, 6.5f));
                    return match;
                },
                (r, t) =>
                {
                    if (r.TOnce("a", t, -1.5f))
                        r.MoveTo(1, r._tA, r.P(10f, 0f, 0f), true);
                    if (r.TOnce("b", t, -1.5f))
                        r.MoveTo(0, r._tB, r.P(-10f, 0f, 0f), true);
                    // The camera height is measured from TerrainMeshBuilder.WaterLevel with PW, so
                    // the focus sits on the water surface and the camera starts 13 units above it
                    // and drops to 11; no ClearView is used in this shot.
                    float water = TerrainMeshBuilder.WaterLevel;
                    Vector3 from = r.PW(-4f, -46f, water + 13f);
                    Vector3 to = r.PW(2f, -42f, water + 11f);
                    Vector3 focus = r.PW(0f, 2f, water);
                    r.Dolly(t, 5f, from, to, focus, focus, 34f, 0.15f);
                });

            Shot("a3_siege", 5f, TrailerLook.Smoke,
                r => r.SiegeOfTheCapital(false),
                (r, t) =>
                {
                    if (r.TOnce("fire", t, -1.5f) && r._tTower >= 0)
                        r.TOrder(Command.AttackBuilding(1, r._tA.ToArray(), r._tTower));
                    Vector3 capital = r.CapitalOf(0);
                    Vector3 focus = capital + Vector3.up * 3f;
                    // The direction away is the unit vector from player 0's capital toward _tFrom,
                    // and side is its horizontal perpendicular; the camera dollies from 44 to 34
                    // units out along away. If _tFrom lies on the capital, normalized yields a
                    // zero vector and the camera stays 3 units above the capital.
                    Vector3 away = (r._tFrom - capital).normalized;
                    Vector3 side = Vector3.Cross(Vector3.up, away);
                    Vector3 from = capital + away * 44f + side * 4f + Vector3.up * 3f;
                    Vector3 to = capital + away * 34f + side * 3f + Vector3.up * 3.5f;
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(9f, focus, new[] { from, to });
                    r.Dolly(t, 5f, from, to, focus, focus, 36f, 0.3f);
                });

            Shot("a3_charge", 5f, TrailerLook.Smoke,
                r => r.SiegeOfTheCapital(true),
                (r, t) =>
                {
                    // The charge targets player 0's capital building, read from _sim rather than
                    // from the match returned by setup, and playback slows to 0.45 between t 1.6
                    // and 3.2.
                    if (r.TOnce("charge", t, -0.6f))
                        r.TOrder(Command.AttackBuilding(1, r._tA.ToArray(), r._sim.Player(0).Capital));
                    r.TSpeed(t > 1.6f && t < 3.2f ? 0.45f : 1f);
                    Vector3 capital = r.CapitalOf(0);
                    Vector3 centre = r.Centroid(r._tA, r._tFrom);
                    Vector3 away = (r._tFrom - capital).normalized;
                    Vector3 side = Vector3.Cross(Vector3.up, away);
                    // The camera rides 10 units to the side of the attackers' centroid and 4 units
                    // further from the capital, and looks 3 units ahead of them toward the keep,
                    // so it travels with the charge.
                    Vector3 cam = centre + side * 10f + away * 4f + Vector3.up * 2.2f;
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(10f, capital, new[] { r._tFrom + side * 10f, capital + side * 10f });
                    r.TCam(cam, centre + Vector3.up * 1.4f - away * 3f, 40f, 0.6f, 0f);
                });

            Shot("a3_last", 3f, TrailerLook.Smoke,
                r =>
                {
                    AIMatch match = r.ScenarioMatch(TrailerSeed, false, true);
                    r.Field(match.Sim);
                    r._tA = r.Block(match.Sim, 1, "field_cannon", 1, r._tField.x + 4, r._tField.y, 1, -1, 1.1f);
                    r._tB = r.Block(match.Sim, 0, "pike_and_shot", 6, r._tField.x - 6, r._tField.y, 6, 1, 1.1f);
                    return match;
                },
                (r, t) =>
                {
                    if (r.TOnce("hold", t, -1.5f))
                        r.TOrder(Command.Simple(0, CommandType.SetStance, r._tB.ToArray(), 0));
                    if (r.TOnce("fire", t, -1.2f))
                        r.TOrder(Command.AttackUnit(1, r._tA.ToArray(), r._tB[2]));
                    Vector3 focus = r.P(9f, 0f, 0.9f);
                    Vector3 from = r.P(2.5f, 0.2f, 1f);
                    Vector3 to = r.P(3.5f, 0.1f, 0.95f);
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(8f, focus, new[] { from, to });
                    r.Dolly(t, 3f, from, to, focus, focus, 30f, 0f);
                });

            Shot("end_bg", 9.5f, TrailerLook.Smoke,
                r =>
                {
                    AIMatch match = r.SiegeOfTheCapital(false);
                    GameSimulation sim = match.Sim;
                    // The ring is centred on the keep's middle tile, found by integer division of
                    // its Size, so a keep of size 3 at X 40 gives a centre of 41.
                    Building keep = sim.Buildings[sim.Player(0).Capital];
                    int centreX = keep.X + keep.Size / 2;
                    int centreY = keep.Y + keep.Size / 2;
                    string[] ring = { "house", "barracks", "house", "house", "mill", "house" };
                    for (int i = 0; i < ring.Length; i++)
                    {
                        // Six buildings are spaced 60 degrees apart, with a 0.4 radian start
                        // angle, at a radius of 9 tiles rounded to whole tiles; for i = 0 the
                        // offset is round(9 cos 0.4) = 8 and round(9 sin 0.4) = 4, giving the cell
                        // (centreX + 8, centreY + 4).
                        float angle = i * Mathf.PI * 2f / ring.Length + 0.4f;
                        r.PlaceNear(sim, 0, ring[i], sim.Map.Index(centreX + Mathf.RoundToInt(Mathf.Cos(angle) * 9f), centreY + Mathf.RoundToInt(Mathf.Sin(angle) * 9f)), 5);
                    }
                    r.Burn(sim, 0, 16);
                    return match;
                },
                (r, t) =>
                {
                    // The tower attack waits for a positive threshold of 2f, and it is skipped
                    // when _tTower is negative, as in a3_siege.
                    if (r.TOnce("fire", t, 2f) && r._tTower >= 0)
                        r.TOrder(Command.AttackBuilding(1, r._tA.ToArray(), r._tTower));
                    Vector3 capital = r.CapitalOf(0);
                    Vector3 focus = capital + Vector3.up * 2f;
                    Vector3 away = (r._tFrom - capital).normalized;
                    Vector3 side = Vector3.Cross(Vector3.up, away);
                    // The camera starts 52 units out and 20 up and ends 40 out and 14 up, on the
                    // opposite side to a3_siege because side is subtracted. The look-at point
                    // drops from 3 to 1.5 units above the focus over the 9.5 seconds.
                    Vector3 from = capital + away * 52f - side * 9f + Vector3.up * 20f;
                    Vector3 to = capital + away * 40f - side * 5f + Vector3.up * 14f;
                    if (r.TOnce("clear", t, float.MinValue))
                        r.ClearView(10f, focus, new[] { from, to });
                    r.Dolly(t, 9.5f, from, to, focus + Vector3.up * 3f, focus + Vector3.up * 1.5f, 40f, 0.12f);
                });

            return shots;
        }

        /// <summary>
        /// Builds the full catalogue on each call, including every delegate instance, but runs none
        /// of the setup or direct callbacks, and returns the ids in the order of the list.
        /// </summary>
        public static string[] TrailerShotIds()
        {
            var ids = new List<string>();
            foreach (TrailerShot shot in TrailerShots())
            {
                ids.Add(shot.Id);
            }
            return ids.ToArray();
        }

        private static Fix64 Fx(float v)
        {
            // Scales v by the raw value of one and truncates toward zero with the long cast, so
            // 1.5 becomes the raw form of 1.5, and any fraction of a raw unit is dropped for both
            // positive and negative inputs.
            return Fix64.FromRaw((long)(v * Fix64.OneRaw));
        }

        private static float Ease(float x)
        {
            // Clamping means a progress value below 0 gives 0 and one above 1 gives 1, so a time
            // value past either end of a shot holds the eased value at that end.
            x = Mathf.Clamp01(x);
            // Smoothstep 3x² − 2x³, whose slope is zero at both ends; for example x = 0.25 gives
            // 0.0625 × 2.5 = 0.15625, and x = 0.5 gives 0.5.
            return x * x * (3f - 2f * x);
        }
    }
}
