using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.IO;
using Data;
using log4net;
using ModelFramework;
using ModelComponent;
using Newtonsoft.Json;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// A factory-type class used to instantiate ModelComponents to run data assembly.
    /// </summary>
    public class DataAssemblyComponentFactory : ComponentFactory
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        public DataAssemblyComponentFactory(IDBPersist dbPersist, ModelFramework.JsonSerializer serializer, Utils.Utils utils)
            : base(dbPersist, serializer, utils)
        {
        }

        /// <summary>
        ///  A method to create DataAssemblyComponent instances.
        /// </summary>
        /// <param name="jsonFile">Path to the JSON configuration file that describes the data assembly component.</param>
        /// <returns> An instantiated model component of some kind</returns>
        public DataAssemblyComponent CreateDataAssemblyComponent(string jsonFile)
        {
            // This reader is closed without being used; the actual parse goes through
            // serializer.DeserializeFile on the same path.
            JsonReader reader = new JsonTextReader(new StreamReader(jsonFile));

            // The JSON must deserialize as a DataAssemblyComponentBase; its modelComponentName
            // picks the concrete class to build.
            DataAssemblyComponentBase dataAssemblyComponentBase = (DataAssemblyComponentBase)serializer.DeserializeFile<DataAssemblyComponentBase>(jsonFile);
            reader.Close();

            // The deserialized configuration is passed as the only constructor argument, so the
            // target type needs a constructor that accepts it.
            object dataAssemblyComponent = MakeComponent(dataAssemblyComponentBase.modelComponentName, dataAssemblyComponentBase);

            // Note: dataAssemblyComponentBase.CreateDataReferences must be executed after instantiating
            // the DataAssemblyComponent because the DataAssemblyComponent instance passes ModelFramework system component instances
            // to dataAssemblyComponentBase.CreateModelReferences
            dataAssemblyComponentBase.CreateDataReferences(dataReferenceFactory, dataAssemblyComponent);

            // A component whose type is not a DataAssemblyComponent gives null here rather than
            // throwing.
            return dataAssemblyComponent as DataAssemblyComponent;
        }
    }
}
