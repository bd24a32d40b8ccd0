// Stands in for the game's assemblies (RimWorld, RimWorld.Planet): factions, prisoners, needs, ideoligions,
// interactions, history events and the end of the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute { }

    public static class DefOfHelper
    {
        /// <summary>
        /// Empty here; the game's version warns when a DefOf class is read before its defs are
        /// bound.
        /// </summary>
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    public class StatDef : Def { }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef WorkSpeedGlobal, ArmorRating_Sharp, MoveSpeed, InjuryHealingFactor, MeleeDamageFactor, AimingDelayFactor, SocialImpact;
    }

    [DefOf]
    public static class PawnCapacityDefOf { public static PawnCapacityDef Manipulation, Consciousness; }

    [DefOf]
    public static class DamageDefOf { public static DamageDef Stun, Cut; }

    [DefOf]
    public static class MessageTypeDefOf { public static MessageTypeDef PositiveEvent, NeutralEvent, CautionInput; }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
        public bool hostile;
    }

    public class Pawn_GuestTracker
    {
        private Pawn pawn;
        public Faction HostFaction;
        public bool isPrisoner, isSlave;
        public float resistance, will;
        public Pawn_GuestTracker(Pawn pawn) { this.pawn = pawn; }

        // Being taken by a faction makes the pawn its prisoner.
        public void CapturedBy(Faction by, Pawn byPawn = null) { HostFaction = by; isPrisoner = true; }
    }

    public static class RestUtility
    {
        public static bool InBed(Pawn p) => p.inBed;
    }

    public class Ideo { }

    // Each pawn starts with an ideoligion of its own.
    public class Pawn_IdeoTracker
    {
        public Ideo Ideo = new Ideo();
        public float Certainty;
        public void OffsetCertainty(float offset) => Certainty = Math.Clamp(Certainty + offset, 0f, 1f);
    }

    public class ThoughtStage
    {
        public string label, description;
        public float baseMoodEffect;
    }

    public class Thought_Memory { }

    public class ThoughtDef : Def
    {
        public Type thoughtClass;
        public float durationDays;
        public List<ThoughtStage> stages;
    }

    public class MemoryThoughtHandler
    {
        public readonly List<ThoughtDef> Memories = new List<ThoughtDef>();
        public void TryGainMemory(ThoughtDef def) => Memories.Add(def);
    }

    public class ThoughtHandler { public readonly MemoryThoughtHandler memories = new MemoryThoughtHandler(); }

    public class Need { public float CurLevel; }

    public class Need_Mood : Need { public readonly ThoughtHandler thoughts = new ThoughtHandler(); }

    public class Need_Suppression : Need { }

    public class Pawn_NeedsTracker
    {
        public readonly Need_Mood mood = new Need_Mood();
        public readonly List<Need> AllNeeds = new List<Need>();
        public T TryGetNeed<T>() where T : Need => AllNeeds.OfType<T>().FirstOrDefault();
    }

    public class InteractionDef : Def
    {
        public Type workerClass = typeof(InteractionWorker);
        InteractionWorker worker;
        public InteractionWorker Worker => worker ??= (InteractionWorker)Activator.CreateInstance(workerClass);
    }

    public class InteractionWorker
    {
        public virtual void Interacted(Pawn initiator, Pawn recipient) { }
    }

    // The game's own conversion roll is not rebuilt: the attempt itself changes nothing here.
    public class InteractionWorker_ConvertIdeoAttempt : InteractionWorker
    {
        public override void Interacted(Pawn initiator, Pawn recipient) { }
    }

    public class Pawn_InteractionsTracker
    {
        private Pawn pawn;
        public Pawn_InteractionsTracker(Pawn pawn) { this.pawn = pawn; }
        public void TryInteractWith(Pawn recipient, InteractionDef intDef) => intDef.Worker.Interacted(pawn, recipient);
    }

    public class HistoryEventDef : Def { }

    public static class HistoryEventArgsNames { public const string Doer = "DOER"; }

    public class SignalArgs : Dictionary<string, object>
    {
        public bool TryGetArg<T>(string name, out T arg)
        {
            bool found = TryGetValue(name, out object value) && value is T;
            arg = found ? (T)value : default;
            return found;
        }
    }

    public struct HistoryEvent
    {
        public HistoryEventDef def;
        public SignalArgs args;

        public HistoryEvent(HistoryEventDef def, Pawn doer)
        {
            this.def = def;
            args = new SignalArgs { [HistoryEventArgsNames.Doer] = doer };
        }
    }

    public class HistoryEventsManager
    {
        public readonly List<HistoryEvent> events = new List<HistoryEvent>();
        public void RecordEvent(HistoryEvent historyEvent) => events.Add(historyEvent);
    }

    public static class GenGameEnd
    {
        /// <summary>
        /// Prints the message with a [Dialog] prefix instead of opening the game's end dialog, and
        /// ignores allowKeepPlaying.
        /// </summary>
        public static void EndGameDialogMessage(string msg, bool allowKeepPlaying = true) => Console.WriteLine("[Dialog] " + msg);
    }
}

namespace RimWorld.Planet
{
    public class Caravan { public readonly List<Pawn> PawnsListForReading = new List<Pawn>(); }

    public class WorldObjectsHolder { public readonly List<Caravan> Caravans = new List<Caravan>(); }
}
