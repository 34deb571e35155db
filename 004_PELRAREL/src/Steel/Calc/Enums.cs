namespace PelraRel.Steel.Calc;

/// <summary>Kolonna kesimi turi (hisob hozircha faqat qo'shtavr uchun).</summary>
public enum SectionKind { IBeam, Tube }

/// <summary>Baza turi: qattiq (momentni qabul qiladi) yoki sharnirli.</summary>
public enum BaseKind { Rigid, Pinned }

/// <summary>BASE tuguni: 1 — faqat plastina, 2 — traversa, 3 — traversa + qovurg'a.</summary>
public enum BaseNodeType { Plate, Traverse, TraverseRibs }

/// <summary>Balka ulanadigan kolonna yuzasi.</summary>
public enum ColumnFace { Flange, Web }
