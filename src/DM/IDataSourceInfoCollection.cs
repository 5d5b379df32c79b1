using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// The files an object was read from.
    /// </summary>
    public interface IDataSourceInfoCollection
    {
        IList<IDataSourceInfo> Sources { get; }
    }
}
