namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;

/// <summary>Стерженлар уланиши: нахлёст, муфта, накладка ёки ванна пайванд.</summary>
public enum BalkaSpliceType { Lap, Coupler, Nakladka, BathWeld }

/// <summary>Нахлёст узунлиги: меъёр бўйича ёки диаметр коэффициенти бўйича.</summary>
public enum BalkaLapMode { Norm, Factor }

/// <summary>Хомут қадами қоидаси.</summary>
public enum BalkaStirrupRule { Seismic, Normal, Plain }

/// <summary>Анкерлар кирадиган юза.</summary>
public enum BalkaAnchorFace { Top, Left }
