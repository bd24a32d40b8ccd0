using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using KarmaSystem_Mod;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

// The game's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class KarmaTests
{
    static readonly Map map = new Map();
    static readonly StringWriter console = new StringWriter();
    static HediffDef Good => KarmaDefOf.Hediff_GoodKarma_Buff;
    static HediffDef Evil => KarmaDefOf.Hediff_EvilKarma_Buff;

    // Starts the mod once, as the game does, from this repository's folder; the console is kept for reading.
    static KarmaTests()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "About", "About.xml"))) root = root.Parent;
        LoadedModManager.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "KarmaTests" + Guid.NewGuid());
        LoadedModManager.LoadAllPlayData(root.FullName, typeof(KarmaMod).Assembly);
        Find.Maps.Add(map);
        Console.SetOut(console);
    }

    public KarmaTests()
    {
        map.mapPawns.AllPawns.Clear();
        Find.WorldObjects.Caravans.Clear();
        console.GetStringBuilder().Clear();
        Rand.Seed = 1;
    }

    static Pawn Spawn(Faction faction, HediffDef karma = null, int level = 0)
    {
        var pawn = new Pawn { LabelShort = "P", Faction = faction };
        pawn.SpawnSetup(map, false);
        if (karma != null) pawn.health.AddHediff(karma).TryGetComp<HediffComp_KarmaEffect>().level = level;
        return pawn;
    }

    static Pawn Colonist(HediffDef karma = null, int level = 0) => Spawn(Faction.OfPlayer, karma, level);

    static HediffComp_KarmaEffect Karma(Pawn pawn, HediffDef def) => pawn.health.hediffSet.GetFirstHediffOfDef(def)?.TryGetComp<HediffComp_KarmaEffect>();

    static void Deed(Pawn doer, string action, KarmaType type, float xp)
    {
        KarmaMod.settings.actionTypes[action] = type;
        KarmaMod.settings.actionXPs[action] = xp;
        Find.HistoryEventsManager.RecordEvent(new HistoryEvent(DefDatabase<HistoryEventDef>.GetNamed(action), doer));
    }

    static void Interact(Pawn initiator, Pawn recipient, string interaction = "Chitchat") => initiator.interactions.TryInteractWith(recipient, DefDatabase<InteractionDef>.GetNamed(interaction));

    [Fact]
    public void Job1_StartBindsDefsBuildsSettingsAndAppliesEveryPatchClass()
    {
        Assert.Equal("Karma_SlaveFear", KarmaDefOf.Karma_SlaveFear.defName);
        Assert.NotNull(KarmaMod.settings);
        var patchClasses = typeof(KarmaMod).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).Select(t => t.Name).Order();
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).SelectMany(i => i.Prefixes.Concat(i.Postfixes)).Select(p => p.PatchMethod.DeclaringType.Name).Distinct().Order();
        Assert.Equal(9, patchClasses.Count());
        Assert.Equal(patchClasses, applied);
    }
}
