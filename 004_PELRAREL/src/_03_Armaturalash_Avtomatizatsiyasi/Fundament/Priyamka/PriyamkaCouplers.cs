using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Services;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka
{
    /// <summary>
    /// Приямка стерженларининг кетма-кет бўлакларини муфта билан улайди: олдинги бўлак охири (1)
    /// кейингисининг бошига (0). Тур лойиҳада бўлмаса RebarCouplerLibrary оилани юклайди.
    /// </summary>
    public class PriyamkaCouplers
    {
        private readonly RebarCouplerLibrary _library;

        public PriyamkaCouplers(Autodesk.Revit.DB.Document doc)
        {
            _library = new RebarCouplerLibrary(doc);
        }

        public void Connect(Rebar first, Rebar second, double diameter, PriyamkaResult result)
        {
            if (first == null || second == null) return;
            var typeId = _library.TypeFor(diameter, diameter);
            if (_library.Connect(first, 1, second, 0, typeId)) result.Couplers++;
            foreach (string n in _library.Notes)
                if (!result.Warnings.Contains(n)) result.Warnings.Add(n);
        }
    }
}
