// The start: does the game's part and no more. Loads the mod from this repository's folder, starts it as the
// game does, sets up a small colony and plays each moment once, printing what came back.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using KarmaSystem_Mod;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

// Runs the mod against the stub game and prints each result to the console. It finds the
// repository by walking up from the binary folder to the one holding About/About.xml, wipes the
// config folder and seeds Rand, and only then loads the mod, so the settings window, map and pawns
// all come after the mod has started. The local helpers Draw, Spawn, Deed and Interact drive the
// stub's Widgets, map list, HistoryEventsManager and interaction workers; what changes after each
// call is whatever the loaded mod does in response. The sections share the same pawns, so later
// sections see the karma that earlier ones left.
var root = new DirectoryInfo(AppContext.BaseDirectory);
while (!File.Exists(Path.Combine(root.FullName, "About", "About.xml"))) root = root.Parent;
// A fixed temp config folder is removed before loading, so GetSettings finds no settings file from
// an earlier run and the window starts from what KarmaMod builds fresh.
LoadedModManager.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "KarmaExampleConfig");
if (Directory.Exists(LoadedModManager.ConfigFolderPath)) Directory.Delete(LoadedModManager.ConfigFolderPath, true);
// Seeding before the load makes the stub Rand's System.Random sequence the same on every run, so
// which of the eight raiders get karma, and at what level, prints identically each time.
Rand.Seed = 16;
// LoadAllPlayData loads the defs, binds the DefOf fields, constructs the mod and runs its static
// constructors; the Harmony patch list on the next line is read once all of that has run.
LoadedModManager.LoadAllPlayData(root.FullName, typeof(KarmaMod).Assembly);
Console.WriteLine($"== Start: patched {string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.Name))}");

Mod mod = LoadedModManager.runningMods.Single();
void Draw()
{
    // The screen list is cleared first so that each draw records only the current frame's rows,
    // which the lookups below search.
    Widgets.screen.Clear();
    mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
}
Draw();
Console.WriteLine($"== Settings window {mod.SettingsCategory()}: {string.Join(" | ", Widgets.screen.Select(e => e.text))}");
// One click turns Neutral into Good, two into Evil; then the XP slider.
foreach (var (action, clicks) in new[] { ("ReleasedPrisoner", 1), ("ExecutedPrisoner", 2) })
{
    // The label's rect gives the row, and the click and slider points are offsets into that same
    // row. A Widgets control reacts only if its rect contains the point and then clears it, so
    // each Draw spends at most one click.
    Rect row = Widgets.screen.First(e => e.text == action).rect;
    for (int i = 0; i < clicks; i++) { Widgets.clickAt = new Vector2(row.x + 300, row.y + 15); Draw(); }
    // 500 is passed as the wanted value; HorizontalSlider clamps it to the slider's own range
    // before returning it.
    Widgets.slideAt = (new Vector2(row.x + 425, row.y + 15), 500f);
    Draw();
}
// WriteSettings saves to Mod_<packageId>_<settings type>.xml in the config folder; the redraw
// after it shows the values held after the save.
mod.WriteSettings();
Draw();
Console.WriteLine($"after clicks, slides and a save: {string.Join(" | ", Widgets.screen.Select(e => e.text))}");

var map = new Map();
// Registering the map lets TickManager's rare ticks reach its pawns in the Mercy section.
Find.Maps.Add(map);
var enemies = new Faction { hostile = true };
Pawn Spawn(string name, Faction faction)
{
    var pawn = new Pawn { LabelShort = name, Faction = faction };
    // SpawnSetup is what adds the pawn to the map's AllPawns, which colony-wide checks and ticks
    // read.
    pawn.SpawnSetup(map, false);
    return pawn;
}
// A hediff without HediffComp_KarmaEffect prints an empty XP value because of the
// null-conditional.
string Hediffs(Pawn p) => $"{p.LabelShort}: [{string.Join(", ", p.health.hediffSet.hediffs.Select(h => $"{h.Label} {h.TryGetComp<HediffComp_KarmaEffect>()?.individualXP} XP"))}]";
void Deed(Pawn doer, string action) => Find.HistoryEventsManager.RecordEvent(new HistoryEvent(DefDatabase<HistoryEventDef>.GetNamed(action), doer));
void Interact(Pawn initiator, Pawn recipient, string interaction) => initiator.interactions.TryInteractWith(recipient, DefDatabase<InteractionDef>.GetNamed(interaction));
Pawn saint = Spawn("요한", Faction.OfPlayer), tyrant = Spawn("카인", Faction.OfPlayer), slave = Spawn("노예", Faction.OfPlayer);
Pawn prisoner = Spawn("포로", enemies), raider = Spawn("약탈자", enemies);
// The prisoner flag plus the player as host faction make IsPrisonerOfColony true; being in bed and
// resistance 20 set up the Mercy and Capture sections.
prisoner.guest.isPrisoner = true;
prisoner.guest.HostFaction = Faction.OfPlayer;
prisoner.inBed = true;
prisoner.guest.resistance = 20f;
slave.guest.isSlave = true;
slave.needs.AllNeeds.Add(new Need_Suppression { CurLevel = 0.5f });

Console.WriteLine("== Deeds: each twice");
// Each pawn does its deed twice, so the printed XP is the sum of two deeds at the settings chosen
// above.
for (int i = 0; i < 2; i++) { Deed(saint, "ReleasedPrisoner"); Deed(tyrant, "ExecutedPrisoner"); }
// hediffs[0] is the first hediff each pawn got, which the deeds above added.
foreach (Hediff h in new[] { saint, tyrant }.Select(p => p.health.hediffSet.hediffs[0]))
    Console.WriteLine($"{h.pawn.LabelShort}: {h.Label} {h.TryGetComp<HediffComp_KarmaEffect>().individualXP} XP; {string.Join(", ", h.CurStage.statOffsets.Select(s => $"{s.stat.defName} {s.value:+0.00;-0.00}").Concat(h.CurStage.capMods.Select(c => $"{c.capacity.defName} {c.offset:+0.00;-0.00}")))}");

Console.WriteLine("== Social contagion: a raider in a mental state, talked to by each");
foreach (Pawn talker in new[] { saint, tyrant })
{
    // The mental state is set anew before each talker, because a talk may end it.
    raider.MentalState = new MentalState { pawn = raider };
    Interact(talker, raider, "Chitchat");
    Console.WriteLine($"{Hediffs(raider)}, mental state {raider.InMentalState}, damage {string.Join(", ", raider.damageTaken.Select(d => d.Def.defName))}");
}

Console.WriteLine("== Slave");
Interact(tyrant, slave, "Chitchat");
Console.WriteLine($"{slave.LabelShort}: memories {string.Join(", ", slave.needs.mood.thoughts.memories.Memories.Select(m => m.stages[0].label))}, suppression {slave.needs.TryGetNeed<Need_Suppression>().CurLevel:0.00}");

Console.WriteLine("== Conversion");
// The stub conversion worker changes nothing, so any certainty other than 0.80 after the attempt
// is the mod's doing.
prisoner.ideo.Certainty = 0.8f;
Interact(saint, prisoner, "ConvertIdeoAttempt");
Console.WriteLine($"{prisoner.LabelShort}: certainty {prisoner.ideo.Certainty:0.00}");

Console.WriteLine("== Mercy");
// 2500 single ticks give ten rare ticks, one every 250.
for (int i = 0; i < 2500; i++) Find.TickManager.DoSingleTick();
Console.WriteLine($"{prisoner.LabelShort}: resistance {prisoner.guest.resistance:0.0} after {Find.TickManager.TicksGame} ticks");

Console.WriteLine("== Capture");
// A fresh raider is taken by the good pawn, and the prisoner already held is taken again by the
// evil one.
foreach (var (captive, captor) in new[] { (Spawn("부상병", enemies), saint), (prisoner, tyrant) })
{
    captive.guest.CapturedBy(Faction.OfPlayer, captor);
    Console.WriteLine($"{captive.LabelShort}: colonist {captive.IsColonist}, factionless {captive.Faction == null}, resistance {captive.guest.resistance}");
}

Console.WriteLine("== Hostile spawns");
var raid = Enumerable.Range(1, 8).Select(i => Spawn("약탈자" + i, enemies)).ToList();
raid.ForEach(p => Console.WriteLine(Hediffs(p)));

Console.WriteLine("== Combat: 카인 hits for 10");
// First needs at least one of the eight raiders to have a hediff; otherwise it throws.
foreach (Pawn target in new[] { raider, raid.First(p => p.health.hediffSet.hediffs.Count > 0) })
{
    // The stub's TakeDamage records the DamageInfo after PreApplyDamage, so the printed amount
    // shows any change made to it there.
    target.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, instigator: tyrant));
    Console.WriteLine($"{Hediffs(target)} took {target.damageTaken.Last().Amount:0.00}");
}

Console.WriteLine("== Game over, after one more good deed");
Deed(saint, "ReleasedPrisoner");
// The stub only prints this message with a [Dialog] prefix.
GenGameEnd.EndGameDialogMessage("정착지가 무너졌습니다.");

Console.WriteLine("== Save and load");
string file = Path.Combine(LoadedModManager.ConfigFolderPath, "savegame.xml");
Scribe.Save(file, "savegame", tyrant.health.hediffSet.hediffs[0].ExposeData);
// The save is loaded into a fresh hediff of the evil def, so the printed XP can only come from the
// file.
Hediff loaded = HediffMaker.MakeHediff(KarmaDefOf.Hediff_EvilKarma_Buff, tyrant);
Scribe.Load(file, loaded.ExposeData);
Console.WriteLine($"saved {Hediffs(tyrant)}, loaded {loaded.Label} {loaded.TryGetComp<HediffComp_KarmaEffect>().individualXP} XP");
