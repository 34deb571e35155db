using System;
using PelraRel.ReleaseTrust;

namespace PelraRel.Loader
{
    // Номзод: PelraRel.dll из папки версии (или из папки рядом с загрузчиком) и проверка,
    // которая держит его файлы открытыми, пока её не освободят.
    public class Candidate
    {
        public string Folder { get; set; }
        public string DllPath { get; set; }
        public Version Version { get; set; }
        public bool IsBundled { get; set; }
        public VerifyResult Verification { get; set; }

        public override string ToString() => $"{Version} ({(IsBundled ? "bundled " : "")}{Folder})";
    }
}
