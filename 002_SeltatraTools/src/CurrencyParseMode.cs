namespace Seltatra.Tools;
/// <summary>Taux FX: ISO exact/racine, peu fiable sinon.</summary>
public enum CurrencyParseMode { Rejected, Exact, Fallback }
