/*
 * Adds a karma system to RimWorld through Harmony patches. Each colonist can carry a good or an
 * evil karma hediff whose component stores XP and a level derived from that XP. XP comes from
 * recorded history events, using per-event types and amounts kept in mod settings, and from social
 * interactions. The settlement-wide balance, summed over colonists on every map and in caravans,
 * decides how NPCs spawn, how prisoners soften and which ending text is shown. Combat, capture,
 * conversion and slave handling read the level on each side to scale damage, odds and prisoner
 * resistance.
 */
using System;
using System.Collections.Generic;
using Verse;
using RimWorld;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using Verse.AI;
using RimWorld.Planet;
using System.Linq;

namespace KarmaSystem_Mod
{
    #region Global Settlement Logic

    [HarmonyPatch(typeof(GenGameEnd), nameof(GenGameEnd.EndGameDialogMessage), new Type[] { typeof(string), typeof(bool) })]
    public static class Patch_KarmaGameOverMessage
    {
        // Appends an ending to the game-over text based on the settlement score, then returns true
        // so the original method still runs with the changed message.
        public static bool Prefix(ref string msg)
        {
            // Good XP minus evil XP over all colonists; three colonists with 200 good XP each give
            // 600.
            float totalScore = KarmaUtility.GetSettlementKarmaScore();
            string suffix = "";
            // Scores of -500 or lower get the first colored ending and 500 or higher the second;
            // anything in between adds nothing.
            if (totalScore <= -500f) suffix = "\n\n<color=#CC3333>[폭군의 종말]\n마침내 인과응보가 실현되었습니다. 선인들은 이제야 비로소 세상이 평온을 되찾게 될 것을 직감하곤 안도의 한숨을 내쉽니다.</color>";
            else if (totalScore >= 500f) suffix = "\n\n<color=#E6E680>[성자의 유산]\n비웃음 섞인 함성이 들려옵니다. '결국 너희의 그 고결함이 너희를 구원했나?' 악인들은 쓰러진 당신들의 시신을 짓밟으며, 정의라는 이름의 등불이 꺼진 것을 비웃고 조롱합니다.</color>";
            msg += suffix;
            return true;
        }
    }

    #endregion

    #region Devotion & Interaction

    [HarmonyPatch(typeof(InteractionWorker_ConvertIdeoAttempt), nameof(InteractionWorker_ConvertIdeoAttempt.Interacted))]
    public static class Patch_KarmaConvertInfluence
    {
        /// <summary>
        /// Weakens a non-colonist's ideoligion certainty when a colonist with karma tries to
        /// convert them.
        /// </summary>
        public static void Postfix(Pawn initiator, Pawn recipient)
        {
            // Skips recipients who already share the initiator's ideoligion or have no ideoligion
            // tracker.
            if (initiator == null || recipient == null || !initiator.IsColonist || recipient.ideo == null || recipient.Ideo == initiator.Ideo) return;
            int gLv = initiator.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_GoodKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
            int eLv = initiator.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
            // The stronger side counts; good level 2 with evil level 4 uses 4.
            int effectiveLv = Math.Max(gLv, eLv);
            if (effectiveLv > 0)
            {
                // Each level removes 0.05 certainty, so level 4 removes 0.2.
                recipient.ideo.OffsetCertainty(-effectiveLv * 0.05f);
                // The mercy text shows only when good is strictly higher; ties use the fear text.
                MoteMaker.ThrowText(recipient.DrawPos, recipient.Map, gLv > eLv ? "자비로운 감화" : "공포의 위압", 4.0f);
            }
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.TickRare))]
    public static class Patch_SaintMercyRescue
    {
        /// <summary>
        /// Lowers resistance of a colony prisoner lying in bed while the settlement is not evil.
        /// </summary>
        public static void Postfix(Pawn __instance)
        {
            if (__instance == null || !__instance.IsPrisonerOfColony || !RestUtility.InBed(__instance)) return;
            // IsHashIntervalTick staggers the check per pawn, and a tie in levels counts as not
            // evil.
            if (__instance.IsHashIntervalTick(2500) && !KarmaUtility.IsPlayerSettlementEvil())
            {
                // Takes 0.1 resistance per pass, clamped so it never goes below zero.
                if (__instance.guest != null && __instance.guest.resistance > 0)
                    __instance.guest.resistance = Math.Max(0f, __instance.guest.resistance - 0.1f);
            }
        }
    }

    #endregion

    #region Social Contagion & Capture

    [HarmonyPatch]
    public static class Patch_KarmaSocialContagion
    {
        /// <summary>
        /// Finds the interaction method by signature (Pawn, InteractionDef), taking the first
        /// declared match on the tracker.
        /// </summary>
        public static MethodBase TargetMethod()
        {
            var methods = AccessTools.GetDeclaredMethods(typeof(Pawn_InteractionsTracker));
            foreach (var m in methods)
            {
                var ps = m.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(Pawn) && ps[1].ParameterType == typeof(InteractionDef))
                {
                    return m;
                }
            }
            // With no match Harmony gets null and this patch has no target.
            Log.Error("[KarmaMod] Critical Error: Could not find Interact method signature in Pawn_InteractionsTracker.");
            return null;
        }

        /// <summary>
        /// After any interaction started by a colonist, spreads karma XP to the recipient and may
        /// end the recipient's mental state.
        /// </summary>
        public static void Postfix(Pawn_InteractionsTracker __instance, Pawn recipient)
        {
            if (__instance == null || recipient == null) return;
            // The tracker keeps its owner in a private field named "pawn", read here by
            // reflection.
            Pawn actor = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (actor == null || !actor.IsColonist) return;
            // The recipient gets 2 XP of the settlement's side each time, so 25 interactions reach
            // level 1 at 50 XP.
            ApplyKarmaInfluence(recipient, KarmaUtility.IsPlayerSettlementEvil() ? KarmaType.Evil : KarmaType.Good, 2.0f);
            if (recipient.InMentalState)
            {
                int gLv = actor.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_GoodKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
                int eLv = actor.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
                // Good calms with a chance of 10% per level; evil is rolled only when this roll
                // fails or good is level 0, at 12% per level, with a fresh random draw.
                if (gLv >= 1 && Rand.Value < gLv * 0.1f)
                {
                    recipient.MentalState?.RecoverFromState();
                    Messages.Message($"{actor.LabelShort}의 다독임으로 {recipient.LabelShort}이 진정했습니다.", recipient, MessageTypeDefOf.PositiveEvent);
                }
                else if (eLv >= 1 && Rand.Value < eLv * 0.12f)
                {
                    recipient.MentalState?.RecoverFromState();
                    // The evil path also stuns the recipient for 1 damage, with the actor as
                    // instigator.
                    recipient.TakeDamage(new DamageInfo(DamageDefOf.Stun, 1f, 0f, -1f, actor));
                    Messages.Message($"{actor.LabelShort}의 겁박으로 {recipient.LabelShort}이 정신을 차렸습니다.", recipient, MessageTypeDefOf.CautionInput);
                }
            }
        }

        /// <summary>
        /// Creates the hediff on first use, adds XP and recomputes the level from the total.
        /// </summary>
        private static void ApplyKarmaInfluence(Pawn pawn, KarmaType type, float amount)
        {
            if (pawn?.health == null) return;
            HediffDef def = type == KarmaType.Good ? KarmaDefOf.Hediff_GoodKarma_Buff : KarmaDefOf.Hediff_EvilKarma_Buff;
            // The cast yields null when the def's hediff class is not Hediff_KarmaLevelBuff.
            Hediff_KarmaLevelBuff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def) as Hediff_KarmaLevelBuff;
            if (hediff == null)
            {
                hediff = HediffMaker.MakeHediff(def, pawn) as Hediff_KarmaLevelBuff;
                pawn.health.AddHediff(hediff);
            }
            var comp = hediff.TryGetComp<HediffComp_KarmaEffect>();
            if (comp != null)
            {
                // The XP is added to whichever hediff the influence chose, good or evil.
                comp.individualXP += amount;
                // Level L needs 25·L·(L+1) XP: 50 for level 1, 150 for level 2, 300 for level 3;
                // 150 XP gives sqrt(62500) = 250, and (250 - 50) / 100 = 2.
                comp.level = Mathf.Max(0, Mathf.FloorToInt((-50f + Mathf.Sqrt(2500f + 400f * Mathf.Abs(comp.individualXP))) / 100f));
            }
        }
    }

    [HarmonyPatch(typeof(Pawn_GuestTracker), "CapturedBy")]
    public static class Patch_KarmaInteractionSystem
    {
        /// <summary>
        /// ___pawn is the tracker's private captive, injected by Harmony's triple-underscore field
        /// access; only player captures by a colonist count.
        /// </summary>
        public static void Postfix(Pawn ___pawn, Faction by, Pawn byPawn)
        {
            if (by != Faction.OfPlayer || ___pawn == null) return;
            // The captor is the pawn the capture names. With no pawn there, nothing happens.
            Pawn captor = byPawn;
            if (captor == null || !captor.IsColonist) return;

            int gLv = captor.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_GoodKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
            int eLv = captor.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;

            // A good captor sways the captive. At 7% per level, a level 5 captor has a 35% chance
            // to recruit outright, and otherwise the captive becomes factionless.
            if (gLv >= 1)
            {
                // A good captor at level 3 recruits on a roll under 0.21.
                if (Rand.Value < gLv * 0.07f)
                {
                    ___pawn.SetFaction(Faction.OfPlayer);
                    Messages.Message($"{captor.LabelShort}의 고결한 인품에 감동한 {___pawn.LabelShort}이(가) 즉시 합류했습니다!", ___pawn, MessageTypeDefOf.PositiveEvent);
                    MoteMaker.ThrowText(___pawn.DrawPos, ___pawn.Map, "성자의 감화", 4.0f);
                }
                else
                {
                    // A failed roll strips the captive's faction instead of leaving them hostile.
                    ___pawn.SetFaction(null);
                    Messages.Message($"{___pawn.LabelShort}이(가) {captor.LabelShort}의 자비에 적대감을 거두고 중립 상태가 되었습니다.", ___pawn, MessageTypeDefOf.NeutralEvent);
                }
            }

            // Evil applies whether or not the good branch ran, but only if the pawn is still a
            // prisoner at this point.
            if (eLv >= 1 && ___pawn.IsPrisoner)
            {
                // Resistance drops 5 and will drops 3 per evil level, each floored at zero; level
                // 2 takes 10 and 6.
                ___pawn.guest.resistance = Math.Max(0, ___pawn.guest.resistance - eLv * 5.0f);
                ___pawn.guest.will = Math.Max(0, ___pawn.guest.will - eLv * 3.0f);
                // Evil level 7 or higher, or resistance already used up, zeroes both values and
                // adds the fear memory.
                if (eLv >= 7 || ___pawn.guest.resistance <= 0)
                {
                    ___pawn.guest.resistance = 0;
                    ___pawn.guest.will = 0;
                    ___pawn.needs?.mood?.thoughts?.memories?.TryGainMemory(KarmaDefOf.Karma_SlaveFear);
                    Messages.Message($"{captor.LabelShort}의 압도적인 공포 앞에 {___pawn.LabelShort}이(가) 완전히 굴복하여 즉시 포섭/노예화가 가능합니다.", ___pawn, MessageTypeDefOf.CautionInput);
                    MoteMaker.ThrowText(___pawn.DrawPos, ___pawn.Map, "공포의 굴복", 4.0f);
                }
            }
        }
    }
    #endregion

    #region Core Classes & Settings

    /// <summary>
    /// Static fields are bound by name to loaded defs of the same name; the constructor call lets
    /// the game warn if they are read before binding.
    /// </summary>
    [DefOf]
    public static class KarmaDefOf
    {
        public static HediffDef Hediff_GoodKarma_Buff;
        public static HediffDef Hediff_EvilKarma_Buff;
        public static HediffDef Devil_Erosion;
        public static ThoughtDef Karma_SlaveFear;

        static KarmaDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(KarmaDefOf)); }
    }

    /// <summary>
    /// Per-action karma configuration keyed by HistoryEventDef defName, saved with the mod
    /// settings.
    /// </summary>
    public class KarmaSettings : ModSettings
    {
        /// <summary>
        /// Event name to karma side; Neutral actions give no XP.
        /// </summary>
        public Dictionary<string, KarmaType> actionTypes = new Dictionary<string, KarmaType>();
        /// <summary>
        /// Event name to XP per occurrence, edited in the 0 to 500 range by the settings slider.
        /// </summary>
        public Dictionary<string, float> actionXPs = new Dictionary<string, float>();
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref actionTypes, "actionTypes", LookMode.Value, LookMode.Value);
            Scribe_Collections.Look(ref actionXPs, "actionXPs", LookMode.Value, LookMode.Value);
        }
    }

    public class KarmaMod : Mod
    {
        /// <summary>
        /// Set once in the constructor; the static helpers and patches read it through this field.
        /// </summary>
        public static KarmaSettings settings;
        private Vector2 scrollPosition = Vector2.zero;
        public KarmaMod(ModContentPack content) : base(content) { settings = GetSettings<KarmaSettings>(); }
        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            // About 36 pixels per action plus 100 for the header, so the scroll view covers every
            // row.
            Rect viewRect = new Rect(0, 0, inRect.width - 30, ((settings.actionTypes?.Count ?? 0) * 36) + 100);
            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);
            listing.Begin(viewRect);
            listing.Label("Karma Action List");
            listing.GapLine();
            if (settings.actionTypes != null)
            {
                // Keys are copied first because the loop writes values back into the same
                // dictionaries.
                foreach (var key in new List<string>(settings.actionTypes.Keys))
                {
                    Rect rect = listing.GetRect(30f);
                    Widgets.Label(new Rect(rect.x, rect.y, 250, 30), key);
                    // Clicking cycles the type through the enum integers with modulo 3: Good, then
                    // Evil, then Neutral, then Good.
                    if (Widgets.ButtonText(new Rect(rect.x + 260, rect.y, 80, 30), settings.actionTypes[key].ToString())) settings.actionTypes[key] = (KarmaType)(((int)settings.actionTypes[key] + 1) % 3);
                    // Indexing actionXPs requires every type key to have an XP entry as well;
                    // startup adds both together.
                    settings.actionXPs[key] = Widgets.HorizontalSlider(new Rect(rect.x + 350, rect.y + 5, 150, 20), settings.actionXPs[key], 0f, 500f, true, "XP: " + settings.actionXPs[key].ToString("F0"));
                }
            }
            listing.End();
            Widgets.EndScrollView();
        }
        public override string SettingsCategory() => "Karma System";
    }

    [StaticConstructorOnStartup]
    public static class HarmonyInit
    {
        /// <summary>
        /// PatchAll applies every [HarmonyPatch] class in this assembly. Every karma action
        /// (HistoryEventDef) without a saved entry starts as Neutral with 0 XP.
        /// </summary>
        static HarmonyInit()
        {
            // Runs after defs are loaded, so the settings object created in KarmaMod's constructor
            // is already there to fill.
            new Harmony("KarmaSystem.v16.Final").PatchAll();
            foreach (var def in DefDatabase<HistoryEventDef>.AllDefs)
            {
                // TryAdd keeps saved choices and only fills in events that are new.
                KarmaMod.settings.actionTypes.TryAdd(def.defName, KarmaType.Neutral);
                KarmaMod.settings.actionXPs.TryAdd(def.defName, 0f);
            }
        }
    }
    #endregion

    #region Helpers & NPC Logic

    public static class KarmaUtility
    {
        /// <summary>
        /// Sums each colonist's good minus evil XP over free colonists on all maps and colonists
        /// travelling in caravans.
        /// </summary>
        public static float GetSettlementKarmaScore()
        {
            float total = 0f;
            foreach (var map in Find.Maps) foreach (var p in map.mapPawns.FreeColonists) total += GetPawnIndividualScore(p);
            foreach (var c in Find.WorldObjects.Caravans) foreach (var p in c.PawnsListForReading) if (p.IsColonist) total += GetPawnIndividualScore(p);
            return total;
        }
        /// <summary>
        /// A pawn with both hediffs nets out; 300 good and 100 evil scores 200.
        /// </summary>
        private static float GetPawnIndividualScore(Pawn p)
        {
            if (p.health == null) return 0f;
            float g = p.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_GoodKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.individualXP ?? 0f;
            float e = p.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.individualXP ?? 0f;
            return g - e;
        }
        /// <summary>
        /// Compares summed levels, not XP, over the same colonists as the score.
        /// </summary>
        public static bool IsPlayerSettlementEvil()
        {
            float e = 0, g = 0;
            foreach (var map in Find.Maps) foreach (var p in map.mapPawns.FreeColonists) CheckKarma(p, ref e, ref g);
            foreach (var c in Find.WorldObjects.Caravans) foreach (var p in c.PawnsListForReading) if (p.IsColonist) CheckKarma(p, ref e, ref g);
            // A tie, including a colony with no karma at all, counts as not evil.
            return e > g;
        }
        private static void CheckKarma(Pawn p, ref float evil, ref float good)
        {
            if (p.health == null) return;
            evil += p.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
            good += p.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_GoodKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.SpawnSetup))]
    public static class Patch_NPCKarmaSpawn
    {
        /// <summary>
        /// Gives some hostile humanlike NPCs a karma hediff when they spawn.
        /// </summary>
        public static void Postfix(Pawn __instance)
        {
            if (__instance == null || !__instance.RaceProps.Humanlike || __instance.Faction == null) return;
            // One in four hostile non-colonists with a faction is picked.
            if (!__instance.IsColonist && __instance.HostileTo(Faction.OfPlayer) && Rand.Value < 0.25f)
            {
                // Against an evil settlement the enemy is good or evil at even odds; otherwise it
                // is always evil.
                HediffDef target = KarmaUtility.IsPlayerSettlementEvil() ? (Rand.Value < 0.5f ? KarmaDefOf.Hediff_GoodKarma_Buff : KarmaDefOf.Hediff_EvilKarma_Buff) : KarmaDefOf.Hediff_EvilKarma_Buff;
                // A pawn that already has that hediff is left alone, so spawning it again adds
                // nothing.
                if (!__instance.health.hediffSet.HasHediff(target))
                {
                    var h = HediffMaker.MakeHediff(target, __instance) as Hediff_KarmaLevelBuff;
                    __instance.health.AddHediff(h);
                    var c = h.TryGetComp<HediffComp_KarmaEffect>();
                    // Verse's integer Rand.Range excludes the upper bound, giving levels 1 to 10;
                    // XP stays 0, so this level does not follow the XP formula.
                    if (c != null) c.level = Rand.Range(1, 11);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.PreApplyDamage))]
    public static class Patch_Combat
    {
        /// <summary>
        /// Scales incoming damage when the attacker carries evil karma and may add erosion to the
        /// target.
        /// </summary>
        public static void Prefix(Pawn __instance, ref DamageInfo dinfo)
        {
            if (dinfo.Instigator is Pawn attacker && attacker.health != null && __instance.health != null)
            {
                var eBuff = attacker.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff);
                var tGood = __instance.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_GoodKarma_Buff);
                var tEvil = __instance.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff);
                if (eBuff != null)
                {
                    int lv = eBuff.TryGetComp<HediffComp_KarmaEffect>().level;
                    float mult = 1.0f;
                    // An evil target takes 1.5 times damage from an evil attacker.
                    if (tEvil != null) mult = 1.5f;
                    if (tGood != null)
                    {
                        int tl = tGood.TryGetComp<HediffComp_KarmaEffect>().level;
                        // Good level lowers damage by 0.8% per level, never below 10%; level 10
                        // gives 0.92, and with an evil target too, 1.5 × 0.92 = 1.38.
                        mult *= Mathf.Max(0.1f, 1.0f - (tl * 0.008f));
                    }
                    dinfo.SetAmount(dinfo.Amount * mult);
                    // Erosion chance is 1% per attacker level, rolled on each hit.
                    if (Rand.Value < lv * 0.01f) __instance.health.AddHediff(KarmaDefOf.Devil_Erosion);
                }
            }
        }
    }

    [HarmonyPatch]
    public static class Patch_SlaveInteraction
    {

        /// <summary>
        /// Resolves the same interaction method as the contagion patch, so both postfixes run on
        /// every interaction.
        /// </summary>
        public static MethodBase TargetMethod()
        {
            var methods = AccessTools.GetDeclaredMethods(typeof(Pawn_InteractionsTracker));
            foreach (var m in methods)
            {
                var ps = m.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(Pawn) && ps[1].ParameterType == typeof(InteractionDef))
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// A colonist with evil level 5 or more scares slaves they interact with.
        /// </summary>
        public static void Postfix(Pawn_InteractionsTracker __instance, Pawn recipient)
        {
            if (__instance == null || recipient == null) return;
            Pawn actor = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (actor != null && actor.IsColonist && recipient.IsSlave)
            {
                // A missing hediff or component makes the lifted comparison false, so the block is
                // skipped.
                if (actor.health.hediffSet.GetFirstHediffOfDef(KarmaDefOf.Hediff_EvilKarma_Buff)?.TryGetComp<HediffComp_KarmaEffect>()?.level >= 5)
                {
                    recipient.needs?.mood?.thoughts?.memories?.TryGainMemory(KarmaDefOf.Karma_SlaveFear);
                    var s = recipient.needs?.TryGetNeed<Need_Suppression>();
                    // Each such interaction adds 0.05 to the slave's suppression need.
                    if (s != null) s.CurLevel += 0.05f;
                }
            }
        }
    }

    [HarmonyPatch(typeof(HistoryEventsManager), nameof(HistoryEventsManager.RecordEvent))]
    public static class Patch_History
    {
        /// <summary>
        /// Turns history events done by a colonist into karma XP, using the settings entry for the
        /// event.
        /// </summary>
        public static void Postfix(HistoryEvent historyEvent)
        {
            if (historyEvent.args.TryGetArg(HistoryEventArgsNames.Doer, out Pawn doer) && doer != null && doer.IsColonist)
            {
                string d = historyEvent.def.defName;
                // 강제적 노예화(Enslaved)는 설정된 유형과 관계없이 무조건 악 업보로 처리
                bool isEnslaved = d.Equals("Enslaved", StringComparison.OrdinalIgnoreCase);

                // Events with no settings entry give nothing.
                if (KarmaMod.settings.actionTypes != null && KarmaMod.settings.actionTypes.TryGetValue(d, out KarmaType type))
                {
                    if (isEnslaved)
                    {
                        type = KarmaType.Evil; // 강제 노예화는 무조건 악(Evil)
                    }

                    // Neutral types stop here, after the enslavement override.
                    if (type == KarmaType.Neutral) return;
                    bool isG = (type == KarmaType.Good);
                    HediffDef target = isG ? KarmaDefOf.Hediff_GoodKarma_Buff : KarmaDefOf.Hediff_EvilKarma_Buff;
                    HediffDef opposite = isG ? KarmaDefOf.Hediff_EvilKarma_Buff : KarmaDefOf.Hediff_GoodKarma_Buff;
                    float xp = KarmaMod.settings.actionXPs.ContainsKey(d) ? KarmaMod.settings.actionXPs[d] : 0f;
                    // The opposite side's XP is paid down first.
                    var oppH = doer.health.hediffSet.GetFirstHediffOfDef(opposite) as Hediff_KarmaLevelBuff;
                    if (oppH != null)
                    {
                        var cO = oppH.TryGetComp<HediffComp_KarmaEffect>();
                        if (cO != null)
                        {
                            cO.individualXP -= xp;
                            // If opposite XP stays positive only its level is recomputed and the
                            // new side gains nothing; evil 300 with a good action of 100 leaves
                            // evil at 200, level 2.
                            if (cO.individualXP <= 0) { doer.health.RemoveHediff(oppH); }
                            else { cO.level = Mathf.Max(0, Mathf.FloorToInt((-50f + Mathf.Sqrt(2500f + 400f * Mathf.Abs(cO.individualXP))) / 100f)); return; }
                        }
                    }
                    // When the opposite hediff was removed, the whole XP amount still goes to this
                    // side; evil 100 with a good action of 150 ends at good 150.
                    var h = doer.health.hediffSet.GetFirstHediffOfDef(target) as Hediff_KarmaLevelBuff;
                    if (h == null)
                    {
                        h = HediffMaker.MakeHediff(target, doer) as Hediff_KarmaLevelBuff;
                        doer.health.AddHediff(h);
                    }
                    var c = h.TryGetComp<HediffComp_KarmaEffect>();
                    if (c != null)
                    {
                        c.individualXP += xp;
                        // Same level formula as the contagion helper.
                        c.level = Mathf.Max(0, Mathf.FloorToInt((-50f + Mathf.Sqrt(2500f + 400f * Mathf.Abs(c.individualXP))) / 100f));
                    }
                }
            }
        }
    }
    #endregion

    #region Karma Hediff

    // 업보 보유자 본인의 능력치를 업보 레벨에 따라 조정
    public class Hediff_KarmaLevelBuff : HediffWithComps
    {
        /// <summary>
        /// One stage object is reused, and its modifier lists are rebuilt on each read.
        /// </summary>
        private HediffStage _cachedStage;
        public override string LabelInBrackets { get { return "Lv. " + (this.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0); } }

        /// <summary>
        /// Builds stat and capacity changes from the current level each time it is read, so a level
        /// change shows without swapping stages.
        /// </summary>
        public override HediffStage CurStage
        {
            get
            {
                if (_cachedStage == null) _cachedStage = new HediffStage { statOffsets = new List<StatModifier>(), capMods = new List<PawnCapacityModifier>() };
                int lv = this.TryGetComp<HediffComp_KarmaEffect>()?.level ?? 0;
                _cachedStage.statOffsets.Clear();
                _cachedStage.capMods.Clear();

                // Any def other than the good one gets the evil modifiers.
                if (this.def == KarmaDefOf.Hediff_GoodKarma_Buff)
                {
                    // [선행의 업보]: 작업 효율, 방어, 이동, 회복, 조작 능력 상승
                    _cachedStage.statOffsets.Add(new StatModifier { stat = StatDefOf.WorkSpeedGlobal, value = lv * 0.05f });
                    // Level 5 good gives +0.25 work speed, +0.15 sharp armor, +0.5 move speed,
                    // +0.5 healing and +0.1 manipulation.
                    _cachedStage.statOffsets.Add(new StatModifier { stat = StatDefOf.ArmorRating_Sharp, value = lv * 0.03f });
                    _cachedStage.statOffsets.Add(new StatModifier { stat = StatDefOf.MoveSpeed, value = lv * 0.1f });
                    _cachedStage.statOffsets.Add(new StatModifier { stat = StatDefOf.InjuryHealingFactor, value = lv * 0.1f });
                    _cachedStage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Manipulation, offset = lv * 0.02f });
                }
                else
                {
                    // [악행의 업보]: 전투 및 사회 영향력 상승, 억압 관련 능력치 조정
                    _cachedStage.statOffsets.Add(new StatModifier { stat = StatDefOf.MeleeDamageFactor, value = lv * 0.07f });
                    // Evil lowers aiming delay by 0.03 per level; level 5 also gives +0.35 melee
                    // damage, +0.2 social impact and +0.05 consciousness.
                    _cachedStage.statOffsets.Add(new StatModifier { stat = StatDefOf.AimingDelayFactor, value = -lv * 0.03f });
                    _cachedStage.statOffsets.Add(new StatModifier { stat = StatDefOf.SocialImpact, value = lv * 0.04f });
                    _cachedStage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = lv * 0.01f });

                    // Looked up by name without error; a stat that is not loaded is simply not
                    // added.
                    StatDef suppBurden = DefDatabase<StatDef>.GetNamedSilentFail("SlaveSuppressionFallRate");
                    StatDef genSupp = DefDatabase<StatDef>.GetNamedSilentFail("SuppressionGain");
                    if (genSupp != null) _cachedStage.statOffsets.Add(new StatModifier { stat = genSupp, value = lv * 0.1f }); // 억압 획득 증가
                    if (suppBurden != null) _cachedStage.statOffsets.Add(new StatModifier { stat = suppBurden, value = -lv * 0.05f }); // 노예 억압 하락 속도 감소
                }
                return _cachedStage;
            }
        }
    }

    /// <summary>
    /// The settings cycle depends on this order being 0, 1 and 2.
    /// </summary>
    public enum KarmaType { Good, Evil, Neutral }

    public class HediffCompProperties_KarmaEffect : HediffCompProperties { public HediffCompProperties_KarmaEffect() { compClass = typeof(HediffComp_KarmaEffect); } }
    /// <summary>
    /// Stores a pawn's karma XP and level; level is saved as its own value and is not recomputed
    /// from XP on load.
    /// </summary>
    public class HediffComp_KarmaEffect : HediffComp
    {
        /// <summary>
        /// XP totals; the history patch removes a hediff once its XP reaches zero or less.
        /// </summary>
        public float individualXP = 0f;
        public int level = 0;
        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_Values.Look(ref this.individualXP, "individualXP", 0f);
            Scribe_Values.Look(ref this.level, "level", 0);
        }
    }
    #endregion
}
