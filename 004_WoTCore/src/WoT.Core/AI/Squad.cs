/*
 * Holds one AI squad: its units with a generation number for each, its mission and state, its
 * target, and the fields for staging, breach, siege, capture and progress. Members and Generations
 * are parallel lists that Add and RemoveAt keep the same length and order, so index i refers to
 * the same unit in both. SetState records the turn each new state begins and, when the squad
 * enters Siege, restarts the siege progress record.
 */
using System.Collections.Generic;
using WarOfTimes.Math;

namespace WarOfTimes.AI
{
    public sealed class Squad
    {
        public int Id;
        public readonly List<int> Members = new List<int>();
        public readonly List<int> Generations = new List<int>();
        public SquadMission Mission;
        public SquadState State;
        public int StateSince;
        public FixVec2 TargetPoint;
        public int Target = -1;
        public int TargetOwner = -1;
        public int LastOrderTurn = -1000;

        // The point a long march is routed by.
        public FixVec2 Waypoint;
        public bool HasWaypoint;
        public int StageSince = -1;

        // Where and when the squad last made progress; read by the stuck check.
        public FixVec2 ProgressPoint;
        public int ProgressTurn;

        public Fix64 BestCapture;
        public int CaptureProgressTurn;

        public Fix64 SiegeHp;
        public int SiegeProgressTurn;

        #region the square about a place

        public FixVec2 StagePoint;
        public bool HasStage;
        public int Breach = -1;
        public int BreachFor = -1;
        public int BreachedTarget = -1;
        public bool Staged;
        public bool Sieged;

        public FixVec2 Centroid;
        public int Alive;
        public int Value;
        public int StuckEvents;
        // The army value the attack set out with.
        public int LaunchValue;
        public int Regroups;
        public FixVec2 RegroupPoint;

        public void Add(int unit, int generation)
        {
            // A unit already present is ignored, and the generation stored with it first is kept.
            if (Members.Contains(unit)) { return; }
            Members.Add(unit);
            Generations.Add(generation);
        }

        public void RemoveAt(int i)
        {
            // The two lists are kept in step.
            Members.RemoveAt(i);
            // Removing from only one list would pair later units with the wrong generations.
            Generations.RemoveAt(i);
        }

        public void SetState(SquadState s, int turn)
        {
            // Setting the current state again leaves StateSince unchanged, so the time spent in
            // that state keeps counting and siege progress is not reset.
            if (State == s) { return; }
            State = s;
            StateSince = turn;
            if (s == SquadState.Siege) { SiegeHp = Fix64.One; SiegeProgressTurn = turn; }
        }

        public override string ToString()
        {
            // Gives "#Id Mission State xAlive", with " -> building Target" added only when Target
            // is 0 or more.
            return string.Format("#{0} {1} {2} x{3}", Id, Mission, State, Alive)
                + (Target >= 0 ? string.Format(" -> building {0}", Target) : "");
        }
        #endregion
    }
}
