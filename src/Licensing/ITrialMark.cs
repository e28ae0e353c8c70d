namespace Zahvat.Licensing;

/// <summary>Вторая копия начала пробного периода, вне файла лицензии. Оба метода могут бросать.</summary>
internal interface ITrialMark
{
    DateTime? Read();
    void Write(DateTime startUtc);
}
