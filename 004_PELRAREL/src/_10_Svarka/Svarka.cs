namespace PelraRel._10_Svarka { }
namespace PelraRel._10_Svarka.WeldPlanning { }
