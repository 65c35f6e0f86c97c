using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Age advancement and tech registry.
    ///
    /// An advance is a building's research like any other, and when it completes
    /// the player's era goes up. There is no way down.
    /// </summary>
    public sealed class Research
    {
        private readonly GameSimulation _sim;
        private readonly GameData _data;
        private readonly Player[] _p;

        internal Research(GameSimulation sim)
        {
            _sim = sim;
            _data = sim.Data;
            _p = new Player[sim.Players];
            int kinds = _data.Units.Count;
            for (int i = 0; i < _p.Length; i++)
            {
                _p[i] = new Player
                {
                    Done = new bool[_data.Techs.Count],
                    Attack = new Fix64[kinds],
                    Armour = new Fix64[kinds],
                    Speed = new Fix64[kinds],
                    Current = new int[kinds],
                };
                // Recompute runs even with nothing researched, so Current starts as the identity
                // and a zero speed and territory bonus is pushed out. It needs _sim.Units and
                // _sim.Territory to already exist.
                Recompute(i);
            }
        }

        // --- queries -------------------------------------------------------

        public int EraOf(int player) => _p[player].Era;
        /// <summary>The civilisation picked, or -1 while nothing has been chosen yet.</summary>
        public int CivIndexOf(int player) => _p[player].Civ;

        /// <summary>
        /// The civilisation a research in progress is to pick, or -1 if none is.
        /// </summary>
        public int PendingCiv(int player)
        {
            // Returns the first pick found, so at most one research choosing a civilisation is
            // expected to be running per player.
            Buildings.BuildingWorld all = _sim.Buildings;
            for (int i = 0; i < all.Count; i++)
            {
                Building b = all[i];
                if (b.Alive && b.Owner == player && b.Research >= 0 && b.ResearchCiv >= 0)
                {
                    return b.ResearchCiv;
                }
            }
            return -1;
        }
        public bool HasResearched(int player, int tech) =>
            tech >= 0 && tech < _data.Techs.Count && _p[player].Done[tech];
        public int ResearchedCount(int player) => _p[player].Count;

        /// <summary>The player's building researching this tech, if any.</summary>
        public Building ResearchingAt(int player, int tech)
        {
            Buildings.BuildingWorld all = _sim.Buildings;
            for (int i = 0; i < all.Count; i++)
            {
                Building b = all[i];
                if (b.Alive && b.Owner == player && b.Research == tech)
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>Current unit by kind (upgrades applied).</summary>
        public int CurrentKind(int player, int kind) =>
            kind < 0 || kind >= _data.Units.Count ? kind : _p[player].Current[kind];

        /// <summary>Whether a unit kind can be built: its civilisation has it and its tech cutoff is met.</summary>
        public bool UnitAvailable(int player, int kind)
        {
            if (kind < 0 || kind >= _data.Units.Count)
            {
                return false;
            }
            UnitDef d = _data.Units[kind];
            // A kind that an upgrade chain has moved past is no longer buildable itself, even
            // though its civilisation has it.
            return _sim.CivOf(player).HasUnit(kind) && d.Era <= _p[player].Era &&
                   _p[player].Current[kind] == kind && // not superseded by an upgrade
                   (d.UpgradeTech < 0 || _p[player].Done[d.UpgradeTech]);
        }
        /// <summary>Whether a building kind can be built: its era is researched.</summary>
        public bool BuildingAvailable(int player, int index) =>
            index >= 0 && index < _data.Buildings.Count && _data.Buildings[index].Era <= _p[player].Era;

        // --- the effect totals ---------------------------------------------

        public Math.Fix64 GatherBonus(int player, ResourceType r) => _p[player].Gather[(int)r];
        public Math.Fix64 MineBonus(int player, ResourceType r) => _p[player].Mine[(int)r];
        public int CarryBonus(int player) => _p[player].Carry;
        public Math.Fix64 BuildBonus(int player) => _p[player].Build;
        public Math.Fix64 AttackBonus(int player, int kind) => _p[player].Attack[kind];
        public Math.Fix64 ArmourBonus(int player, int kind) => _p[player].Armour[kind];
        public Math.Fix64 SpeedBonus(int player, int kind) => _p[player].Speed[kind];
        public Math.Fix64 BuildingArmourBonus(int player) => _p[player].BuildingArmour;

        /// <summary>
        /// A research's speed: a civilisation's multiplier for its category, on top
        /// of the player's research bonus from completed techs.
        /// 0 is unchanged; 1 doubles the rate.
        /// </summary>
        public Math.Fix64 Speed(int player, Data.TechDef t) =>
            _sim.CivOf(player).ResearchSpeed(t.Category) + _p[player].Research;

        /// <summary>
        /// How long this tech takes <i>here</i>: the published time, shortened by
        /// every research-speed improvement that applies.
        /// </summary>
        public Math.Fix64 TimeOf(int player, Data.TechDef t) =>
            t.Time / (Math.Fix64.One + Speed(player, t));

        public int TerritoryBonus(int player) => _p[player].Territory;

        // --- orders ---------------------------------------------------------

        public ResearchResult Check(int player, int buildingId, int tech, int civ)
        {
            // Failures in the base checks win over a bad civ, so BadCiv is only reported for an
            // otherwise valid order.
            ResearchResult c = Check(player, buildingId, tech);
            if (c != ResearchResult.Ok)
            {
                return c;
            }
            return _data.Techs[tech].PicksCiv
                ? civ >= 0 && civ < _data.Civs.Count ? ResearchResult.Ok : ResearchResult.BadCiv
                // One that does not pick must say so: otherwise a client could ask
                // for a pick at an upgrade and be trusted for it.
                : civ == -1 ? ResearchResult.Ok : ResearchResult.BadCiv;
        }

        public ResearchResult Check(int player, int buildingId, int tech)
        {
            if (tech < 0 || tech >= _data.Techs.Count)
            {
                return ResearchResult.UnknownTech;
            }
            TechDef def = _data.Techs[tech];
            Building b = buildingId >= 0 && buildingId < _sim.Buildings.Count ? _sim.Buildings[buildingId] : null;
            if (b == null || !b.Alive || b.Owner != player || !b.Complete || b.Def.Index != def.At)
            {
                return ResearchResult.WrongBuilding;
            }
            Player p = _p[player];
            if (p.Done[tech])
            {
                return ResearchResult.AlreadyResearched;
            }
            // This stops two buildings from researching the same tech at once, since Done is only
            // set when one of them finishes.
            if (ResearchingAt(player, tech) != null)
            {
                return ResearchResult.InProgress;
            }
            if (def.IsUpgrade && !_sim.CivOf(player).HasUnit(def.UpgradeFrom))
            {
                // Wrong civilisation: the upgrade is for a unit it cannot build.
                return ResearchResult.NotThisCiv;
            }
            // Within your age, plus the next advance.
            if (p.Era < def.Era || (def.Advance && p.Era != def.Era))
            {
                return ResearchResult.NeedsEra;
            }
            foreach (int req in def.Requires)
            {
                if (!p.Done[req])
                {
                    return ResearchResult.NeedsTech;
                }
            }
            // One research per building.
            if (b.Research >= 0)
            {
                return ResearchResult.Busy;
            }
            if (!_sim.Player(player).CanAfford(def.Cost))
            {
                return ResearchResult.CannotAfford;
            }
            return ResearchResult.Ok;
        }

        internal bool Start(byte player, int buildingId, int tech, int civ)
        {
            // Start repeats the whole check, so a command that was valid when issued but is stale
            // by the time it runs is refused without paying.
            if (Check(player, buildingId, tech, civ) != ResearchResult.Ok)
            {
                return false;
            }
            // Check has already tested CanAfford, but the slot is only filled if payment actually
            // succeeds.
            if (!_sim.Player(player).TryPay(_data.Techs[tech].Cost))
            {
                return false;
            }
            Building b = _sim.Buildings[buildingId];
            b.Research = tech;
            b.ResearchCiv = civ;
            b.ResearchProgress = Math.Fix64.Zero;
            return true;
        }

        /// <summary>
        /// Cancel the research at a building. The cost is refunded.
        /// </summary>
        internal bool Cancel(byte player, int buildingId)
        {
            Building b = buildingId >= 0 && buildingId < _sim.Buildings.Count ? _sim.Buildings[buildingId] : null;
            if (b == null || !b.Alive || b.Owner != player || b.Research < 0)
            {
                return false;
            }
            // The refund is the full cost, whatever progress had been made.
            Stop(b, refund: true);
            return true;
        }

        /// <summary>
        /// Abandon whatever the building is researching, optionally refunding its cost.
        /// </summary>
        internal void Stop(Building b, bool refund)
        {
            // Does nothing for an idle building, so callers need not check first.
            if (b.Research < 0)
            {
                return;
            }
            if (refund)
            {
                _sim.Player(b.Owner).Refund(_data.Techs[b.Research].Cost);
            }
            b.Research = -1;
            b.ResearchCiv = -1;
            b.ResearchProgress = Math.Fix64.Zero;
        }

        // --- progression ---------------------------------------------------

        internal void Step(Building b)
        {
            TechDef def = _data.Techs[b.Research];
            Math.Fix64 s = Speed(b.Owner, def);
            // b.Research must be a valid tech here. Progress is scaled by 1 + s rather than the
            // time being shortened, which gives the same result as TimeOf. For example, with Time
            // 30 and s 0.5, progress gains 1.5 × Dt per tick and finishes after 20 seconds, which
            // is 30 / 1.5.
            b.ResearchProgress += s.Raw == 0 ? _sim.Dt : _sim.Dt * (Math.Fix64.One + s);
            if (b.ResearchProgress < def.Time)
            {
                return;
            }
            // Clear the slot before applying the tech's effects.
            int civ = b.ResearchCiv;
            // While CivPicked and UpgradeUnits run, this building no longer shows as researching,
            // so PendingCiv and ResearchingAt do not report the finished tech.
            b.Research = -1;
            b.ResearchCiv = -1;
            b.ResearchProgress = Math.Fix64.Zero;
            Finish(b, def, civ);
        }

        private void Finish(Building at, TechDef t, int civ)
        {
            int player = at.Owner;
            Player p = _p[player];
            p.Done[t.Index] = true;
            p.Count++;
            if (t.Advance)
            {
                // Check only allows an advance when the player's era equals its era, so this
                // always moves exactly one era up.
                p.Era = t.Era + 1;
            }
            if (t.PicksCiv)
            {
                p.Civ = civ;
                _sim.CivPicked(at);
            }
            // The territory is only marked dirty when the radius bonus actually changed.
            int territoryBefore = p.Territory;
            Recompute(player);
            if (p.Territory != territoryBefore)
            {
                _sim.Territory.MarkDirty();
            }
            if (t.IsUpgrade)
            {
                // This runs after Recompute, so Current already reflects the new upgrade when
                // units are converted.
                _sim.UpgradeUnits((byte)player, t.UpgradeFrom, t.UpgradeTo);
            }
            // ResearchFinished is always raised before AgeEntered for the same tech.
            Event(SimEventType.ResearchFinished, at, t, p.Era, -1);
            if (t.Advance)
            {
                // The announcement carries the era and, for a pick, the civilisation.
                Event(SimEventType.AgeEntered, at, t, p.Era, t.PicksCiv ? civ : -1);
            }
        }

        private void Event(SimEventType type, Building at, TechDef t, int era, int civ)
        {
            SimEventFeed events = _sim.Events;
            if (!events.Enabled)
            {
                return;
            }
            SimEvent e = events.New(type);
            e.Player = at.Owner;
            e.Building = at.Id;
            e.BuildingKind = at.Def.Index;
            e.Tech = t.Index;
            e.Era = era;              // what we are in now, for the announcement
            e.Civ = civ;              // what we picked, if we picked one
            // The new kind for an upgrade, so the announcement can name what
            // became available rather than only "a tech was finished".
            e.UnitKind = t.UpgradeTo;
            e.Position = at.Center;   // where to point at: the research building
            events.Add(in e);
        }

        // --- the effect totals ---------------------------------------------

        private void Recompute(int player)
        {
            // Every total is rebuilt from the Done flags alone, so the result depends only on
            // which techs are finished, not the order they finished in. Load relies on this.
            Player p = _p[player];
            int n = _data.Units.Count;
            for (int i = 0; i < Cost.Count; i++)
            {
                p.Gather[i] = p.Mine[i] = Math.Fix64.Zero;
            }
            p.Carry = 0;
            p.Territory = 0;
            p.Build = p.BuildingArmour = p.Research = Math.Fix64.Zero;
            for (int i = 0; i < n; i++)
            {
                p.Attack[i] = p.Armour[i] = p.Speed[i] = Math.Fix64.Zero;
                p.Current[i] = i;
            }
            foreach (TechDef tech in _data.Techs)
            {
                if (!p.Done[tech.Index])
                {
                    continue;
                }
                foreach (TechEffect e in tech.Effects)
                {
                    switch (e.Type)
                    {
                        case TechEffectType.GatherBonus:
                            p.Gather[(int)e.Resource] += e.Value;
                            break;
                        case TechEffectType.MineBonus:
                            p.Mine[(int)e.Resource] += e.Value;
                            break;
                        case TechEffectType.CarryBonus:
                            p.Carry += e.Amount;
                            break;
                        case TechEffectType.BuildBonus:
                            p.Build += e.Value;
                            break;
                        case TechEffectType.TerritoryRadius:
                            p.Territory += e.Amount;
                            break;
                        case TechEffectType.BuildingArmour:
                            p.BuildingArmour += e.Value;
                            break;
                        case TechEffectType.ResearchSpeed:
                            p.Research += e.Value;
                            break;
                        case TechEffectType.Attack:
                            foreach (int k in e.Units)
                            {
                                p.Attack[k] += e.Value;
                            }
                            break;
                        case TechEffectType.Armour:
                            foreach (int k in e.Units)
                            {
                                p.Armour[k] += e.Value;
                            }
                            break;
                        case TechEffectType.Speed:
                            foreach (int k in e.Units)
                            {
                                p.Speed[k] += e.Value;
                            }
                            break;
                    }
                }
            }
            // Walk the upgrade chains so Current/UnitAvailable resolve at once.
            for (int i = 0; i < n; i++)
            {
                int k = i;
                // Each chain is followed for as long as the next kind's UpgradeTech is done. For
                // A→B→C with B's tech done but not C's, Current[A] is B. Chains must not loop, and
                // each target's UpgradeTech must be a valid tech index.
                while (_data.Units[k].UpgradesTo >= 0 && p.Done[_data.Units[_data.Units[k].UpgradesTo].UpgradeTech])
                {
                    k = _data.Units[k].UpgradesTo;
                }
                p.Current[i] = k;
            }
            // Push the totals into the unit world so movement picks them up.
            for (int i = 0; i < n; i++)
            {
                // Speed is pushed out for every kind, including zeros, so a lowered total also
                // replaces the old value.
                _sim.Units.SetSpeedBonus(player, i, p.Speed[i]);
            }
            _sim.Territory.SetBonus(player, p.Territory);
        }

        // --- snapshot / hash -------------------------------------------------

        /// <summary>Whether any player has researched anything (snapshot section guard).</summary>
        internal bool Any
        {
            get
            {
                foreach (Player p in _p)
                {
                    // Civ is not checked, because it is only set in Finish, which also raises
                    // Count.
                    if (p.Era != 0 || p.Count != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal void AddTo(ref Math.StateHasher h)
        {
            foreach (Player p in _p)
            {
                // Only era, civ, count and the indexes of finished techs are hashed. The bonus
                // totals follow from these through Recompute.
                h.Add(p.Era);
                h.Add(p.Civ);
                h.Add(p.Count);
                for (int i = 0; i < p.Done.Length; i++)
                {
                    if (p.Done[i])
                    {
                        h.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// The snapshot section. A line per player: their age, their civilisation,
        /// and the techs they have finished. Everything else follows from
        /// recomputing those techs on load.
        /// </summary>
        internal void Save(SnapshotWriter s)
        {
            for (int p = 0; p < _p.Length; p++)
            {
                s.Row("player", p);
                s.Int("Era", _p[p].Era);
                s.Int("Civ", _p[p].Civ);
                System.Collections.Generic.List<int> done = new System.Collections.Generic.List<int>();
                for (int t = 0; t < _p[p].Done.Length; t++)
                {
                    if (_p[p].Done[t])
                    {
                        done.Add(t);
                    }
                }
                s.Ints("Researched", done);
                s.EndRow();
            }
        }

        internal void Load(SnapshotReader r)
        {
            for (int p = 0; p < _p.Length; p++)
            {
                Player s = _p[p];
                // Max keeps the range valid (0 to 0) when the data defines no eras.
                s.Era = r.Int(0, System.Math.Max(0, _data.Eras.Count - 1));
                s.Civ = r.Int(-1, _data.Civs.Count - 1);
                for (int t = 0; t < s.Done.Length; t++)
                {
                    // Flags and count are cleared first, so loading over a running simulation
                    // keeps nothing from before.
                    s.Done[t] = false;
                }
                s.Count = 0;
                foreach (int t in r.IntList())
                {
                    // Repeats are rejected so Count always equals the number of set flags.
                    if (t < 0 || t >= s.Done.Length || s.Done[t])
                    {
                        throw new System.FormatException("Snapshot lists an unknown or repeated tech");
                    }
                    s.Done[t] = true;
                    s.Count++;
                }
                // Put the effect totals and upgrade chains back the same way
                // finishing the techs did.
                Recompute(p);
            }
        }

        // --- internals -------------------------------------------------------

        private sealed class Player
        {
            /// <summary>
            /// One slot per entry of Cost, indexed by the int value of ResourceType.
            /// </summary>
            public readonly Fix64[] Gather = new Fix64[Cost.Count];
            public readonly Fix64[] Mine = new Fix64[Cost.Count];
            public int Era;
            /// <summary>The civilisation picked, or -1 until then.</summary>
            public int Civ = -1;
            public bool[] Done;
            public int Count;
            public int Carry;
            public int Territory;
            public Fix64 Build;
            public Fix64 BuildingArmour;
            public Fix64 Research;
            public Fix64[] Attack;
            public Fix64[] Armour;
            public Fix64[] Speed;
            public int[] Current;
        }
    }
}
