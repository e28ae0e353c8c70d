namespace Zahvat;

/// <summary>Что сделать с выделением: по настройкам, копировать, сохранить, сохранить как, изменить.</summary>
internal enum OutputAction { Default, Copy, Save, SaveAs, Edit }
