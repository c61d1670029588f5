/*
 * Immutable value records; a reading pairs an Id with its value.
 */
namespace Seltatra.Tools;

public readonly record struct TicketValue(int Count, int Bonus, long TimeMs, long? AuxiliaryMs = null);
public readonly record struct TicketReading(int Id, TicketValue Value);
