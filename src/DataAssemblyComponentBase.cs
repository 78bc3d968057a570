using log4net;
using ModelFramework;
using Newtonsoft.Json;

namespace ModelComponent
{
    /// <summary>
    /// Concrete instance of <see cref="ModelFramework.ComponentBase"/> that describes the properties of a model to describe a data assembly component (loading of various data items).
    /// </summary>
    public class DataAssemblyComponentBase: ComponentBase
    {
        /// <summary>
        /// Left empty so the JSON deserializer can build instances; all configured properties come
        /// from ComponentBase.
        /// </summary>
        public DataAssemblyComponentBase()
        {
        }
    }
}
