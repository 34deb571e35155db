// Stand-in for Revit's API (Autodesk.Revit.DB.ImageType, ImageTypeOptions, ImageTypeSource): Revit is a host program and
// is not rebuilt here. An image type keeps the file it was made from and its name.
namespace Autodesk.Revit.DB
{
    public enum ImageTypeSource { Import = 0, Link = 1 }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path; UseRelativePath = useRelativePath; SourceType = sourceType;
        }
        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
        public double Resolution { get; set; } = 72;
    }

    public class ImageType : ElementType
    {
        public ImageType() { }
        public string Path { get; private set; } = "";
        public ImageTypeSource Source { get; private set; }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!System.IO.File.Exists(options.Path))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The image file does not exist: " + options.Path);
            return document.AddElement(new ImageType { Name = System.IO.Path.GetFileName(options.Path), Path = options.Path, Source = options.SourceType });
        }
    }
}
