/*
 * Checks the mod's karma rules by starting it once against the stub game, then driving deeds,
 * talks, captures, ticks, spawns, damage, the end dialog and saves through small helpers. The
 * static constructor loads the mod and redirects Console, so a test can search what the mod and
 * stubs printed. The instance constructor runs before every test: it clears the map, the caravans
 * and the captured output and reseeds Rand, so each test starts from an empty colony. Deed writes
 * the action's type and XP into KarmaMod.settings before recording the event, which lets each test
 * choose its own numbers.
 */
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
        LoadedModManager.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "KarmaTestsConfig");
        // Deleting the folder means the mod finds no settings file saved by an earlier test run.
        if (Directory.Exists(LoadedModManager.ConfigFolderPath)) Directory.Delete(LoadedModManager.ConfigFolderPath, true);
        LoadedModManager.LoadAllPlayData(root.FullName, typeof(KarmaMod).Assembly);
        Find.Maps.Add(map);
        // From here on, all Console output, including the stubs' [Mote], [Dialog] and message
        // lines, goes into the StringWriter.
        Console.SetOut(console);
    }

    public KarmaTests()
    {
        map.mapPawns.AllPawns.Clear();
        Find.WorldObjects.Caravans.Clear();
        console.GetStringBuilder().Clear();
        // Reseeding per test makes random outcomes, such as which hostile spawns get karma, the
        // same whichever test ran before.
        Rand.Seed = 1;
    }

    /// <summary>
    /// A karma hediff is given by setting its level straight on the comp without any XP, so
    /// level-based rules can be tested without earning XP.
    /// </summary>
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
        // The settings are changed before the event is recorded, so the mod reads them when it
        // reacts.
        KarmaMod.settings.actionTypes[action] = type;
        KarmaMod.settings.actionXPs[action] = xp;
        Find.HistoryEventsManager.RecordEvent(new HistoryEvent(DefDatabase<HistoryEventDef>.GetNamed(action), doer));
    }

    static void Interact(Pawn initiator, Pawn recipient, string interaction = "Chitchat") => initiator.interactions.TryInteractWith(recipient, DefDatabase<InteractionDef>.GetNamed(interaction));

    [Fact]
    public void StartBindsDefsBuildsSettingsAndAppliesEveryPatchClass()
    {
        Assert.Equal("Karma_SlaveFear", KarmaDefOf.Karma_SlaveFear.defName);
        // Every HistoryEventDef must have exactly one entry in actionTypes; the two are compared
        // as sorted name lists.
        Assert.Equal(DefDatabase<HistoryEventDef>.AllDefs.Select(d => d.defName).Order(), KarmaMod.settings.actionTypes.Keys.Order());
        var patchClasses = typeof(KarmaMod).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).Select(t => t.Name).Order();
        // Patch classes are matched by the declaring type of each applied prefix or postfix, so
        // each of the nine must have put at least one in place.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).SelectMany(i => i.Prefixes.Concat(i.Postfixes)).Select(p => p.PatchMethod.DeclaringType.Name).Distinct().Order();
        Assert.Equal(9, patchClasses.Count());
        Assert.Equal(patchClasses, applied);
    }

    [Fact]
    public void SettingsWindowCyclesTypeSetsXpAndSavesBoth()
    {
        Mod mod = LoadedModManager.runningMods.Single();
        Rect Draw()
        {
            Widgets.screen.Clear();
            mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
            return Widgets.screen.First(e => e.text == "HarvestedOrgan").rect;
        }
        // Starting from Good, three clicks on the row's type button must cycle through Evil,
        // Neutral and Good.
        KarmaMod.settings.actionTypes["HarvestedOrgan"] = KarmaType.Good;
        Rect row = Draw();
        Assert.All(DefDatabase<HistoryEventDef>.AllDefs, d => Assert.Contains(Widgets.screen, e => e.text == d.defName));
        foreach (KarmaType expected in new[] { KarmaType.Evil, KarmaType.Neutral, KarmaType.Good })
        {
            Widgets.clickAt = new Vector2(row.x + 300, row.y + 15);
            Draw();
            Assert.Equal(expected, KarmaMod.settings.actionTypes["HarvestedOrgan"]);
        }
        Widgets.slideAt = (new Vector2(row.x + 425, row.y + 15), 320f);
        Draw();
        Assert.Equal(320f, KarmaMod.settings.actionXPs["HarvestedOrgan"]);

        // Constructing a new KarmaMod with the same content reloads the file just written, so the
        // fresh settings object must hold equal dictionaries.
        mod.WriteSettings();
        KarmaSettings saved = KarmaMod.settings;
        new KarmaMod(mod.Content);
        Assert.NotSame(saved, KarmaMod.settings);
        Assert.Equal(saved.actionTypes, KarmaMod.settings.actionTypes);
        Assert.Equal(saved.actionXPs, KarmaMod.settings.actionXPs);
    }

    [Fact]
    public void DeedsGiveKarmaAndWearDownTheOppositeKindFirst()
    {
        Pawn pawn = Colonist();
        Deed(pawn, "ExecutedPrisoner", KarmaType.Evil, 300f);
        // 300 evil XP is level 3. A good deed of 160 is taken off the evil XP first: 300 - 160 =
        // 140, which is level 1, and there is no good hediff yet. The next 160 clears the rest of
        // the evil hediff, and the good hediff then holds the full 160.
        Assert.Equal((300f, 3), (Karma(pawn, Evil).individualXP, Karma(pawn, Evil).level));
        Deed(pawn, "ReleasedPrisoner", KarmaType.Good, 160f);
        Assert.Equal((140f, 1), (Karma(pawn, Evil).individualXP, Karma(pawn, Evil).level));
        Assert.Null(Karma(pawn, Good));
        Deed(pawn, "ReleasedPrisoner", KarmaType.Good, 160f);
        Assert.Null(Karma(pawn, Evil));
        Assert.Equal(160f, Karma(pawn, Good).individualXP);
    }

    [Fact]
    public void EnslavedIsAlwaysEvilNeutralUnlistedAndNonColonistDeedsGiveNothing()
    {
        Pawn pawn = Colonist(), other = Colonist(), stranger = Spawn(new Faction());
        // Enslaved counts as evil even though the settings say Good.
        Deed(pawn, "Enslaved", KarmaType.Good, 50f);
        Assert.Equal(50f, Karma(pawn, Evil).individualXP);
        Assert.Null(Karma(pawn, Good));

        Deed(other, "HarvestedOrgan", KarmaType.Neutral, 100f);
        // An action removed from actionTypes, a neutral action and a deed by a pawn of another
        // faction must all leave no hediff.
        KarmaMod.settings.actionTypes.Remove("ReleasedPrisoner");
        Find.HistoryEventsManager.RecordEvent(new HistoryEvent(DefDatabase<HistoryEventDef>.GetNamed("ReleasedPrisoner"), other));
        Deed(stranger, "ExecutedPrisoner", KarmaType.Evil, 100f);
        Assert.Empty(other.health.hediffSet.hediffs.Concat(stranger.health.hediffSet.hediffs));
    }

    [Fact]
    public void LevelFormulaNeeds25TimesNTimesNPlus1Xp()
    {
        // Level n needs 25·n·(n+1) XP: 50 for level 1, 150 for 2, 300 for 3 and 2750 for 10. One
        // XP less than a threshold stays at the level below.
        foreach (var (xp, level) in new[] { (0f, 0), (49f, 0), (50f, 1), (149f, 1), (150f, 2), (300f, 3), (2750f, 10) })
        {
            Pawn pawn = Colonist();
            Deed(pawn, "ReleasedPrisoner", KarmaType.Good, xp);
            Assert.Equal(level, Karma(pawn, Good).level);
        }
    }

    [Fact]
    public void KarmaHediffLabelAndStageScaleWithLevel()
    {
        Pawn pawn = Colonist(Good, 3);
        Hediff good = pawn.health.hediffSet.GetFirstHediffOfDef(Good);
        // The label puts the level in brackets. At level 3 the work speed offset is 0.15, and at
        // level 4 the manipulation offset is 0.08.
        Assert.Equal("선행의 업보 (Lv. 3)", good.Label);
        Assert.Equal(0.15f, good.CurStage.statOffsets.Single(s => s.stat == StatDefOf.WorkSpeedGlobal).value, 4);
        good.TryGetComp<HediffComp_KarmaEffect>().level = 4;
        Assert.Equal(0.08f, good.CurStage.capMods.Single(c => c.capacity == PawnCapacityDefOf.Manipulation).offset, 4);

        // The evil stage carries its own stats, checked by defName and in order, and a single
        // capacity, Consciousness.
        HediffStage evil = pawn.health.AddHediff(Evil).CurStage;
        Assert.Equal(new[] { "MeleeDamageFactor", "AimingDelayFactor", "SocialImpact", "SuppressionGain", "SlaveSuppressionFallRate" }, evil.statOffsets.Select(s => s.stat.defName));
        Assert.Equal(PawnCapacityDefOf.Consciousness, evil.capMods.Single().capacity);
    }

    [Fact]
    public void InteractionPushesColonyKarmaAndCalmsOrScaresOutOfMentalState()
    {
        Pawn saint = Colonist(Good, 10), calmed = Spawn(new Faction());
        calmed.MentalState = new MentalState { pawn = calmed };
        // A level 10 good talker gives the recipient 2 good XP and ends its mental state without
        // damage, announced in a PositiveEvent message.
        Interact(saint, calmed);
        Assert.Equal(2f, Karma(calmed, Good).individualXP);
        Assert.False(calmed.InMentalState);
        Assert.Empty(calmed.damageTaken);
        Assert.Contains("[PositiveEvent]", console.ToString());

        // The saint's karma is removed first, so only the tyrant's karma remains among the
        // colonists.
        saint.health.RemoveHediff(saint.health.hediffSet.hediffs[0]);
        Pawn tyrant = Colonist(Evil, 9), scared = Spawn(new Faction());
        scared.MentalState = new MentalState { pawn = scared };
        // Level 9 evil also gives 2 XP and ends the state, but does so through one Stun damage.
        Interact(tyrant, scared);
        Assert.Equal(2f, Karma(scared, Evil).individualXP);
        Assert.False(scared.InMentalState);
        Assert.Equal(DamageDefOf.Stun, scared.damageTaken.Single().Def);
    }

    [Fact]
    public void SettlementIsEvilOnlyWhenEvilLevelsOutweighGood()
    {
        // An empty colony is not evil, and neither is evil 3 against good 3; adding an evil level
        // 1 colonist tips the balance.
        Assert.False(KarmaUtility.IsPlayerSettlementEvil());
        Colonist(Evil, 3);
        Colonist(Good, 3);
        Assert.False(KarmaUtility.IsPlayerSettlementEvil());
        Colonist(Evil, 1);
        Assert.True(KarmaUtility.IsPlayerSettlementEvil());
    }

    [Fact]
    public void EvilLevel5TalkingToASlaveGivesFearAndSuppression()
    {
        // The threshold is evil level 5. Level 4 leaves the slave unchanged, while level 5 adds
        // the fear memory and raises suppression from 0.5 to 0.55.
        foreach (var (level, feared) in new[] { (4, false), (5, true) })
        {
            Pawn slave = Colonist();
            slave.guest.isSlave = true;
            slave.needs.AllNeeds.Add(new Need_Suppression { CurLevel = 0.5f });
            Interact(Colonist(Evil, level), slave);
            Assert.Equal(feared, slave.needs.mood.thoughts.memories.Memories.Contains(KarmaDefOf.Karma_SlaveFear));
            Assert.Equal(feared ? 0.55f : 0.5f, slave.needs.TryGetNeed<Need_Suppression>().CurLevel, 4);
        }
    }

    [Fact]
    public void ConvertAttemptLowersCertaintyByTheHigherLevelWithAMote()
    {
        Pawn preacher = Colonist(Good, 4), listener = Spawn(new Faction());
        preacher.health.AddHediff(Evil).TryGetComp<HediffComp_KarmaEffect>().level = 2;
        listener.ideo.Certainty = 0.8f;
        // The preacher has good 4 and evil 2; the higher level, 4, takes certainty from 0.8 to
        // 0.6, and a mote is printed.
        Interact(preacher, listener, "ConvertIdeoAttempt");
        Assert.Equal(0.6f, listener.ideo.Certainty, 4);
        Assert.Contains("[Mote] 자비로운 감화", console.ToString());
    }

    [Fact]
    public void NotEvilColonyWearsDownResistanceOfPrisonersInBed()
    {
        Pawn inBed = Spawn(new Faction()), standing = Spawn(new Faction());
        foreach (Pawn p in new[] { inBed, standing })
        {
            p.guest.isPrisoner = true;
            p.guest.HostFaction = Faction.OfPlayer;
            p.guest.resistance = 10f;
        }
        inBed.inBed = true;
        // Over 2500 ticks only the prisoner in bed loses resistance, from 10 to 9.9. Once an evil
        // colonist makes the settlement evil, another 2500 ticks leave it at 9.9.
        for (int i = 0; i < 2500; i++) Find.TickManager.DoSingleTick();
        Assert.Equal((9.9f, 10f), (inBed.guest.resistance, standing.guest.resistance));

        Colonist(Evil, 1);
        for (int i = 0; i < 2500; i++) Find.TickManager.DoSingleTick();
        Assert.Equal(9.9f, inBed.guest.resistance);
    }

    /// <summary>
    /// Each captive starts hostile with resistance 20 and will 10, so any change after CapturedBy
    /// comes from the captor's karma.
    /// </summary>
    static Pawn Capture(Pawn captor)
    {
        Pawn captive = Spawn(new Faction { hostile = true });
        captive.guest.resistance = 20f;
        captive.guest.will = 10f;
        captive.guest.CapturedBy(Faction.OfPlayer, captor);
        return captive;
    }

    [Fact]
    public void GoodCaptorSwaysCaptivesEvilCaptorBreaksPrisoners()
    {
        // Good level 15 turns the captive into a colonist; good level 1 leaves it with no faction.
        Assert.True(Capture(Colonist(Good, 15)).IsColonist);
        Pawn neutral = Capture(Colonist(Good, 1));
        Assert.Null(neutral.Faction);

        // Evil level 3 lowers resistance from 20 to 5 and will from 10 to 1, with no memory added.
        // Evil level 7 breaks both to 0 and adds slave fear.
        Pawn prisoner = Capture(Colonist(Evil, 3));
        Assert.Equal((5f, 1f), (prisoner.guest.resistance, prisoner.guest.will));
        Assert.Empty(prisoner.needs.mood.thoughts.memories.Memories);
        Pawn broken = Capture(Colonist(Evil, 7));
        Assert.Equal((0f, 0f), (broken.guest.resistance, broken.guest.will));
        Assert.Contains(KarmaDefOf.Karma_SlaveFear, broken.needs.mood.thoughts.memories.Memories);
    }

    [Fact]
    public void AQuarterOfHostileHumanlikesSpawnWithKarmaLevel1To10()
    {
        var hostile = new Faction { hostile = true };
        // About a quarter of 400 hostile humanlikes, between 70 and 130, must spawn with evil
        // karma of level 1 to 10. Colonists and non-hostile pawns spawn with none.
        var marked = Enumerable.Range(0, 400).Select(_ => Spawn(hostile)).Where(p => p.health.hediffSet.hediffs.Count > 0).ToList();
        Assert.InRange(marked.Count, 70, 130);
        Assert.All(marked, p => Assert.InRange(Karma(p, Evil).level, 1, 10));
        Assert.Empty(Colonist().health.hediffSet.hediffs.Concat(Spawn(new Faction()).health.hediffSet.hediffs));

        // Once the colony is evil, at least one of 100 hostile spawns carries good karma instead.
        Colonist(Evil, 1);
        Assert.Contains(Enumerable.Range(0, 100).Select(_ => Spawn(hostile)), p => Karma(p, Good) != null);
    }

    [Fact]
    public void EvilAttackerDamageScalesByTargetKarmaAndMayErode()
    {
        // Against an evil attacker, 10 damage becomes 15 on an evil level 1 target, 9.2 on a good
        // level 10 target and stays 10 on a target with no karma; every target gets Devil_Erosion.
        Pawn attacker = Colonist(Evil, 100);
        foreach (var (target, amount) in new[] { (Spawn(new Faction(), Evil, 1), 15f), (Spawn(new Faction(), Good, 10), 9.2f), (Spawn(new Faction()), 10f) })
        {
            target.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: attacker));
            Assert.Equal(amount, target.damageTaken.Single().Amount, 4);
            Assert.True(target.health.hediffSet.HasHediff(KarmaDefOf.Devil_Erosion));
        }
        // A good attacker changes neither the damage nor the target's hediffs.
        Pawn untouched = Spawn(new Faction());
        untouched.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: Colonist(Good, 5)));
        Assert.Equal(10f, untouched.damageTaken.Single().Amount);
        Assert.Empty(untouched.health.hediffSet.hediffs);
    }

    [Fact]
    public void GameOverTextAtSettlementScoreOf500EitherWay()
    {
        // The caravan colonist is off the map, but its 300 good XP still counts, and it survives
        // the map being cleared each round.
        var caravan = new Caravan();
        caravan.PawnsListForReading.Add(new Pawn { Faction = Faction.OfPlayer });
        Find.WorldObjects.Caravans.Add(caravan);
        Deed(caravan.PawnsListForReading[0], "ReleasedPrisoner", KarmaType.Good, 300f);
        // The score is the difference between the kinds. 800 evil - 300 good = 500 gives the
        // tyrant text, while 799 gives 499 and no text. 200 + 300 good = 500 gives the saint text,
        // while 199 gives none.
        foreach (var (type, xp, text) in new[] { (KarmaType.Evil, 800f, "[폭군의 종말]"), (KarmaType.Evil, 799f, null), (KarmaType.Good, 199f, null), (KarmaType.Good, 200f, "[성자의 유산]") })
        {
            map.mapPawns.AllPawns.Clear();
            Deed(Colonist(), "ExecutedPrisoner", type, xp);
            console.GetStringBuilder().Clear();
            GenGameEnd.EndGameDialogMessage("끝");
            // Without a special ending, the stub prints only the original message line.
            Assert.Equal(text == null, console.ToString() == "[Dialog] 끝" + Environment.NewLine);
            Assert.Contains(text ?? "끝", console.ToString());
        }
    }

    [Fact]
    public void KarmaXpAndLevelSurviveASaveGame()
    {
        Pawn pawn = Colonist();
        // 320 XP is level 3, since level 4 needs 500.
        Deed(pawn, "ReleasedPrisoner", KarmaType.Good, 320f);
        string file = Path.Combine(LoadedModManager.ConfigFolderPath, "save.xml");
        Scribe.Save(file, "savegame", pawn.health.hediffSet.hediffs[0].ExposeData);
        // The file is read into a fresh hediff, so both values must come from the save.
        Hediff loaded = HediffMaker.MakeHediff(Good, pawn);
        Scribe.Load(file, loaded.ExposeData);
        Assert.Equal((320f, 3), (loaded.TryGetComp<HediffComp_KarmaEffect>().individualXP, loaded.TryGetComp<HediffComp_KarmaEffect>().level));
    }
}
