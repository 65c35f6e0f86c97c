using WarOfTimes.Data;
using WarOfTimes.Math;

namespace WarOfTimes.Sim.Combat
{
    /// <summary>
    /// One arrow in the air.
    ///
    /// A plain value rather than an entity. The target is held by handle, not reference, and
    /// resolved at impact.
    /// </summary>
    public struct Projectile
    {
        public int Id { readonly get; internal set; }
        public byte Owner { readonly get; internal set; }

        /// <summary>The unit's def kind, -1 for a tower.</summary>
        public int UnitKind { readonly get; internal set; }
        /// <summary>The tower's def index, -1 for a unit.</summary>
        public int BuildingType { readonly get; internal set; }

        /// <summary>What the hit does, resolved against the target's armor.</summary>
        internal Fix64 Damage;

        /// <summary>Splash and the rest of a siege engine's shot. Null for the ordinary arrow.</summary>
        internal AttackDef Attack;

        /// <summary>
        /// Who shot it, as a unit handle. -1 for a tower.
        /// </summary>
        internal int SourceUnit, SourceGen;

        /// <summary>Exactly one of these is in play: unit handle, or building id.</summary>
        internal int TargetUnit, TargetGen, TargetBuilding;

        public FixVec2 Start { readonly get; internal set; }
        public FixVec2 Aim { readonly get; internal set; }
        public Fix64 StartHeight { readonly get; internal set; }
        public Fix64 AimHeight { readonly get; internal set; }
        public int Ticks { readonly get; internal set; }
        public int Elapsed { readonly get; internal set; }
        public DamageType Type { readonly get; internal set; }

        public FixVec2 Position => At(Elapsed);

        /// <summary>One tick before <see cref="Position"/>.</summary>
        public FixVec2 Previous => At(Elapsed > 0 ? Elapsed - 1 : 0);
        public Fix64 Progress => Fix64.Ratio(Elapsed, Ticks);

        private FixVec2 At(int tick) => Start + (Aim - Start) * Fix64.Ratio(tick, Ticks);
    }
}
