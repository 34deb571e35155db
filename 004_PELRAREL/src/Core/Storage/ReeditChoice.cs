namespace PelraRel.Core.Storage
{
    /// <summary>What to do with hosts that already carry a stored rebar job (see RebarReedit.Ask).</summary>
    public enum ReeditChoice
    {
        /// <summary>No host has a stored job: create as new.</summary>
        None,
        New,
        /// <summary>Delete the job's old rebar and create it again with the new settings.</summary>
        Replace,
        Recreate,
        /// <summary>Keep the old rebar and add the new one beside it.</summary>
        Add,
        Cancel
    }
}
