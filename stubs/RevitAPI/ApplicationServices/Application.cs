// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices: Application, ControlledApplication, LanguageType):
// Revit is a host program and is not rebuilt here. The version it reports is the Revit release the add-in targets.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1, English_USA = 0, German = 1, Spanish = 2, French = 3, Italian = 4, Dutch = 5, Chinese_Simplified = 6,
        Chinese_Traditional = 7, Japanese = 8, Korean = 9, Russian = 10, Czech = 11, Polish = 12, Hungarian = 13,
        Brazilian_Portuguese = 14, English_GB = 15
    }

    public enum ProductType { Unknown = 0, Revit = 1, MEP = 2, Architecture = 3, Structure = 4 }

    /// <summary>What the Revit session reports about itself; the same for the application and the controlled application.</summary>
    public abstract class ApplicationBase
    {
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Autodesk Revit 2025";
        public string VersionBuild { get; set; } = "25.0.0.0";
        public string SubVersionNumber { get; set; } = "2025.0";
        public string Username { get; set; } = Environment.UserName;
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public ProductType Product => ProductType.Revit;
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The file SharedParametersFilename names, or null when there is none.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            !string.IsNullOrEmpty(SharedParametersFilename) && System.IO.File.Exists(SharedParametersFilename)
                ? new DefinitionFile(SharedParametersFilename) : null;
        public string CurrentUsersDataFolderPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", VersionName);
        public string AllUsersAddinsLocation => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", VersionNumber);
        public string CurrentUserAddinsLocation => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", VersionNumber);
        public bool IsValidObject => true;

        /// <summary>Raised when the host has opened a document (StandIn.Host.Open).</summary>
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => StandIn.Host.DocumentOpened += value; remove => StandIn.Host.DocumentOpened -= value; }

        /// <summary>Raised when a transaction's failures are processed.</summary>
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Stand-in: raises FailuresProcessing as Revit does at commit; returns what the handlers decided.</summary>
        public FailureProcessingResult RaiseFailuresProcessing(FailuresAccessor accessor)
        {
            var args = new FailuresProcessingEventArgs(accessor);
            FailuresProcessing?.Invoke(this, args);
            return args.GetProcessingResult();
        }
    }

    public class Application : ApplicationBase
    {
        /// <summary>Stand-in: the session every document belongs to unless the host sets another.</summary>
        public static Application Default { get; } = new Application();

        public Application() { }

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public double ShortCurveTolerance => Curve.ShortTolerance;
        public double VertexTolerance => 0.0005233832795;
        public double AngleTolerance => 0.00174532925199433;
        public string FamilyTemplatePath { get; set; } = "";
        public IDictionary<string, string> GetLibraryPaths() => new Dictionary<string, string>();

        /// <summary>A new, empty family document from a family template file.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!System.IO.File.Exists(templateFileName))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException("The family template does not exist: " + templateFileName);
            return new Document(System.IO.Path.GetFileNameWithoutExtension(templateFileName)) { IsFamilyDocument = true, Application = this };
        }

        /// <summary>Opens a model file of the stand-in (see Document.Load).</summary>
        public Document OpenDocumentFile(string fileName)
        {
            Document doc = Document.Load(fileName);
            doc.Application = this;
            return doc;
        }
    }

    public class ControlledApplication : ApplicationBase
    {
        public ControlledApplication() { }
        public ControlledApplication(Application app)
        {
            VersionNumber = app.VersionNumber; VersionName = app.VersionName; VersionBuild = app.VersionBuild;
            Username = app.Username; Language = app.Language;
        }
    }
}
