using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Math;

namespace WarOfTimes.Sim
{
    /// <summary>What a player has researched and what that is worth right now.</summary>
    public sealed class Research
    {
        readonly GameSimulation _sim;
        readonly GameData _data;
        readonly Player[] _p;

        /// <summary>
        /// Done is indexed by tech index. Count always equals the number of true entries, which
        /// Finish and Load keep in step.
        /// </summary>
        sealed class Player
        {
            public int Era;
            /// <summary>The civ the player picked, -1 until a civ-picking tech finishes.</summary>
            public int Civ = -1;
            public bool[] Done;
            public int Count;

            // Rebuilt from Done whenever it changes.
            public readonly Fix64[] Gather = new Fix64[Cost.Count];
            public readonly Fix64[] Mine   = new Fix64[Cost.Count];
            public int    Carry;
            public int    Territory;
            public Fix64  Build;
            public Fix64  BuildingArmour;
            public Fix64  Research;
            // Research speed added by researched techs.
            public Fix64[] Attack;
            public Fix64[] Armour;
            public Fix64[] Speed;
            /// <summary>The kind each of this player's standing units trains and renders as, from
            /// following its researched upgrades. It is recomputed with the bonuses, and none of it
            /// goes in the hash: it says nothing that Done does not.</summary>
            public int[]  Current;
        }

        internal Research(GameSimulation sim)
        {
            _sim = sim;
            _data = sim.Data;
            // One Player per sim player. Its arrays are sized from this data's tech and unit
            // counts.
            _p = new Player[sim.Players];
            int n = _data.Units.Count;
            for (int i = 0; i < _p.Length; i++)
            {
                _p[i] = new Player
                {
                    Done = new bool[_data.Techs.Count],
                    Attack = new Fix64[n], Armour = new Fix64[n], Speed = new Fix64[n], Current = new int[n],
                };
                // Starts every player with Current as the identity and zero bonuses pushed to
                // units and territory.
                Recompute(i);
            }
        }

        public int EraOf(int player) => _p[player].Era;
        /// <summary>The civ a player picked, -1 until a civ-picking tech finishes.</summary>
        public int CivIndexOf(int player) => _p[player].Civ;

        /// <summary>The civ that research running at one of the player's buildings will pick, or -1.</summary>
        public int PendingCiv(int player)
        {
            var buildings = _sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building b = buildings[i];
                // Returns the first match in building order.
                if (b.Alive && b.Owner == player && b.Research >= 0 && b.ResearchCiv >= 0) return b.ResearchCiv;
            }
            return -1;
        }

        public bool HasResearched(int player, int tech) => tech >= 0 && tech < _data.Techs.Count && _p[player].Done[tech];
        public int ResearchedCount(int player) => _p[player].Count;

        /// <summary>The building doing this tech, or null.</summary>
        public Building ResearchingAt(int player, int tech)
        {
            var buildings = _sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building b = buildings[i];
                // Check's InProgress test relies on this, so a tech runs at no more than one of a
                // player's buildings.
                if (b.Alive && b.Owner == player && b.Research == tech) return b;
            }
            return null;
        }

        /// <summary>What a player's standing units of this kind train and render as: their own kind
        /// until its upgrade is researched, then the furthest researched upgrade.</summary>
        public int CurrentKind(int player, int kind) => kind < 0 || kind >= _data.Units.Count ? kind : _p[player].Current[kind];

        /// <summary>Whether a unit kind is one a player can ask for: of the player's civ, in an
        /// era they have reached, not replaced by an upgrade they hold, and with its own tech
        /// researched if it has one.</summary>
        public bool UnitAvailable(int player, int kind)
        {
            if (kind < 0 || kind >= _data.Units.Count || !_sim.CivOf(player).HasUnit(kind)) return false;
            UnitDef u = _data.Units[kind];
            return u.Era <= _p[player].Era && _p[player].Current[kind] == kind
                && (u.UpgradeTech < 0 || _p[player].Done[u.UpgradeTech]);
        }

        /// <summary>Whether a building is one a player may place: of an era they have reached.</summary>
        public bool BuildingAvailable(int player, int index)
        {
            return index >= 0 && index < _data.Buildings.Count && !(_data.Buildings[index].Era > _p[player].Era);
        }

        /// <summary>
        /// Unlike CurrentKind, these index directly, so kind must be in range.
        /// </summary>
        public Fix64 GatherBonus(int player, ResourceType r) => _p[player].Gather[(int)r];
        public Fix64 MineBonus(int player, ResourceType r)   => _p[player].Mine[(int)r];
        public int CarryBonus(int player) => _p[player].Carry;
        public Fix64 BuildBonus(int player) => _p[player].Build;
        public Fix64 AttackBonus(int player, int kind) => _p[player].Attack[kind];
        public Fix64 ArmourBonus(int player, int kind) => _p[player].Armour[kind];
        public Fix64 SpeedBonus(int player, int kind) => _p[player].Speed[kind];

        public Fix64 BuildingArmourBonus(int player) => _p[player].BuildingArmour;

        /// <summary>The time a tech takes for this player: its base time divided by one plus the
        /// research speed.</summary>
        public Fix64 TimeOf(int player, TechDef t) =>
            t.Time / (Fix64.One + Speed(player, t));

        /// <summary>The research speed for a tech: the civ's for its category plus what the player's
        /// research adds.</summary>
        public Fix64 Speed(int player, TechDef t) =>
            _sim.CivOf(player).ResearchSpeed(t.Category) + _p[player].Research;

        /// <summary>The territory bonus from research.</summary>
        public int TerritoryBonus(int player) => _p[player].Territory;

        /// <summary>Whether a building of a player's can research this tech right now with this civ
        /// choice, and if not, why. A civ-picking tech needs a civ in the data, any other tech -1.</summary>
        public ResearchResult Check(int player, int buildingId, int tech, int civ)
        {
            ResearchResult r = Check(player, buildingId, tech);
            if (r != ResearchResult.Ok) return r;
            TechDef t = _data.Techs[tech];
            // A civ-picking tech needs 0 <= civ < Civs.Count. Every other tech needs exactly -1.
            if (!(t.PicksCiv ? civ >= 0 && civ < _data.Civs.Count : civ == -1)) return ResearchResult.BadCiv;
            return ResearchResult.Ok;
        }

        public ResearchResult Check(int player, int buildingId, int tech)
        {
            if (tech < 0 || tech >= _data.Techs.Count) return ResearchResult.UnknownTech;
            TechDef t = _data.Techs[tech];
            Building at = buildingId >= 0 && buildingId < _sim.Buildings.Count ? _sim.Buildings[buildingId] : null;
            if (at == null || !at.Alive || at.Owner != player || !at.Complete || at.Def.Index != t.At)
                return ResearchResult.WrongBuilding;
            Player p = _p[player];
            if (p.Done[tech])                        return ResearchResult.AlreadyResearched;
            if (ResearchingAt(player, tech) != null) return ResearchResult.InProgress;
            // An upgrade only for a civ that has the unit it upgrades.
            if (t.IsUpgrade && !_sim.CivOf(player).HasUnit(t.UpgradeFrom)) return ResearchResult.NotThisCiv;
            // && binds tighter than ||. An era-advance tech needs exactly its era; any other tech
            // needs at least its era.
            if (p.Era < t.Era || t.Advance && p.Era != t.Era) return ResearchResult.NeedsEra;
            foreach (int r in t.Requires) if (!p.Done[r]) return ResearchResult.NeedsTech;
            // Busy is tested after the tech's own rules, so those reasons are reported first.
            if (at.Research >= 0)                    return ResearchResult.Busy;
            // Only checks the cost here. Payment happens in Start.
            if (!_sim.Player(player).CanAfford(t.Cost)) return ResearchResult.CannotAfford;
            return ResearchResult.Ok;
        }

        internal bool Start(byte player, int buildingId, int tech, int civ)
        {
            if (Check(player, buildingId, tech, civ) != ResearchResult.Ok) return false;
            // The building is untouched until payment succeeds, so a false return leaves state as
            // it was.
            if (!_sim.Player(player).TryPay(_data.Techs[tech].Cost)) return false; // out of gold: same as not being able to
            Building b = _sim.Buildings[buildingId];
            b.Research = tech;
            b.ResearchCiv = civ;
            b.ResearchProgress = Fix64.Zero;
            return true;
        }

        internal bool Cancel(byte player, int buildingId)
        {
            Building b = buildingId >= 0 && buildingId < _sim.Buildings.Count ? _sim.Buildings[buildingId] : null;
            if (b == null || !b.Alive || b.Owner != player || b.Research < 0) return false;
            Stop(b, refund: true);
            return true;
        }

        /// <summary>Stops whatever a building is doing, returning the resources if asked. Also called when one is destroyed.</summary>
        internal void Stop(Building b, bool refund)
        {
            // Does nothing for an idle building, so callers need not check first.
            if (b.Research < 0) return;
            if (refund) _sim.Player(b.Owner).Refund(_data.Techs[b.Research].Cost);
            b.Research = -1;
            b.ResearchCiv = -1;
            b.ResearchProgress = Fix64.Zero;
        }

        internal void Step(Building b)
        {
            TechDef t = _data.Techs[b.Research];
            Fix64 speed = Speed(b.Owner, t);
            // Progress is in the same units as t.Time. Speed 0.5 adds 1.5 × Dt per step, which
            // matches TimeOf. With zero speed it adds exactly Dt.
            b.ResearchProgress += speed.Raw == 0 ? _sim.Dt : _sim.Dt * (Fix64.One + speed);
            if (b.ResearchProgress < t.Time) return;
            // The civ goes with the tech and is applied when it finishes.
            int civ = b.ResearchCiv;
            // The building is cleared before Finish, so anything Finish triggers sees it idle.
            b.Research = -1;
            b.ResearchCiv = -1;
            b.ResearchProgress = Fix64.Zero;
            Finish(b, t, civ);
        }

        void Finish(Building at, TechDef t, int civ)
        {
            int owner = at.Owner;
            Player p = _p[owner];
            p.Done[t.Index] = true;
            p.Count++;
            // Check requires Era == t.Era for an advance, so this raises the era by exactly one.
            if (t.Advance) p.Era = t.Era + 1;
            if (t.PicksCiv) { p.Civ = civ; _sim.CivPicked(at); }
            // Territory is only marked dirty when research actually changed the bonus.
            int before = p.Territory;
            Recompute(owner);
            if (p.Territory != before) _sim.Territory.MarkDirty();
            // Runs after Recompute, so Current already holds the new kinds.
            if (t.IsUpgrade) _sim.UpgradeUnits((byte)owner, t.UpgradeFrom, t.UpgradeTo);
            Event(SimEventType.ResearchFinished, at, t, p.Era, -1);
            // The civ is passed only when the advance also picks one.
            if (t.Advance) Event(SimEventType.EraAdvanced, at, t, p.Era, t.PicksCiv ? civ : -1);
        }

        void Event(SimEventType type, Building at, TechDef t, int era, int civ)
        {
            var events = _sim.Events;
            // With events disabled, nothing is created.
            if (!events.Enabled) return;
            var e = events.New(type);
            e.Player = at.Owner;
            e.Building = at.Id;
            e.BuildingKind = at.Def.Index;
            e.Tech = t.Index;
            e.Era = era;
            e.Civ = civ;
            e.UnitKind = t.UpgradeTo;
            e.Position = at.Center;
            events.Add(e);
        }

        /// <summary>Re-sums every bonus from what the player has researched. Cheap, and only on change.</summary>
        void Recompute(int player)
        {
            Player p = _p[player];
            int units = _data.Units.Count;
            // Everything is reset and then summed from Done alone, so calling this again gives the
            // same result.
            for (int r = 0; r < Cost.Count; r++) p.Gather[r] = p.Mine[r] = Fix64.Zero;
            p.Carry = 0;
            p.Territory = 0;
            p.Build = p.BuildingArmour = p.Research = Fix64.Zero;
            for (int u = 0; u < units; u++) p.Attack[u] = p.Armour[u] = p.Speed[u] = Fix64.Zero;
            for (int u = 0; u < units; u++) p.Current[u] = u;

            foreach (TechDef t in _data.Techs)
            {
                if (!p.Done[t.Index]) continue;
                foreach (TechEffect e in t.Effects)
                {
                    switch (e.Type)
                    {
                        case TechEffectType.Gather: p.Gather[(int)e.Resource] += e.Value; break;
                        case TechEffectType.Mine:   p.Mine[(int)e.Resource]   += e.Value; break;
                        case TechEffectType.Carry:  p.Carry     += e.Amount; break;
                        case TechEffectType.Build:  p.Build     += e.Value;  break;
                        case TechEffectType.Territory:      p.Territory     += e.Amount; break;
                        case TechEffectType.BuildingArmour: p.BuildingArmour += e.Value; break;
                        case TechEffectType.Research:       p.Research      += e.Value;  break;
                        case TechEffectType.Attack: foreach (int u in e.Units) p.Attack[u] += e.Value; break;
                        case TechEffectType.Armour: foreach (int u in e.Units) p.Armour[u] += e.Value; break;
                        case TechEffectType.Speed:  foreach (int u in e.Units) p.Speed[u]  += e.Value; break;
                    }
                }
            }

            // What each of the player's standing units trains and renders as: its own kind until
            // the tech of the kind it upgrades to is researched, then the furthest kind along that
            // chain whose tech is researched.
            for (int u = 0; u < units; u++)
            {
                int k = u;
                // Walks the chain while the next kind's tech is held. For A→B→C with B's tech held
                // and C's not, Current[A] is B. UpgradesTo chains must end, or this loop never
                // does.
                while (_data.Units[k].UpgradesTo >= 0 && p.Done[_data.Units[_data.Units[k].UpgradesTo].UpgradeTech])
                    k = _data.Units[k].UpgradesTo;
                p.Current[u] = k;
            }

            // Pushed out on every recompute, so Units and Territory always match Done.
            for (int u = 0; u < units; u++) _sim.Units.SetSpeedBonus(player, u, p.Speed[u]);
            _sim.Territory.SetBonus(player, p.Territory);
        }

        internal bool Any
        {
            // True once any player has advanced an era or researched anything.
            get { foreach (Player pl in _p) if (pl.Era > 0 || pl.Count > 0) return true; return false; }
        }

        internal void AddTo(ref StateHasher h)
        {
            foreach (Player pl in _p)
            {
                h.Add(pl.Era);
                h.Add(pl.Civ);
                h.Add(pl.Count);
                // The order of researching does not vary the state; which techs are held does.
                for (int t = 0; t < pl.Done.Length; t++) if (pl.Done[t]) h.Add(t);
            }
        }

        internal void Save(SnapshotWriter s)
        {
            for (int i = 0; i < _p.Length; i++)
            {
                // Count and bonuses are not written. Load rebuilds them from the list.
                s.Row("player", i);
                s.Int("Era", _p[i].Era);
                s.Int("Civ", _p[i].Civ);
                var done = new List<int>();
                for (int t = 0; t < _p[i].Done.Length; t++) if (_p[i].Done[t]) done.Add(t);
                s.Ints("Researched", done);
                s.EndRow();
            }
        }

        internal void Load(SnapshotReader r)
        {
            for (int i = 0; i < _p.Length; i++)
            {
                Player p = _p[i];
                // With no eras in the data the range is 0 to 0.
                p.Era = r.Int(0, System.Math.Max(0, _data.Eras.Count - 1));
                p.Civ = r.Int(-1, _data.Civs.Count - 1);
                // Cleared first so loading over a played state keeps nothing from it.
                for (int t = 0; t < p.Done.Length; t++) p.Done[t] = false;
                p.Count = 0;
                foreach (int t in r.IntList())
                {
                    // Repeats are rejected so Count stays equal to the number of true flags.
                    if (t < 0 || t >= p.Done.Length || p.Done[t]) throw new System.FormatException("Snapshot lists an unknown or repeated tech");
                    p.Done[t] = true;
                    p.Count++;
                }
                // Bonuses and Current are rebuilt just as after a finished tech.
                Recompute(i);
            }
        }
    }
}
