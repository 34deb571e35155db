using System;
using System.IO;

namespace PelraRel.Core.Licensing
{
    /// <summary>
    /// Litsenziya tizimi sozlamalari.
    /// </summary>
    public static class LicenseConfig
    {
        /// <summary>
        /// Only compile-time default; ServerUrl always returns it, so changing the server means
        /// changing this constant and rebuilding. Being const, it is copied into any assembly that
        /// references it, so those must be rebuilt too.
        /// </summary>
        public const string DefaultServerUrl = "https://license.vendor.example";

        /// <summary>
        /// License papkasi (%AppData%\PelraRel\License)
        /// </summary>
        public static readonly string Folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "License");

        /// <summary>
        /// Licence faylining to'liq yo'li
        /// </summary>
        public static string LicenseFile => Path.Combine(Folder, "license.json");

        /// <summary>
        /// Server URL
        /// </summary>
        public static string ServerUrl => DefaultServerUrl;

        /// <summary>
        /// Max devices per license.
        /// </summary>
        public const int MaxDevices = 2;

        /// <summary>
        /// RSA PUBLIC kaliti (XML formatida)
        /// </summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>o5wZ/w8PwbzJaLTOajKuFOTAf0P6VEwP3GIw8Eo8hgN5HP/msxa4wYzLxHk9ZjCkZxC/Psl5PDYEQesPmAerKKJTYrY8/0pYSV2lGJnTcdYKPsZuVuRULXaxIrU2erL1BENffYURYfYqQk0ONqlBhP30o6MqxX/bqgPAsbb/GrVTTfbsyYOoaRyT1pVEp53XZRr/UZvbs9+7RXuMeUU3atDjccZu/ad2KdbpuTBpbxdaqrhZhzsTWwnUBjuxFwELDDtfADHiLcyQfHO2QREDlnGYKQp9JaO/ChBra9xq4UHWTOASEMKazagOfa3UJedN05GWuPXWENyhQqbb8CIijw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
