namespace Seltatra.Tools;

/// <summary>Un lancer de skill, sous le point d’impact.</summary>
/// <param name="Ms">Localisé à la <see cref="BornMs"/> du paquet.</param>
/// <param name="Facing">Orientation de l’incanteur, en radians (source 0xC6 0x08).</param>
/// <param name="X">Point au sol visé par un direct (0xC6 0x06) ; <see langword="null"/> pour tout autre cast — et non un zéro, qui est une coordonnée légitime.</param>
internal sealed record CombatCast(long Ms, uint Actor, int Skill, uint Target, int DurationMs, double Facing, double? X, double? Y);

/// <summary>Un échantillon de vies, sous le point d’impact.</summary>
/// <param name="Ms">Localisé à la <see cref="BornMs"/> du paquet.</param>
/// <param name="Entity">L’entité de l’échantillon — visée ou incanteur, jamais les deux.</param>
/// <param name="Current">Points de vie courants.</param>
/// <param name="Maximum">Points de vie maximaux ; <see langword="null"/> quand le paquet ne les porte pas — le 0x17 est vital, le 0xAC ne l’est que pour les entités marquées <c>NPC_LIFE</c>.</param>
internal sealed record CombatHp(long Ms, uint Entity, long Current, long? Maximum);

/// <summary>Une bascule de vie d’une entité, sous le point d’impact.</summary>
/// <param name="Ms">Localisé à la <see cref="BornMs"/> du paquet.</param>
/// <param name="Entity">L’entité qui meurt ou qui ressuscite.</param>
/// <param name="Dead">Vrai pour une mort, faux pour une résurrection — le sens du 0xA9.</param>
internal sealed record CombatLife(long Ms, uint Entity, bool Dead);

/// <summary>Un état de stagger, sous le point d’impact. Le client en tient un par entité et il doit être réclamé — 0xA6 0x49 — ; dans une capture faite en passager sur un joueur, il n’est réclamé que pour le joueur et le compteur ne saurait dire quoi que ce soit d’un autre, sur le papier.</summary>
/// <param name="Ms">Localisé à la <see cref="BornMs"/> du paquet.</param>
/// <param name="Entity">L’entité de l’état.</param>
/// <param name="Broke">Vrai au bris, faux au repli.</param>
/// <param name="Current">Le compte à bris ressort avec la réponse ; absent aux paquets d’état nu.</param>
/// <param name="Maximum">Le seuil du même compte.</param>
internal sealed record CombatStagger(long Ms, uint Entity, bool Broke, uint Current = 0, uint Maximum = 0);

/// <summary>Une bascule d’état de vie sur une entité, sous le point d’impact. Étranger à l’armure — les kits de piéton paient leur absorption en buff, et rien ne le dit sur le fil. « Étranger » dit qu’un relevé ne saurait l’exclure d’une rubrique ; « attribué » dit qu’un relevé peut la nommer.</summary>
/// <param name="Ms">Localisé à la <see cref="BornMs"/> du paquet.</param>
/// <param name="Target">L’entité affectée.</param>
/// <param name="Instance">La vie de l’état : c’est elle qu’identifie un retrait, et l’<see cref="Effect"/> est réutilisé d’une entité à l’autre.</param>
/// <param name="Effect">L’état — l’index du client.</param>
/// <param name="Skill">Le skill qui le pose.</param>
/// <param name="Caster">Son incanteur.</param>
/// <param name="DurationMs">La durée météo-ajustée de l’état (<c>0x137 0x05</c> du 0x158).</param>
/// <param name="Removed">Vrai pour un retrait, faux pour une pose.</param>
/// <param name="Carried">L’état était déjà appliqué quand on a rejoint l’entité — le joueur du capteur, ou une cible à qui l’on s’est lié par <c>0x02</c>. Son âge est inconnu : c’est un état {éteint · ouvert}, jamais une durée.</param>
internal sealed record CombatEffect(long Ms, uint Target, uint Instance, uint Effect, int Skill, uint Caster, int DurationMs, bool Removed = false, bool Carried = false);

/// <summary>Un skill utilisé par un joueur (paquet 0xBF) — un usage, pas un lancer. C’est lui que recoupe le catalogue des skills d’<c>Errant/skill_db.json</c> ; le 0xC5, seul à porter les dégâts, n’y donne pas accès.</summary>
internal sealed record CombatUse(long Ms, uint Actor, int Skill);
