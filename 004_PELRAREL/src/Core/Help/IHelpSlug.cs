namespace PelraRel.Core.Help
{
    /// <summary>A form that names its own help page (see DocsHelp), for forms whose page changes while open.</summary>
    public interface IHelpSlug
    {
        string HelpSlug { get; }
    }
}
