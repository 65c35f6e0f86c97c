using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Training queues, research stepping and rally points of every building.
    /// Holds no state of its own: queue, progress, housing, research and rally live in
    /// <see cref="Building"/>, so BuildingWorld saves and hashes them.
    /// </summary>
    internal sealed class Production
    {
        private readonly GameSimulation _sim;

        internal Production(GameSimulation sim)
        {
            _sim = sim;
        }

        /// <summary>
        /// One tick for every standing, finished building, in id order. A building that researches
        /// does only that; its queue waits until the research is done.
        /// </summary>
        internal void Step()
        {
            var buildings = _sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building b = buildings[i];
                if (!b.Alive || !b.Complete) continue;
                if (b.Research >= 0) _sim.Research.Step(b);
                else if (b.QueueList.Count > 0) StepQueue(b);
            }
        }

        /// <summary>
        /// Pop is reserved when the head of the queue starts, so a full house stops it before any
        /// time is spent; the unit comes out once the civ's train time has passed.
        /// </summary>
        private void StepQueue(Building b)
        {
            int kind = b.QueueList[0];
            UnitDef def = _sim.Data.Units[kind];
            var owner = _sim.Player(b.Owner);
            if (!b.TrainStarted)
            {
                if (!owner.HasRoomFor(def.Pop)) { b.Housed = true; return; }
                owner.PopUsed += def.Pop;
                b.TrainStarted = true;
                b.Housed = false;
            }
            Fix64 time = _sim.TrainTime(b.Owner, kind);
            b.TrainProgress = Fix64.Min(time, b.TrainProgress + _sim.Dt);
            if (b.TrainProgress < time) return;

            FixVec2 toward = b.Rally == RallyKind.Point ? b.RallyPoint
                : b.Rally == RallyKind.Node ? _sim.Resources.Center(b.RallyNode) : _sim.DefaultExit(b);
            FixVec2 at;
            if (def.Naval)
            {
                if (!_sim.ShipSpawnPointNear(b, toward, 0, out at)) return;    // no open water yet: wait, trained
            }
            else if (!_sim.SpawnPointNear(b, toward, 0, out at)) at = b.Center;

            b.QueueList.RemoveAt(0);
            b.TrainProgress = Fix64.Zero;
            b.TrainStarted = false;
            int u = _sim.SpawnUnit(b.Owner, kind, at, popReserved: true);
            Rally(b, u, at, toward);

            var events = _sim.Events;
            if (!events.Enabled) return;
            var e = events.New(SimEventType.UnitTrained);
            e.Player = b.Owner; e.Unit = u; e.UnitGeneration = _sim.Units.Generation[u]; e.UnitKind = kind;
            e.Building = b.Id; e.BuildingKind = b.Def.Index; e.Position = at;
            events.Add(in e);
        }

        /// <summary>
        /// Sends a new unit on: to the point, or to gather the node if it can, else to stand by it.
        /// <paramref name="goal"/> is the rally point or the node's centre, as the spawn point was sought toward.
        /// </summary>
        private void Rally(Building b, int u, FixVec2 from, FixVec2 goal)
        {
            if (b.Rally == RallyKind.None) return;
            if (b.Rally == RallyKind.Node && _sim.Workers.CanGather(u, b.RallyNode))
            {
                _sim.Workers.AssignGather(u, b.RallyNode);
                return;
            }
            _sim.Units.MoveTo(u, goal, _sim.Units.CapFor(from, goal));
        }

        /// <summary>Queues <paramref name="count"/> of a kind this building's line trains, paid up front.</summary>
        internal bool Train(byte player, int building, int kind, int count)
        {
            if (!Own(player, building, out Building b) || !b.Complete || kind < 0 || kind >= _sim.Data.Units.Count) return false;
            if (!b.Def.TrainsLineOf(_sim.Data.Units[kind]) || !_sim.CanTrainKind(player, kind)) return false;
            if (count < 1 || b.QueueList.Count + count > _sim.Data.Rules.QueueSize) return false;
            if (!_sim.Player(player).TryPay(_sim.UnitCost(player, kind).Times(count))) return false;
            for (int i = 0; i < count; i++) b.QueueList.Add(kind);
            return true;
        }

        /// <summary>Takes one entry off the queue and gives its cost back, and its pop if it had started.</summary>
        internal bool Cancel(byte player, int building, int slot)
        {
            if (!Own(player, building, out Building b) || slot < 0 || slot >= b.QueueList.Count) return false;
            int kind = b.QueueList[slot];
            _sim.Player(player).Refund(_sim.UnitCost(player, kind));
            if (slot == 0) ResetHead(b);
            b.QueueList.RemoveAt(slot);
            return true;
        }

        /// <summary>Where new units go: nowhere, a point on the map, or a resource node to gather.</summary>
        internal bool SetRally(byte player, int building, RallyKind kind, FixVec2 point, int node)
        {
            if (!Own(player, building, out Building b)) return false;
            if (kind == RallyKind.Point)
            {
                if (!UnitWorld.InWorld(_sim.Units.Grid, point)) return false;
                b.RallyPoint = point;
                b.RallyNode = -1;
            }
            else if (kind == RallyKind.Node)
            {
                if (node < 0 || node >= _sim.Resources.Count || _sim.Resources.Def(node) == null) return false;
                b.RallyNode = node;
            }
            else b.RallyNode = -1;
            b.Rally = kind;
            return true;
        }

        /// <summary>
        /// Empties the queue and stops research of a building that is deleted (refunded) or
        /// captured (not); the pop held for the unit in training always goes back.
        /// </summary>
        internal void CancelAll(Building b, bool refund)
        {
            if (refund)
                foreach (int kind in b.QueueList) _sim.Player(b.Owner).Refund(_sim.UnitCost(b.Owner, kind));
            if (b.QueueList.Count > 0) ResetHead(b);
            b.QueueList.Clear();
            _sim.Research.Stop(b, refund);
        }

        /// <summary>Forgets the head of the queue's progress, giving back the pop it reserved.</summary>
        private void ResetHead(Building b)
        {
            if (b.TrainStarted) _sim.Player(b.Owner).PopUsed -= _sim.Data.Units[b.QueueList[0]].Pop;
            b.TrainProgress = Fix64.Zero;
            b.TrainStarted = false;
            b.Housed = false;
        }

        private bool Own(byte player, int id, out Building b)
        {
            b = id >= 0 && id < _sim.Buildings.Count ? _sim.Buildings[id] : null;
            return b != null && b.Alive && b.Owner == player;
        }
    }
}
