using System.Collections.Generic;

namespace Pop
{
    /// <summary>
    /// The root folders a population loads.
    /// </summary>
    public interface IDirectories
    {
        IEnumerable<IListedDirectory> ListedDirectories { get; }
    }
}
