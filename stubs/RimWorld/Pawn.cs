// Stands in for the game's assemblies (Verse, Verse.AI): pawns, their health and hediffs, maps and time.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class RaceProperties { public bool Humanlike = true; }

    public class Pawn
    {
        public string LabelShort;
        public Faction Faction;
        public Map Map;
        public Vector3 DrawPos;
        public RaceProperties RaceProps = new RaceProperties();
        public MentalState MentalState;
        public bool inBed;
        public readonly List<DamageInfo> damageTaken = new List<DamageInfo>();
        public readonly Pawn_HealthTracker health;
        public readonly Pawn_GuestTracker guest;
        public readonly Pawn_InteractionsTracker interactions;
        public readonly Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public readonly Pawn_IdeoTracker ideo = new Pawn_IdeoTracker();

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            guest = new Pawn_GuestTracker(this);
            interactions = new Pawn_InteractionsTracker(this);
        }

        public bool IsColonist => Faction == Faction.OfPlayer && RaceProps.Humanlike && !IsSlave;
        public bool IsPrisoner => guest.isPrisoner;
        public bool IsPrisonerOfColony => IsPrisoner && guest.HostFaction == Faction.OfPlayer;
        public bool IsSlave => guest.isSlave;
        public Ideo Ideo => ideo.Ideo;
        public bool InMentalState => MentalState != null;
        public bool HostileTo(Faction fac) => Faction != null && fac != null && Faction != fac && (Faction.hostile || fac.hostile);
        public void SetFaction(Faction newFaction) => Faction = newFaction;
        /// <summary>
        /// The game offsets this check by a per-thing hash so that pawns are spread over different
        /// ticks; this stub tests TicksGame alone, so every pawn hits the same ticks.
        /// </summary>
        public bool IsHashIntervalTick(int interval) => Find.TickManager.TicksGame % interval == 0;

        public void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            Map = map;
            map.mapPawns.AllPawns.Add(this);
        }

        /// <summary>
        /// Empty here, while the game's rare tick does the pawn's own periodic work; only patches
        /// on it have any effect.
        /// </summary>
        public void TickRare() { }

        /// <summary>
        /// Never absorbs here, whereas the game's version can absorb the hit, for instance with a
        /// shield.
        /// </summary>
        public void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) { absorbed = false; }

        /// <summary>
        /// The game applies the damage to health; this stub only records the DamageInfo in
        /// damageTaken.
        /// </summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            PreApplyDamage(ref dinfo, out bool absorbed);
            if (!absorbed) damageTaken.Add(dinfo);
        }
    }

    public class Pawn_HealthTracker
    {
        readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public Hediff AddHediff(HediffDef def)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn);
            AddHediff(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public virtual string LabelInBrackets => null;
        public string Label => LabelInBrackets == null ? def.label : $"{def.label} ({LabelInBrackets})";
        public virtual HediffStage CurStage => null;
        public virtual void ExposeData() { }
    }

    public class HediffWithComps : Hediff
    {
        public readonly List<HediffComp> comps = new List<HediffComp>();

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (HediffComp comp in comps) comp.CompExposeData();
        }
    }

    public class HediffCompProperties { public Type compClass; }

    public class HediffComp
    {
        public virtual void CompExposeData() { }
    }

    public static class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff hd) where T : HediffComp => (hd as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
    }

    public static class HediffMaker
    {
        // Builds an instance of def.hediffClass with one comp per entry of def.comps.
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            if (hediff is HediffWithComps withComps)
                foreach (HediffCompProperties props in def.comps) withComps.comps.Add((HediffComp)Activator.CreateInstance(props.compClass));
            return hediff;
        }
    }

    public class HediffStage
    {
        public List<StatModifier> statOffsets;
        public List<PawnCapacityModifier> capMods;
    }

    public class PawnCapacityDef : Def { }

    public class PawnCapacityModifier
    {
        public PawnCapacityDef capacity;
        public float offset;
    }

    public class DamageDef : Def { }

    public struct DamageInfo
    {
        public DamageDef Def { get; }
        public float Amount { get; private set; }
        public Pawn Instigator { get; }

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Pawn instigator = null)
        {
            Def = def;
            Amount = amount;
            Instigator = instigator;
        }

        public void SetAmount(float newAmount) => Amount = newAmount;
    }

    public class Map { public readonly MapPawns mapPawns = new MapPawns(); }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawns = new List<Pawn>();
        public IEnumerable<Pawn> FreeColonists => AllPawns.Where(p => p.IsColonist);
    }

    public class TickManager
    {
        public int TicksGame;

        // Every pawn on a map gets a rare tick once in 250 ticks.
        public void DoSingleTick()
        {
            TicksGame++;
            if (TicksGame % 250 == 0)
                foreach (Map map in Find.Maps) foreach (Pawn pawn in map.mapPawns.AllPawns.ToList()) pawn.TickRare();
        }
    }

    public static class Find
    {
        public static readonly List<Map> Maps = new List<Map>();
        public static readonly WorldObjectsHolder WorldObjects = new WorldObjectsHolder();
        public static readonly TickManager TickManager = new TickManager();
        public static readonly HistoryEventsManager HistoryEventsManager = new HistoryEventsManager();
    }
}

namespace Verse.AI
{
    public class MentalState
    {
        public Pawn pawn;
        public void RecoverFromState() => pawn.MentalState = null;
    }
}
