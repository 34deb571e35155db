namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka
{
    /// <summary>
    /// Узун стерженлар бирикиши. PriyamkaForm қийматни рўйхат индекси сифатида ишлатади:
    /// Coupler = 0 («Муфта»), Lap = 1 («Нахлест»).
    /// </summary>
    public enum PriyamkaSplice
    {
        Coupler = 0,
        Lap = 1
    }
}
