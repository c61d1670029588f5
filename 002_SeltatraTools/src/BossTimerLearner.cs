namespace Seltatra.Tools;

internal sealed record BossPrediction(string Id, uint Actor, int Template, int Skill, string Spell, long DueAt, int IntervalMs, int Samples, int Fights);

// Apprend, sans aucune donnée locale ni maintenance, les pauses habituelles des boss: un même
// gabarit le fait dans la même zone à intervalles stables. Les intervalles sont mesurés entre
// les débuts de lancement successifs d'une même capacité.
internal sealed class BossTimerLearner
{
  // Zone -> gabarit -> capacité -> (combat, intervalle). Les combats distincts écartent la boucle d'un
  // seul monstre.
  private readonly Dictionary<(int Zone, int Template, int Skill), List<(string Fight, int Ms)>> samples = new();
  internal void Clear() => samples.Clear();

  internal void Learn(CombatFight fight)
  {
    // Le temps écoulé entre les lancements successifs d'une même capacité porte l'information.
    if (fight.ZoneId <= 0 || fight.Templates.Count == 0) return;
    foreach (var group in fight.Casts.Where(c => fight.Templates.ContainsKey(c.Actor))
                                     .GroupBy(c => (Template: fight.Templates[c.Actor], c.Skill)))
    {
      var starts = Starts(group).ToArray();
      // Only gaps from 5 s to 3 min count, and at most 16 per fight.
      var gaps = starts.Zip(starts.Skip(1), (a, b) => b.Ms - a.Ms)
                       .Where(g => g >= 5000 && g <= 180000).Select(g => (int)g).Take(16).ToArray();
      if (gaps.Length == 0) continue;
      var key = (fight.ZoneId, group.Key.Template, group.Key.Skill);
      if (!samples.TryGetValue(key, out var values))
      {
        // Past 2000 keys, new keys are dropped, but existing keys still learn.
        if (samples.Count >= 2000) continue; // plafond de mémoire par session
        samples[key] = values = [];
      }
      // Learning the same fight again replaces its gaps instead of counting them twice.
      values.RemoveAll(s => s.Fight == fight.Id);
      values.AddRange(gaps.Select(g => (fight.Id, g)));
      // Only the newest 80 gaps are kept per key; the oldest go first.
      if (values.Count > 80) values.RemoveRange(0, values.Count - 80);
    }
  }

  // Début de chaque lancement. Dès qu'un windup est observé, seuls les lancements avec windup
  // comptent; un lancement à moins d'une seconde et demie du précédent est écarté.
  private static IEnumerable<CombatCast> Starts(IEnumerable<CombatCast> casts)
  {
    var all = casts.ToArray();
    var windups = all.Any(c => c.DurationMs > 0);
    var last = long.MinValue;
    foreach (var c in all.Where(c => !windups || c.DurationMs > 0).OrderBy(c => c.Ms))
      if (last == long.MinValue || c.Ms - last >= 1500) { last = c.Ms; yield return c; }
  }

  internal BossPrediction[] Read(CombatFight fight, long now, CombatCatalog? catalog = null)
  {
    if (fight is null || fight.ZoneId <= 0) return [];
    var predictions = new List<BossPrediction>();
    // Learning pools actors by template, but prediction runs per actor, so two bosses of one
    // template get separate timers.
    foreach (var group in fight.Casts.Where(c => fight.Templates.ContainsKey(c.Actor)).GroupBy(c => (c.Actor, c.Skill)))
    {
      var template = fight.Templates[group.Key.Actor];
      if (!samples.TryGetValue((fight.ZoneId, template, group.Key.Skill), out var values) || values.Count < 8) continue;
      if (values.Select(s => s.Fight).Distinct().Count() < 3) continue;
      var gaps = values.Select(s => s.Ms).Order().ToArray();
      var median = gaps[gaps.Length / 2];
      // The tolerance is 8% of the median with a 1000 ms floor: median 30000 gives 2400, median
      // 10000 gives 1000.
      var tolerance = Math.Max(1000, (int)(median * .08));
      // At least 90% of the gaps must lie within tolerance of the median, e.g. 9 of 10 or 18 of
      // 20.
      if (gaps.Count(g => Math.Abs(g - median) <= tolerance) * 10 < gaps.Length * 9) continue;
      var recent = Starts(group).ToArray();
      if (recent.Length == 0) continue;
      // Une pause n'est prédite que si les deux frappes précédentes l'ont respectée: un
      // changement de phase du boss repart sur un train neuf et annonce la première frappe.
      if (recent.Length >= 2 && Math.Abs(recent[^1].Ms - recent[^2].Ms - median) > tolerance) continue;
      // Cast times are offsets from the fight start, so adding StartMs turns the due time into the
      // same clock as now.
      var due = fight.StartMs + recent[^1].Ms + median;
      if (due <= now || due - now > 180000) continue;
      predictions.Add(new BossPrediction(
        $"{fight.Id}:{group.Key.Actor}:{group.Key.Skill}:{due}", group.Key.Actor, template, group.Key.Skill,
        catalog?.BossName(group.Key.Skill) ?? $"Capacité {group.Key.Skill}", due, median, values.Count,
        values.Select(s => s.Fight).Distinct().Count()));
    }
    // Only the 12 soonest predictions are returned.
    return predictions.OrderBy(p => p.DueAt).Take(12).ToArray();
  }
}

internal sealed record BossWarning(string Id, string Fight, long At, int Template, uint Actor, string Boss, int Skill, string Spell,
                                   int DurationMs, bool TargetsYou, string Instruction = "", string Kind = "cast",
                                   string Shape = "", bool Detailed = false, string? TargetName = null);
