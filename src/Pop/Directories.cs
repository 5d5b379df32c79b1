/*
 * Turns root folder paths into ListedDirectory objects once, at construction; changes made later
 * to the passed sequence are not seen.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pop
{
    /// <summary>
    /// The root folders a population loads.
    /// </summary>
    public class Directories : IDirectories
    {
        public Directories(IEnumerable<string> _root_directories)
        {
            ListedDirectories = _root_directories.Select(root => new ListedDirectory(root)).ToArray();
        }

        public IEnumerable<IListedDirectory> ListedDirectories { get; }
    }
}
