namespace Seltatra.Tools;
/// <summary>Type de changement d'un item.</summary>
public enum ItemChangeType : byte { Add = 0, Update = 1, Remove = 2 }
