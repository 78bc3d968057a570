using System;
using ModelFramework;

namespace ModelComponent
{
    /// <summary>
    /// Interface for finer model components. Also pushed up to mcBase because it's the base DLL...
    /// </summary>
    public interface ISubmodel
    {
        /// <summary>
        /// Prepares model, going to pass over it later....
        /// </summary>
        void PrepareModel();

        /// <summary>
        /// Returns the choice object, this could be mutiple things.
        /// </summary>
        Object Choice { get; }
    }
}
